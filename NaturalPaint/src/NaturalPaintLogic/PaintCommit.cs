/*
 * Checks a finish change in a fixed order: the finish must be known, the material must accept it,
 * and the store must be writable. It then writes the finish and reads it back to confirm the
 * write.
 */
using System;
namespace NaturalPaintLogic;
internal static class PaintCommit
{
    internal static PaintResult Apply(IPaintStore store, int id, PaintMaterial material)
    {
        if (!Palette.IsValid(id)) return PaintResult.InvalidFinish;
        if (!MaterialRules.Accepts(material, id)) return PaintResult.WrongMaterial; if (!store.CanWrite) return PaintResult.NotOwner;
        if (store.FinishId == id) return PaintResult.Unchanged;
        store.FinishId = id; if (store.FinishId != id) throw new InvalidOperationException("Paint state was not retained");
        return PaintResult.Success;
    }
}
