/*
 * Harmony patches connect the game's player, camera, HUD, hotbar, inventory, menu, crafting and
 * building-piece methods to NaturalPaintPlugin. Most hooks act only when the plugin reports Ready
 * and the instance is the local player. They block game input either by returning false, which
 * skips the original method, or by forcing a TakeInput result to false. Damage and Destroy patches
 * share a set of components currently inside native destruction, filled by prefixes and emptied by
 * finalizers, so recovery never runs inside the game's own removal. A thread-static depth counter
 * marks fragment creation so material updates made then are ignored.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;

[HarmonyPatch(typeof(Player), "Update")]
internal static class PaintCameraEarlyInputPatch {
    /// <summary>
    /// Running before Player.Update lets the brush camera tick ahead of the game's own update for
    /// the local player in that frame.
    /// </summary>
    static void Prefix(Player __instance) {
        if (NaturalPaintPlugin.Ready && __instance == Player.m_localPlayer)
            NaturalPaintPlugin.Instance.TickBrushCamera();
    }
}

[HarmonyPatch(typeof(GameCamera), "LateUpdate")]
internal static class PaintCameraFinalPosePatch {
    /// <summary>
    /// HarmonyAfter orders this postfix after any from the valheim.buildcamera patch, so the paint
    /// pose set here is the one left on the camera at the end of LateUpdate.
    /// </summary>
    [HarmonyAfter(new string[] { "valheim.buildcamera" })]
    static void Postfix() {
        NaturalPaintPlugin plugin = NaturalPaintPlugin.Instance;
        if (plugin != null && plugin.EnsureBrushSession() && plugin.PaintCameraActive)
            plugin.ApplyPaintCameraPose();
    }
}

[HarmonyPatch(typeof(Player), "SetMouseLook")]
internal static class PaintCameraBodyLookPatch {
    /// <summary>
    /// Returning false skips SetMouseLook, so the body does not turn while the paint camera owns
    /// the controls; other players and the not-ready state pass through.
    /// </summary>
    static bool Prefix(Player __instance) {
        return !NaturalPaintPlugin.Ready || __instance != Player.m_localPlayer ||
            !NaturalPaintPlugin.Instance.CameraOwnsControls;
    }
}

[HarmonyPatch(typeof(Player), "StartGuardianPower")]
internal static class PaintCameraGuardianPatch {
    /// <summary>
    /// Same gate as the mouse-look patch: the guardian power cannot start while the camera owns the
    /// controls.
    /// </summary>
    static bool Prefix(Player __instance) {
        return !NaturalPaintPlugin.Ready || __instance != Player.m_localPlayer ||
            !NaturalPaintPlugin.Instance.CameraOwnsControls;
    }
}

[HarmonyPatch(typeof(Player), "EquipInventoryItems")]
internal static class PaintLoginEquipmentPatch {
    /// <summary>
    /// Clearing m_equipped on every brush before the game's equip pass means a saved brush is not
    /// put back in hand.
    /// </summary>
    static void Prefix(Player __instance) {
        if (!NaturalPaintPlugin.Ready || __instance == null) return;
        foreach (ItemDrop.ItemData item in __instance.GetInventory().GetAllItems()) {
            if (NaturalPaintPlugin.IsBrush(item)) item.m_equipped = false;
        }
    }
}

[HarmonyPatch(typeof(Hud), "UpdateBuild")]
internal static class PaintHudPatch {
    /// <summary>
    /// With a brush selected, the original build HUD is skipped and the brush HUD is drawn instead;
    /// otherwise hover state is cleared and the original runs.
    /// </summary>
    static bool Prefix(Hud __instance, Player player) {
        if (!NaturalPaintPlugin.BrushSelected(player)) {
            if (NaturalPaintPlugin.Instance != null) NaturalPaintPlugin.Instance.ClearHover();
            return true;
        }
        NaturalPaintPlugin.Instance.UpdateBrushHud(__instance, player);
        return false;
    }
}

[HarmonyPatch(typeof(Hud), "UpdateCrosshair")]
internal static class PaintCrosshairPatch {
    static void Postfix(Hud __instance, Player player) {
        if (NaturalPaintPlugin.BrushSelected(player))
            NaturalPaintPlugin.Instance.UpdateBrushCrosshair(__instance, player);
    }
}

[HarmonyPatch(typeof(HotkeyBar), "UpdateIcons")]
internal static class PaintHotbarIndicatorPatch {
    static void Postfix(HotkeyBar __instance, Player player, int ___m_selected) {
        if (NaturalPaintPlugin.Ready && NaturalPaintPlugin.Instance != null)
            NaturalPaintPlugin.Instance.UpdateBrushHotbar(__instance, player, ___m_selected);
    }
}

internal static class PaintDestructionRecovery {
    /// <summary>
    /// Components currently inside a native RPC_Damage or Destroy call; while a target is here,
    /// BeginHit lets the original run and TryRecover refuses it.
    /// </summary>
    static readonly HashSet<Component> ActiveNative = new HashSet<Component>();

    /// <summary>
    /// The return value is the Harmony prefix result: false skips RPC_Damage because recovery
    /// already removed the object. entered is true only when this call added the target, so the
    /// finalizer removes just that entry. A nested hit on a target already in the set returns true
    /// with entered false. An exception is reported and the original still runs.
    /// </summary>
    internal static bool BeginHit(Component target, HitData hit, out bool entered) {
        entered = false;
        try {
            if (!NaturalPaintPlugin.Ready || target == null || ActiveNative.Contains(target))
                return true;
            if (TryRecover(target, hit)) return false;
            entered = ActiveNative.Add(target);
        } catch (Exception error) {
            NaturalPaintPlugin.ReportCosmeticError(NaturalPaintPlugin.Instance, "paint.recovery", error);
        }
        return true;
    }

    internal static void BeginNative(Component target, out bool entered) {
        entered = false;
        try {
            if (target != null) entered = ActiveNative.Add(target);
        } catch (Exception error) {
            NaturalPaintPlugin.ReportCosmeticError(NaturalPaintPlugin.Instance, "paint.recovery-scope", error);
        }
    }

    /// <summary>
    /// Returning the given exception makes Harmony rethrow the original's error, or none when it
    /// was null, after the scope entry is removed.
    /// </summary>
    internal static Exception EndNative(Component target, bool entered, Exception error) {
        try {
            if (entered) ActiveNative.Remove(target);
        } catch (Exception scopeError) {
            NaturalPaintPlugin.ReportCosmeticError(NaturalPaintPlugin.Instance, "paint.recovery-scope", scopeError);
        }
        return error;
    }

    // Removes an owned piece whose saved health is already depleted but
    // which is still present, provided this hit would have destroyed it
    // and nothing inside it could be lost.
    internal static bool TryRecover(Component target, HitData hit) {
        if (target == null || hit == null || ActiveNative.Contains(target)) return false;
        WearNTear wear = target as WearNTear;
        Destructible prop = target as Destructible;
        if (wear == null && prop == null) return false;

        ZNetView view = target.GetComponent<ZNetView>();
        if (view == null || !view.IsValid() || !view.IsOwner() || ZNetScene.instance == null)
            return false;
        ZDO zdo = view.GetZDO();
        if (zdo == null) return false;
        // A missing health key reads as NaN and stops recovery; only a finite saved value of zero
        // or less goes on, so 0 continues and 12 returns false.
        float savedHealth = zdo.GetFloat(ZDOVars.s_health, float.NaN);
        if (float.IsNaN(savedHealth) || float.IsInfinity(savedHealth) || savedHealth > 0f)
            return false;

        Player attacker = hit.GetAttacker() as Player;
        if (attacker == null || attacker.IsDead()) return false;

        // When the live component gives no positive finite maximum, the prefab registered for the
        // ZDO's prefab hash supplies it. If that is absent too, the value is 0 and recovery stops.
        float maxHealth = wear != null ? wear.m_health : prop.m_health;
        if (!(maxHealth > 0f) || float.IsInfinity(maxHealth)) {
            GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
            if (wear != null) {
                WearNTear prefabWear = prefab != null ? prefab.GetComponent<WearNTear>() : null;
                maxHealth = prefabWear != null ? prefabWear.m_health : 0f;
            } else {
                Destructible prefabProp = prefab != null ? prefab.GetComponent<Destructible>() : null;
                maxHealth = prefabProp != null ? prefabProp.m_health : 0f;
            }
        }
        if (!(maxHealth > 0f) || float.IsInfinity(maxHealth)) return false;

        // Resistances are applied to a clone so the HitData handed to the original RPC_Damage
        // stays unchanged when recovery declines.
        HitData damage = hit.Clone();
        HitData.DamageModifier modifier;
        damage.ApplyResistance(wear != null ? wear.m_damages : prop.m_damages, out modifier);
        float total = damage.GetTotalDamage();
        // The hit must still do positive, finite damage after resistances and pass the component's
        // minimum tool tier check.
        if (!(total > 0f) || float.IsInfinity(total) ||
            !damage.CheckToolTier(wear != null ? wear.m_minToolTier : prop.m_minToolTier, wear != null))
            return false;

        GameObject root = target.gameObject;
        // Any non-empty container, ship that cannot be removed, character, or other valid network
        // view in the hierarchy would go with the root, so each one cancels recovery.
        foreach (Container container in root.GetComponentsInChildren<Container>(true)) {
            if (container != null && !EmptyContainer(container)) return false;
        }
        foreach (Ship ship in root.GetComponentsInChildren<Ship>(true)) {
            if (ship != null && !ship.CanBeRemoved()) return false;
        }
        if (root.GetComponentsInChildren<Character>(true).Length != 0) return false;
        foreach (ZNetView child in root.GetComponentsInChildren<ZNetView>(true)) {
            if (child != null && child != view && child.IsValid()) return false;
        }

        // Ownership, the same ZDO and depleted health are checked again right before the destroy,
        // so it acts only on the state that was validated.
        if (!view.IsValid() || !view.IsOwner() || !ReferenceEquals(view.GetZDO(), zdo)) return false;
        float currentHealth = zdo.GetFloat(ZDOVars.s_health, float.NaN);
        if (float.IsNaN(currentHealth) || float.IsInfinity(currentHealth) || currentHealth > 0f)
            return false;

        // The name is read before Destroy removes the object.
        string objectName = root.name;
        ZNetScene.instance.Destroy(root);
        NaturalPaintPlugin.ReportRecoveredObject(objectName);
        return true;
    }

    /// <summary>
    /// A container in use, holding items, or without a valid network view counts as not empty; with
    /// no saved item bytes at all it counts as empty.
    /// </summary>
    static bool EmptyContainer(Container container) {
        if (container.IsInUse() || container.GetInventory() == null ||
            container.GetInventory().NrOfItems() > 0)
            return false;
        ZNetView view = container.GetComponent<ZNetView>();
        if (view == null || !view.IsValid()) return false;
        byte[] data = view.GetZDO().GetByteArray(ZDOVars.s_items, null);
        if (data == null) return true;
        ZPackage package = new ZPackage(data);
        // The saved bytes must hold only a version and a zero count. From version 108 the count is
        // a ushort, giving 4 + 2 = 6 bytes; before that it is an int, giving 4 + 4 = 8. An
        // undefined version is treated as not empty.
        int version = package.ReadInt();
        if (!Enum.IsDefined(typeof(Version.Item), version)) return false;
        if (version >= 108) return data.Length == 6 && package.ReadUShort() == 0;
        return data.Length == 8 && package.ReadInt() == 0;
    }
}

[HarmonyPatch(typeof(WearNTear), "RPC_Damage")]
internal static class PaintWearRecoveryPatch {
    internal static bool Prefix(WearNTear __instance, HitData hit, out bool __state) {
        return PaintDestructionRecovery.BeginHit(__instance, hit, out __state);
    }
    internal static Exception Finalizer(WearNTear __instance, bool __state, Exception __exception) {
        return PaintDestructionRecovery.EndNative(__instance, __state, __exception);
    }
}

[HarmonyPatch(typeof(Destructible), "RPC_Damage")]
internal static class PaintPropRecoveryPatch {
    internal static bool Prefix(Destructible __instance, HitData hit, out bool __state) {
        return PaintDestructionRecovery.BeginHit(__instance, hit, out __state);
    }
    internal static Exception Finalizer(Destructible __instance, bool __state, Exception __exception) {
        return PaintDestructionRecovery.EndNative(__instance, __state, __exception);
    }
}

[HarmonyPatch(typeof(WearNTear), "Destroy")]
internal static class PaintWearDestructionScope {
    internal static void Prefix(WearNTear __instance, out bool __state) {
        PaintDestructionRecovery.BeginNative(__instance, out __state);
    }
    internal static Exception Finalizer(WearNTear __instance, bool __state, Exception __exception) {
        return PaintDestructionRecovery.EndNative(__instance, __state, __exception);
    }
}

[HarmonyPatch(typeof(Destructible), "Destroy")]
internal static class PaintPropDestructionScope {
    internal static void Prefix(Destructible __instance, out bool __state) {
        PaintDestructionRecovery.BeginNative(__instance, out __state);
    }
    internal static Exception Finalizer(Destructible __instance, bool __state, Exception __exception) {
        return PaintDestructionRecovery.EndNative(__instance, __state, __exception);
    }
}

internal static class PaintFragmentScope {
    /// <summary>
    /// Depth counter per thread, so nested RPC_CreateFragments calls keep Active true until the
    /// outermost exits; Exit never takes it below zero.
    /// </summary>
    [ThreadStatic] static int _depth;
    internal static bool Active => _depth > 0;
    internal static void Enter() { _depth++; }
    internal static void Exit() { if (_depth > 0) _depth--; }
}

[HarmonyPatch(typeof(WearNTear), "RPC_CreateFragments")]
internal static class PaintFragmentPatch {
    internal static void Prefix(ref bool __state) {
        PaintFragmentScope.Enter();
        // __state becomes true only once Enter has run, so the finalizer never decrements for a
        // prefix that did not increment.
        __state = true;
    }
    internal static Exception Finalizer(Exception __exception, bool __state) {
        if (__state) PaintFragmentScope.Exit();
        return __exception;
    }
}

[HarmonyPatch(typeof(WearNTear), "Highlight")]
internal static class PaintHighlightPatch {
    internal static void Postfix(WearNTear __instance) {
        NaturalPaintPlugin.UpdateHighlight(__instance, true);
    }
}

[HarmonyPatch(typeof(WearNTear), "ResetHighlight")]
internal static class PaintHighlightResetPatch {
    internal static void Postfix(WearNTear __instance) {
        NaturalPaintPlugin.UpdateHighlight(__instance, false);
    }
}

[HarmonyPatch]
internal static class PaintMaterialUpdatePatch {
    /// <summary>
    /// UpdateBlock lives on a private nested type, so it is found by reflection; a missing method
    /// throws rather than handing Harmony a null target.
    /// </summary>
    static MethodBase TargetMethod() {
        Type container = typeof(MaterialMan).GetNestedType("PropertyContainer", BindingFlags.NonPublic);
        return AccessTools.Method(container, "UpdateBlock")
            ?? throw new MissingMethodException("MaterialMan.PropertyContainer.UpdateBlock");
    }
    internal static void Postfix(List<Renderer> ___m_assignedRenderers) {
        NaturalPaintPlugin plugin = NaturalPaintPlugin.Instance;
        try {
            // Material changes made while fragments are being created are ignored, and any error
            // is reported as cosmetic instead of escaping into the renderer update.
            if (PaintFragmentScope.Active || !NaturalPaintPlugin.Ready || plugin == null ||
                ___m_assignedRenderers == null)
                return;
            plugin.NativeMaterialsUpdated(___m_assignedRenderers);
        } catch (Exception error) {
            NaturalPaintPlugin.ReportCosmeticError(plugin, "paint.materials", error);
        }
    }
}

[HarmonyPatch(typeof(WearNTear), "OnDestroy")]
internal static class BrushPieceDestroyPatch {
    internal static void Postfix(WearNTear __instance) {
        NaturalPaintPlugin.ForgetDestroyed(__instance);
    }
}

[HarmonyPatch(typeof(Menu), "Show")]
internal static class PaintMenuShowPatch {
    static void Prefix() {
        if (NaturalPaintPlugin.Ready && NaturalPaintPlugin.Instance != null)
            NaturalPaintPlugin.Instance.ReleaseToGameMenu();
    }
}

[HarmonyPatch(typeof(Menu), "Update")]
internal static class PaintMenuPatch {
    static bool Prefix() {
        // With the game menu visible, its Update runs normally. Escape or the controller menu
        // button first releases paint state and then lets the menu run; otherwise the menu's
        // Update is skipped while the overlay blocks input.
        if (Menu.IsVisible()) return true;
        if ((ZInput.GetKeyDown(KeyCode.Escape, true) || ZInput.GetButtonDown("JoyMenu")) &&
            NaturalPaintPlugin.Ready && NaturalPaintPlugin.Instance != null) {
            NaturalPaintPlugin.Instance.ReleaseToGameMenu();
            return true;
        }
        return !NaturalPaintPlugin.OverlayBlocksInput;
    }
}

[HarmonyPatch(typeof(Piece), "Awake")]
internal static class PaintFurnitureStartPatch {
    static void Postfix(Piece __instance) {
        PaintStreamingLifecycle.Enqueue(__instance);
    }
}

/// <summary>
/// Tracks its Piece on Start and forgets it on destroy; the reference cached in Start is the one
/// passed to ForgetDestroyedPiece.
/// </summary>
internal sealed class PaintPieceLifetime : MonoBehaviour {
    Piece _piece;

    void Start() {
        _piece = GetComponent<Piece>();
        try {
            if (NaturalPaintPlugin.Instance != null) NaturalPaintPlugin.Instance.Track(_piece);
        } catch (Exception error) {
            NaturalPaintPlugin.Instance.ReportOnce("paint.furniture", error);
        }
    }

    void OnDestroy() {
        NaturalPaintPlugin.ForgetDestroyedPiece(_piece);
    }
}

[HarmonyPatch(typeof(HotkeyBar), "Update")]
internal static class PaintHotbarInputPatch {
    static bool Prefix(HotkeyBar __instance) {
        // While the overlay blocks input, the hotbar's own Update is skipped and
        // RefreshBlockedHotbar runs in its place.
        if (!NaturalPaintPlugin.OverlayBlocksInput) return true;
        NaturalPaintPlugin.RefreshBlockedHotbar(__instance);
        return false;
    }
}

[HarmonyPatch(typeof(Player), "UseHotbarItem")]
internal static class PaintHotbarUsePatch {
    static bool Prefix(Player __instance) {
        // Hotbar use by the local player is blocked under the overlay unless the palette itself is
        // switching tools; remote players are not affected.
        return __instance != Player.m_localPlayer || NaturalPaintPlugin.ExplicitPaletteToolSwitch ||
            !NaturalPaintPlugin.OverlayBlocksInput;
    }
}

[HarmonyPatch(typeof(InventoryGui), "Update")]
internal static class PaintInventoryInputPatch {
    static bool Prefix() {
        return !NaturalPaintPlugin.OverlayBlocksInput;
    }
}

internal sealed class PaintPaletteHover : MonoBehaviour, IPointerEnterHandler {
    internal int SlotIndex;

    public void OnPointerEnter(PointerEventData eventData) {
        // Pointer hover moves focus to this slot only while the palette is open.
        if (NaturalPaintPlugin.PaletteOpen) NaturalPaintPlugin.Instance.FocusSlot(SlotIndex);
    }
}

[HarmonyPatch(typeof(PlayerController), "TakeInput")]
internal static class PaintControllerInputPatch {
    static void Postfix(ref bool __result) {
        // Forcing TakeInput to false here and in the Player patch makes both input checks report
        // no input while the overlay blocks.
        if (NaturalPaintPlugin.OverlayBlocksInput) __result = false;
    }
}

[HarmonyPatch(typeof(Player), "TakeInput")]
internal static class PaintPlayerInputPatch {
    static void Postfix(ref bool __result) {
        if (NaturalPaintPlugin.OverlayBlocksInput) __result = false;
    }
}

[HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
internal static class PaintCursorPatch {
    static bool Prefix() {
        // While a paint modal is open, the cursor is unlocked and shown on every call, and the
        // game's mouse capture logic is skipped.
        if (!NaturalPaintPlugin.PaintModalOpen) return true;
        ZCursor.LockState = CursorLockMode.None;
        ZCursor.Show();
        return false;
    }
}

[HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
internal static class PaintCameraPatch {
    [HarmonyAfter(new string[] { "valheim.buildcamera" })]
    static bool Prefix() {
        NaturalPaintPlugin plugin = NaturalPaintPlugin.Instance;
        if (plugin != null && plugin.EnsureBrushSession() && plugin.PaintCameraActive) {
            plugin.ApplyPaintCameraPose();
            return false;
        }
        return !NaturalPaintPlugin.PaintModalOpen;
    }
}

[HarmonyPatch(typeof(ObjectDB), "Awake")]
internal static class BrushDbAwakePatch {
    static void Postfix(ObjectDB __instance) {
        // Registration runs after ObjectDB.Awake, after CopyOtherDB and after ZNetScene.Awake;
        // SafeRegister receives the ObjectDB involved at each point.
        NaturalPaintPlugin.SafeRegister(__instance);
    }
}

[HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
internal static class BrushDbCopyPatch {
    static void Postfix(ObjectDB __instance) {
        NaturalPaintPlugin.SafeRegister(__instance);
    }
}

[HarmonyPatch(typeof(ZNetScene), "Awake")]
internal static class BrushScenePatch {
    static void Postfix() {
        NaturalPaintPlugin.SafeRegister(ObjectDB.instance);
    }
}

[HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
internal static class BrushCraftPatch {
    static bool Prefix(InventoryGui __instance, Player player, Recipe ___m_craftRecipe,
        ItemDrop.ItemData ___m_craftUpgradeItem, bool ___m_multiCrafting, int ___m_multiCraftAmount) {
        // Brush recipes bypass DoCrafting; the plugin completes the craft with the recipe, upgrade
        // item and multi-craft settings read from InventoryGui's private fields.
        if (!NaturalPaintPlugin.Ready || !NaturalPaintPlugin.IsBrushRecipe(___m_craftRecipe)) return true;
        NaturalPaintPlugin.Instance.CompleteCraft(__instance, player, ___m_craftRecipe,
            ___m_craftUpgradeItem, ___m_multiCrafting, ___m_multiCraftAmount);
        return false;
    }
}

[HarmonyPatch(typeof(Player), "SetControls")]
internal static class PaintControlsPatch {
    static void Prefix(Player __instance, ref Vector3 movedir, ref bool attack, ref bool attackHold,
        ref bool secondaryAttack, ref bool secondaryAttackHold, ref bool block, ref bool blockHold,
        ref bool jump, ref bool crouch, ref bool run, ref bool autoRun, ref bool dodge) {
        // The ref arguments are rewritten before SetControls sees them: under the overlay every
        // input is cleared, including the player's autorun flag.
        if (!NaturalPaintPlugin.Ready || __instance != Player.m_localPlayer) return;
        NaturalPaintPlugin.Instance.EnsureBrushSession();
        if (NaturalPaintPlugin.OverlayBlocksInput) {
            __instance.m_autoRun = false;
            movedir = Vector3.zero;
            attack = attackHold = secondaryAttack = secondaryAttackHold = block = blockHold = false;
            jump = crouch = run = autoRun = dodge = false;
            return;
        }
        if (!NaturalPaintPlugin.IsBrush(__instance.RightItem)) return;
        // With a brush in the right hand, movement is zeroed and the player stopped while the
        // camera owns the controls. An attack press becomes a brush use, and all attack and block
        // inputs are then cleared so the brush never swings or blocks.
        if (NaturalPaintPlugin.Instance.CameraOwnsControls) {
            movedir = Vector3.zero;
            jump = crouch = run = autoRun = dodge = false;
            __instance.m_autoRun = false;
            __instance.StopMovement();
        }
        if (attack) NaturalPaintPlugin.Instance.UseBrush(__instance);
        attack = attackHold = secondaryAttack = secondaryAttackHold = block = blockHold = false;
    }
}

[HarmonyPatch(typeof(Player), "PlayerAttackInput")]
internal static class PaintNoAttackPatch {
    static bool Prefix(Player __instance) {
        // PlayerAttackInput is skipped entirely while a brush is in the right hand.
        return !NaturalPaintPlugin.Ready || !NaturalPaintPlugin.IsBrush(__instance.RightItem);
    }
}

[HarmonyPatch(typeof(WearNTear), "Start")]
internal static class BrushPieceStartPatch {
    static void Postfix(WearNTear __instance) {
        // Every building piece that starts with a WearNTear is tracked once the plugin is ready; a
        // failure goes to ReportOnce under paint.track.
        if (!NaturalPaintPlugin.Ready) return;
        try {
            NaturalPaintPlugin.Instance.Track(__instance.GetComponent<Piece>());
        } catch (Exception error) {
            NaturalPaintPlugin.Instance.ReportOnce("paint.track", error);
        }
    }
}
