/*
 * Drives a scripted game through TestGame command strings to check batch painting in the running
 * mod, then calls the connectivity and rule classes directly. Each game test starts from the House
 * layout and acts through key presses, clicks and aiming. It reads results from the log, from the
 * text returned by Play, or from the paint value TestGame.SavedPaint reports at a piece's
 * position. The last two tests need no game and check BuildingConnectivity's stepwise search and
 * the numeric rules of BatchPaintRules and BuildingClearRules.
 */
using System;
using System.Linq;
using NaturalPaintLogic;
using UnityEngine;
using Xunit;

namespace NaturalPaint.Tests;

public class BatchTests
{
    /// <summary>Two touching painted floors, a touching stone wall, two unpainted floors and a wall apart.</summary>
    private static TestGame House()
    {
        var game = new TestGame();
        game.Play("give Paintbrush 1", "build wood_floor f1 0 0 -6", "build wood_floor f2 2 0 -6", "build wood_floor fA 0 0 -4", "build wood_floor fB 2 0 -4",
            "build stone_wall_2x1 s1 4 0 -6", "build wood_wall wA -3 0 -3", "set f1 paint 1", "set f2 paint 3", "set s1 paint 16", "set wA paint 1", "button Hotbar2", "goto 1 0 -2.5");
        return game;
    }

    [Fact]
    public void ClearHouseColoursClearsOnlyTheConnectedPiecesOfTheAimedMaterial()
    {
        using TestGame game = House();
        // The first run is closed with Escape twice, so the second, identical run checks that the
        // palette and the clear preview open again after a cancel.
        game.Play("aim f1", "key P", "click Clear house colours", "wait 1", "key Escape", "frames 2", "key Escape", "wait 0.5");
        game.Play("aim f1", "key P", "click Clear house colours", "wait 1");
        Assert.Contains(game.Log, line => line.Contains("[paint.batch.preview] material=Wood; selected=2"));
        Assert.Contains("Clear: 2 changed, 0 skipped, 0 stopped. Undo remaining: 2.", game.Play("key Return", "wait 1"));
        // Order is f1, f2, s1, wA: the two wood floors are cleared, the stone wall keeps 16
        // because it is not of the aimed material, and the wall standing apart keeps 1.
        Assert.Equal((0, 0, 16, 1), (TestGame.SavedPaint(new(0, 0, -6)), TestGame.SavedPaint(new(2, 0, -6)), TestGame.SavedPaint(new(4, 0, -6)), TestGame.SavedPaint(new(-3, 0, -3))));
    }

    [Fact]
    public void MultiPaintAppliesTheFinishToTheSelectedPiecesOnly()
    {
        using TestGame game = House();
        game.Play("key P", "click Multi-paint", "wait 0.5", "aim fA", "button Attack", "aim fB", "wait 0.5", "button Attack");
        // The stone wall is refused with a message, while fA and fB stay selected.
        Assert.Contains("This finish cannot paint Stone.", game.Play("aim s1", "wait 0.5", "button Attack"));
        // Edit selection, then aiming at fB and attacking again, takes fB out, so only fA is
        // painted on the final Return.
        game.Play("wait 0.5", "key Return", "click Edit selection", "aim fB", "wait 0.5", "button Attack", "wait 0.5", "key Return", "wait 0.5", "key Return", "wait 1");
        // fA ends with finish 2, fB stays unpainted and s1 keeps 16.
        Assert.Equal((2, 0, 16), (TestGame.SavedPaint(new(0, 0, -4)), TestGame.SavedPaint(new(2, 0, -4)), TestGame.SavedPaint(new(4, 0, -6))));
    }

    [Fact]
    public void UndoRestoresTheLastBatchAfterConfirmation()
    {
        using TestGame game = House();
        game.Play("aim f1", "key P", "click Clear house colours", "wait 1", "key Return", "wait 1");
        game.Play("key P", "click Undo last batch", "wait 0.5");
        // Opening Undo only asks for confirmation, so both floors are still cleared until Confirm
        // is clicked.
        Assert.Equal((0, 0), (TestGame.SavedPaint(new(0, 0, -6)), TestGame.SavedPaint(new(2, 0, -6))));
        Assert.Contains("Restore: 2 changed", game.Play("click Confirm", "wait 1"));
        // The paints 1 and 3 that House set come back.
        Assert.Equal((1, 3), (TestGame.SavedPaint(new(0, 0, -6)), TestGame.SavedPaint(new(2, 0, -6))));
    }

