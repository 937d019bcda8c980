// Stand-in for the game's characters: health and damage, the humanoid's inventory and equipped
// item, the local player (look, walking, controls, hotbar, crafting station, known recipes) and
// the player controller that turns the buttons into controls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface IDoodadController { }

/// <summary>The stand-in has no animator, so a trigger starts no animation.</summary>
public class ZSyncAnimation : MonoBehaviour { public void SetTrigger(string name) { } }

public class Character : MonoBehaviour
{
    public Action<float, Character> m_onDamaged;
    public float m_health = 100f;
    protected ZNetView m_nview;
    protected virtual void Awake() { m_nview = GetComponent<ZNetView>(); }
    public bool IsDead() => m_health <= 0f;
    /// <summary>
    /// Standing at or below height zero counts as being on the ground in this stub, where the game
    /// tracks the character's contact with the ground instead.
    /// </summary>
    public virtual bool IsOnGround() => transform.position.y <= .001f;
    /// <summary>
    /// Always false in this stub, whereas the game reports whether the character is swimming.
    /// </summary>
    public bool IsSwimming() => false;
    public ZDOID GetZDOID() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().m_uid : default;
    /// <summary>A hit lowers health and tells the listeners.</summary>
    public void Damage(HitData hit)
    {
        float damage = hit.GetTotalDamage();
        m_health -= damage;
        m_onDamaged?.Invoke(damage, hit.GetAttacker());
    }
}

