using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Logging;

namespace Elralix.Admin;

/// <summary>
/// Серверная сторона канала администратора: окно Elralix Admin шлёт строку команды по
/// ZRoutedRpc «ElralixAdmin_&lt;канал&gt;», ответ уходит отправителю по «ElralixAdmin_Reply»
/// (канал, текст). Команды из файла &lt;guid&gt;.commands.txt в папке настроек выполняются раз в
/// секунду, ответы дописываются в &lt;guid&gt;.replies.txt рядом.
/// </summary>
public static class AdminChannel
{
    public const string RpcPrefix = "ElralixAdmin_";
    public const string ReplyRpc = "ElralixAdmin_Reply";
    private const string FileAdmin = "файл команд";

    private sealed class Channel
    {
        public string Name;
        public string[] Verbs;
        public Func<string, string, string, string> Handler;
        public ManualLogSource Log;
    }

    private static readonly Dictionary<string, Channel> Channels = new();
    private static ZRoutedRpc _registeredOn;

    /// <summary>handler(line, admin, adminId) returns the reply.</summary>
    public static void Register(string name, string[] verbs, Func<string, string, string, string> handler, ManualLogSource log)
    {
        Channels[name] = new Channel { Name = name, Verbs = verbs, Handler = handler, Log = log };
        // A channel added later is registered on the next Tick.
        _registeredOn = null;
    }

    /// <summary>Registers the channels' RPCs once per ZRoutedRpc instance (a new one comes with each world).</summary>
    public static void Tick()
    {
        var rpc = ZRoutedRpc.instance;
        if (rpc == null || rpc == _registeredOn) return;
        _registeredOn = rpc;
        foreach (var channel in Channels.Values)
        {
            rpc.Register<string>(RpcPrefix + channel.Name, (sender, line) => OnCommand(channel, sender, line));
            channel.Log.LogInfo($"Канал администратора «{channel.Name}» подключён: {string.Join(", ", channel.Verbs)}.");
        }
    }

    private static void OnCommand(Channel channel, long sender, string line)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
        var peer = ZNet.instance.GetPeer(sender);
        if (peer == null) return;
        var id = peer.m_socket?.GetHostName() ?? "";
        string reply;
        if (!ZNet.instance.IsAdmin(id))
        {
            channel.Log.LogWarning($"{channel.Name}: команда «{AdminProtocol.ForLog(line)}» от {AdminProtocol.ForLog(peer.m_playerName)} ({id}) отклонена — не администратор.");
            reply = "отказано: вы не администратор сервера";
        }
        else
        {
            channel.Log.LogInfo($"{channel.Name}: {AdminProtocol.ForLog(peer.m_playerName)} ({id}): {AdminProtocol.ForLog(line)}");
            reply = Run(channel.Handler, line, peer.m_playerName, id);
        }
        ZRoutedRpc.instance.InvokeRoutedRPC(sender, ReplyRpc, channel.Name, reply);
    }

    /// <summary>
    /// Reads and deletes the command file, runs each line that is not empty or a # comment, and
    /// appends the replies, under a header with the title and time, to the reply file.
    /// </summary>
    public static void CheckFile(string guid, string title, Func<string, string, string, string> handler)
    {
        var path = Path.Combine(Paths.ConfigPath, guid + ".commands.txt");
        if (!File.Exists(path)) return;
        string[] lines;
        try
        {
            lines = File.ReadAllLines(path);
            File.Delete(path);
        }
        catch (IOException)
        {
            // Still being written: tried again next time.
            return;
        }
        var text = new StringBuilder($"# {title}, {DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)}\n");
        foreach (var line in lines.Select(l => l.Trim()).Where(l => l != "" && !l.StartsWith("#")))
            text.Append($"> {line}\n{Run(handler, line, FileAdmin, "")}\n");
        File.AppendAllText(Path.Combine(Paths.ConfigPath, guid + ".replies.txt"), text.ToString());
    }

    private static string Run(Func<string, string, string, string> handler, string line, string admin, string adminId)
    {
        try
        {
            return handler(line, admin, adminId);
        }
        catch (Exception e)
        {
            return "ошибка: " + e.Message;
        }
    }
}

/// <summary>Команда: глагол (без учёта регистра), слова после него и весь остаток строки.</summary>
public sealed class AdminCommand
{
    public string Verb = "";
    public List<string> Args = new();
    public string Argument = "";

    public static AdminCommand Parse(string line)
    {
        var text = (line ?? "").Trim();
        var words = text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return new AdminCommand();
        return new AdminCommand
        {
            Verb = words[0].ToLowerInvariant(),
            Args = words.Skip(1).ToList(),
            Argument = text.Substring(words[0].Length).Trim(),
        };
    }
}

public static class AdminProtocol
{
    private const int LogLength = 120;

    public static string Unknown(string verb, IEnumerable<string> verbs)
        => (string.IsNullOrEmpty(verb) ? "команда не указана" : $"неизвестная команда «{verb}»") + "; команды: " + string.Join(", ", verbs);

    /// <summary>Text from a player for one log line: control characters become spaces, long text is cut.</summary>
    public static string ForLog(string text)
    {
        var clean = new string((text ?? "").Select(c => char.IsControl(c) ? ' ' : c).ToArray());
        return clean.Length > LogLength ? clean.Substring(0, LogLength) + "…" : clean;
    }
}

/// <summary>Машинный ответ для окна Elralix Admin: строки с полями через табуляцию.</summary>
public static class AdminUi
{
    public static string Note(string text) => "note\t" + Cell(text);

    public static string Row(string kind, params object[] cells) => kind + "\t" + string.Join("\t", cells.Select(Cell));

    public static string Text(IEnumerable<string> rows) => string.Join("\n", rows);

    private static string Cell(object value) => value switch
    {
        bool b => b ? "1" : "0",
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => (value?.ToString() ?? "").Replace('\t', ' ').Replace('\n', ' ')
    };
}
