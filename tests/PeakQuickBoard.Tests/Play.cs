using System;
using System.IO;
using System.Linq;
using Xunit;

// The engine stand-in's statics hold one game at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PeakQuickBoard.Tests;

/// <summary>One game stand-in started as the start command does, with its own settings folder and log.</summary>
public sealed class Play : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("pqb").FullName;
    readonly StringWriter _log = new();
    readonly TextWriter _console = Console.Out;

    /// <param name="settings">Lines of the plug-in's settings file written before the start.</param>
    /// <param name="scene">"Title", "Airport", or "Level" (ascent 3, reached by the boarding pass).</param>
    public Play(string scene = "Airport", params string[] settings)
    {
        File.WriteAllLines(SettingsPath, settings);
        Console.SetOut(_log);
        var host = new Host(true, _dir);
        Run = line => { host.Run(line); return Host.Screen(); };
        if (scene != "Title") Do("play", "wait 3");
        if (scene == "Level") Do("key F6", "ascent 3", "takeoff", "wait 3");
    }

    public Func<string, string> Run { get; }
    public string SettingsPath => Path.Combine(_dir, "fr.peakquickboard.cfg");
    public string Settings => File.ReadAllText(SettingsPath);
    public string Log => _log.ToString();

    /// <summary>Runs the commands; returns the screen after the last.</summary>
    public string Do(params string[] commands)
    {
        string screen = null;
        foreach (string c in commands) screen = Run(c);
        return screen;
    }

    /// <summary>The screen's line that shows the text starting with <paramref name="text"/>.</summary>
    public static string Line(string screen, string text) => screen.Split('\n').First(l => l.Contains("\"" + text));

    public void Dispose()
    {
        Console.SetOut(_console);
        Directory.Delete(_dir, true);
    }
}