public class Humanoid : Character
{
    protected Inventory m_inventory = new("Inventory", null, 8, 4);
    protected ItemDrop.ItemData m_rightItem;
    public GameObject m_visual;
    public ItemDrop.ItemData RightItem => m_rightItem;
    public Inventory GetInventory() => m_inventory;
    public GameObject GetVisual() => m_visual;
    /// <summary>Puts the item in the right hand and shows its model there.</summary>
    public void EquipItem(ItemDrop.ItemData item)
    {
        if (m_rightItem != null) UnequipItem(m_rightItem);
        m_rightItem = item; item.m_equipped = true;
        Transform hand = m_visual ? m_visual.transform.Find("RightHand") : null;
        Transform attach = item.m_dropPrefab ? item.m_dropPrefab.transform.Find("attach") : null;
        if (hand && attach) Instantiate(attach.gameObject, hand, false).name = "attach";
    }
    public void UnequipItem(ItemDrop.ItemData item)
    {
        if (item == null || m_rightItem != item) return;
        m_rightItem = null; item.m_equipped = false;
        Transform hand = m_visual ? m_visual.transform.Find("RightHand") : null;
        if (hand) foreach (Transform child in hand) Destroy(child.gameObject);
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public Transform m_eye;
    public bool m_autoRun;
    public float m_maxPlaceDistance = 8f, m_walkSpeed = 4f;
    private int m_removeRayMask;
    private long m_playerID = 7001;
    private string m_playerName = "Ragnhild";
    private readonly HashSet<string> m_knownRecipes = new(), m_knownMaterial = new();
    private CraftingStation m_currentStation;
    private bool m_noPlacementCost;
    private float m_lookYaw, m_lookPitch;
    private Vector3 m_moveDir, m_target;
    private bool m_walkingToTarget, m_attack;
    private ZSyncAnimation m_zanim;

    protected override void Awake()
    {
        base.Awake();
        m_removeRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        m_zanim = GetComponent<ZSyncAnimation>();
        m_inventory.m_onChanged = () => { foreach (ItemDrop.ItemData item in m_inventory.GetAllItems()) m_knownMaterial.Add(item.m_shared.m_name); };
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (this != m_localPlayer) return;
        float dt = Time.deltaTime;
        if (!IsOnGround()) transform.position = new Vector3(transform.position.x, Math.Max(0f, transform.position.y - 9.81f * dt), transform.position.z);
        Vector3 move = m_moveDir;
        if (m_walkingToTarget)
        {
            Vector3 to = m_target - transform.position; to.y = 0f;
            if (to.magnitude <= m_walkSpeed * dt) { transform.position = new Vector3(m_target.x, transform.position.y, m_target.z); m_walkingToTarget = false; move = Vector3.zero; }
            else move = to.normalized;
        }
        transform.position += move * m_walkSpeed * dt;
        if (m_currentStation && !m_currentStation.InUseDistance(this)) { SetCraftingStation(null); if (InventoryGui.IsVisible()) InventoryGui.instance.Hide(); }
        PlayerAttackInput(dt);
    }

    /// <summary>Mouse look turns the body (yaw) and the eye (pitch).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMouseLook(Vector2 mouseLook)
    {
        m_lookYaw = Mathf.Repeat(m_lookYaw + mouseLook.x, 360f);
        m_lookPitch = Mathf.Clamp(m_lookPitch - mouseLook.y, -89f, 89f);
        ApplyLook();
    }
    /// <summary>Turns the player so that the eye looks at the point.</summary>
    public void LookAt(Vector3 point)
    {
        Vector3 euler = Quaternion.LookRotation(point - m_eye.position).eulerAngles;
        m_lookYaw = euler.y; m_lookPitch = euler.x > 180f ? euler.x - 360f : euler.x;
        ApplyLook();
    }
    private void ApplyLook() { transform.rotation = Quaternion.Euler(0f, m_lookYaw, 0f); m_eye.localRotation = Quaternion.Euler(m_lookPitch, 0f, 0f); }
    /// <summary>The player walks to the point at walking speed.</summary>
    public void WalkTo(Vector3 point) { m_target = point; m_walkingToTarget = true; }
    public bool IsWalking => m_walkingToTarget;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        m_moveDir = transform.rotation * movedir;
        m_attack = attack;
        if (autoRun) m_autoRun = !m_autoRun;
    }
    /// <summary>An attack with a weapon or tool in hand plays its swing.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PlayerAttackInput(float dt)
    {
        if (m_attack && m_rightItem != null && m_rightItem.HavePrimaryAttack() && m_zanim) m_zanim.SetTrigger(m_rightItem.m_shared.m_attack.m_attackAnimation);
        m_attack = false;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartGuardianPower() => Message(MessageHud.MessageType.Center, "No guardian power selected.");
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseHotbarItem(int index)
    {
        ItemDrop.ItemData item = m_inventory.GetItemAt(index - 1, 0);
        if (item == null) return;
        if (m_rightItem == item) UnequipItem(item); else EquipItem(item);
    }
    /// <summary>After loading, the items saved as equipped are put in hand again.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EquipInventoryItems()
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().ToList()) if (item.m_equipped) { item.m_equipped = false; EquipItem(item); }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() => !Menu.IsVisible() && !InventoryGui.IsVisible() && !global::Console.IsVisible() && !TextInput.IsVisible() && !Minimap.IsOpen();

