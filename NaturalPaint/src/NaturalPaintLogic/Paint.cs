using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using PaintFixtureSupport;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

namespace NaturalPaintLogic
{
    internal enum PaintResult { Success, Unchanged, NotOwner, InvalidFinish, WrongMaterial }
    internal enum Outcome { Success, MissingResource, FullInventory, Failed }
    /// <summary>
    /// The value order must stay the same as PaintFixtureSupport.PaintMaterial. Kinds pass between
    /// the two as int, and Unsupported must stay 0. None is the rules' name for that same 0 value,
    /// so a label without a known kind reaches the support and renderer fallbacks.
    /// </summary>
    internal enum PaintMaterial { Unsupported, Wood, Stone, CoreWood, FineWood, Darkwood, Ashwood, YggdrasilWood, Timberwood, Scalewood, Marble, Grausten, Metal, Flametal, Crystal, Ice, Thatch, None = Unsupported }
    internal interface IPaintStore { bool CanWrite { get; } int FinishId { get; set; } }
    internal interface IBrushInventory { int Count(string resource); int FreeSlots { get; } object Capture(); void Restore(object snapshot); bool AddBrush(); void Spend(string resource, int amount); }
}

namespace PaintFixtureSupport
{
    internal enum PaintMaterial { Unsupported, Wood, Stone, CoreWood, FineWood, Darkwood, Ashwood, YggdrasilWood, Timberwood, Scalewood, Marble, Grausten, Metal, Flametal, Crystal, Ice, Thatch }
}
