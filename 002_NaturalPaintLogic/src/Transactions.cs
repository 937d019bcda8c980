using System;

namespace NaturalPaintLogic
{
    enum Outcome { Success, MissingResource, FullInventory, Failed }

    interface IBrushInventory
    {
        Int32 Count(String resource);
        Int32 FreeSlots { get; }
        Object Capture();
        void Restore(Object snapshot);
        Boolean AddBrush();
        void Spend(String resource, Int32 amount);
    }

    static class Transactions
    {
        internal static Outcome Craft(IBrushInventory inventory, Int32 amount, Boolean free, out Exception error)
        {
            error = null;
            // The 1 to 100 range keeps amount times two far from overflow; checked is a second
            // guard.
            if (amount < 1 || amount > 100) throw new ArgumentOutOfRangeException("amount");
            // Each brush costs two Wood unless free, so five brushes cost ten.
            Int32 cost = free ? 0 : checked(amount * 2), before = inventory.Count("Wood");
            // Resource and space checks happen before the snapshot, so these early returns change
            // nothing.
            if (before < cost) return Outcome.MissingResource;
            if (inventory.FreeSlots < amount) return Outcome.FullInventory;
            Object snapshot = inventory.Capture();
            try
            {
                for (Int32 i = 0; i < amount; i++)
                    if (!inventory.AddBrush()) throw new InvalidOperationException("Inventory rejected brush " + (i + 1));
                if (cost != 0) inventory.Spend("Wood", cost);
                // The Wood total is compared with the count taken before crafting; any other
                // change triggers rollback.
                if (inventory.Count("Wood") != before - cost) throw new InvalidOperationException("Wood debit did not match the recipe cost");
                return Outcome.Success;
            }
            catch (Exception ex)
            {
                // Any failure restores the snapshot; if restore also fails both exceptions
                // propagate together, otherwise the original error is returned through the out
                // parameter.
                try { inventory.Restore(snapshot); }
                catch (Exception rollba) { throw new AggregateException("Craft rollback failed", ex, rollba); }
                error = ex;
                return Outcome.Failed;
            }
        }
    }
}
