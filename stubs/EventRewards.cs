// Stand-in for the Event Rewards mod's public queue, which the mod finds through reflection:
// each reward is queued and printed; a key the same player already has is answered with an error.
using System;
using System.Collections.Generic;

namespace EventRewards
{
    public static class ExternalRewards
    {
        private static readonly Dictionary<(long Player, string Key), string> Queue = new();

        /// <summary>Null when queued, else the error.</summary>
        public static string Enqueue(long player, string reward, string key)
        {
            if (Queue.ContainsKey((player, key))) return $"ключ {key} уже в очереди";
            Queue[(player, key)] = reward;
            Console.WriteLine($"[Event Rewards] {reward} -> {player} ({key})");
            return null;
        }
    }
}
