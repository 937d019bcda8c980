// Stand-in for the game's own interface: the HUD (build texts, crosshair, hover text), the hotbar,
// the inventory and crafting window, the game menu, player messages, the cursor, and the windows
// that the stand-in game never opens (console, store, chat, map, popups).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

internal static class GuiParts
{
    internal static GameObject Canvas(string name, int order)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
        go.GetComponent<Canvas>().sortingOrder = order;
        return go;
    }
    internal static T Part<T>(Transform parent, string name) where T : Component
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(T));
        go.transform.SetParent(parent, false);
        return go.GetComponent<T>();
    }
    internal static Button Button(Transform parent, string label, Action click)
    {
        Button button = Part<Button>(parent, label);
        button.gameObject.AddComponent<Image>();
        Part<TextMeshProUGUI>(button.transform, "Text").text = label;
        button.onClick.AddListener(click);
        return button;
    }
}

public class GuiBar : MonoBehaviour
{
    private float m_value = 1f;
    public void SetValue(float value) => m_value = Mathf.Clamp01(value);
    public float GetValue() => m_value;
}

/// <summary>The hammer's piece selection window.</summary>
public class PieceSelectionPanel : MonoBehaviour
{
    public void Close() => gameObject.SetActive(false);
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject m_buildHud;
    public PieceSelectionPanel m_buildUi;
    public Button m_closePieceSelectionButton;
    private Image m_snappingIcon;
    public TMP_Text m_buildSelection, m_pieceDescription, m_hoverName;
    public Image m_buildIcon, m_crosshair;
    public GameObject[] m_requirementItems;
    public RectTransform m_pieceHealthRoot;
    public GuiBar m_pieceHealthBar;

    private void Awake()
    {
        instance = this;
        Transform root = GuiParts.Canvas("HudCanvas", 0).transform; root.SetParent(transform, false);
        m_buildHud = GuiParts.Part<RectTransform>(root, "BuildHud").gameObject;
        m_buildSelection = GuiParts.Part<TextMeshProUGUI>(m_buildHud.transform, "SelectedPiece");
        m_pieceDescription = GuiParts.Part<TextMeshProUGUI>(m_buildHud.transform, "PieceDescription");
        m_buildIcon = GuiParts.Part<Image>(m_buildHud.transform, "PieceIcon");
        m_snappingIcon = GuiParts.Part<Image>(m_buildHud.transform, "SnappingIcon");
        m_requirementItems = Enumerable.Range(0, 4).Select(i => GuiParts.Part<Image>(m_buildHud.transform, "Requirement" + i).gameObject).ToArray();
        m_closePieceSelectionButton = GuiParts.Button(m_buildHud.transform, "Close piece selection", () => m_buildUi.Close());
        m_buildUi = GuiParts.Part<PieceSelectionPanel>(root, "PieceSelection");
        m_buildUi.gameObject.SetActive(false); m_buildHud.SetActive(false);
        m_hoverName = GuiParts.Part<TextMeshProUGUI>(root, "HoverName");
        m_crosshair = GuiParts.Part<Image>(root, "Crosshair");
        m_pieceHealthRoot = GuiParts.Part<RectTransform>(root, "PieceHealth");
        m_pieceHealthBar = m_pieceHealthRoot.gameObject.AddComponent<GuiBar>();
        m_pieceHealthRoot.gameObject.SetActive(false);
    }

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (!player) return;
        UpdateBuild(player, false);
        UpdateCrosshair(player, 0f);
    }

    /// <summary>The build texts show while a building tool is in hand.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateBuild(Player player, bool forceUpdateAllBuildStatuses)
    {
        PieceTable table = player.RightItem?.m_shared.m_buildPieces;
        m_buildHud.SetActive(table);
        if (!table) return;
        m_buildSelection.text = "Build: " + table.m_pieces.Count + " pieces";
        m_pieceDescription.text = "Right-click: choose a piece";
        m_buildIcon.sprite = player.RightItem.GetIcon(); m_buildIcon.enabled = true;
        m_snappingIcon.enabled = true;
    }

    /// <summary>Names the piece under the crosshair within the player's reach.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCrosshair(Player player, float bowDrawPercentage)
    {
        m_crosshair.color = Color.white;
        m_pieceHealthRoot.gameObject.SetActive(false);
        Transform view = GameCamera.instance ? GameCamera.instance.transform : null;
        Piece piece = null;
        if (view && Physics.Raycast(view.position, view.forward, out RaycastHit hit, 50f, LayerMask.GetMask("piece"), QueryTriggerInteraction.Ignore) && Vector3.Distance(player.GetEyePoint(), hit.point) <= player.m_maxPlaceDistance)
            piece = hit.collider.GetComponentInParent<Piece>();
        m_hoverName.text = piece ? Localization.instance.Localize(piece.m_name) : "";
    }
    public static bool InRadial() => false;
}

