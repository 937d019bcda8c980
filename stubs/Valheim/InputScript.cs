// Stand-in for a player at the keyboard and for the other players of the world: reads the input
// script, one command a line, and plays it in the stand-in game, one frame a line unless the
// command says otherwise; prints what the screen shows, the pieces and the inventory on request.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

public class InputScript
{
    /// <summary>The ZDO keys under which the painting mod keeps a piece's finish and crystal opacity.</summary>
    public int PaintKey, OpacityKey;
    private readonly Dictionary<string, Action<string[]>> _commands;
    private readonly Dictionary<string, GameObject> _pieces = new(StringComparer.Ordinal);

    public InputScript()
    {
        _commands = new Dictionary<string, Action<string[]>>(StringComparer.Ordinal)
        {
            ["frames"] = a => Frames(Int(a, 0)),
            ["wait"] = a => Frames(Mathf.RoundToInt(Float(a, 0) / EngineLoop.FrameTime)),
            ["key"] = a => { foreach (string k in Each(a)) Input.Tap(Key(k)); Frames(1); },
            ["button"] = a => { foreach (string b in Each(a)) Press(b, tap: true); Frames(1); },
            ["hold"] = a => { foreach (string x in Each(a)) Hold(x, true); Frames(1); },
            ["release"] = a => { foreach (string x in Each(a)) Hold(x, false); Frames(1); },
            ["mouse"] = a => { Input.MoveMouse(Float(a, 0), Float(a, 1)); Frames(1); },
            ["stick"] = a => { Gamepad.current.SetAxis(Axis(Word(a, 0)), Float(a, 1)); Frames(1); },
            ["aim"] = a => { Player.m_localPlayer.LookAt(Centre(Piece(a, 0))); GameCamera.instance.Follow(); Frames(1); },
            ["goto"] = a => Goto(new Vector3(Float(a, 0), Float(a, 1), Float(a, 2))),
            ["click"] = a => Pointer(string.Join(" ", a), click: true),
            ["hover"] = a => Pointer(string.Join(" ", a), click: false),
            ["use"] = a => Use(Piece(a, 0)),
            ["craft"] = a => Craft(Word(a, 0), a.Length > 1 ? Int(a, 1) : 1),
            ["give"] = a => Give(Word(a, 0), Int(a, 1), a.Length > 2 ? Piece(a, 2) : null),
            ["nocost"] = a => Player.m_localPlayer.SetNoPlacementCost(OnOff(a)),
            ["build"] = a => Build(a),
            ["destroy"] = a => { GameObject go = Piece(a, 0); ZNetScene.instance.Destroy(go); Frames(1); },
            ["highlight"] = a => { Piece(a, 0).GetComponent<WearNTear>().Highlight(); Frames(1); },
            ["wet"] = a => { MaterialMan.instance.SetValue(Piece(a, 0), Shader.PropertyToID("_Wet"), Color.white); Frames(1); },
            ["relog"] = a => Relog(),
            ["set"] = a => Set(Piece(a, 0), Word(a, 1), Word(a, 2)),
            ["damage"] = a => Damage(Word(a, 0), Float(a, 1)),
            ["ward"] = a => Ward(new Vector3(Float(a, 0), Float(a, 1), Float(a, 2)), Float(a, 3)),
            ["screen"] = a => Screen(),
            ["pieces"] = a => Pieces(),
            ["inventory"] = a => PrintInventory(),
        };
        _pieces["workbench"] = UnityEngine.Object.FindObjectsByType<CraftingStation>(FindObjectsSortMode.None).Select(c => c.gameObject).FirstOrDefault();
    }

    public void Run(TextReader input)
    {
        string line; int number = 0;
        while ((line = input.ReadLine()) != null) Execute(line, ++number);
    }

    /// <summary>Plays one line; a mistake is reported in one line and the script goes on.</summary>
    public void Execute(string line, int number = 0)
    {
        int hash = line.IndexOf('#');
        string[] words = (hash >= 0 ? line.Substring(0, hash) : line).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        try
        {
            if (!_commands.TryGetValue(words[0], out Action<string[]> command)) throw new ScriptError("unknown command '" + words[0] + "'");
            command(words[1..]);
        }
        catch (ScriptError error) { Print($"[input] line {number}: {error.Message}"); }
    }

    private static void Print(string text) => System.Console.WriteLine(text);
    private static void Frames(int count) { for (int i = 0; i < count; i++) EngineLoop.Frame(); }

