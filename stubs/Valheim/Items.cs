// Stand-in for the game's items and crafting: the object database, item prefabs and their data,
// recipes, inventories saved through packages, crafting stations, containers, the game session and
// the player profile's stats.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new();
    public List<Recipe> m_recipes = new();
    private readonly Dictionary<int, GameObject> m_itemByHash = new();
    private readonly Dictionary<ItemDrop.ItemData.SharedData, GameObject> m_itemByData = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { instance = this; UpdateRegisters(); }
    /// <summary>A world reload: takes the other database's items and recipes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other) { m_items = new List<GameObject>(other.m_items); m_recipes = new List<Recipe>(other.m_recipes); UpdateRegisters(); }
    private void UpdateRegisters()
    {
        m_itemByHash.Clear(); m_itemByData.Clear();
        foreach (GameObject item in m_items)
        {
            m_itemByHash[item.name.GetStableHashCode()] = item;
            ItemDrop drop = item.GetComponent<ItemDrop>();
            if (drop) m_itemByData[drop.m_itemData.m_shared] = item;
        }
    }
    public GameObject GetItemPrefab(string name) => m_itemByHash.TryGetValue(name.GetStableHashCode(), out GameObject item) ? item : null;
}

[Serializable]
public class Attack { public string m_attackAnimation = ""; }

public class PieceTable : MonoBehaviour { public List<GameObject> m_pieces = new(); }

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();

    [Serializable]
    public class ItemData
    {
        public enum ItemType { Material = 1, Tool = 19 }
        public enum AnimationState { OneHanded = 1 }

        [Serializable]
        public class SharedData
        {
            public string m_name = "", m_description = "", m_dlc = "";
            public ItemType m_itemType;
            public AnimationState m_animationState;
            public int m_maxStackSize = 1, m_maxQuality = 1, m_variants;
            public float m_weight = 1f, m_maxDurability = 100f, m_equipDuration = .2f, m_attackForce;
            public bool m_useDurability;
            public PieceTable m_buildPieces;
            public Attack m_attack = new(), m_secondaryAttack = new();
            public Sprite[] m_icons = Array.Empty<Sprite>();
        }

        public SharedData m_shared = new();
        public GameObject m_dropPrefab;
        public int m_stack = 1, m_quality = 1, m_variant, m_worldLevel;
        public float m_durability = 100f;
        public bool m_equipped, m_cheated;
        public long m_crafterID;
        public string m_crafterName = "";
        public Vector2i m_gridPos;

        public ItemData Clone() => (ItemData)MemberwiseClone();
        public Sprite GetIcon() => m_shared.m_icons.Length == 0 ? null : m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)];
        public bool HavePrimaryAttack() => !string.IsNullOrEmpty(m_shared.m_attack?.m_attackAnimation);
        public bool HaveSecondaryAttack() => !string.IsNullOrEmpty(m_shared.m_secondaryAttack?.m_attackAnimation);
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1, m_minStationLevel = 1;
    public bool m_enabled = true, m_noCraftOnlyUpgrade, m_requireOnlyOneIngredient;
    public CraftingStation m_craftingStation, m_repairStation;
    public Piece.Requirement[] m_resources = Array.Empty<Piece.Requirement>();
}

public class Inventory
{
    private readonly int m_width, m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new();
    public Action m_onChanged;
    /// <summary>
    /// The name and background sprite are ignored here and only the grid size is kept, unlike the
    /// game's inventory, which stores both.
    /// </summary>
    public Inventory(string name, Sprite bkg, int w, int h) { m_width = w; m_height = h; }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
        => m_inventory.Where(i => i.m_shared.m_name == name && (quality < 0 || i.m_quality == quality)).Sum(i => i.m_stack);

