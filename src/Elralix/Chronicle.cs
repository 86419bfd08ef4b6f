using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Elralix.Chronicle;

/// <summary>Один итог в летописи мира: что, когда, чем кончилось и кто был.</summary>
public sealed class ChronicleEntry
{
    public double Time;
    public string Date;
    public string Kind;
    public string Id;
    public string Result;
    public List<ChroniclePlayer> Players = new();
}

public sealed class ChroniclePlayer
{
    public long Id;
    public string Name;

    public ChroniclePlayer(long id, string name)
    {
        Id = id;
        Name = name;
    }
}

/// <summary>Летопись мира: файл в папке настроек, по строке JSON на запись.</summary>
public static class ChronicleFile
{
    private static readonly JsonSerializerOptions Json = new()
    {
        IncludeFields = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// config/elralix.Chronicle/&lt;мир&gt;.jsonl; invalid file name characters are dropped from the
    /// world name.
    /// </summary>
    public static string PathFor(string configPath, string world)
        => Path.Combine(configPath, "elralix.Chronicle", string.Concat(world.Split(Path.GetInvalidFileNameChars())) + ".jsonl");

    public static void Append(string path, ChronicleEntry entry)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.AppendAllText(path, JsonSerializer.Serialize(entry, Json) + "\n");
    }
}
