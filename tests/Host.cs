/*
 * Runs the built example program as a child process in its own temp folder and returns everything
 * it prints. Set edits the config file between runs. Each Run starts a new process on the same
 * folder, so calls on one Host act as restarts of one server. Zone, Id and Count pull values back
 * out of the printed log.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace MinePortal.Tests;

/// <summary>Runs the example (one process is one server) on a folder of its own, as a user would.</summary>
internal sealed class Host
{
    /// <summary>
    /// A fresh folder per Host keeps tests apart, and every Run of that Host reuses it.
    /// </summary>
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "mineportal-" + Guid.NewGuid().ToString("N"));
    private readonly bool _dedicated;

    public Host(bool dedicated = true, params (string Section, string Key, string Value)[] settings)
    {
        _dedicated = dedicated;
        // Settings can only be edited once the config file exists, so an empty script runs first
        // to let the example write its defaults.
        if (settings.Length == 0) return;
        Run("");
        foreach (var (section, key, value) in settings) Set(section, key, value);
    }

    public string Config => Path.Combine(Dir, "BepInEx", "config");

    /// <summary>
    /// Replaces the first "key = ..." line inside the named section, which ends at the next line
    /// starting with "[". Text outside the section is kept as is.
    /// </summary>
    public void Set(string section, string key, string value)
    {
        var path = Path.Combine(Config, "elralix.MinePortal.cfg");
        var text = File.ReadAllText(path);
        var start = text.IndexOf($"[{section}]", StringComparison.Ordinal);
        var next = text.IndexOf("\n[", start + 1, StringComparison.Ordinal);
        var part = new Regex($@"(?m)^{key} = .*$").Replace(text.Substring(start, (next < 0 ? text.Length : next) - start), $"{key} = {value}", 1);
        File.WriteAllText(path, text.Substring(0, start) + part + (next < 0 ? "" : text.Substring(next)));
    }

    public string Run(string script)
    {
        // Walks up from the test binaries to the folder holding the solution file, then picks the
        // example's output for the same build configuration.
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "MinePortal.slnx"))) root = Path.GetDirectoryName(root.TrimEnd('/'));
        var build = AppContext.BaseDirectory.Contains("/Release/") ? "Release" : "Debug";
        var start = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8,
            StandardInputEncoding = new UTF8Encoding(false),
        };
        foreach (var a in new[] { "exec", Path.Combine(root, "example", "bin", build, "net10.0", "MinePortal.Example.dll"), "--dir", Dir })
            start.ArgumentList.Add(a);
        if (_dedicated) start.ArgumentList.Add("--dedicated");
        using var process = Process.Start(start);
        // Drops the twelve-space indent that the verbatim scripts in the tests carry, so every
        // command starts its own line. Closing input marks the end of the script.
        process.StandardInput.Write(script.Replace("\n            ", "\n").Trim() + "\n");
        process.StandardInput.Close();
        // Output is read asynchronously before waiting so the child cannot block on a full pipe.
        // The wait gives up after two minutes.
        var output = process.StandardOutput.ReadToEndAsync();
        Assert.True(process.WaitForExit(120000), "the example did not stop");
        return output.Result;
    }

    /// <summary>The zone a run of the trial took, from the log.</summary>
    public static (int X, int Y) Zone(string output, string title)
    {
        var m = Regex.Match(output, $"{Regex.Escape(title)} \\((-?\\d+), (-?\\d+)\\): портал");
        Assert.True(m.Success, "no run of " + title);
        return (int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value));
    }

    /// <summary>
    /// Returns the first capture group of the first match, or an empty string when nothing matches.
    /// </summary>
    public static string Id(string output, string pattern) => Regex.Match(output, pattern).Groups[1].Value;

    /// <summary>
    /// Counts lines, not occurrences: a line holding the text twice counts once.
    /// </summary>
    public static int Count(string output, string text) => output.Split('\n').Count(l => l.Contains(text));
}
