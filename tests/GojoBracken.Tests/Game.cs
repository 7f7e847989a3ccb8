/*
 * Gives each test its own copy of the plugin files in a temporary folder and captures console
 * output as the log. It drives the host by commands, by request files and by real-time frame
 * loops. Start must come before Do. Quit and Dispose end the engine, then Dispose restores the
 * console and deletes the folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// The stand-in engine holds global state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GojoBracken.Tests;

/// <summary>
/// A game folder laid out like a BepInEx install, started through the host as a user starts it.
/// </summary>
internal sealed class Game : IDisposable
{
    private readonly StringWriter log = new();
    /// <summary>
    /// Captured before the constructor calls SetOut, so that Dispose can put the real console back.
    /// </summary>
    private readonly TextWriter console = Console.Out;
    private GameHost host;

    internal Game(string config = null)
    {
        Root = Directory.CreateTempSubdirectory("gojobracken-").FullName;
        PluginFolder = Path.Combine(Root, "BepInEx", "plugins", "GojoBracken");
        Directory.CreateDirectory(PluginFolder);
        // The plugin and its two bundle files must be in the test output folder; if one is
        // missing, File.Copy throws.
        foreach (string file in new[] { "GojoBracken.dll", "gojobracken", "gojobracken-hdrp-material-check" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(PluginFolder, file));
        if (config != null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile)!);
            File.WriteAllText(ConfigFile, config);
        }
        // From here on, Log holds everything written to the console, across restarts of the same
        // Game.
        Console.SetOut(log);
    }

    internal string Root { get; }
    internal string PluginFolder { get; }
    internal string ConfigFile => Path.Combine(Root, "BepInEx", "config", "ElbeRen.GojoBracken.cfg");
    internal string Log => log.ToString();

    internal Game Start()
    {
        host = new GameHost(Root);
        return this;
    }

    /// <summary>Runs frames in real time, as the host does between commands.</summary>
    internal void Frames(double seconds)
    {
        // Timed by the wall clock, not by a frame count. A 0.7 s run gives at most about 70 frames
        // with the 10 ms sleeps, and zero seconds runs no frame at all.
        for (DateTime end = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < end; Thread.Sleep(10))
            Engine.Frame();
    }

    internal void Do(string command, double seconds = 0)
    {
        host.Execute(command);
        Frames(seconds);
    }

    internal void Request(string command, double seconds = 0.8)
    {
        // A request goes through a file in the plugin folder rather than a host command. The
        // default 0.8 s of frames follows the write.
        File.WriteAllText(Path.Combine(PluginFolder, "gojobracken-preview.request"), command);
        Frames(seconds);
    }

    internal void Quit()
    {
        // Quitting twice, or before Start, does nothing; a restart needs another Start.
        if (host == null)
            return;
        Engine.Quit();
        host = null;
    }

    internal static T Find<T>(string path) where T : Component =>
        Object.FindObjectsOfType(typeof(T)).Cast<T>().Single(c => PathOf(c.transform).EndsWith(path, StringComparison.Ordinal));

    internal static bool Exists(string path) =>
        Object.FindObjectsOfType(typeof(Transform), true).Cast<Transform>().Any(t => PathOf(t).EndsWith(path, StringComparison.Ordinal));

    /// <summary>
    /// Joins names from the root down, for example Flowerman(Clone)/Body for a Body child of a root
    /// named Flowerman(Clone).
    /// </summary>
    private static string PathOf(Transform node) => node.parent == null ? node.name : PathOf(node.parent) + "/" + node.name;

    public void Dispose()
    {
        Quit();
        Console.SetOut(console);
        // Deletes the temporary install recursively, together with any config or report written
        // during the test.
        Directory.Delete(Root, true);
    }
}