    private static string Word(string[] args, int index) => index < args.Length ? args[index] : throw new ScriptError("missing argument " + (index + 1));
    private static string[] Each(string[] args) => args.Length > 0 ? args : throw new ScriptError("missing argument 1");
    private static int Int(string[] args, int index) => int.TryParse(Word(args, index), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : throw new ScriptError("'" + args[index] + "' is not a whole number");
    private static float Float(string[] args, int index) => float.TryParse(Word(args, index), NumberStyles.Float, CultureInfo.InvariantCulture, out float value) ? value : throw new ScriptError("'" + args[index] + "' is not a number");
    private static bool OnOff(string[] args) => Word(args, 0) switch { "on" => true, "off" => false, _ => throw new ScriptError("say on or off") };
    private static KeyCode Key(string name) => Enum.TryParse(name, false, out KeyCode key) && key != KeyCode.None ? key : throw new ScriptError("unknown key '" + name + "'");
    private static string Axis(string name) => name is "LeftX" or "LeftY" or "RightX" or "RightY" ? name : throw new ScriptError("unknown stick axis '" + name + "'");
    private GameObject Piece(string[] args, int index)
    {
        string name = Word(args, index);
        return _pieces.TryGetValue(name, out GameObject go) && go ? go : throw new ScriptError("no piece named '" + name + "'");
    }
    private static Vector3 Centre(GameObject go) { Collider collider = go.GetComponent<Collider>(); return collider ? collider.bounds.center : go.transform.position; }

    /// <summary>A game button presses its bound key or gamepad control.</summary>
    private static void Press(string name, bool tap)
    {
        if (!ZInput.Bindings.TryGetValue(name, out var binding)) throw new ScriptError("unknown button '" + name + "'");
        if (binding.Key != KeyCode.None) { if (tap) Input.Tap(binding.Key); else Input.Hold(binding.Key); }
        else if (tap) Gamepad.current.Tap(binding.Pad); else Gamepad.current.Hold(binding.Pad);
    }
    private static void Hold(string name, bool down)
    {
        if (Enum.TryParse(name, false, out KeyCode key) && key != KeyCode.None) { if (down) Input.Hold(key); else Input.Release(key); return; }
        if (!ZInput.Bindings.TryGetValue(name, out var binding)) throw new ScriptError("unknown key or button '" + name + "'");
        if (down) Press(name, tap: false);
        else if (binding.Key != KeyCode.None) Input.Release(binding.Key);
        else Gamepad.current.Release(binding.Pad);
    }

    private static void Goto(Vector3 target)
    {
        Player player = Player.m_localPlayer;
        player.WalkTo(target);
        for (int i = 0; i < 60 * 120 && player.IsWalking; i++) Frames(1);
        player.transform.position = target;
        Frames(1);
    }

    /// <summary>The pointer goes onto the visible button with that label (or the on-screen GUI button) and clicks it or only rests there.</summary>
    private static void Pointer(string label, bool click)
    {
        Button button = UnityEngine.Object.FindObjectsByType<Button>(FindObjectsSortMode.None).FirstOrDefault(b => Label(b).StartsWith(label, StringComparison.Ordinal));
        if (button)
        {
            var data = new PointerEventData(EventSystem.current);
            foreach (IPointerEnterHandler handler in button.GetComponents<IPointerEnterHandler>()) handler.OnPointerEnter(data);
            if (click && button.interactable) button.onClick.Invoke();
        }
        else if (click && EngineLoop.GuiButtons.Any(text => text.StartsWith(label, StringComparison.Ordinal))) EngineLoop.ClickGui(label);
        else throw new ScriptError("no visible button '" + label + "'");
        Frames(1);
    }
    private static string Label(Button button) => button.GetComponentsInChildren<TMP_Text>().FirstOrDefault()?.text ?? "";

    private static void Use(GameObject piece)
    {
        Player player = Player.m_localPlayer;
        if (piece.GetComponent<CraftingStation>() is CraftingStation station && station) { if (!station.Interact(player)) throw new ScriptError("the station is out of reach"); }
        else if (piece.GetComponent<Container>() is Container container && container) InventoryGui.instance.Show(container);
        else throw new ScriptError("nothing to use on '" + piece.name + "'");
        Frames(1);
    }

    private static void Craft(string recipe, int amount)
    {
        if (!InventoryGui.IsVisible()) InventoryGui.instance.Show(null);
        if (!InventoryGui.instance.SelectRecipe(recipe, amount)) throw new ScriptError("no recipe '" + recipe + "' to craft here");
        InventoryGui.instance.OnCraftPressed();
        Frames(1);
    }

    private static void Give(string item, int amount, GameObject chest)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(item) ?? ObjectDB.instance.m_items.FirstOrDefault(i => i.GetComponent<ItemDrop>().m_itemData.m_shared.m_name == item) ?? throw new ScriptError("no item '" + item + "'");
        Inventory inventory = chest ? chest.GetComponent<Container>()?.GetInventory() ?? throw new ScriptError("'" + chest.name + "' is no container") : Player.m_localPlayer.GetInventory();
        int size = prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize;
        for (int left = amount; left > 0; left -= size)
            if (!inventory.AddItem(World.NewItem(prefab, Math.Min(left, size)))) { Print($"[input] the inventory is full: {left} {item} did not fit"); return; }
    }

