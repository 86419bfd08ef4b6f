using System;

namespace Elralix.Deeds;

/// <summary>Деяние: победа (или иной итог) группы игроков, которое другие моды могут отметить.</summary>
public sealed class Deed
{
    public string Kind;
    public string Id;
    public int Tier;
    public string Result;
    public long[] PlayerIds;
    public string[] PlayerNames;
}

/// <summary>Шина деяний: моды подписываются на Published, мод-источник вызывает Publish.</summary>
public static class DeedBus
{
    public static event Action<Deed> Published;

    /// <summary>
    /// Every subscriber gets the deed; one that throws is reported through warn and does not stop
    /// the others.
    /// </summary>
    public static void Publish(string kind, string id, int tier, string result, long[] playerIds, string[] playerNames,
        Action<string> warn)
    {
        var handlers = Published;
        if (handlers == null) return;
        var deed = new Deed { Kind = kind, Id = id, Tier = tier, Result = result, PlayerIds = playerIds, PlayerNames = playerNames };
        foreach (Action<Deed> handler in handlers.GetInvocationList())
        {
            try
            {
                handler(deed);
            }
            catch (Exception e)
            {
                warn?.Invoke($"Деяние {kind} {id}: подписчик {handler.Method.DeclaringType?.FullName}.{handler.Method.Name} упал: {e.Message}");
            }
        }
    }
}
