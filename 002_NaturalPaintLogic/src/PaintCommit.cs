using System;

namespace NaturalPaintLogic
{
    enum PaintResult { Success, Unchanged, NotOwner, InvalidFinish, WrongMaterial }

    enum PaintMaterial
    {
        Unsupported = 0,
        Wood = 1,
        Stone = 2,
        CoreWood = 3,
        FineWood = 4,
        Darkwood = 5,
        Ashwood = 6,
        YggdrasilWood = 7,
        Timberwood = 8,
        Scalewood = 9,
        Marble = 10,
        Grausten = 11,
        Metal = 12,
        Flametal = 13,
        Crystal = 14,
        Ice = 15,
        Thatch = 16
    }

    interface IPaintStore
    {
        Boolean CanWrite { get; }
        Int32 FinishId { get; set; }
    }

    static class PaintCommit
    {
        /// <summary>
        /// Checks run in a fixed order, so a finish that is both unknown and wrong for the material
        /// reports InvalidFinish, and ownership is tested only for otherwise acceptable finishes.
        /// </summary>
        internal static PaintResult Apply(IPaintStore store, Int32 id, PaintMaterial material)
        {
            if (!Palette.IsValid(id)) return PaintResult.InvalidFinish;
            if (!MaterialRules.Accepts(material, id)) return PaintResult.WrongMaterial;
            if (!store.CanWrite) return PaintResult.NotOwner;
            if (store.FinishId == id) return PaintResult.Unchanged;
            store.FinishId = id;
            // The store is read back after the write; a store that silently drops the value raises
            // instead of reporting Success.
            if (store.FinishId != id) throw new InvalidOperationException("Paint state was not retained");
            return PaintResult.Success;
        }
    }
}