    private void Build(string[] args)
    {
        string prefab = Word(args, 0), name = Word(args, 1);
        var position = new Vector3(Float(args, 2), Float(args, 3), Float(args, 4));
        if (!ZNetScene.instance.GetPrefab(prefab)) throw new ScriptError("no piece prefab '" + prefab + "'");
        ZDO saved = null;
        if (args.Length > 5) { saved = new ZDO(prefab.GetStableHashCode(), ZNet.LocalPeer); saved.Set(PaintKey, Int(args, 5)); }
        _pieces[name] = World.Build(prefab, position, saved);
        Frames(1);
    }

    /// <summary>The player is saved, leaves and is loaded again; the saved equipment is put back on.</summary>
    private static void Relog()
    {
        Player old = Player.m_localPlayer;
        var package = new ZPackage(); old.Save(package);
        Vector3 position = old.transform.position;
        UnityEngine.Object.Destroy(old.gameObject); Player.m_localPlayer = null;
        Frames(1);
        Player player = World.SpawnPlayer(position);
        player.Load(new ZPackage(package.GetArray()));
        player.EquipInventoryItems();
        Frames(1);
    }

    /// <summary>Another player writes the piece's saved state; ownership stays as it was.</summary>
    private void Set(GameObject piece, string what, string value)
    {
        ZDO zdo = piece.GetComponent<ZNetView>().GetZDO();
        string[] args = { value };
        switch (what)
        {
            case "paint": zdo.Set(PaintKey, Int(args, 0)); break;
            case "opacity": zdo.Set(OpacityKey, Float(args, 0)); break;
            case "health": zdo.Set(ZDOVars.s_health, Float(args, 0)); break;
            default: throw new ScriptError("set paint, opacity or health");
        }
        Frames(1);
    }

    private void Damage(string target, float amount)
    {
        Player player = Player.m_localPlayer;
        var hit = new HitData { m_damage = new HitData.DamageTypes { m_blunt = amount } };
        if (target == "player") player.Damage(hit);
        else
        {
            GameObject piece = Piece(new[] { target }, 0);
            hit.m_attacker = player.GetZDOID();
            if (piece.GetComponent<WearNTear>() is WearNTear wear && wear) wear.RPC_Damage(ZNet.LocalPeer, hit);
            else if (piece.GetComponent<Destructible>() is Destructible prop && prop) prop.RPC_Damage(ZNet.LocalPeer, hit);
            else throw new ScriptError("'" + target + "' cannot be damaged");
        }
        Frames(1);
    }

    private static void Ward(Vector3 position, float radius)
    {
        var ward = new GameObject("guard_stone"); ward.transform.position = position;
        ward.AddComponent<PrivateArea>().m_radius = radius;
        Frames(1);
    }

