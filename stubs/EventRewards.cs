// Stand-in for the Event Rewards mod's public queue, which the mod finds through reflection:
// each reward is queued and printed; a key it already has is answered with an error.
using System;
using System.Collections.Generic;

namespace EventRewards
{
    public static class ExternalRewards
    {
        private static readonly Dictionary<string, (long Player, string Reward)> Queue = new();

        /// <summary>Null when queued, else the error.</summary>
        public static string Enqueue(long player, string reward, string key)
        {
            if (Queue.ContainsKey(key)) return $"ключ {key} уже в очереди";
            Queue[key] = (player, reward);
            Console.WriteLine($"[Event Rewards] {reward} -> {player} ({key})");
            return null;
        }
    }
}