public class HotkeyBar : MonoBehaviour
{
    private class ElementData { public GameObject m_go, m_equiped; public TMP_Text m_label; }
    private readonly List<ElementData> m_elements = new();
    private int m_selected;

    /// <summary>Hotbar keys 1 to 8 use the item in that cell of the first row.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (!player) return;
        if (player.TakeInput())
            for (int i = 1; i <= 8; i++) if (ZInput.GetButtonDown("Hotbar" + i)) { m_selected = i - 1; player.UseHotbarItem(i); }
        UpdateIcons(player);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateIcons(Player player)
    {
        while (m_elements.Count < 8)
        {
            var element = new ElementData { m_go = GuiParts.Part<Image>(transform, "Element" + m_elements.Count).gameObject };
            element.m_label = GuiParts.Part<TextMeshProUGUI>(element.m_go.transform, "Name");
            element.m_equiped = GuiParts.Part<Image>(element.m_go.transform, "Equiped").gameObject;
            m_elements.Add(element);
        }
        for (int i = 0; i < m_elements.Count; i++)
        {
            ItemDrop.ItemData item = player ? player.GetInventory().GetItemAt(i, 0) : null;
            m_elements[i].m_label.text = item == null ? "" : Localization.instance.Localize(item.m_shared.m_name) + (item.m_stack > 1 ? " x" + item.m_stack : "");
            m_elements[i].m_equiped.SetActive(item != null && item.m_equipped);
        }
    }
    /// <summary>Each slot's text and whether its equipped marker shows.</summary>
    public IEnumerable<(string Label, bool Equipped)> Slots => m_elements.Select(e => (e.m_label.text, e.m_equiped.activeSelf));
}

public class InventoryGui : MonoBehaviour
{
    public struct RecipeDataPair
    {
        public Recipe Recipe { get; }
        public ItemDrop.ItemData ItemData { get; }
        public RecipeDataPair(Recipe recipe, ItemDrop.ItemData itemData) { Recipe = recipe; ItemData = itemData; }
    }

    public static InventoryGui instance;
    public Button m_craftButton;
    public float m_craftDuration;
    private GameObject m_root;
    private RecipeDataPair m_selectedRecipe;
    private readonly List<Recipe> m_availableRecipes = new();
    private Recipe m_craftRecipe;
    private ItemDrop.ItemData m_craftUpgradeItem;
    private bool m_multiCrafting;
    private int m_multiCraftAmount = 1;
    private float m_craftTimer = -1f;

    private void Awake()
    {
        instance = this;
        m_root = GuiParts.Canvas("Inventory", 10); m_root.transform.SetParent(transform, false);
        m_craftButton = GuiParts.Button(m_root.transform, "Craft", OnCraftPressed);
        m_root.SetActive(false);
    }
    public static bool IsVisible() => instance && instance.m_root.activeSelf;
    public Container CurrentContainer { get; private set; }
    public void Show(Container container) { CurrentContainer = container; m_root.SetActive(true); UpdateCraftingPanel(true); }
    public void Hide() { m_root.SetActive(false); m_craftTimer = -1f; CurrentContainer = null; }