    /// <summary>Text as the screen shows it: rich-text tags are drawn, not shown, and lines are joined.</summary>
    private static string Shown(string text) => System.Text.RegularExpressions.Regex.Replace(text, "<[^>]+>", "").Replace("\n", " / ");
    private static string Hex(Color c) => "#" + ColorUtility.ToHtmlStringRGBA(c);
    private static string F(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    private static void Screen()
    {
        Hud hud = Hud.instance;
        if (hud.m_buildHud.activeInHierarchy)
            Print($"[screen] build HUD: \"{Shown(hud.m_buildSelection.text)}\" | \"{Shown(hud.m_pieceDescription.text)}\" | icon {(hud.m_buildIcon.enabled && hud.m_buildIcon.sprite ? hud.m_buildIcon.sprite.name : "none")}");
        else Print("[screen] build HUD: hidden");
        Print($"[screen] hover: \"{Shown(hud.m_hoverName.text)}\" | crosshair {Hex(hud.m_crosshair.color)}{(hud.m_pieceHealthRoot.gameObject.activeSelf ? $" | piece health {hud.m_pieceHealthBar.GetValue():P0}" : "")}");
        foreach (Canvas canvas in UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None).Where(c => c.enabled && c.name != "HudCanvas").OrderBy(c => c.sortingOrder))
        {
            Print($"[screen] window {canvas.name}:");
            var buttons = canvas.GetComponentsInChildren<Button>();
            // A focused button is drawn in a colour that no other button of the window has.
            var colours = buttons.Select(b => b.GetComponent<Image>()?.color ?? Color.white).GroupBy(c => c).ToDictionary(g => g.Key, g => g.Count());
            foreach (TMP_Text text in canvas.GetComponentsInChildren<TMP_Text>().Where(t => t.text.Length > 0 && !t.GetComponentInParent<Button>()))
                Print("    " + Shown(text.text));
            foreach (Button button in buttons)
            {
                Image swatch = button.GetComponentsInChildren<Image>().FirstOrDefault(i => i.gameObject != button.gameObject);
                bool focused = buttons.Length > 2 && button.GetComponent<Image>() is Image image && image && colours[image.color] == 1;
                Print($"    {(focused ? "> " : "  ")}[{Shown(Label(button))}]{(swatch ? " " + Hex(swatch.color) : "")}{(button.interactable ? "" : " (disabled)")}");
            }
        }
        foreach (string label in EngineLoop.GuiButtons) Print($"[screen] on-screen button: [{label}]");
        Print($"[screen] cursor: {(ZCursor.LockState == CursorLockMode.None && ZCursor.Visible ? "free" : "locked")}");
        Transform view = GameCamera.instance.transform;
        Print($"[screen] camera: position {view.position} rotation {view.eulerAngles} field of view {F(GameCamera.instance.GetComponent<Camera>().fieldOfView)}");
        Print($"[screen] environment: {EnvMan.instance.AppliedEnvironment} | day fraction {F(EnvMan.instance.AppliedDayFraction)} | fog {F(EnvMan.instance.AppliedFog)}");
        List<Renderer> drawn = EngineLoop.Drawn.TryGetValue(Camera.main, out var list) ? list : new List<Renderer>();
        bool mist = drawn.Any(r => r is ParticleSystemRenderer && (r.GetComponentInParent<ParticleMist>() || r.GetComponentInParent<MistEmitter>() || r.GetComponentInParent<DistantFogEmitter>()));
        Player player = Player.m_localPlayer;
        bool body = player && drawn.Any(r => r.transform.IsChildOf(player.GetVisual().transform) && r.name == "Body");
        Print($"[screen] mist drawn: {(mist ? "yes" : "no")} | player's body drawn: {(body ? "yes" : "no")}");
        HotkeyBar bar = UnityEngine.Object.FindObjectsByType<HotkeyBar>(FindObjectsSortMode.None).First();
        Print("[screen] hotbar: " + string.Join(" | ", bar.Slots.Select((s, i) => $"{i + 1} {(s.Label.Length > 0 ? s.Label : "-")}{(s.Equipped ? " [equipped]" : "")}")));
        Print($"[screen] inventory open: {(InventoryGui.IsVisible() ? "yes" : "no")} | game menu open: {(Menu.IsVisible() ? "yes" : "no")}");
        Print("[screen] sounds started: " + (EngineLoop.SoundsStarted.Count == 0 ? "none" : string.Join("; ", EngineLoop.SoundsStarted)));
        EngineLoop.SoundsStarted.Clear();
    }

    private void Pieces()
    {
        foreach (var pair in _pieces)
        {
            GameObject go = pair.Value;
            if (!go) { Print($"[pieces] {pair.Key}: gone"); continue; }
            ZDO zdo = go.GetComponent<ZNetView>().GetZDO();
            WearNTear wear = go.GetComponent<WearNTear>();
            Print($"[pieces] {pair.Key}: {go.name} at {go.transform.position} | paint {zdo?.GetInt(PaintKey)} | opacity {F(zdo?.GetFloat(OpacityKey, -1f) ?? -1f)} | health {F(zdo?.GetFloat(ZDOVars.s_health, wear.m_health) ?? 0f)}/{F(wear.m_health)}{(zdo != null && !zdo.IsOwner() ? " | owned by another player" : "")}");
            foreach (Renderer renderer in go.GetComponentsInChildren<Renderer>())
                for (int i = 0; i < renderer.sharedMaterials.Length; i++)
                    Print($"    {renderer.name}[{i}] {renderer.sharedMaterials[i].name}: drawn {Hex(renderer.DrawnColor(i))}");
        }
    }

    private static void PrintInventory()
    {
        Player player = Player.m_localPlayer;
        foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems().OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x))
            Print($"[inventory] ({item.m_gridPos.x},{item.m_gridPos.y}) {item.m_shared.m_name} x{item.m_stack}{(item.m_equipped ? " equipped" : "")}{(item.m_cheated ? " cheated" : "")}");
        Print("[inventory] known recipes: " + (player.KnownRecipes.Any() ? string.Join(", ", player.KnownRecipes) : "none"));
        PlayerProfile profile = Game.instance.GetPlayerProfile();
        string Stats<T>(Dictionary<T, float> stats) => stats.Count == 0 ? "none" : string.Join(", ", stats.Select(s => $"{s.Key} {F(s.Value)}"));
        Print($"[inventory] craft stats: {Stats(profile.m_playerStats)} | cheated: {Stats(profile.m_cheatedStats)} | items crafted: {Stats(profile.m_itemCraftStats)}");
    }

    private sealed class ScriptError : Exception { public ScriptError(string message) : base(message) { } }
}
