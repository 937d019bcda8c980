/*
 * Crafts brushes at two Wood each unless free, checking stock and free slots first, then adds the
 * brushes and spends the Wood against a captured inventory snapshot. Any failure restores the
 * snapshot and returns Failed with the exception. If the restore itself fails, both errors are
 * thrown together.
 */
using System;
namespace NaturalPaintLogic;
internal static class Transactions
{
    internal static Outcome Craft(IBrushInventory inventory, int amount, bool free, out Exception? error)
    {
        error = null; if (amount is < 1 or > 100) throw new ArgumentOutOfRangeException(nameof(amount));
        var cost = free ? 0 : checked(amount * 2); var count = inventory.Count("Wood");
        if (count < cost) return Outcome.MissingResource; if (inventory.FreeSlots < amount) return Outcome.FullInventory;
        var mark = inventory.Capture();
        try
        {
            for (var i = 0; i < amount; i++) if (!inventory.AddBrush()) throw new InvalidOperationException("Inventory rejected brush " + (i + 1));
            if (cost > 0) inventory.Spend("Wood", cost);
            // Re-reads the count to confirm the spend: with 10 Wood and amount 3, exactly 4 must
            // remain.
            if (inventory.Count("Wood") != count - cost) throw new InvalidOperationException("Wood debit did not match the recipe cost");
            return Outcome.Success;
        }
        catch (Exception first)
        {
            try { inventory.Restore(mark); } catch (Exception second) { throw new AggregateException("Craft rollback failed", first, second); }
            error = first; return Outcome.Failed;
        }
    }
}