    public void StopMovement() { m_moveDir = Vector3.zero; m_walkingToTarget = false; }
    /// <summary>
    /// These checks always give false or null in this stub, whatever the player is doing, whereas
    /// the game reports the player's actual state.
    /// </summary>
    public bool IsTeleporting() => false;
    public bool InCutscene() => false;
    public bool IsAttached() => false;
    public IDoodadController GetDoodadController() => null;
    public Vector3 GetEyePoint() => m_eye.position;
    public void Message(MessageHud.MessageType type, string msg) { if (MessageHud.instance) MessageHud.instance.ShowMessage(type, msg); }
    public CraftingStation GetCurrentCraftingStation() => m_currentStation;
    public void SetCraftingStation(CraftingStation station) => m_currentStation = station;
    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);
    private void AddKnownRecipe(Recipe recipe)
    {
        if (!m_knownRecipes.Add(recipe.m_item.m_itemData.m_shared.m_name)) return;
        Message(MessageHud.MessageType.TopLeft, "New recipe: " + recipe.m_item.m_itemData.m_shared.m_name);
    }
    public IEnumerable<string> KnownRecipes => m_knownRecipes;
    /// <summary>
    /// With discover, the player must have held every resource once; otherwise the inventory must
    /// hold enough of each for the amount. The no-cost cheat needs nothing.
    /// </summary>
    public bool HaveRequirements(Recipe piece, bool discover, int qualityLevel, int amount)
    {
        if (NoCostCheat()) return true;
        foreach (Piece.Requirement resource in piece.m_resources)
        {
            string name = resource.m_resItem.m_itemData.m_shared.m_name;
            if (discover ? !m_knownMaterial.Contains(name) : m_inventory.CountItems(name) < resource.m_amount * amount) return false;
        }
        return true;
    }
    /// <summary>The player's save: the inventory, then the known recipes and materials.</summary>
    public void Save(ZPackage pkg)
    {
        m_inventory.Save(pkg);
        foreach (HashSet<string> names in new[] { m_knownRecipes, m_knownMaterial }) { pkg.Write(names.Count); foreach (string name in names) pkg.Write(name); }
    }
    public void Load(ZPackage pkg)
    {
        m_inventory.Load(pkg);
        foreach (HashSet<string> names in new[] { m_knownRecipes, m_knownMaterial }) { names.Clear(); for (int i = pkg.ReadInt(); i > 0; i--) names.Add(pkg.ReadString()); }
    }
    public bool NoCostCheat() => m_noPlacementCost;
    public void SetNoPlacementCost(bool value) => m_noPlacementCost = value;
    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
}

public class PlayerController : MonoBehaviour
{
    public static float m_mouseSens = 1f, m_switchMouseSens = 1f, m_gamepadSens = 1f;
    public static bool m_invertMouse, m_invertCameraX, m_invertCameraY;
    private Player m_character;
    private void Awake() { m_character = GetComponent<Player>(); }

    /// <summary>Turns the buttons, the mouse and the sticks into the player's look and controls.</summary>
    private void Update()
    {
        if (m_character != Player.m_localPlayer) return;
        if (!TakeInput()) { m_character.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false); return; }
        Vector2 look = ZInput.GetMouseDelta() * m_mouseSens + new Vector2(ZInput.GetJoyRightStickX(), -ZInput.GetJoyRightStickY()) * 110f * Time.deltaTime * m_gamepadSens;
        if (look != Vector2.zero) m_character.SetMouseLook(look);
        var move = new Vector3((ZInput.GetButton("Right") ? 1 : 0) - (ZInput.GetButton("Left") ? 1 : 0) + ZInput.GetJoyLeftStickX(), 0f, (ZInput.GetButton("Forward") ? 1 : 0) - (ZInput.GetButton("Backward") ? 1 : 0) - ZInput.GetJoyLeftStickY());
        if (move.magnitude > 1f) move = move.normalized;
        bool attack = ZInput.GetButtonDown("Attack") || ZInput.GetButtonDown("JoyAttack"), attackHold = ZInput.GetButton("Attack") || ZInput.GetButton("JoyAttack");
        bool secondary = ZInput.GetButtonDown("SecondaryAttack"), secondaryHold = ZInput.GetButton("SecondaryAttack");
        bool block = ZInput.GetButtonDown("Block"), blockHold = ZInput.GetButton("Block");
        m_character.SetControls(move, attack, attackHold, secondary, secondaryHold, block, blockHold, ZInput.GetButtonDown("Jump") || ZInput.GetButtonDown("JoyJump"),
            ZInput.GetButton("Crouch") || ZInput.GetButton("JoyCrouch"), ZInput.GetButton("Run") || ZInput.GetButton("JoyRun"), ZInput.GetButtonDown("AutoRun"), ZInput.GetButtonDown("Dodge"));
        if (ZInput.GetButtonDown("GP")) m_character.StartGuardianPower();
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TakeInput() => m_character.TakeInput() && !GameCamera.InFreeFly();
}