    /// <summary>Fills matching stacks first, then the first free cells row by row.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        int left = item.m_stack;
        foreach (ItemDrop.ItemData stack in m_inventory.Where(i => i != item && i.m_shared.m_name == item.m_shared.m_name && i.m_quality == item.m_quality && i.m_stack < i.m_shared.m_maxStackSize))
        {
            int moved = Math.Min(left, stack.m_shared.m_maxStackSize - stack.m_stack);
            stack.m_stack += moved; left -= moved;
            if (left == 0) { Changed(); return true; }
        }
        int needed = (left + item.m_shared.m_maxStackSize - 1) / item.m_shared.m_maxStackSize;
        if (needed > GetEmptySlots()) { item.m_stack = left; Changed(); return false; }
        bool first = true;
        while (left > 0)
        {
            ItemDrop.ItemData part = first ? item : item.Clone();
            part.m_stack = Math.Min(left, item.m_shared.m_maxStackSize); left -= part.m_stack;
            part.m_gridPos = FreeCell();
            m_inventory.Add(part); first = false;
        }
        Changed();
        return true;
    }
    private Vector2i FreeCell()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }
    public bool RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (ItemDrop.ItemData item in m_inventory.Where(i => i.m_shared.m_name == name && (itemQuality < 0 || i.m_quality == itemQuality)).OrderBy(i => i.m_stack).ToList())
        {
            int taken = Math.Min(amount, item.m_stack);
            item.m_stack -= taken; amount -= taken;
            if (item.m_stack == 0) m_inventory.Remove(item);
            if (amount == 0) break;
        }
        Changed();
        return amount == 0;
    }

    /// <summary>
    /// Both flags are ignored and only m_onChanged is raised. The game's inventory also recomputes
    /// its total weight when it changes.
    /// </summary>
    private void Changed(bool updateWeight = true, bool updateEquipment = true) => m_onChanged?.Invoke();

    /// <summary>Writes the current format: the version, the item count, then each item by its prefab name.</summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write((int)global::Version.Item.ShortCount);
        pkg.Write((ushort)m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_stack); pkg.Write(item.m_durability); pkg.Write(item.m_gridPos.x); pkg.Write(item.m_gridPos.y);
            pkg.Write(item.m_equipped); pkg.Write(item.m_quality); pkg.Write(item.m_variant); pkg.Write(item.m_crafterID); pkg.Write(item.m_crafterName);
            pkg.Write(item.m_worldLevel); pkg.Write(item.m_cheated);
        }
    }
    /// <summary>Rebuilds each saved item from the object database's prefab of that name.</summary>
    public void Load(ZPackage pkg)
    {
        int version = pkg.ReadInt();
        int count = version >= (int)global::Version.Item.ShortCount ? pkg.ReadUShort() : pkg.ReadInt();
        m_inventory.Clear();
        for (int i = 0; i < count; i++)
        {
            string prefabName = pkg.ReadString();
            int stack = pkg.ReadInt(); float durability = pkg.ReadSingle(); var pos = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            bool equipped = pkg.ReadBool(); int quality = pkg.ReadInt(), variant = pkg.ReadInt(); long crafterID = pkg.ReadLong(); string crafterName = pkg.ReadString();
            int worldLevel = pkg.ReadInt(); bool cheated = pkg.ReadBool();
            GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            if (!prefab) continue;
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab; item.m_stack = stack; item.m_durability = durability; item.m_gridPos = pos; item.m_equipped = equipped;
            item.m_quality = quality; item.m_variant = variant; item.m_crafterID = crafterID; item.m_crafterName = crafterName; item.m_worldLevel = worldLevel; item.m_cheated = cheated;
            m_inventory.Add(item);
        }
        Changed();
    }
}

/// <summary>The stand-in has no effect prefabs, so an effect list spawns nothing.</summary>
[Serializable]
public class EffectList
{
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1) => Array.Empty<GameObject>();
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public bool m_upgrader;
    public float m_useDistance = 5f;
    public EffectList m_craftItemDoneEffects = new();
    /// <summary>
    /// The level is always 1 here and checkExtensions is ignored. In the game, station extensions
    /// placed nearby raise the level.
    /// </summary>
    public int GetLevel(bool checkExtensions = true) => 1;
    /// <summary>
    /// Only the use distance is checked and showMessage is ignored. The game's station also checks
    /// its roof and fire requirements and can show a message when one fails.
    /// </summary>
    public bool CheckUsable(Player player, bool showMessage) => InUseDistance(player);
    public bool InUseDistance(Player player) => Vector3.Distance(player.transform.position, transform.position) <= m_useDistance;
    /// <summary>Using the station opens crafting there.</summary>
    public bool Interact(Player user)
    {
        if (!InUseDistance(user)) return false;
        user.SetCraftingStation(this);
        InventoryGui.instance.Show(null);
        return true;
    }
}

public class Container : MonoBehaviour
{
    public int m_width = 5, m_height = 2;
    private Inventory m_inventory;
    private ZNetView m_nview;
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(name, null, m_width, m_height);
        byte[] data = m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetByteArray(ZDOVars.s_items) : null;
        if (data != null) m_inventory.Load(new ZPackage(data));
        m_inventory.m_onChanged = Save;
    }
    private void Save()
    {
        if (!m_nview || !m_nview.IsValid()) return;
        var pkg = new ZPackage(); m_inventory.Save(pkg);
        m_nview.GetZDO().Set(ZDOVars.s_items, pkg.GetArray());
    }
    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => InventoryGui.IsVisible() && InventoryGui.instance.CurrentContainer == this;
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;
    private readonly PlayerProfile m_playerProfile = new();
    private void Awake() { instance = this; }
    public PlayerProfile GetPlayerProfile() => m_playerProfile;
    /// <summary>
    /// Never reports a pause here, unlike the game, which can pause a single-player session.
    /// </summary>
    public static bool IsPaused() => false;
}

public enum PlayerStatType { CraftsOrUpgrades = 1, Crafts = 3 }

public class PlayerProfile
{
    public static bool s_bypassCheatChecks;
    public readonly Dictionary<PlayerStatType, float> m_playerStats = new();
    public readonly Dictionary<PlayerStatType, float> m_cheatedStats = new();
    public readonly Dictionary<string, float> m_itemCraftStats = new();
    /// <summary>Cheated amounts are counted apart from the fair ones.</summary>
    public void IncrementStat(PlayerStatType stat, float amount, bool cheated)
    {
        Dictionary<PlayerStatType, float> stats = cheated ? m_cheatedStats : m_playerStats;
        stats[stat] = (stats.TryGetValue(stat, out float value) ? value : 0f) + amount;
    }
    public void IncrementStatItemCraft(string item, int amount, bool cheated)
    {
        string key = cheated ? item + " (cheated)" : item;
        m_itemCraftStats[key] = (m_itemCraftStats.TryGetValue(key, out float value) ? value : 0f) + amount;
    }
}
