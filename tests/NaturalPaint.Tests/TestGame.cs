using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NaturalPaint.Tests;

/// <summary>
/// Starts the plugin through the loader stand-in as the example does, in a fresh game folder and
/// the default world, and plays input lines as a script file would; disposing tears the world and
/// the plugin down (OnDestroy unpatches).
/// </summary>
internal sealed class TestGame : IDisposable
{
    internal readonly string Folder = Path.Combine(Path.GetTempPath(), "paint-test-" + Guid.NewGuid().ToString("N"));
    private readonly InputScript _script;

    internal TestGame(string config = null)
    {
        if (config != null) { Directory.CreateDirectory(Path.Combine(Folder, "BepInEx", "config")); File.WriteAllText(ConfigPath, config); }
        Chainloader.Start(Folder, typeof(NaturalPaintPlugin).Assembly.Location);
        World.CreateDefault();
        _script = new InputScript { PaintKey = NaturalPaintPlugin.PaintHash, OpacityKey = NaturalPaintPlugin.CrystalOpacityHash };
    }

    internal string ConfigPath => Path.Combine(Folder, "BepInEx", "config", NaturalPaintPlugin.PluginGuid + ".cfg");
    internal string[] Log => BepInEx.Logging.Logger.Lines.ToArray();

    /// <summary>Plays the lines and returns what they printed.</summary>
    internal string Play(params string[] lines)
    {
        TextWriter console = System.Console.Out; var output = new StringWriter();
        System.Console.SetOut(output);
        try { foreach (string line in lines) _script.Execute(line); }
        finally { System.Console.SetOut(console); }
        return output.ToString();
    }

    internal static GameObject PieceAt(Vector3 at) => UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None).SingleOrDefault(p => p.transform.position == at)?.gameObject;
    internal static int SavedPaint(Vector3 at) => PieceAt(at).GetComponent<ZNetView>().GetZDO().GetInt(NaturalPaintPlugin.PaintHash);
    /// <summary>What the plugin draws for a finish: the slot's base colour times the finish.</summary>
    internal static Color Tinted(Color base_, int finish) { var f = NaturalPaintLogic.Palette.Get(finish); return new Color(base_.r * f.R, base_.g * f.G, base_.b * f.B, base_.a); }
    internal static void Near(Color expected, Color actual) => Assert.True(Mathf.Abs(expected.r - actual.r) + Mathf.Abs(expected.g - actual.g) + Mathf.Abs(expected.b - actual.b) + Mathf.Abs(expected.a - actual.a) < .01f, $"{expected} != {actual}");

    public void Dispose()
    {
        Chainloader.Stop();
        EngineLoop.Reset();
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}
