/*
 * Checks the Paintbrush recipe in a scripted game, then the crafting transaction and the
 * compatibility helper on small hand-made types. The game test uses the default world's workbench
 * and 20 Wood: it learns the recipe, crafts one brush, then checks the inventory, the stats and
 * the refusal away from the bench. FakeInventory implements IBrushInventory with switches that
 * make Transactions.Craft meet a rejected brush, an over-debit or a failing restore, and the
 * asserts check that its counters were put back from the snapshot. Item, Profile, Stat and Vars
 * are passed to CraftCompatibility, which reads and calls their members, while BareProfile has
 * none of them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NaturalPaintLogic;
using Xunit;

namespace NaturalPaint.Tests;

public class CraftingTests
{
    [Fact]
    public void BrushRecipeIsLearnedAtTheWorkbenchAndCraftedForTwoWood()
    {
        using var game = new TestGame();
        game.Play("use workbench", "wait 1");
        Assert.True(Player.m_localPlayer.IsRecipeKnown("Paintbrush"));
        game.Play("craft Paintbrush 1");
        Inventory inventory = Player.m_localPlayer.GetInventory();
        // 20 Wood from the default world, minus the 2 the recipe costs.
        Assert.Equal(18, inventory.CountItems("Wood"));
        Assert.Single(inventory.GetAllItems(), NaturalPaintPlugin.IsBrush);
        PlayerProfile profile = Game.instance.GetPlayerProfile();
        // Crafting one brush adds 1 to CraftsOrUpgrades.
        Assert.Equal(1f, profile.m_playerStats[PlayerStatType.CraftsOrUpgrades]);
        // At (0, 0, -30) the player is far from the workbench built at (0, 0, 3), so crafting is
        // refused.
        Assert.Contains("Use a workbench to craft the Paintbrush.", game.Play("goto 0 0 -30", "craft Paintbrush 1"));
    }

    /// <summary>An inventory of Wood and brushes whose faults the tests choose.</summary>
    private sealed class FakeInventory : IBrushInventory
    {
        /// <summary>
        /// RejectAt −1 never equals Brushes, which only grows from 0, so by default every brush is
        /// accepted; ExtraDebit is added to each Spend.
        /// </summary>
        internal int Wood, Brushes, Slots, RejectAt = -1, ExtraDebit;
        internal bool FailRestore;
        public int Count(string resource) => Wood;
        public int FreeSlots => Slots;
        /// <summary>
        /// The snapshot is the three counters as a tuple, and Restore unboxes that same shape.
        /// </summary>
        public object Capture() => (Wood, Brushes, Slots);
        public void Restore(object snapshot)
        {
            if (FailRestore) throw new InvalidOperationException("restore failed");
            (Wood, Brushes, Slots) = ((int, int, int))snapshot;
        }
        /// <summary>
        /// Each accepted brush takes one slot.
        /// </summary>
        public bool AddBrush() { if (Brushes == RejectAt) return false; Brushes++; Slots--; return true; }
        public void Spend(string resource, int amount) => Wood -= amount + ExtraDebit;
    }

    [Fact]
    public void CraftRefusesWhatCannotBePaidOrStored()
    {
        var poor = new FakeInventory { Wood = 9, Slots = 10 };
        // 5 brushes at 2 Wood need 10, but only 9 are held, so the craft is refused while the
        // third argument is false; with it true the craft succeeds and Wood stays 9.
        Assert.Equal(Outcome.MissingResource, Transactions.Craft(poor, 5, false, out _));
        Assert.Equal(Outcome.Success, Transactions.Craft(poor, 5, true, out _));
        Assert.Equal((9, 5), (poor.Wood, poor.Brushes));
        // 2 brushes need 2 slots, but only 1 is free.
        Assert.Equal(Outcome.FullInventory, Transactions.Craft(new FakeInventory { Wood = 20, Slots = 1 }, 2, false, out _));
        // A count of 101 throws instead of returning an outcome.
        Assert.Throws<ArgumentOutOfRangeException>(() => Transactions.Craft(poor, 101, true, out _));
    }

    [Fact]
    public void CraftRollsBackARejectedBrushOrAWrongDebitAndThrowsWhenTheRollbackFails()
    {
        var rejecting = new FakeInventory { Wood = 20, Slots = 10, RejectAt = 1 };
        // RejectAt 1 accepts the first brush and rejects the second; Craft reports Failed with an
        // InvalidOperationException, and the snapshot brings back 20 Wood, 0 brushes and 10 slots.
        Assert.Equal(Outcome.Failed, Transactions.Craft(rejecting, 3, false, out Exception rejected));
        Assert.IsType<InvalidOperationException>(rejected);
        Assert.Equal((20, 0, 10), (rejecting.Wood, rejecting.Brushes, rejecting.Slots));

        var overcharging = new FakeInventory { Wood = 20, Slots = 10, ExtraDebit = 1 };
        // Each Spend takes one Wood too many, so Craft reports Failed and the Wood returns to 20.
        Assert.Equal(Outcome.Failed, Transactions.Craft(overcharging, 2, false, out _));
        Assert.Equal((20, 0), (overcharging.Wood, overcharging.Brushes));

        // The first brush is rejected and the restore then throws, so Craft throws an
        // AggregateException that holds two exceptions.
        var broken = new FakeInventory { Wood = 20, Slots = 10, RejectAt = 0, FailRestore = true };
        var error = Assert.Throws<AggregateException>(() => Transactions.Craft(broken, 1, false, out _));
        Assert.Equal(2, error.InnerExceptions.Count);
    }

    private sealed class Item { public bool m_cheated = false; }
    private enum Stat { CraftsOrUpgrades, Crafts }
    private static class Vars { public static int s_cheated = 42; }
    private sealed class Profile
    {
        public static bool s_bypassCheatChecks;
        public readonly List<string> Calls = new();
        public void IncrementStat(Stat stat, float amount, bool cheated) => Calls.Add($"{stat} {amount} {cheated}");
        public void IncrementStatItemCraft(string item, int amount, bool cheated) => Calls.Add($"{item} {amount} {cheated}");
    }
    private sealed class BareProfile { }

    [Fact]
    public void CheatedFlagIsStickyAndTheBypassSwitchStopsNewFlags()
    {
        var compatibility = new CraftCompatibility(typeof(Item), typeof(Profile), typeof(Stat), typeof(Vars), null);
        // StationCheatedKey is read from Vars.s_cheated.
        Assert.Equal(42, compatibility.StationCheatedKey);
        var item = new Item();
        // Once a call with the last argument true has marked the item, a later call with false
        // still reports it as marked.
        Assert.False(compatibility.SetItemMetadata(item, false, false, false));
        Assert.True(compatibility.SetItemMetadata(item, false, false, true));
        Assert.True(compatibility.SetItemMetadata(item, false, false, false));
        try
        {
            // The switch is a static field, so finally resets it for the other tests.
            Profile.s_bypassCheatChecks = true;
            // With the bypass set, a fresh item is not marked even when every flag is true.
            Assert.False(compatibility.SetItemMetadata(new Item(), true, true, true));
        }
        finally { Profile.s_bypassCheatChecks = false; }
    }

    [Fact]
    public void CraftStatsCountOncePerCraftAndByAmountAndMissingMembersAreSkipped()
    {
        var compatibility = new CraftCompatibility(typeof(Item), typeof(Profile), typeof(Stat), typeof(Vars), null);
        var profile = new Profile();
        compatibility.RecordCraft(profile, "Paintbrush", 3, true);
        // One call records three stats: CraftsOrUpgrades once with 1, then Crafts and the item
        // name, each with the amount 3.
        Assert.Equal(new[] { "CraftsOrUpgrades 1 True", "Crafts 3 True", "Paintbrush 3 True" }, profile.Calls);

        // With none of the members present, HasItemFlag is false, the key is null, SetItemMetadata
        // returns false, and RecordCraft returns without throwing.
        var bare = new CraftCompatibility(typeof(BareProfile), typeof(BareProfile), null, null, null);
        Assert.False(bare.HasItemFlag);
        Assert.Null(bare.StationCheatedKey);
        Assert.False(bare.SetItemMetadata(new Item(), true, true, true));
        bare.RecordCraft(new BareProfile(), "Paintbrush", 1, false);
    }
}
