/*
 * Painted pieces are checked against world events: direct ZDO changes, highlighting, wetness and
 * destruction. The checks also cover the zero-health recovery in PaintDestructionRecovery, the
 * diagnostics key and menu and login handling. Each test starts from WithBrush.
 */
using System.Linq;
using NaturalPaintLogic;
using UnityEngine;
using Xunit;

namespace NaturalPaint.Tests;

public class WorldTests
{
    /// <summary>
    /// The caller owns the returned game and must dispose it; the brush is selected in slot 2 and
    /// two frames have run.
    /// </summary>
    private static TestGame WithBrush()
    {
        var game = new TestGame();
        game.Play("give Paintbrush 1", "build wood_wall wall1 2 0 2", "build piece_chest_wood chest1 -2 0 2", "button Hotbar2", "frames 2");
        return game;
    }
    private static Color Drawn(GameObject piece) => piece.GetComponentsInChildren<Renderer>().Single().DrawnColor(0);
    private static Color Tinted(GameObject piece, int finish) => TestGame.Tinted(piece.GetComponentsInChildren<Renderer>().Single().sharedMaterial.color, finish);

    [Fact]
    public void PaintFollowsStreamingRemoteChangesHighlightsMaterialSwapsAndDestruction()
    {
        using TestGame game = WithBrush();
        // After five frames, the wall built with the trailing 5 draws with finish 5.
        game.Play("build wood_wall w5 4 0 4 5", "frames 5");
        TestGame.Near(Tinted(TestGame.PieceAt(new(4, 0, 4)), 5), Drawn(TestGame.PieceAt(new(4, 0, 4))));
        GameObject wall = TestGame.PieceAt(new(2, 0, 2));
        // The ZDO is changed directly, without the brush, and within a second the renderer follows
        // to finish 7.
        game.Play("set wall1 paint 7", "wait 1");
        TestGame.Near(Tinted(wall, 7), Drawn(wall));
        // A highlight shows the plain shared colour, and the tint comes back a second later.
        game.Play("highlight wall1");
        TestGame.Near(wall.GetComponentsInChildren<Renderer>().Single().sharedMaterial.color, Drawn(wall));
        game.Play("wait 1");
        TestGame.Near(Tinted(wall, 7), Drawn(wall));
        // Making the wall wet leaves the finish drawn.
        game.Play("wet wall1");
        TestGame.Near(Tinted(wall, 7), Drawn(wall));
        // No log line may contain "error" in any case after a painted piece is destroyed.
        game.Play("destroy w5", "wait 1");
        Assert.DoesNotContain(game.Log, line => line.Contains("error", System.StringComparison.OrdinalIgnoreCase));
    }

    [Fact]
    public void StrandedZeroHealthPieceIsRemovedWhenHit()
    {
        using TestGame game = WithBrush();
        // A 50-damage hit on a wall already at zero health removes it and logs the recovery.
        game.Play("set wall1 health 0", "aim wall1", "damage wall1 50");
        Assert.Contains(game.Log, line => line.Contains("[paint.recovery.ok] Removed stranded zero-health object wood_wall(Clone)"));
        Assert.Null(TestGame.PieceAt(new(2, 0, 2)));
    }

    [Fact]
    public void RecoveryRefusesHealthyPiecesOtherAttackersFullContainersAndNestedNetworkObjects()
    {
        using TestGame game = WithBrush();
        WearNTear wall = TestGame.PieceAt(new(2, 0, 2)).GetComponent<WearNTear>();
        // The local player is the attacker in this hit, which the later checks reuse.
        var hit = new HitData { m_damage = new HitData.DamageTypes { m_blunt = 50f }, m_attacker = Player.m_localPlayer.GetZDOID() };
        game.Play("set wall1 health 50");
        Assert.False(PaintDestructionRecovery.TryRecover(wall, hit));
        game.Play("set wall1 health 0", "give Wood 5 chest1", "set chest1 health 0");
        // Recovery is refused for a hit with no attacker, and for a zero-health chest that still
        // holds Wood.
        Assert.False(PaintDestructionRecovery.TryRecover(wall, new HitData { m_damage = hit.m_damage }));
        Assert.False(PaintDestructionRecovery.TryRecover(TestGame.PieceAt(new(-2, 0, 2)).GetComponent<WearNTear>(), hit));
        // A child ZNetView under the wall makes recovery refuse even a valid hit, and the wall is
        // still there.
        var nested = new GameObject("nested"); nested.transform.SetParent(wall.transform, false); nested.AddComponent<ZNetView>();
        Assert.False(PaintDestructionRecovery.TryRecover(wall, hit));
        Assert.NotNull(TestGame.PieceAt(new(2, 0, 2)));
    }

    [Fact]
    public void DiagnosticsKeyWritesStatusPatchOwnersAndTheAimedPiece()
    {
        using TestGame game = WithBrush();
        // F10 logs status, the patch owners of DoCrafting, and the aimed chest's material and
        // renderer.
        game.Play("aim chest1", "key F10");
        Assert.Contains(game.Log, line => line.Contains("[status] version=1.6.15; ready=True;"));
        Assert.Contains(game.Log, line => line.Contains("[status.patches] DoCrafting owners=valheim.paintyourbuild"));
        Assert.Contains(game.Log, line => line.Contains("[paint.target] piece_chest_wood(Clone); material=Wood"));
        Assert.Contains(game.Log, line => line.Contains("[paint.material] renderer=model; material=chest_wood"));
    }

    [Fact]
    public void GameMenuTakesOverFromThePaletteAndLoginLeavesTheBrushUnequipped()
    {
        using TestGame game = WithBrush();
        game.Play("key P");
        Assert.True(NaturalPaintPlugin.PaletteOpen);
        // Escape closes the palette and opens the game menu instead.
        game.Play("key Escape");
        Assert.False(NaturalPaintPlugin.PaletteOpen);
        Assert.True(Menu.IsVisible());
        // After a relog the brush is still in the inventory but is not equipped, and the right
        // hand is empty.
        game.Play("relog");
        ItemDrop.ItemData brush = Assert.Single(Player.m_localPlayer.GetInventory().GetAllItems(), NaturalPaintPlugin.IsBrush);
        Assert.False(brush.m_equipped);
        Assert.Null(Player.m_localPlayer.RightItem);
    }
}
