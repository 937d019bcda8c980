using System;
using System.Collections.Generic;

namespace NaturalPaintLogic
{
    static class PaletteLayout
    {
        internal const Int32 Columns = 3;
        internal const Int32 SwatchesPerPage = 15;
        internal const Int32 SlotCount = 21;
        internal const Int32 RestoreSlot = 15, CopySlot = 16, CloseSlot = 17;
        internal const Int32 ClearBuildingSlot = 18, UndoBuildingSlot = 19, MultiPaintSlot = 20;
        internal static readonly PaintMaterial[] Materials = {
            PaintMaterial.Wood, PaintMaterial.Thatch, PaintMaterial.CoreWood,
            PaintMaterial.Stone, PaintMaterial.Metal, PaintMaterial.Crystal,
            PaintMaterial.Darkwood, PaintMaterial.YggdrasilWood, PaintMaterial.Marble,
            PaintMaterial.Ashwood, PaintMaterial.Grausten, PaintMaterial.Flametal,
            PaintMaterial.Timberwood, PaintMaterial.Scalewood, PaintMaterial.Ice
        };
        internal static readonly Int32[][] Pages = BuildPages();
        static Int32[][] BuildPages()
        {
            // One page per entry in Materials, in that order, so page indexes follow the array
            // rather than the enum values.
            Int32[][] pages = new Int32[Materials.Length][];
            for (Int32 p = 0; p < Materials.Length; p++)
            {
                List<Int32> ids = new List<Int32>();
                foreach (Finish f in Palette.All)
                    if (f.Group == Materials[p].ToString() ||
                        (Materials[p] == PaintMaterial.Wood && f.Group == "FineWood")) ids.Add(f.Id);
                // Each page must hold whole sets of fifteen, e.g. 30 finishes give two sets; an
                // empty or ragged page fails at type initialisation.
                if (ids.Count == 0 || ids.Count % SwatchesPerPage != 0)
                    throw new InvalidOperationException("Colour sets need fifteen finishes");
                pages[p] = ids.ToArray();
            }
            return pages;
        }
        internal static Int32 PageFor(Int32 finish)
        {
            for (Int32 i = 0; i < Materials.Length; i++)
                if (Materials[i].ToString() == Palette.Get(finish).Group) return i;
            // Finishes whose group matches no material fall back to the first page.
            return 0;
        }
        internal static Int32 PageFor(PaintMaterial material)
        {
            return material == PaintMaterial.FineWood ? 0 : Math.Max(0, Array.IndexOf(Materials, material));
        }
        internal static Int32 SetCount(Int32 page) { return Pages[page].Length / SwatchesPerPage; }
        internal static Int32 SetFor(Int32 page, Int32 finish)
        {
            // An unknown finish counts as index zero, so it lands in the first set.
            return Math.Max(0, Array.IndexOf(Pages[page], finish)) / SwatchesPerPage;
        }
        internal static Int32 FinishAt(Int32 page, Int32 set, Int32 slot) { return Pages[page][set * SwatchesPerPage + slot]; }
        /// <summary>
        /// Double modulo keeps the result non-negative, e.g. page 0 with delta -1 over 15 pages
        /// gives 14.
        /// </summary>
        internal static Int32 NextPage(Int32 page, Int32 delta) { return ((page + delta) % Pages.Length + Pages.Length) % Pages.Length; }
        internal static Int32 SlotFor(Int32 page, Int32 finish)
        {
            // Finish zero maps to the restore button rather than a swatch.
            if (finish == 0) return RestoreSlot;
            Int32 index = Array.IndexOf(Pages[page], finish);
            return index < 0 ? 0 : index % SwatchesPerPage;
        }
        internal static Int32 Move(Int32 slot, Int32 dx, Int32 dy)
        {
            // Slots form a grid three wide and seven rows deep; rows 0 to 4 are swatches, rows 5
            // and 6 the six buttons.
            Int32 row = slot / Columns, col = slot % Columns;
            row = Math.Max(0, Math.Min(6, row + dy));
            col = Math.Max(0, Math.Min(Columns - 1, col + dx));
            // The clamp to row six already bounds the slot at 20, so the last Min only guards that
            // limit.
            return Math.Min(MultiPaintSlot, row * Columns + col);
        }
    }
}
