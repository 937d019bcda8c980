/*
 * Groups the palette's finishes into one page per material, each page a whole number of
 * fifteen-swatch sets. It maps between finishes, pages, sets and slots on a three-column grid
 * whose last six slots are action buttons. PaletteReleaseGuard separately waits for a held input
 * to be released after the palette closes.
 */
using System;
using System.Collections.Generic;
namespace NaturalPaintLogic;
internal static class PaletteLayout
{
    internal const int Columns = 3, SwatchesPerPage = 15;
    /// <summary>
    /// Slots 0–14 are swatches and 15–20 are the buttons, so the grid has seven rows.
    /// </summary>
    internal const int SlotCount = 21, RestoreSlot = 15, CopySlot = 16, CloseSlot = 17, ClearBuildingSlot = 18, UndoBuildingSlot = 19, MultiPaintSlot = 20;
    internal static readonly PaintMaterial[] Materials = [PaintMaterial.Wood, PaintMaterial.Thatch, PaintMaterial.CoreWood, PaintMaterial.Stone, PaintMaterial.Metal, PaintMaterial.Crystal, PaintMaterial.Darkwood, PaintMaterial.YggdrasilWood, PaintMaterial.Marble, PaintMaterial.Ashwood, PaintMaterial.Grausten, PaintMaterial.Flametal, PaintMaterial.Timberwood, PaintMaterial.Scalewood, PaintMaterial.Ice];
    internal static readonly int[][] Pages = BuildPages();
    private static int[][] BuildPages()
    {
        var result = new int[Materials.Length][];
        for (var page = 0; page < Materials.Length; page++)
        {
            var ids = new List<int>();
            // The Wood page also collects FineWood finishes, which have no page of their own.
            foreach (var finish in Palette.All) if (finish.Group == Materials[page].ToString() || (Materials[page] == PaintMaterial.Wood && finish.Group == "FineWood")) ids.Add(finish.Id);
            // This runs in the static initialiser, so a bad set count makes the type fail to load.
            if (ids.Count == 0 || (ids.Count % SwatchesPerPage) != 0) throw new InvalidOperationException("Colour sets need fifteen finishes");
            result[page] = ids.ToArray();
        }
        return result;
    }
    internal static int PageFor(int finish)
    {
        // Groups that match no material, including FineWood, fall back to page 0, the Wood page.
        for (var i = 0; i < Materials.Length; i++) if (Materials[i].ToString() == Palette.Get(finish).Group) return i; return 0;
    }
    internal static int PageFor(PaintMaterial material) => material == PaintMaterial.FineWood ? 0 : Math.Max(0, Array.IndexOf(Materials, material));
    internal static int SetCount(int page) => Pages[page].Length / SwatchesPerPage;
    internal static int SetFor(int page, int finish) => Math.Max(0, Array.IndexOf(Pages[page], finish)) / SwatchesPerPage;
    internal static int FinishAt(int page, int set, int slot) => Pages[page][set * SwatchesPerPage + slot];
    /// <summary>
    /// Wraps negative remainders: with 15 pages, page 0 and delta -1 give -1, which becomes 14.
    /// </summary>
    internal static int NextPage(int page, int delta) => (page + delta) % Pages.Length is var p && p < 0 ? p + Pages.Length : p;
    /// <summary>
    /// Finish 0 maps to the restore button, and a finish that is not on the page maps to slot 0.
    /// </summary>
    internal static int SlotFor(int page, int finish)
        => finish == 0 ? RestoreSlot : Array.IndexOf(Pages[page], finish) is var i && i >= 0 ? i % SwatchesPerPage : 0;
    internal static int Move(int slot, int dx, int dy)
    {
        var row = slot / Columns; var column = slot % Columns;
        row = Math.Max(0, Math.Min(6, row + dy));
        column = Math.Max(0, Math.Min(2, column + dx));
        return Math.Min(MultiPaintSlot, row * Columns + column);
    }
}
internal sealed class PaletteReleaseGuard
{
    private int _closedFrame = 0; private int _neutralFrame = -1;
    internal bool Blocked { get; private set; }
    internal void Arm(int frame) { Blocked = true; _closedFrame = frame; _neutralFrame = -1; }
    internal void Reset() { Blocked = false; _neutralFrame = -1; }
    /// <summary>
    /// Unblocks only after two separate released frames that follow the closing frame; any held
    /// frame restarts the wait.
    /// </summary>
    internal void Tick(int frame, bool held)
    {
        if (!Blocked || frame <= _closedFrame) return;
        if (held) { _neutralFrame = -1; return; }
        if (_neutralFrame < 0) { _neutralFrame = frame; return; }
        if (frame > _neutralFrame) Reset();
    }
}
