/*
 * While a free build camera is active, toggles a local clear-weather view. A Harmony prefix on
 * EnvMan.SetEnv records the natural environment and swaps in a fog-free copy of the Clear preset,
 * and a transpiler pins the sun angle to noon. Mist and fog particle renderers are hidden only
 * while the main camera renders. Tick drives input once per frame, Toggle switches the view, and
 * Stop restores everything. A dictionary stored in the AppDomain serves as a lease, so only one
 * loaded copy of this class holds the view at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
namespace ValheimBuildCamera;
public static class ClearBuildingView
{
    private static readonly ClearViewInput input = new();
    private static int inputFrame = -1;
    /// <summary>
    /// Direct delegate to the private SetEnv, used by RefreshNatural to replay the recorded
    /// arguments. Because SetEnv is patched, the Prefix still runs on that call and applies clear
    /// or natural according to the current enabled flag.
    /// </summary>
    private static readonly System.Action<EnvMan,EnvSetup,float,float,float,float,float> ApplyEnvironment = (System.Action<EnvMan,EnvSetup,float,float,float,float,float>)Delegate.CreateDelegate(typeof(System.Action<EnvMan,EnvSetup,float,float,float,float,float>), AccessTools.Method(typeof(EnvMan),"SetEnv"));
    /// <summary>
    /// Emitters already scanned by Observe; cleared by Stop so they are rescanned the next time the
    /// view is enabled.
    /// </summary>
    private static readonly HashSet<Component> observed = new();
    private static readonly HashSet<Renderer> mist = new();
    /// <summary>
    /// Maps each renderer to its forceRenderingOff value from before BeforeCamera forced it on;
    /// filled only until RestoreMist.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<Renderer,bool> hidden = new();
    private static readonly System.Reflection.FieldInfo LocalMistParticles = AccessTools.Field(typeof(MistEmitter),"m_psystem");
    private static readonly System.Reflection.FieldInfo DistantMistParticles = AccessTools.Field(typeof(DistantFogEmitter),"m_psystems");
    private static BaseUnityPlugin owner; private static ConfigEntry<KeyboardShortcut> key; private static ConfigEntry<bool> controller;
    private static bool enabled,cameraActive,blocked,warned; private static float captureUntil;
    private static EnvMan manager; private static EnvSetup clear,natural;
    private static float naturalDay,naturalNight,naturalMorning,naturalEvening;
    private static Camera renderingCamera; private static GUIStyle buttonStyle;
    private static HarmonyLib.Harmony externalHarmony; private static System.Reflection.MethodInfo externalStop;
    private static readonly object token = new();
    /// <summary>
    /// Shared across every assembly in the AppDomain: "owner" holds the holder's token and
    /// "release" holds its Stop delegate.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string,object> lease = SharedLease();
    private static System.Collections.Generic.Dictionary<string,object> SharedLease()
    {
        var result = AppDomain.CurrentDomain.GetData("Jalrovo.CameraClearView.Lease.v1") as System.Collections.Generic.Dictionary<string,object>;
        if (result is null) AppDomain.CurrentDomain.SetData("Jalrovo.CameraClearView.Lease.v1", result = new());
        return result;
    }
    private static bool OwnsLease => lease.TryGetValue("owner", out var value) && ReferenceEquals(value, token);
    private static bool Active => enabled && cameraActive && owner && owner.isActiveAndEnabled && Player.m_localPlayer;

    [HarmonyPatch(typeof(EnvMan),"SetEnv")] private static class VisualEnvironment
    {
        /// <summary>
        /// Records every call's arguments as the natural state, even while the view is on, so that
        /// turning it off replays the live weather. It yields entirely when another copy holds the
        /// lease.
        /// </summary>
        private static void Prefix(EnvMan __instance, ref EnvSetup env, ref float dayInt, ref float nightInt, ref float morningInt, ref float eveningInt)
        {
            if (!owner || !cameraActive) return;
            if (lease.ContainsKey("owner") && !OwnsLease) return;
            // A different EnvMan instance invalidates the cached clear copy.
            if (!ReferenceEquals(manager, __instance)) { manager = __instance; clear = null; }
            natural = env; naturalDay = dayInt; naturalNight = nightInt; naturalMorning = morningInt; naturalEvening = eveningInt;
            if (!Active || !PrepareClear(__instance)) return;
            env = clear; dayInt = 1; nightInt = morningInt = eveningInt = 0;
        }
        /// <summary>
        /// Inserts a call to VisualFraction right after the load of m_smoothDayFraction, so that
        /// value is replaced by 0.5 while the view is active. Throws unless exactly one such load
        /// exists, rather than patching none or several.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(System.Collections.Generic.IEnumerable<CodeInstruction> instructions)
        {
            var fraction = AccessTools.Field(typeof(EnvMan), "m_smoothDayFraction"); var count = 0;
            foreach (var instruction in instructions)
            {
                yield return instruction;
                if (instruction.opcode == System.Reflection.Emit.OpCodes.Ldfld && Equals(instruction.operand, fraction))
                { count++; yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Call, AccessTools.Method(typeof(ClearBuildingView), nameof(VisualFraction))); }
            }
            if (count != 1) throw new InvalidOperationException("Expected one visual sun-angle day fraction in EnvMan.SetEnv; found " + count);
        }
    }
    /// <summary>
    /// Emitters are registered as they update, so emitters spawned after the toggle are also
    /// hidden.
    /// </summary>
    [HarmonyPatch(typeof(ParticleMist),"Update")] private static class TrackMist { private static void Postfix(ParticleMist __instance)=>Observe(__instance); }
    [HarmonyPatch(typeof(MistEmitter),"Update")] private static class TrackLocalFog { private static void Postfix(MistEmitter __instance)=>Observe(__instance); }
    [HarmonyPatch(typeof(DistantFogEmitter),"Update")] private static class TrackDistantFog { private static void Postfix(DistantFogEmitter __instance)=>Observe(__instance); }

    [HarmonyPatch(typeof(ZInput),"GetButton")] private static class CaptureHeld
    { private static bool Prefix(string name, ref bool __result)=>CaptureChord.Prefix(name,ref __result); }
    [HarmonyPatch(typeof(ZInput),"GetButtonDown")] private static class CaptureDown
    { private static bool Prefix(string name, ref bool __result)=>CaptureChord.Prefix(name,ref __result); }
    [HarmonyPatch(typeof(ZInput),"GetButtonUp")] private static class CaptureUp
    { private static bool Prefix(string name, ref bool __result)=>CaptureChord.Prefix(name,ref __result); }
    private static class CaptureChord
    {
        /// <summary>
        /// Swallows the chord's buttons and the related stick, inventory, crouch and run buttons
        /// while the chord is held and for 0.15 s after. Returning false skips the original ZInput
        /// call and reports the button as not pressed.
        /// </summary>
        internal static bool Prefix(string name, ref bool __result)
        {
            if (!cameraActive || blocked || !Application.isFocused || !owner || !owner.isActiveAndEnabled || controller == null || !controller.Value) return true;
            if (name != "JoyLStick" && name != "JoyButtonY" && name != "JoyInventory" && name != "JoyCrouch" && name != "JoyRun") return true;
            if (!ChordHeld() && Time.unscaledTime >= captureUntil) return true;
            __result = false; return false;
        }
    }
    public static void Initialize(BaseUnityPlugin plugin)
    {
        owner = plugin;
        key = plugin.Config.Bind("Controls", "ClearBuildingViewKey", new KeyboardShortcut(KeyCode.F11), "While free build camera is active, toggle local sunny noon and hide weather fog/Mistlands mist. Real time/weather keep running. Restores on camera exit.");
        controller = plugin.Config.Bind("Controls", "ClearBuildingViewController", true, "Hold left stick click and press Y (L3 + Triangle) in free build camera to toggle clear midday lighting and mist removal.");
        // Unsubscribes first so repeated Initialize calls leave a single handler on each event.
        Camera.onPreCull -= BeforeCamera; Camera.onPostRender -= AfterCamera;
        Camera.onPreCull += BeforeCamera; Camera.onPostRender += AfterCamera;
    }
    /// <summary>
    /// Any exception turns the view off and is logged at most once.
    /// </summary>
    public static void Tick(bool active, bool menuBlocked)
    { try { TickCore(active, menuBlocked); } catch (Exception ex) { Stop(); Warn(ex); } }
    private static void TickCore(bool active, bool menuBlocked)
    {
        cameraActive = active; blocked = menuBlocked;
        if (!active) { Stop(); return; }
        // Input is processed at most once per frame, even when Tick is called several times.
        if (inputFrame == Time.frameCount) return; inputFrame = Time.frameCount;
        EnsureBuildCameraCompatibility();
        // Restores any renderers still hidden, for example when AfterCamera did not run after the
        // last render.
        RestoreMist();
        var allowed = !blocked && Application.isFocused && owner && owner.isActiveAndEnabled;
        var controlChord = ChordHeld();
        // Extends capture 0.15 s past the chord so buttons released just after it are still
        // swallowed.
        if (allowed && controlChord) captureUntil = Time.unscaledTime + 0.15f;
        // Toggles on the keyboard shortcut, or on the first frame of a fresh chord press.
        if (input.Step(allowed, allowed && key != null && key.Value.IsDown(), controlChord)) Toggle();
    }
    private static bool ChordHeld()
    {
        if (controller == null || !controller.Value) return false;
        var pad = Gamepad.current;
        return pad != null && pad.leftStickButton.isPressed && pad.buttonNorth.isPressed;
    }
    private static void Toggle()
    {
        try
        {
            // The flag is cleared before RefreshNatural so the patched SetEnv keeps the natural
            // setup.
            if (enabled) { enabled = false; RestoreMist(); RefreshNatural(); }
            else
            {
                var env = EnvMan.instance;
                if (!env || !PrepareClear(env)) { Notify("Clear building view unavailable: clear weather preset was not found."); return; }
                // Takes the view from any other lease holder by calling its Stop, and stops a
                // detected external copy directly.
                if (!OwnsLease && lease.TryGetValue("release", out var foreignRelease)) ((System.Action)foreignRelease)();
                if (externalStop != null) externalStop.Invoke(null, null);
                // The lease is claimed before RefreshNatural, so the Prefix, which yields to a
                // foreign holder, will swap in the clear setup.
                lease["owner"] = token; lease["release"] = new System.Action(Stop); enabled = true;
                // Picks up emitters that already exist; later ones are added by the Update
                // postfixes.
                foreach (var candidate in UnityEngine.Object.FindObjectsByType<ParticleMist>(FindObjectsSortMode.None)) Observe(candidate);
                foreach (var candidate in UnityEngine.Object.FindObjectsByType<MistEmitter>(FindObjectsSortMode.None)) Observe(candidate);
                foreach (var candidate in UnityEngine.Object.FindObjectsByType<DistantFogEmitter>(FindObjectsSortMode.None)) Observe(candidate);
                RefreshNatural();
            }
            // Reached with the flag off only after turning the view off, so the lease is released
            // then.
            if (!enabled && OwnsLease) { lease.Remove("owner"); lease.Remove("release"); }
            Notify(enabled ? "Clear building view ON: sunny noon, mist hidden (only you)." : "Clear building view OFF: normal weather and time restored.");
        }
        catch (Exception ex) { Stop(); Warn(ex); }
    }
    /// <summary>
    /// Builds and caches, per EnvMan, a copy of the preset named Clear (case-insensitive) with all
    /// four fog densities, particle systems, environment object and rain-cloud alpha removed.
    /// Returns false when no such preset exists.
    /// </summary>
    private static bool PrepareClear(EnvMan env)
    {
        // Natural values recorded for an old manager are dropped along with its clear copy.
        if (!ReferenceEquals(manager, env)) { manager = env; clear = null; natural = null; }
        if (clear != null) return true;
        var source = env.m_environments.Find(candidate => string.Equals(candidate.m_name, "Clear", StringComparison.OrdinalIgnoreCase));
        if (source == null) return false;
        clear = source.Clone(); clear.m_fogDensityDay = clear.m_fogDensityNight = clear.m_fogDensityMorning = clear.m_fogDensityEvening = 0; clear.m_psystems = null; clear.m_envObject = null; clear.m_rainCloudAlpha = 0;
        return true;
    }
    private static void RefreshNatural()
    {
        // Skipped when the manager is stale, nothing has been recorded yet, or the main camera,
        // CameraEffects or AudioMan are absent.
        if (!manager || !ReferenceEquals(manager, EnvMan.instance) || natural == null || !Utils.GetMainCamera() || !CameraEffects.instance || !AudioMan.instance) return;
        ApplyEnvironment(manager, natural, naturalDay, naturalNight, naturalMorning, naturalEvening, 0);
    }
    public static void Stop()
    {
        // Releases the lease only if this copy holds it, and re-applies natural weather only if
        // the view had been on.
        var was = enabled; enabled = false; cameraActive = false; captureUntil = 0; input.Reset();
        if (OwnsLease) { lease.Remove("owner"); lease.Remove("release"); }
        RestoreMist(); observed.Clear(); mist.Clear();
        if (was) try { RefreshNatural(); } catch (Exception ex) { Warn(ex); }
    }
    public static void Shutdown()
    {
        Stop(); Camera.onPreCull -= BeforeCamera; Camera.onPostRender -= AfterCamera;
        owner = null; manager = null; natural = null; clear = null; buttonStyle = null;
        // Removes the compatibility patch applied to the other plugin's Toggle.
        if (externalHarmony != null) externalHarmony.UnpatchAll(externalHarmony.Id); externalHarmony = null; externalStop = null;
    }
    public static bool Capturing => cameraActive && !blocked && Application.isFocused && (ChordHeld() || Time.unscaledTime < captureUntil);
    public static void MigrateReset(ConfigEntry<KeyboardShortcut> reset)
    {
        // Moves a reset binding of plain F11 to F7, because F11 is this feature's default key.
        if (reset?.Value.MainKey == KeyCode.F11 && !reset.Value.Modifiers.Any()) reset.Value = new KeyboardShortcut(KeyCode.F7);
    }
    /// <summary>
    /// Looks for a plugin registered as valheim.buildcamera that ships its own ClearBuildingView
    /// type. If found, it prefixes that type's Toggle with BeforeBuildCameraToggle and keeps a
    /// handle to its Stop, so turning either copy on stops the other. While nothing has been
    /// patched, externalHarmony stays null and the lookup repeats on each Tick.
    /// </summary>
    private static void EnsureBuildCameraCompatibility()
    {
        if (externalHarmony != null || !owner) return;
        if (!Chainloader.PluginInfos.TryGetValue("valheim.buildcamera", out var info) || ReferenceEquals(info.Instance, owner)) return;
        var type = info.Instance.GetType().Assembly.GetType("ValheimBuildCamera.ClearBuildingView");
        if (type == null || ReferenceEquals(type, typeof(ClearBuildingView))) return;
        var external = AccessTools.Method(type, "Toggle"); externalStop = AccessTools.Method(type, "Stop");
        if (external == null || externalStop == null) return;
        externalHarmony = new Harmony(owner.Info.Metadata.GUID + ".clearview.compat");
        externalHarmony.Patch(external, new HarmonyMethod(typeof(ClearBuildingView), nameof(BeforeBuildCameraToggle)));
    }
    private static void BeforeBuildCameraToggle() { if (enabled) Stop(); }

    public static void FocusChanged(bool focused) { if (!focused) { input.Reset(); captureUntil = 0; RestoreMist(); } }
    /// <summary>
    /// Draws a toggle button scaled from a 1080-pixel height, with a minimum scale of 0.65. Width
    /// is divided by the scale so centring works in scaled space: at 1920×1080 the scale is 1 and x
    /// is (1920 − 440) / 2 = 740. GUI.matrix is restored even if drawing throws.
    /// </summary>
    public static void Draw(bool active, bool menuBlocked)
    {
        if (!active || menuBlocked || !Application.isFocused || key == null) return;
        if (buttonStyle == null)
        {
            buttonStyle = new GUIStyle(GUI.skin.button) { fontSize = 16, alignment = TextAnchor.MiddleCenter };
            buttonStyle.normal.textColor = new Color(1f, 0.86f, 0.55f);
        }
        var old = GUI.matrix;
        var scale = Mathf.Max(0.65f, Screen.height / 1080f);
        try
        {
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(scale, scale, 1));
            var chord = ZInput.IsGamepadActive() && controller != null && controller.Value ? "LS click + Y" : key.Value.ToString();
            var label = "Clear building view: " + (enabled ? "ON" : "OFF") + "   [" + chord + "]";
            if (GUI.Button(new Rect(((Screen.width / scale) - 440) * 0.5f, 76, 440, 34), label, buttonStyle)) Toggle();
        }
        finally { GUI.matrix = old; }
    }
    /// <summary>
    /// Scans each component once, collecting its child particle renderers and, through reflection,
    /// the private particle systems of local and distant fog emitters.
    /// </summary>
    private static void Observe(Component component)
    {
        if (!Active || !component || !observed.Add(component)) return;
        foreach (var renderer in component.GetComponentsInChildren<ParticleSystemRenderer>(true)) mist.Add(renderer);
        if (component is MistEmitter && LocalMistParticles != null) AddParticles(LocalMistParticles.GetValue(component) as ParticleSystem);
        if (component is DistantFogEmitter && DistantMistParticles != null && DistantMistParticles.GetValue(component) is ParticleSystem[] systems)
            foreach (var particles in systems) AddParticles(particles);
    }
    private static void AddParticles(ParticleSystem particles) { if (particles && particles.GetComponent<ParticleSystemRenderer>() is { } renderer) mist.Add(renderer); }
    /// <summary>
    /// Hides mist only for the main camera's render. AfterCamera restores the recorded states once
    /// that camera finishes, so the hiding does not outlast that render.
    /// </summary>
    private static void BeforeCamera(Camera camera)
    {
        if (!Active || !ReferenceEquals(camera, Utils.GetMainCamera())) return;
        // Restores first so that a state left hidden by an unfinished render is not recorded as
        // the original value.
        RestoreMist(); renderingCamera = camera;
        foreach (var renderer in mist) if (renderer)
        {
            hidden[renderer] = renderer.forceRenderingOff;
            renderer.forceRenderingOff = true;
        }
    }
    private static void AfterCamera(Camera camera) { if (ReferenceEquals(camera, renderingCamera)) RestoreMist(); }
    private static void RestoreMist()
    {
        foreach (var pair in hidden) if (pair.Key) pair.Key.forceRenderingOff = pair.Value;
        hidden.Clear(); renderingCamera = null;
    }
    private static void Notify(string message) { if (MessageHud.instance) MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, message); }
    /// <summary>
    /// Logs only the first exception of the session.
    /// </summary>
    private static void Warn(Exception error) { if (!warned && owner) { warned = true; Debug.LogWarning("Free Build Cam clear view: " + error); } }

    // The sunny-noon value is only the sun-angle sample read by EnvMan.SetEnv.
    public static float VisualFraction(float naturalFraction) => Active && clear != null ? .5f : naturalFraction;
}
/// <summary>
/// Edge detector for the chord: it fires only when the chord appears after at least one allowed
/// frame without it, so holding the chord toggles once. A disallowed frame disarms it, and keyDown
/// always passes straight through.
/// </summary>
public sealed class ClearViewInput
{
    private bool armed;
    public bool Step(bool allowed, bool keyDown, bool chord)
    {
        if (!allowed) { armed = false; return false; }
        var chordDown = chord && armed;
        armed = !chord; return keyDown || chordDown;
    }
    public void Reset() { armed = false; }
}
