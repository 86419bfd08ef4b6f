using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace MinePortal;

/// <summary>
/// Окно выбора испытания у портала (Shift+E) на клиенте: список приходит от сервера, выбор
/// переименовывает портал в ключ испытания, и сервер запускает его по имени.
/// </summary>
internal static class TrialWindow
{
    private const float Left = 40f;
    private const float Top = 40f;
    private const float ColumnWidth = 320f;
    private const float LineHeight = 24f;
    /// <summary>The server answers one request a second per connection, so a request still unanswered after this is sent again.</summary>
    private const float RetrySeconds = 1.5f;

    private static ZRpc _server;
    private static TeleportWorld _portal;
    /// <summary>Null until the server's reply comes.</summary>
    private static List<TrialEntry> _entries;
    private static float _requestedAt;

    public static bool IsOpen { get; private set; }

    /// <summary>The client's connection to the server; the list's reply comes on it.</summary>
    public static void RegisterServer(ZRpc rpc)
    {
        _server = rpc;
        rpc.Register<ZPackage>(TrialNet.ListReply, (_, pkg) => _entries = TrialNet.Read(pkg));
    }

    public static void Open(TeleportWorld portal)
    {
        _portal = portal;
        _entries = null;
        IsOpen = true;
        Request();
    }

    private static void Request()
    {
        _requestedAt = Time.realtimeSinceStartup;
        _server?.Invoke(TrialNet.ListRequest);
    }

    public static void Close()
    {
        IsOpen = false;
        _portal = null;
        _entries = null;
    }

    public static void Update()
    {
        if (IsOpen && Input.GetKeyDown(KeyCode.Escape)) Close();
        else if (IsOpen && _entries == null && Time.realtimeSinceStartup - _requestedAt >= RetrySeconds) Request();
    }

    /// <summary>One row per trial: the base and its plus version side by side, each with its details.</summary>
    public static void OnGUI()
    {
        if (!IsOpen) return;
        var rows = _entries == null ? new List<TrialRow>() : TrialList.Rows(_entries);
        var y = Top + LineHeight;
        GUI.Box(new Rect(Left, Top, ColumnWidth * 2f, LineHeight * (3 + 2 * rows.Count)), "Испытания");
        if (_entries == null || rows.Count == 0)
        {
            GUI.Label(new Rect(Left, y, ColumnWidth * 2f, LineHeight), _entries == null ? "Запрос списка у сервера…" : "Испытаний нет");
            y += LineHeight;
        }
        foreach (var row in rows)
        {
            var column = 0;
            foreach (var entry in new[] { row.Base, row.Plus })
            {
                var x = Left + ColumnWidth * column++;
                if (entry == null) continue;
                if (!entry.HasSlot) GUI.Label(new Rect(x, y, ColumnWidth, LineHeight), entry.Title);
                else if (GUI.Button(new Rect(x, y, ColumnWidth, LineHeight), entry.Title))
                {
                    Choose(entry);
                    return;
                }
                GUI.Label(new Rect(x, y + LineHeight, ColumnWidth, LineHeight), Details(entry));
            }
            y += LineHeight * 2f;
        }
        if (GUI.Button(new Rect(Left, y, ColumnWidth, LineHeight), "Закрыть")) Close();
    }

    private static string Details(TrialEntry e)
        => (e.BossLevel > 0 ? $"босс ур. {e.BossLevel}" : "без босса") + ", " +
           (e.Rewards > 0 ? $"наград {e.Rewards}" : "без награды") + ", " +
           (e.HasSlot ? "место есть" : "свободных мест нет");

    /// <summary>Names the portal with the trial's key, as a player typing it would.</summary>
    private static void Choose(TrialEntry entry)
    {
        _portal?.SetText(entry.Key);
        Close();
    }
}

// Подсказка о Shift+E у портала.
[HarmonyPatch(typeof(TeleportWorld), "GetHoverText")]
internal static class PortalHoverPatch
{
    private static void Postfix(ref string __result)
    {
        if (Plugin.WindowEnabled.Value) __result += "\n[Shift+E] Выбрать испытание";
    }
}

// Shift+E у портала открывает окно вместо поля имени.
[HarmonyPatch(typeof(TeleportWorld), "Interact")]
internal static class PortalInteractPatch
{
    private static bool Prefix(TeleportWorld __instance, bool hold, bool alt, ref bool __result)
    {
        if (hold || !alt || !Plugin.WindowEnabled.Value) return true;
        TrialWindow.Open(__instance);
        __result = true;
        return false;
    }
}

// Удар по своему игроку закрывает окно.
[HarmonyPatch(typeof(Player), "OnDamaged")]
internal static class LocalPlayerHitPatch
{
    private static void Postfix(Player __instance)
    {
        if (__instance == Player.m_localPlayer && TrialWindow.IsOpen) TrialWindow.Close();
    }
}

// Пока окно открыто, игрок не управляется.
[HarmonyPatch(typeof(Player), "TakeInput")]
internal static class PlayerInputPatch
{
    private static void Postfix(ref bool __result)
    {
        if (TrialWindow.IsOpen) __result = false;
    }
}

[HarmonyPatch(typeof(PlayerController), "TakeInput")]
internal static class ControllerInputPatch
{
    private static void Postfix(ref bool __result)
    {
        if (TrialWindow.IsOpen) __result = false;
    }
}

// Открытое окно считается меню: игра не ловит курсор и не принимает ввод.
[HarmonyPatch(typeof(Menu), "IsVisible")]
internal static class MenuPatch
{
    private static void Postfix(ref bool __result)
    {
        if (TrialWindow.IsOpen) __result = true;
    }
}