    /// <summary>Opens and closes on the inventory button and finishes a craft once its time has passed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (!player) return;
        if (ZInput.GetButtonDown("Inventory") || IsVisible() && ZInput.GetKeyDown(KeyCode.Escape)) { if (IsVisible()) Hide(); else if (player.TakeInput()) Show(null); return; }
        if (!IsVisible() || m_craftTimer < 0f) return;
        m_craftTimer += Time.deltaTime;
        if (m_craftTimer < m_craftDuration) return;
        m_craftTimer = -1f;
        DoCrafting(player);
    }
    /// <summary>Chooses a recipe from the list and how many to make.</summary>
    public bool SelectRecipe(string itemName, int amount)
    {
        UpdateCraftingPanel(false);
        Recipe recipe = m_availableRecipes.FirstOrDefault(r => r.m_item.m_itemData.m_shared.m_name == itemName);
        if (!recipe) return false;
        m_selectedRecipe = new RecipeDataPair(recipe, null);
        m_multiCrafting = amount > 1; m_multiCraftAmount = Math.Max(1, amount);
        UpdateCraftingPanel(false);
        return true;
    }
    public void OnCraftPressed()
    {
        if (!m_selectedRecipe.Recipe) return;
        m_craftRecipe = m_selectedRecipe.Recipe; m_craftUpgradeItem = m_selectedRecipe.ItemData; m_craftTimer = 0f;
    }
    /// <summary>Makes the recipe's item, paying its resources unless the no-cost cheat is on.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoCrafting(Player player)
    {
        if (!m_craftRecipe) return;
        int amount = m_multiCrafting ? m_multiCraftAmount : 1;
        if (!player.HaveRequirements(m_craftRecipe, false, 1, amount) || player.GetInventory().GetEmptySlots() < amount) return;
        for (int i = 0; i < amount; i++)
        {
            ItemDrop.ItemData item = m_craftRecipe.m_item.m_itemData.Clone();
            item.m_dropPrefab = m_craftRecipe.m_item.gameObject; item.m_stack = m_craftRecipe.m_amount;
            item.m_crafterID = player.GetPlayerID(); item.m_crafterName = player.GetPlayerName();
            player.GetInventory().AddItem(item);
            if (!player.NoCostCheat()) foreach (Piece.Requirement resource in m_craftRecipe.m_resources) player.GetInventory().RemoveItem(resource.m_resItem.m_itemData.m_shared.m_name, resource.m_amount);
        }
        UpdateCraftingPanel(false);
    }
    /// <summary>Lists the known recipes that the current station (or the hands alone) can make.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCraftingPanel(bool focusView)
    {
        Player player = Player.m_localPlayer;
        CraftingStation station = player ? player.GetCurrentCraftingStation() : null;
        m_availableRecipes.Clear();
        if (player && ObjectDB.instance)
            m_availableRecipes.AddRange(ObjectDB.instance.m_recipes.Where(r => r && r.m_enabled && r.m_item && player.IsRecipeKnown(r.m_item.m_itemData.m_shared.m_name) && (!r.m_craftingStation || station && r.m_craftingStation.m_name == station.m_name || !station)));
        m_craftButton.interactable = m_selectedRecipe.Recipe && player && player.HaveRequirements(m_selectedRecipe.Recipe, false, 1, 1);
    }
}

public class Menu : MonoBehaviour
{
    public static Menu instance;
    private GameObject m_root;
    private void Awake()
    {
        instance = this;
        m_root = GuiParts.Canvas("Menu", 20); m_root.transform.SetParent(transform, false);
        GuiParts.Button(m_root.transform, "Continue", Hide);
        m_root.SetActive(false);
    }
    public static bool IsVisible() => instance && instance.m_root.activeSelf;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show() => m_root.SetActive(true);
    public void Hide() => m_root.SetActive(false);
    /// <summary>Escape or the menu button opens and closes the game menu.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (!ZInput.GetKeyDown(KeyCode.Escape, true) && !ZInput.GetButtonDown("JoyMenu")) return;
        if (IsVisible()) Hide(); else if (!InventoryGui.IsVisible()) Show();
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    private void Awake() { instance = this; }
    /// <summary>Shows the message to the player; the stand-in prints it.</summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null) => System.Console.WriteLine($"[message:{type}] {text}");
}

public static class ZCursor
{
    /// <summary>
    /// The lock state and visibility are only stored in this stub and never reach Unity's cursor,
    /// whereas the game's cursor settings change the real cursor.
    /// </summary>
    public static CursorLockMode LockState { get; set; } = CursorLockMode.Locked;
    public static bool Visible { get; private set; }
    public static void Show() => Visible = true;
    public static void Hide() => Visible = false;
}

/// <summary>The game's windows that the stand-in game never opens.</summary>
public class Console : MonoBehaviour { public static bool IsVisible() => false; }
public class StoreGui : MonoBehaviour { public static bool IsVisible() => false; }
public class TextInput : MonoBehaviour { public static bool IsVisible() => false; }
public class Minimap : MonoBehaviour { public static bool IsOpen() => false; }
public class UnifiedPopup : MonoBehaviour { public static bool IsVisible() => false; }
public class PlayerCustomizaton : MonoBehaviour { public static bool IsBarberGuiVisible() => false; }
public class Chat : MonoBehaviour { public static Chat instance; public bool HasFocus() => false; }
public class TextViewer : MonoBehaviour { public static TextViewer instance; public bool IsVisible() => false; }
