/*
 * Startup is checked through Chainloader: the ready flag, the patch count log, the config
 * defaults, and the brush and recipe registration in ObjectDB, including after the database is
 * copied again.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace NaturalPaint.Tests;

public class StartupTests
{
    [Fact]
    public void LoaderStartsThePluginWithEveryPatchAndWritesTheConfig()
    {
        using var game = new TestGame();
        game.Play("frames 2");
        Assert.True(NaturalPaintPlugin.Ready);
        Assert.Contains(game.Log, line => line.Contains($"[patches.ok] {NaturalPaintPlugin.ExpectedPatchCount} methods patched"));
        string config = File.ReadAllText(game.ConfigPath);
        Assert.Contains("Range50mUpgradeApplied = true", config);
        Assert.Contains("SelectedFinish = 2", config);
    }

    [Fact]
    public void BrushAndRecipeAreRegisteredWhenTheWorldLoadsAndAgainAfterAReload()
    {
        using var game = new TestGame();
        game.Play("frames 2");
        ObjectDB db = ObjectDB.instance;
        GameObject brush = NaturalPaintPlugin.BrushPrefab;
        // m_itemByHash is private, so it is read through Harmony's AccessTools to check hash
        // lookups.
        var byHash = (Dictionary<int, GameObject>)AccessTools.Field(typeof(ObjectDB), "m_itemByHash").GetValue(db);
        Assert.Same(brush, byHash[NaturalPaintPlugin.BrushPrefabName.GetStableHashCode()]);
        // The legacy hash must resolve to the same prefab in both the item table and ZNetScene.
        Assert.Same(brush, byHash[NaturalPaintPlugin.LegacyBrushHash]);
        Assert.Same(brush, ZNetScene.instance.GetPrefab(NaturalPaintPlugin.LegacyBrushHash));
        Recipe recipe = Assert.Single(db.m_recipes, NaturalPaintPlugin.IsBrushRecipe);
        Assert.Equal(("Wood", 2), (recipe.m_resources.Single().m_resItem.name, recipe.m_resources.Single().m_amount));
        Assert.Equal(("$piece_workbench", 1), (recipe.m_craftingStation.m_name, recipe.m_minStationLevel));
        ItemDrop.ItemData item = brush.GetComponent<ItemDrop>().m_itemData;
        Assert.Equal("NaturalPaintIcon", item.GetIcon().texture.name);
        Assert.False(item.HavePrimaryAttack());

        // A world reload copies the menu's database, which does not hold the brush.
        var menu = new GameObject("MenuObjectDB"); menu.SetActive(false);
        var menuDb = menu.AddComponent<ObjectDB>(); menuDb.m_items.AddRange(db.m_items.Where(i => i != brush));
        // After copying a database without the brush, the brush and its recipe each appear exactly
        // once: it is added back, not duplicated.
        db.CopyOtherDB(menuDb);
        Assert.Single(db.m_items, i => i == brush);
        Assert.Single(db.m_recipes, NaturalPaintPlugin.IsBrushRecipe);
        // The registration log now counts three, so the copy ran another registration.
        Assert.Equal(3, game.Log.Count(line => line.Contains("[register.ok]")));
    }
}