    [Fact]
    public void ClearNeedsAnAimedPiece()
    {
        using TestGame game = House();
        // Turning the view with "mouse 0 80" leaves no piece aimed, so the clear action shows the
        // hint text instead of a preview.
        game.Play("mouse 0 80", "key P", "click Clear house colours");
        Assert.Contains(UnityEngine.Object.FindObjectsByType<TMPro.TMP_Text>(FindObjectsSortMode.None), text => text.text == "Aim at a house wall or floor, then reopen the palette");
    }

    /// <summary>
    /// Cube with edge size and its low corner at (x, y, z); the constructor gets the low corner
    /// first and then the high one.
    /// </summary>
    private static BuildingBox Box(float x, float y, float z, float size = 1f) => new(x, y, z, x + size, y + size, z + size);

    [Fact]
    public void ConnectivityFindsTouchingBoxesAcrossCellsAndStepsAndRejectsBadBoxes()
    {
        var graph = new BuildingConnectivity();
        // Along x, seed spans -1.5 to -0.5, touching spans -0.4 to 0.6 and wide spans 0.7 to 30,
        // so gaps of 0.1 still join them, while far starts 1.2 past wide and stays out.
        int seed = graph.Add(Box(-1.5f, 0, 0));
        int touching = graph.Add(Box(-.4f, 0, 0));
        int wide = graph.Add(new BuildingBox(.7f, 0, 0, 30f, 1f, 1f));
        int far = graph.Add(Box(31.2f, 0, 0));
        // Rejected: a box whose x minimum exceeds its maximum, one with a NaN coordinate, and a
        // cube 100 units on a side.
        Assert.Throws<InvalidOperationException>(() => graph.Add(new BuildingBox(1, 1, 1, 0, 2, 2)));
        Assert.Throws<InvalidOperationException>(() => graph.Add(new BuildingBox(float.NaN, 0, 0, 1, 1, 1)));
        Assert.Throws<InvalidOperationException>(() => graph.Add(new BuildingBox(0, 0, 0, 100, 100, 100)));
        graph.Start(seed);
        int steps = 0;
        while (!graph.Complete) { graph.Step(); steps++; }
        // More than three steps shows that the search is spread over several Step calls rather
        // than done in Start.
        Assert.True(steps > 3);
        Assert.Equal(new[] { seed, touching, wide }, graph.Selected);
        // Starting from far, stepping once, then starting again from seed checks that Start drops
        // the partial search: the result matches the first run and leaves out far.
        graph.Start(far);
        graph.Step();
        graph.Start(seed);
        while (!graph.Complete) graph.Step();
        Assert.Equal(new[] { seed, touching, wide }, graph.Selected);
        Assert.DoesNotContain(far, graph.Selected);
    }

    [Fact]
    public void BatchRulesMatchMaterialsScopeOpacityAndChanges()
    {
        Assert.False(BatchPaintRules.SameClearMaterial(PaintMaterial.None, PaintMaterial.None));
        Assert.True(BatchPaintRules.SameClearMaterial(PaintMaterial.Stone, PaintMaterial.Stone));
        // Opacity gives the first value .5 for 91 with the flag set, the second value .2 for 2
        // without it, and -1 for 0 even with the flag.
        Assert.Equal(.5f, BatchPaintRules.Opacity(91, true, .5f, .2f));
        Assert.Equal(.2f, BatchPaintRules.Opacity(2, false, .5f, .2f));
        Assert.Equal(-1f, BatchPaintRules.Opacity(0, true, .5f, .2f));
        // The arguments are squares: 64*64 is in scope, while one more than that is out when the
        // second argument is zero.
        Assert.True(BatchPaintRules.InScope(64f * 64f, 96f * 96f));
        Assert.False(BatchPaintRules.InScope(64f * 64f + 1f, 0f));
        // Changed is false from 0 to -1 and true from 0 to .5; Matches(2, -1, 2, .5) is false even
        // though both first values are 2.
        Assert.False(BuildingClearRules.Changed(0, -1f));
        Assert.True(BuildingClearRules.Changed(0, .5f));
        Assert.False(BuildingClearRules.Matches(2, -1f, 2, .5f));
    }
}
