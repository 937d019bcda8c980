/*
 * Palette behaviour is checked in play through TestGame, and directly through PaletteLayout's
 * paging and clamping and PaletteReleaseGuard's frame counting.
 */
using System.IO;
using System.Linq;
using NaturalPaintLogic;
using UnityEngine;
using Xunit;

namespace NaturalPaint.Tests;

public class PaletteTests
{
    [Fact]
    public void PaletteSelectsTheFocusedFinishWhileGameInputIsBlocked()
    {
        using var game = new TestGame();
        game.Play("give Paintbrush 1", "build wood_wall wall1 2 0 2", "button Hotbar2", "aim wall1", "key P");
        Assert.True(NaturalPaintPlugin.PaletteOpen);
        // While the palette is open, Attack neither paints nor reaches the game, and Tab does not
        // open the inventory, so the saved paint stays 0.
        game.Play("key RightArrow", "key DownArrow", "key Equals", "button Attack", "key Tab");
        Assert.Equal(0, TestGame.SavedPaint(new(2, 0, 2)));
        Assert.False(InventoryGui.IsVisible());
        // The expected finish is worked out by replaying the Right and Down moves through
        // PaletteLayout.Move.
        int focused = PaletteLayout.FinishAt(0, 1, PaletteLayout.Move(PaletteLayout.Move(0, 1, 0), 0, 1));
        Assert.Contains("Selected: " + Palette.Get(focused).Name, game.Play("key Return"));
        Assert.False(NaturalPaintPlugin.PaletteOpen);
        // Confirming with Return closes the palette and persists the choice to the config file.
        Assert.Contains("SelectedFinish = " + focused, File.ReadAllText(game.ConfigPath));
    }

    [Fact]
    public void PagesHoldWholeSetsAndNavigationWrapsAndClamps()
    {
        // Every page length is a multiple of SwatchesPerPage, so no page holds a partial set.
        Assert.All(PaletteLayout.Pages, page => Assert.Equal(0, page.Length % PaletteLayout.SwatchesPerPage));
        Assert.Equal(2, PaletteLayout.SetCount(PaletteLayout.PageFor(PaintMaterial.Wood)));
        Assert.Equal(0, PaletteLayout.PageFor(PaintMaterial.FineWood));
        Assert.Equal("Crystal", Palette.Get(PaletteLayout.FinishAt(PaletteLayout.PageFor(PaintMaterial.Crystal), 0, 0)).Group);
        Assert.Same(Palette.All[0], Palette.Get(9999));
        // Paging wraps at both ends. Move clamps: (0,-1,-1) stays 0, and the multi-paint slot
        // stays put when moved down.
        Assert.Equal(PaletteLayout.Pages.Length - 1, PaletteLayout.NextPage(0, -1));
        Assert.Equal(0, PaletteLayout.NextPage(PaletteLayout.Pages.Length - 1, 1));
        Assert.Equal(0, PaletteLayout.Move(0, -1, -1));
        Assert.Equal(2, PaletteLayout.Move(2, 1, 0));
        Assert.Equal(PaletteLayout.MultiPaintSlot, PaletteLayout.Move(PaletteLayout.MultiPaintSlot, 0, 1));
        Assert.Equal(PaletteLayout.RestoreSlot, PaletteLayout.SlotFor(0, 0));
    }

    [Fact]
    public void ReleaseGuardWaitsPastTheClosingFrameForTwoReleasedFrames()
    {
        // The tick at frame 10, the arming frame, is not counted and frame 11 counts one release.
        // The press at 12 resets the count, so the guard is only cleared by the second released
        // frame after it, at 14.
        var guard = new PaletteReleaseGuard();
        guard.Arm(10);
        guard.Tick(10, false);
        guard.Tick(11, false);
        Assert.True(guard.Blocked);
        guard.Tick(12, true);
        guard.Tick(13, false);
        Assert.True(guard.Blocked);
        guard.Tick(14, false);
        Assert.False(guard.Blocked);
    }
}
