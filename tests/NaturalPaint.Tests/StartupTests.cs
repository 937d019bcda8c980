using System.IO;
using Xunit;

namespace NaturalPaint.Tests;

public class StartupTests
{
    [Fact]
    public void LoaderStartsThePluginWithEveryPatchAndWritesTheConfig()
    {
        using var game = new TestGame();
        game.Play("frames 2");
        Assert.True(NaturalPaintPlugin.Ready);
        Assert.Contains(game.Log, line => line.Contains($"[patches.ok] {NaturalPaintPlugin.ExpectedPatchCount} methods patched"));
        string config = File.ReadAllText(game.ConfigPath);
        Assert.Contains("Range50mUpgradeApplied = true", config);
        Assert.Contains("SelectedFinish = 2", config);
    }
}
