using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NaturalPaint.Tests;

/// <summary>
/// Starts the plugin through the loader stand-in as the example does, in a fresh game folder, and
/// plays input lines; disposing tears the world and the plugin down (OnDestroy unpatches).
/// </summary>
internal sealed class TestGame : IDisposable
{
    internal readonly string Folder = Path.Combine(Path.GetTempPath(), "paint-test-" + Guid.NewGuid().ToString("N"));
    private readonly InputScript _script = new();

    internal TestGame(string config = null)
    {
        if (config != null) { Directory.CreateDirectory(Path.Combine(Folder, "BepInEx", "config")); File.WriteAllText(ConfigPath, config); }
        Chainloader.Start(Folder, typeof(NaturalPaintPlugin).Assembly.Location);
    }

    internal string ConfigPath => Path.Combine(Folder, "BepInEx", "config", NaturalPaintPlugin.PluginGuid + ".cfg");
    internal string[] Log => BepInEx.Logging.Logger.Lines.ToArray();

    internal void Play(params string[] lines) { foreach (string line in lines) _script.Execute(line); }

    public void Dispose()
    {
        Chainloader.Stop();
        EngineLoop.Reset();
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}
