using System;
using System.Linq;
using HarmonyLib;

namespace MinePortal;

/// <summary>Правило ключей мира: победа в испытании не открывает мир.</summary>
internal static class WorldKeyGuard
{
    /// <summary>
    /// A cleared run keeps guarding this long: the last phase dies for about 10 s, and its key
    /// comes after the clear.
    /// </summary>
    private const float AfterClearSeconds = 60f;

    /// <summary>A ready run guards; a cleared one (sinceClear ≥ 0) for AfterClearSeconds after the clear.</summary>
    public static bool Guarding(bool ready, float sinceClear) => ready || sinceClear >= 0f && sinceClear < AfterClearSeconds;

    /// <summary>
    /// A key is dropped only when a player sent it from inside the block of a guarding run and it
    /// is in the comma-separated list, case ignored.
    /// </summary>
    public static bool ShouldDrop(string key, string suppressKeys, bool fromPlayer, bool guarding, bool inBlock)
    {
        if (!fromPlayer || !guarding || !inBlock || string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(suppressKeys))
            return false;
        return suppressKeys.Split(',').Any(k => string.Equals(k.Trim(), key.Trim(), StringComparison.OrdinalIgnoreCase));
    }
}

// Ключ мира от игрока внутри испытания не ставится (только на выделенном сервере).
[HarmonyPatch(typeof(ZoneSystem), "RPC_SetGlobalKey")]
internal static class WorldKeyGuardPatch
{
    private static bool Prefix(long sender, string name) => !Mines.SuppressWorldKey(sender, name);
}
