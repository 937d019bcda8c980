/*
 * Adds a craftable paintbrush tool that tints building pieces. Each piece's chosen finish id and
 * crystal opacity are stored on its networked ZDO, and every client recolours its own renderers
 * with MaterialPropertyBlocks that multiply the material's base colour. Awake binds configuration,
 * resolves private game members by reflection, applies and counts Harmony patches, and only then
 * sets Ready. Update drives the free camera, the palette, the batch clear, multi-paint and undo
 * stages, and a time-budgeted round-robin sync of tracked pieces. A half-second maintenance pass
 * registers the brush item and recipe. Internal members such as UseBrush, CompleteCraft and
 * UpdateBrushHud are not called within this class; they are its entry points.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using PaintCameraLogic;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

/// <summary>
/// BepInEx loads the class through this attribute. The same GUID string also names the Harmony
/// instance, so it decides which patches VerifyPatches counts and which ones UnpatchAll removes.
/// </summary>
[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
public sealed class NaturalPaintPlugin : BaseUnityPlugin {
  public const string PluginGuid = "valheim.paintyourbuild";
  public const string PluginName = "Paint Your Build";
  public const string PluginVersion = "1.6.15";
  /// <summary>
  /// Brush identity rests on this name. IsBrush and IsBrushRecipe compare prefab names against it,
  /// and its stable hash is the key Register writes into the item and network prefab lookup tables.
  /// </summary>
  internal const string BrushPrefabName = "PaintYourBuild_Paintbrush";
  /// <summary>
  /// Register maps this second hash to the same prefab in both lookup tables, so anything stored
  /// under it resolves to the current brush rather than to an unknown prefab.
  /// </summary>
  internal const int LegacyBrushHash = -1067267138;
  /// <summary>
  /// Instance is assigned in Awake and cleared in OnDestroy. Ready turns true only after all
  /// patches verify and false again on unload, and most entry points return early while it is
  /// false.
  /// </summary>
  internal static NaturalPaintPlugin Instance;
  internal static GameObject BrushPrefab;
  internal static Recipe BrushRecipe;
  internal static bool Ready;
  /// <summary>
  /// Inactive, scene-persistent parent that holds the brush prefab; destroying it in ReleaseAssets
  /// removes the prefab as well.
  /// </summary>
  private GameObject _prefabRoot;
  /// <summary>
  /// Every material built by ColoredMaterial is kept here so ReleaseAssets can destroy it.
  /// </summary>
  private readonly List<Material> _materials = new List<Material>();
  private Harmony _harmony;
  /// <summary>
  /// The hammer's primary attack animation trigger, copied in CreatePrefab and fired on the player
  /// after each successful stroke.
  /// </summary>
  private string _brushAnimation;
  /// <summary>
  /// These record the ObjectDB and ZNetScene that last received a complete registration, so
  /// Register can return at once on the half-second maintenance ticks; _registering blocks re-entry
  /// while a registration is in progress.
  /// </summary>
  private ObjectDB _registeredDb;
  private ZNetScene _registeredScene;
  private bool _registering;
  /// <summary>
  /// Both times use Time.unscaledTime. _nextMaintenance spaces the maintenance pass 0.5 s apart,
  /// and _nextUse is the cooldown gate for strokes, selection toggles and palette opening.
  /// </summary>
  private float _nextMaintenance;
  private float _nextUse;
  private Recipe _lastSelected;
  private Sprite _icon;
  private ConfigEntry<KeyboardShortcut> _cameraKey;
  private ConfigEntry<KeyboardShortcut> _cameraResetKey;
  private ConfigEntry<bool> _cameraController;
  private ConfigEntry<bool> _cameraHideBody;
  private ConfigEntry<bool> _cameraExitDamage;
  private ConfigEntry<float> _cameraSpeed, _cameraFast, _cameraRadius;
  private ConfigEntry<float> _cameraReach;
  private ConfigEntry<float> _cameraMultiplier, _cameraPitch, _cameraFov;
  /// <summary>
  /// Edge-detecting state for the toggle key and the two-stick-button chord. Step is fed once per
  /// frame; Reset(true) and CancelPending drop any half-finished gesture.
  /// </summary>
  private readonly PaintCameraLogic.CameraToggleInput _cameraToggle = new PaintCameraLogic.CameraToggleInput();
  /// <summary>
  /// _cameraChord is true while both stick buttons are held and the gesture is allowed.
  /// _cameraSuppressUntil opens a 0.2 s window after entering or leaving the camera in which
  /// movement and brush use ignore input. _nextBodyScan paces the HidePaintBody re-scans.
  /// </summary>
  private bool _paintCamera, _cameraChord;
  private float _cameraSuppressUntil, _nextBodyScan;
  /// <summary>
  /// Last frame TickBrushCamera ran. It starts at -1 so the first frame is never skipped.
  /// </summary>
  private int _cameraFrame = -1;
  /// <summary>
  /// Flight state that is the source of truth for the camera pose; ApplyPaintCameraPose copies it
  /// onto the game camera every frame.
  /// </summary>
  private float _flightYaw, _flightPitch, _flightFov;
  private Player _cameraPlayer;
  private GameCamera _paintGameCamera;
  private Camera _paintLens, _paintSky;
  /// <summary>
  /// _bodyAnchor is where the body stood on entry. It is both the centre of the clamp sphere and
  /// the spot the body is pinned to. The _previous values are captured on entry and written back in
  /// StopBrushCamera.
  /// </summary>
  private Vector3 _bodyAnchor, _flightPosition, _previousCameraPosition;
  private Quaternion _flightRotation, _previousCameraRotation;
  private float _previousFov, _previousSkyFov, _previousNearClip;
  /// <summary>
  /// Maps each renderer hidden for the camera to its forceRenderingOff value before hiding, so
  /// restoring returns renderers that were already off to off instead of showing them.
  /// </summary>
  private readonly Dictionary<Renderer, bool> _hiddenBody = new();
  /// <summary>
  /// Reusable scratch lists for HidePaintBody, presized to avoid allocating on each scan.
  /// </summary>
  private readonly List<Renderer> _bodyRenderers = new(32);
  private readonly List<Renderer> _retiredBody = new(8);
  /// <summary>
  /// Reflection handles into the standalone build-camera plugin, resolved the first time it is
  /// found loaded.
  /// </summary>
  private BaseUnityPlugin _externalBuildCamera;
  private FieldInfo _externalCameraActive;
  private MethodInfo _externalCameraStop;
  private ConfigEntry<float> _soundVolume;
  private Hud _brushHud;
  private AudioClip _brushSound;
  private AudioMixerGroup _brushMixer;
  /// <summary>
  /// Pool of four positional sources used round-robin so rapid strokes overlap instead of cutting
  /// each other off; each is created lazily as a child of this object.
  /// </summary>
  private readonly AudioSource[] _brushSources = new AudioSource[4];
  private int _nextBrushSource;
  /// <summary>
  /// Reflected hotbar members, resolved in ResolveHotbarApis during startup.
  /// </summary>
  private static FieldInfo HotbarElements, HotbarElementEquipped;
  private static MethodInfo UpdateHotbarIcons;
  /// <summary>
  /// Batch flow: None is idle; Selecting is multi-paint piece picking; Detecting spreads the
  /// connected-house search over frames; Review waits in the confirmation window; Running drains
  /// _buildingQueue.
  /// </summary>
  private enum BuildingStage { None, Selecting, Detecting, Review, Running }
  /// <summary>
  /// One piece in a clear, multi-paint or undo batch. Finish and Opacity are the ZDO values before
  /// the batch, and AppliedFinish and AppliedOpacity are what the batch wrote. Undo restores a
  /// piece only when its ZDO still holds the applied pair. Id lets ResolveBuildingRecord find the
  /// piece again after its Piece and ZNetView objects are gone.
  /// </summary>
  private sealed class BuildingRecord {
    public Piece Piece;
    public ZDOID Id;
    public ZNetView View;
    public int Finish;
    public float Opacity;
    /// <summary>
    /// Zero means ownership has not been requested yet. Otherwise it is the unscaled time after
    /// which ProcessBuildingRecord stops waiting for ownership and skips the piece.
    /// </summary>
    public float OwnershipDeadline;
    public int AppliedFinish;
    public float AppliedOpacity = NaturalPaintLogic.CrystalOpacity.Original;
  }
  private BuildingStage _buildingStage = BuildingStage.None;
  /// <summary>
  /// Connectivity graph over candidate bounds. It is set to null once the review is shown, so its
  /// memory is released.
  /// </summary>
  private NaturalPaintLogic.BuildingConnectivity _buildingGraph;
  /// <summary>
  /// _buildingCandidates holds loaded same-material pieces in scope, in scan order. _buildingNodes
  /// and _buildingNodeBounds are parallel lists indexed by graph node number, which relies on Add
  /// numbering nodes in the order they are appended here.
  /// </summary>
  private readonly List<PaintedPiece> _buildingCandidates = new();
  private readonly List<PaintedPiece> _buildingNodes = new();
  private readonly List<Bounds> _buildingNodeBounds = new();
  /// <summary>
  /// Resume points for TickBuildingDetection's three phases, each of which may span many frames.
  /// _buildingSeedIndex stays -1 until the seed piece gets a node, and _buildingProtected counts
  /// pieces skipped for ward access.
  /// </summary>
  private int _buildingScanIndex, _buildingSeedIndex, _buildingCollectIndex, _buildingProtected;
  private bool _buildingGraphStarted, _buildingHasBounds;
  private Piece _buildingSeed;
  private NaturalPaintLogic.PaintMaterial _buildingClearMaterial;
  private Vector3 _buildingSeedPosition;
  private int _buildingOutsideScope, _buildingInvalidBounds;
  private Bounds _buildingBounds;
  /// <summary>
  /// _buildingSelection holds the records shown for review. _buildingUndo holds the last batch's
  /// changed records, tied to _undoPlayer. _buildingQueue is the work list while Running; records
  /// waiting for ownership are re-enqueued at its tail.
  /// </summary>
  private readonly List<BuildingRecord> _buildingSelection = new();
  private readonly List<BuildingRecord> _buildingUndo = new();
  private readonly Queue<BuildingRecord> _buildingQueue = new();
  private Player _buildingPlayer, _undoPlayer;
  /// <summary>
  /// _buildingIsUndo selects undo mode. _buildingStartedUndoRecord makes the first successful
  /// change of a batch clear the old undo list, so a batch that changes nothing leaves the previous
  /// undo intact.
  /// </summary>
  private bool _buildingIsUndo, _buildingStartedUndoRecord;
  /// <summary>
  /// Frame on which the review opened. Confirmation is refused on that frame so the press that
  /// opened the review cannot also confirm it.
  /// </summary>
  private int _buildingChanged, _buildingSkipped, _buildingReviewFrame;
  private GameObject _buildingCanvas;
  private TMP_Text _buildingMessage, _buildingTitle;
  private Button _buildingConfirm, _buildingCancel, _buildingEdit;
  /// <summary>
  /// _multiFinish and _multiOpacity are copied from the palette selection when multi-paint starts,
  /// so later palette changes do not alter a batch in progress.
  /// </summary>
  private bool _buildingMultiPaint;
  private int _multiFinish;
  private float _multiOpacity = NaturalPaintLogic.CrystalOpacity.Original;
  /// <summary>
  /// Green mixed at 65% into pieces selected for a batch; see ApplyBuildingPreview.
  /// </summary>
  private static readonly Color BuildingPreviewColour = new(0.12f, 0.65f, 0.28f, 1f);
  /// <summary>
  /// Pieces currently tinted as part of a batch selection. ApplySurface checks this set before any
  /// saved or preview finish.
  /// </summary>
  private readonly HashSet<Piece> _buildingPreviewPieces = new();
  /// <summary>
  /// _hoverTarget is what the crosshair rests on. The _preview fields describe a single piece drawn
  /// with an unsaved finish, which ApplyPiece and ApplySurface use in place of the saved values.
  /// </summary>
  private BrushTarget _hoverTarget;
  private Piece _previewPiece;
  private int _previewFinish;
  private float _previewOpacity = NaturalPaintLogic.CrystalOpacity.Original;
  /// <summary>
  /// _painted holds every tracked piece keyed by its Piece. _surfaces maps each paintable renderer
  /// back to its Surface for NativeMaterialsUpdated. Forget removes both.
  /// </summary>
  private readonly Dictionary<Piece, PaintedPiece> _painted = new();
  private readonly Dictionary<Renderer, Surface> _surfaces = new();
  private readonly List<Piece> _deadPieces = new();
  private float _nextPaintSync;
  /// <summary>
  /// Round-robin queue of tracked pieces that TickPaintSync re-reads to pick up finishes written by
  /// other clients. The remaining fields are a per-frame guard and the statistics for the 10-second
  /// log line.
  /// </summary>
  private Queue<PaintedPiece> _syncQueue;
  private int _syncFrame, _syncChecked, _syncChanged;
  private double _syncMs, _syncMax;
  private float _syncNextReport;
  private ConfigEntry<KeyboardShortcut> _paletteKey;
  private ConfigEntry<int> _selectedId;
  private ConfigEntry<float> _selectedOpacity;
  private GameObject _paletteCanvas;
  private TMP_Text _pageTitle, _pageHint, _opacityLabel, _colourSetLabel;
  private GameObject _colourSetControls;
  private int _colourSet;
  private GameObject _opacityControls;
  private Slider _opacitySlider;
  private TMP_Text _paletteCaption;
  /// <summary>
  /// The button array covers the swatch slots plus the command slots; the swatch image and label
  /// arrays cover only the per-page swatches.
  /// </summary>
  private readonly Button[] _paletteButtons = new Button[NaturalPaintLogic.PaletteLayout.SlotCount];
  private readonly Image[] _swatchImages = new Image[NaturalPaintLogic.PaletteLayout.SwatchesPerPage];
  private readonly TMP_Text[] _swatchLabels = new TMP_Text[NaturalPaintLogic.PaletteLayout.SwatchesPerPage];
  /// <summary>
  /// The piece aimed at when the palette opened, or null if there was none or it was
  /// ward-protected. It drives preview, copy and the clear-house seed.
  /// </summary>
  private Piece _paletteTarget;
  private int _focusSlot;
  private int _pageIndex, _lastPageIndex;
  /// <summary>
  /// Frame the palette opened. TickPalette ignores palette input on that frame so the opening press
  /// is not read again.
  /// </summary>
  private int _openedFrame;
  private float _paletteOpacity = NaturalPaintLogic.CrystalOpacity.Original;
  /// <summary>
  /// True only around the UseHotbarItem call in TickPalette, and exposed through
  /// ExplicitPaletteToolSwitch.
  /// </summary>
  private bool _explicitPaletteToolSwitch;
  /// <summary>
  /// After the palette or a batch window closes, Arm blocks brush and palette input until
  /// TickPalette sees PaletteInputHeld go false. This keeps the press that closed a window from
  /// also painting or reopening it.
  /// </summary>
  private readonly NaturalPaintLogic.PaletteReleaseGuard _releaseGuard = new();
  /// <summary>
  /// Game button names treated as still held by the release guard.
  /// </summary>
  private static readonly string[] PaletteButtonsHeld = {"JoyButtonA","JoyButtonB","JoyButtonX","JoyButtonY","JoyBuildMenu","JoyDPadLeft","JoyDPadRight","JoyDPadUp","JoyDPadDown","JoyLBumper","JoyRBumper","JoyLTrigger","JoyRTrigger"};
  /// <summary>
  /// ZDO keys: PaintHash holds the finish id and CrystalOpacityHash holds the crystal opacity.
  /// Changing either makes paint already saved under the old key unreadable.
  /// </summary>
  internal static readonly int PaintHash = -945813667;
  internal static readonly int CrystalOpacityHash = StringExtensionMethods.GetStableHashCode("PaintYourBuild.CrystalOpacity");
  internal bool PaintCameraActive => Ready && _paintCamera;
  /// <summary>
  /// Both properties also block brush use during the chord and the suppression window, not only
  /// camera movement.
  /// </summary>
  internal bool CameraInputSuppressed => _cameraChord || Time.unscaledTime < _cameraSuppressUntil;
  internal bool CameraOwnsControls => PaintCameraActive || CameraInputSuppressed;
  /// <summary>
  /// Reach and radius pass the configured base value and the range multiplier through
  /// CameraMath.FreeCameraRange. The config description gives 25 x 2 = 50 metres for the defaults.
  /// </summary>
  internal float CameraPaintReach => CameraMath.FreeCameraRange(_cameraReach.Value, 5f, _cameraMultiplier.Value);
  private float CameraRadius => CameraMath.FreeCameraRange(_cameraRadius.Value, 8f, _cameraMultiplier.Value);
  private void BindCameraConfig() {
    _cameraKey = Config.Bind("Camera controls", "ToggleKey", new KeyboardShortcut(KeyCode.F6), "Enter/leave painting free camera; only while Paintbrush is equipped.");
    _cameraResetKey = Config.Bind("Camera controls", "ResetViewKey", new KeyboardShortcut(KeyCode.F7), "Reset the active painting camera.");
    _cameraController = Config.Bind("Camera controls", "ControllerStickToggle", true, "Press both stick buttons together to toggle. Release both before toggling again.");
    _cameraHideBody = Config.Bind("Camera view", "HideLocalPlayer", true, "Hide the local character on this client during painting camera. Your body remains in the world.");
    _cameraExitDamage = Config.Bind("Camera safety", "ExitOnDamage", true, "Return to the normal camera when your body takes damage.");
    _cameraSpeed = CameraFloat("MoveSpeed", 6f, 1f, 15f, "Flight speed in metres per second.");
    _cameraFast = CameraFloat("FastMultiplier", 2f, 1f, 3f, "Hold Run to fly faster.");
    _cameraRadius = CameraFloat("CameraRadius", 25f, 8f, 25f, "Base radius around your body. Multiplied by FreeCameraRangeMultiplier.");
    _cameraReach = CameraFloat("PaintReach", 25f, 5f, 25f, "Base painting reach from your body, only in painting free camera. Normal reach is unchanged.");
    _cameraMultiplier = CameraFloat("FreeCameraRangeMultiplier", 2f, 1f, 2f, "Default camera radius and painting reach: 25 x 2 = 50 metres. Matches Build Camera 0.1.13.");
    // One-time migration: when the flag is false, radius, reach and multiplier are reset to the
    // 50-metre defaults and the flag is set. SaveOnConfigSet is turned off so the four assignments
    // are written by a single Save, and the finally block restores it even if one of them throws.
    // Values the user changes later are kept because the flag stays true.
    var legacyRange = Config.Bind("Painting camera", "Range50mUpgradeApplied", false, "Tracks the one-time 0.1.4 upgrade to a 50-metre camera radius and painting reach.");
    if (!legacyRange.Value) {
      bool oldSave = Config.SaveOnConfigSet; Config.SaveOnConfigSet = false;
      try { _cameraRadius.Value = 25f; _cameraReach.Value = 25f; _cameraMultiplier.Value = 2f; legacyRange.Value = true; Config.Save(); }
      finally { Config.SaveOnConfigSet = oldSave; }
      Logger.LogInfo("[paint.camera] Range upgraded: camera radius=50m; paint reach=50m.");
    }
    _cameraPitch = CameraFloat("StartingPitch", 50f, 20f, 75f, "Initial downward viewing angle.");
    _cameraFov = CameraFloat("FieldOfView", 45f, 25f, 75f, "Initial FOV. Page Up/Down zoom outside the palette.");
  }
  /// <summary>
  /// Every camera float lives in the "Painting camera" section with an AcceptableValueRange, so
  /// BepInEx keeps stored values within min..max.
  /// </summary>
  private ConfigEntry<float> CameraFloat(string key, float value, float min, float max, string description) => Config.Bind("Painting camera", key, value, new ConfigDescription(description, new AcceptableValueRange<float>(min, max)));
  /// <summary>
  /// Returns true while the brush session may continue. Otherwise it closes the palette, stops the
  /// camera, clears hover and resets the toggle state so a stale press cannot re-enter. While the
  /// camera is on, the session also needs the same player, the same GameCamera instance and a live
  /// lens, so a GameCamera replaced after a scene change ends the session.
  /// </summary>
  internal bool EnsureBrushSession() {
    if (Application.isBatchMode) return false;
    Player player = Player.m_localPlayer;
    // CanStay receives three flags: brush in hand, player alive, and player busy (teleporting, in
    // a cutscene, attached, or driving a doodad).
    bool active = isActiveAndEnabled && BrushSessionRules.CanStay(BrushSelected(player), player && !player.IsDead(), player && (player.IsTeleporting() || player.InCutscene() || player.IsAttached() || player.GetDoodadController() != null));
    if (active && _paintCamera) active = player == _cameraPlayer && _paintGameCamera && _paintGameCamera == GameCamera.instance && _paintLens;
    if (active) return true;
    ClosePalette(); StopBrushCamera("Brush unequipped or player/camera changed"); ClearHover();
    _cameraToggle.Reset(true); _cameraChord = false; _cameraSuppressUntil = 0f;
    return false;
  }
  /// <summary>
  /// Per-frame camera driver. The clear-building view tick runs before both the once-per-frame
  /// guard and the session check.
  /// </summary>
  internal void TickBrushCamera() {
    TickClearBuildingView();
    // The frame guard makes repeat calls within one frame do nothing.
    if (!Ready || Application.isBatchMode || _cameraFrame == Time.frameCount) return;
    _cameraFrame = Time.frameCount;
    try {
      if (!EnsureBrushSession()) return;
      // Stops the standalone build camera whenever the brush session is valid, before any input is
      // read.
      ReleaseExternalBuildCamera();
      if (ZInput.instance == null || !Application.isFocused) return;
      // Stick clicks are OR-ed from ZInput and the Input System gamepad, so either input path can
      // form the chord.
      bool left = ZInput.GetButton("JoyLStick"), right = ZInput.GetButton("JoyRStick");
      Gamepad gamepad = UnityEngine.InputSystem.Gamepad.current;
      if (gamepad != null) { left |= gamepad.leftStickButton.isPressed; right |= gamepad.rightStickButton.isPressed; }
      // While a modal or overlay is up, the key is still passed to Step but flagged as disallowed,
      // and the chord is disabled.
      bool modal = CameraModal() || OverlayBlocksInput;
      bool gestureAllowed = _cameraController.Value && !modal;
      _cameraChord = gestureAllowed && left && right;
      if (_cameraToggle.Step(
        Time.frameCount,
        _cameraKey.Value.IsDown(),
        !modal,
        left,
        right,
        gestureAllowed,
        Time.unscaledDeltaTime)) {
        // Returning right after a toggle keeps this frame from moving a freshly reset pose.
        if (_paintCamera) StopBrushCamera("Toggled off"); else StartBrushCamera(Player.m_localPlayer);
        return;
      }
      if (!_paintCamera) return;
      // While a batch stage is active, Escape belongs to TickBuildingClear, which cancels the
      // batch; the camera stays on.
      if (!modal && !BuildingClearActive && ZInput.GetKeyDown(KeyCode.Escape)) { StopBrushCamera("Escape"); return; }
      // Order: pin the body, handle reset, move only when input is not suppressed, then write the
      // pose. LateUpdate writes the pose again after other scripts run.
      KeepPaintBodyStill();
      if (!modal && _cameraResetKey.Value.IsDown()) ResetPaintCamera();
      if (!modal && !CameraInputSuppressed) MovePaintCamera();
      ApplyPaintCameraPose();
    } catch (Exception ex) { StopBrushCamera("Camera error"); ClosePalette(); ReportOnce("paint.camera", ex); }
  }
  /// <summary>
  /// Counts as modal when the tool cannot be used, a popup, the text viewer or the barber UI is
  /// visible, or the game is paused. A NullReferenceException while those singletons are torn down
  /// also counts as modal.
  /// </summary>
  private static bool CameraModal() {
    try {
      return !CanUseTool(Player.m_localPlayer) || UnifiedPopup.IsVisible() || TextViewer.instance && TextViewer.instance.IsVisible() || PlayerCustomizaton.IsBarberGuiVisible() || (ZNet.instance && Player.m_localPlayer && Game.IsPaused());
    } catch (NullReferenceException) { return true; }
  }
  /// <summary>
  /// Entry requires the brush, no modal, solid ground, no swimming, a Camera on GameCamera, and the
  /// game's own free-fly being off. It saves the lens and pose, freezes the body, hooks damage,
  /// places the camera and hides the body. It then opens a 0.2 s input suppression so the toggle
  /// press is not reused.
  /// </summary>
  private void StartBrushCamera(Player player) {
    if (!BrushSelected(player) || CameraModal() || OverlayBlocksInput) return;
    if (!player.IsOnGround() || player.IsSwimming()) { Tell(player, "Stand on solid ground to enter the painting camera."); return; }
    _paintGameCamera = GameCamera.instance; _paintLens = _paintGameCamera ? _paintGameCamera.GetComponent<Camera>() : null;
    if (!_paintLens || GameCamera.InFreeFly()) return;
    _paintSky = _paintGameCamera.m_skyCamera; _cameraPlayer = player; _bodyAnchor = player.transform.position;
    _previousCameraPosition = _paintGameCamera.transform.position; _previousCameraRotation = _paintGameCamera.transform.rotation;
    _previousFov = _paintLens.fieldOfView; _previousNearClip = _paintLens.nearClipPlane;
    _previousSkyFov = _paintSky ? _paintSky.fieldOfView : _previousFov;
    // Autorun is cancelled and every control input zeroed so the body does not keep walking under
    // the camera.
    _paintCamera = true; player.m_autoRun = false; player.StopMovement(); player.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
    player.m_onDamaged += PaintCameraDamaged; ResetPaintCamera(); HidePaintBody(); _cameraSuppressUntil = Time.unscaledTime + .2f;
    ApplyPaintCameraPose(); Logger.LogInfo($"[paint.camera] ON; radius={CameraRadius.ToString()}; paint reach={CameraPaintReach.ToString()}");
  }
  /// <summary>
  /// Places the camera behind and above a pivot 5 m in front of the body at 1 m height, looking
  /// along the player's eye yaw. Example with pitch 50: 12 m back along a view tilted 50° down puts
  /// the camera about 9.2 m above and 7.7 m behind the pivot. ClampPaintCamera then pulls it inside
  /// the radius.
  /// </summary>
  private void ResetPaintCamera() {
    _flightYaw = _cameraPlayer.m_eye.rotation.eulerAngles.y;
    _flightPitch = CameraMath.Clamp(_cameraPitch.Value, 50f, 20f, 75f); _flightFov = CameraMath.Clamp(_cameraFov.Value, 45f, 25f, 75f);
    _flightRotation = Quaternion.Euler(_flightPitch, _flightYaw, 0f);
    Vector3 pivot = _bodyAnchor + Quaternion.Euler(0f, _flightYaw, 0f) * Vector3.forward * 5f + Vector3.up;
    _flightPosition = pivot - _flightRotation * Vector3.forward * 12f; ClampPaintCamera();
  }
  /// <summary>
  /// Delta time is capped at 0.05 s, so a long frame moves at most one 0.05 s step; at the default
  /// 6 m/s with the 2x fast multiplier that is 0.6 m.
  /// </summary>
  private void MovePaintCamera() {
    float dt = CameraMath.Clamp(Time.unscaledDeltaTime, 0f, 0f, .05f); Vector2 look = Vector2.zero;
    // Mouse look uses the game's mouse or switch-mouse sensitivity. The right stick turns at 110
    // degrees per second scaled by gamepad sensitivity. Both honour the game's invert settings.
    if (ZInput.IsMouseActive()) { look = ZInput.GetMouseDelta() * (ZInput.IsGamepadMouseActive() ? PlayerController.m_switchMouseSens : PlayerController.m_mouseSens); if (PlayerController.m_invertMouse) look.y *= -1; }
    else if (ZInput.IsGamepadActive()) {
      look = new Vector2(BrushCameraCompatibility.StickInput.RightStickX(), -BrushCameraCompatibility.StickInput.RightStickY()) * 110f * dt * PlayerController.m_gamepadSens;
      if (PlayerController.m_invertCameraX) look.x *= -1; if (PlayerController.m_invertCameraY) look.y *= -1;
    }
    // Yaw wraps into 0..360; pitch is held between 80° up and 85° down.
    _flightYaw = Mathf.Repeat(_flightYaw + look.x, 360f); _flightPitch = Mathf.Clamp(_flightPitch - look.y, -80f, 85f);
    // Page Up and Page Down change the field of view by 25 degrees per second, within 25..75.
    if (ZInput.GetKey(KeyCode.PageUp)) _flightFov -= 25f * dt; if (ZInput.GetKey(KeyCode.PageDown)) _flightFov += 25f * dt; _flightFov = Mathf.Clamp(_flightFov, 25f, 75f);
    _flightRotation = Quaternion.Euler(_flightPitch, _flightYaw, 0f);
    // Keys and the left stick are summed per axis; jump and crouch give vertical movement.
    float inputRight = (ZInput.GetButton("Right") ? 1 : 0) - (ZInput.GetButton("Left") ? 1 : 0) + BrushCameraCompatibility.StickInput.LeftStickX();
    float inputForward = (ZInput.GetButton("Forward") ? 1 : 0) - (ZInput.GetButton("Backward") ? 1 : 0) - BrushCameraCompatibility.StickInput.LeftStickY();
    float inputUp = (ZInput.GetButton("Jump") || ZInput.GetButton("JoyJump") ? 1f : 0f) - (ZInput.GetButton("Crouch") || ZInput.GetButton("JoyCrouch") ? 1f : 0f);
    // Input is normalised before the view-relative transform and again afterwards, so diagonal or
    // combined axes do not exceed unit speed.
    CameraMath.NormalizeInput(ref inputRight, ref inputUp, ref inputForward);
    MovementVector move = CameraMath.ViewRelativeMovement(_flightYaw, _flightPitch, inputRight, inputUp, inputForward);
    CameraMath.NormalizeInput(ref move.X, ref move.Y, ref move.Z);
    // Base speed is clamped to 1..15 m/s and the Run multiplier to 1..3, matching the config
    // ranges.
    float speed = CameraMath.Clamp(_cameraSpeed.Value, 6f, 1f, 15f) * (ZInput.GetButton("Run") || ZInput.GetButton("JoyRun") ? CameraMath.Clamp(_cameraFast.Value, 2f, 1f, 3f) : 1f);
    _flightPosition += new Vector3(move.X, move.Y, move.Z) * speed * dt; ClampPaintCamera();
  }
  /// <summary>
  /// Keeps the camera inside a sphere of CameraRadius around the point 1 m above the body anchor.
  /// </summary>
  private void ClampPaintCamera() {
    Vector3 pivot = _bodyAnchor + Vector3.up; Vector3 offset = _flightPosition - pivot; CameraMath.ClampToSphere(ref offset.x, ref offset.y, ref offset.z, CameraRadius); _flightPosition = pivot + offset;
  }
  /// <summary>
  /// Snaps the body back when it drifts more than 1 cm (a squared distance of .0001) and syncs
  /// transforms so physics sees the corrected position at once.
  /// </summary>
  private void KeepPaintBodyStill() { if (_cameraPlayer) { if ((_cameraPlayer.transform.position - _bodyAnchor).sqrMagnitude > .0001f) { _cameraPlayer.transform.position = _bodyAnchor; Physics.SyncTransforms(); } _cameraPlayer.StopMovement(); } }
  /// <summary>
  /// Writes only values that differ, avoiding needless transform and camera updates. The near clip
  /// is lowered to at most 0.1 so close pieces stay visible, and the sky camera's field of view
  /// follows the lens.
  /// </summary>
  internal void ApplyPaintCameraPose() {
    if (!_paintCamera || !_paintLens || !_paintGameCamera) return;
    Transform t = _paintGameCamera.transform;
    if (!t.position.Equals(_flightPosition) || !t.rotation.Equals(_flightRotation)) t.SetPositionAndRotation(_flightPosition, _flightRotation);
    if (_paintLens.fieldOfView != _flightFov) _paintLens.fieldOfView = _flightFov;
    float near = Mathf.Min(_previousNearClip, .1f); if (_paintLens.nearClipPlane != near) _paintLens.nearClipPlane = near;
    if (_paintSky && _paintSky.fieldOfView != _flightFov) _paintSky.fieldOfView = _flightFov;
  }
  /// <summary>
  /// Runs on entry and every 0.25 s from LateUpdate, so renderers added later, such as newly
  /// equipped items, are hidden too. A renderer's original forceRenderingOff is recorded only the
  /// first time it is seen. The second pass restores and drops entries that were destroyed or no
  /// longer sit under the visual.
  /// </summary>
  private void HidePaintBody() {
    // With HideLocalPlayer off, everything hidden earlier is shown again.
    if (!_cameraHideBody.Value) { RestorePaintBody(); return; }
    GameObject visual = _cameraPlayer ? _cameraPlayer.GetVisual() : null; if (!visual) return;
    _bodyRenderers.Clear();
    visual.GetComponentsInChildren(true, _bodyRenderers);
    foreach (Renderer renderer in _bodyRenderers) {
      if (!renderer) continue;
      if (!_hiddenBody.ContainsKey(renderer)) _hiddenBody.Add(renderer, renderer.forceRenderingOff);
      renderer.forceRenderingOff = true;
    }
    _retiredBody.Clear();
    foreach (KeyValuePair<Renderer, bool> hidden in _hiddenBody) {
      if (!hidden.Key) _retiredBody.Add(hidden.Key);
      else if (hidden.Key.transform != visual.transform && !hidden.Key.transform.IsChildOf(visual.transform)) {
        hidden.Key.forceRenderingOff = hidden.Value; _retiredBody.Add(hidden.Key);
      }
    }
    foreach (Renderer retired in _retiredBody) _hiddenBody.Remove(retired);
    _retiredBody.Clear();
    _bodyRenderers.Clear();
  }
  /// <summary>
  /// Each renderer is restored in its own try, so one failure does not leave the rest hidden.
  /// </summary>
  private void RestorePaintBody() {
    foreach (KeyValuePair<Renderer, bool> hidden in _hiddenBody) {
      try { if (hidden.Key) hidden.Key.forceRenderingOff = hidden.Value; }
      catch (Exception ex) { ReportOnce("camera.renderer.restore", ex); }
    }
    _hiddenBody.Clear(); _bodyRenderers.Clear(); _retiredBody.Clear();
  }
  /// <summary>
  /// Can be called repeatedly. It always stops the clear-building view and cancels a pending
  /// toggle, but the restore work runs only while the camera is on. The old pose is put back only
  /// if the same local player is free, still within 1 m of the anchor, and the same GameCamera is
  /// not free-flying. Otherwise the game camera keeps its own placement.
  /// </summary>
  internal void StopBrushCamera(string reason) {
    ValheimBuildCamera.ClearBuildingView.Stop();
    _cameraToggle.CancelPending();
    if (!_paintCamera) return;
    _paintCamera = false;
    // Unhooking damage first keeps PaintCameraDamaged from firing for a camera that is already
    // off.
    try { if (_cameraPlayer) _cameraPlayer.m_onDamaged -= PaintCameraDamaged; } catch (Exception ex) { ReportOnce("camera.damage.restore", ex); }
    RestorePaintBody();
    try {
      if (_paintLens) { _paintLens.fieldOfView = _previousFov; _paintLens.nearClipPlane = _previousNearClip; }
      if (_paintSky) _paintSky.fieldOfView = _previousSkyFov;
      if (_cameraPlayer && _cameraPlayer == Player.m_localPlayer && !_cameraPlayer.IsTeleporting() && !_cameraPlayer.InCutscene() && !_cameraPlayer.IsAttached() && _cameraPlayer.GetDoodadController() == null && (_cameraPlayer.transform.position - _bodyAnchor).sqrMagnitude < 1f && _paintGameCamera && _paintGameCamera == GameCamera.instance && !GameCamera.InFreeFly()) _paintGameCamera.transform.SetPositionAndRotation(_previousCameraPosition, _previousCameraRotation);
    } catch (Exception ex) { ReportOnce("camera.pose.restore", ex); }
    _cameraPlayer = null; _paintGameCamera = null; _paintLens = null; _paintSky = null;
    // The 0.2 s suppression also follows exit, so the exit press does not paint or move.
    _cameraSuppressUntil = Time.unscaledTime + .2f; ClearHover(); Logger.LogInfo("[paint.camera] OFF: " + reason);
  }
  /// <summary>
  /// Only positive damage triggers an exit, and only when ExitOnDamage is on.
  /// </summary>
  private void PaintCameraDamaged(float damage, Character attacker) { if (_paintCamera && _cameraExitDamage.Value && damage > 0f) { ClosePalette(); StopBrushCamera("Player damaged"); } }
  /// <summary>
  /// Runs after the frame's Update calls to re-pin the body and rewrite the pose, and re-scans the
  /// body every 0.25 s.
  /// </summary>
  private void LateUpdate() {
    if (!Ready || Application.isBatchMode) return;
    try {
      if (!EnsureBrushSession() || !_paintCamera) return;
      KeepPaintBodyStill(); ApplyPaintCameraPose();
      if (Time.unscaledTime >= _nextBodyScan) { HidePaintBody(); _nextBodyScan = Time.unscaledTime + .25f; }
    } catch (Exception ex) { StopBrushCamera("Camera error"); ReportOnce("paint.camera.late", ex); }
  }
  /// <summary>
  /// Disabling cancels batches, closes the UI and stops the camera. The release guard is reset so
  /// nothing stays blocked when the plugin is enabled again.
  /// </summary>
  private void OnDisable() { CancelBuildingClear(); ClosePalette(); StopBrushCamera("Plugin disabled"); _cameraToggle.Reset(true); _releaseGuard.Reset(); _cameraChord = false; _cameraSuppressUntil = 0f; }
  /// <summary>
  /// Losing focus ends every interactive state and resets the toggle.
  /// </summary>
  private void OnApplicationFocus(bool focused) { ValheimBuildCamera.ClearBuildingView.FocusChanged(focused); if (!focused) { CancelBuildingClear(); ClosePalette(); StopBrushCamera("Focus lost"); _cameraToggle.Reset(true); } }
  /// <summary>
  /// The first time the standalone build-camera plugin is found loaded, its active flag and stop
  /// method are read by reflection. Its StartCamera gets a prefix so it cannot start while the
  /// brush is in hand. If that camera is running it is stopped; when no stop method was found, the
  /// thrown exception ends the painting camera in TickBrushCamera.
  /// </summary>
  private void ReleaseExternalBuildCamera() {
    if (!_externalBuildCamera && Chainloader.PluginInfos.TryGetValue("valheim.buildcamera", out PluginInfo plugin) && plugin.Instance) {
      _externalBuildCamera = plugin.Instance;
      Type type = _externalBuildCamera.GetType();
      _externalCameraActive = AccessTools.Field(type, "_active");
      _externalCameraStop = AccessTools.Method(type, "StopCamera", new[] { typeof(string), typeof(bool) });
      var start = AccessTools.Method(type, "StartCamera", new[] { typeof(Player) });
      if (start != null && _harmony != null) _harmony.Patch(start, prefix: new HarmonyMethod(typeof(NaturalPaintPlugin), nameof(AllowStandaloneBuildCameraStart)));
    }
    if (_externalCameraActive != null && (bool)_externalCameraActive.GetValue(_externalBuildCamera)) {
      if (_externalCameraStop == null) throw new InvalidOperationException("Exit the standalone build camera before using the paintbrush.");
      _externalCameraStop.Invoke(_externalBuildCamera, new object[] { "Paintbrush selected", false });
    }
  }
  /// <summary>
  /// Harmony prefix: returning false skips the original StartCamera, so the build camera starts
  /// only when the brush is not selected.
  /// </summary>
  private static bool AllowStandaloneBuildCameraStart() => !BrushSelected(Player.m_localPlayer);
  /// <summary>
  /// A volume of 0 turns off the brush sound in PlayBrushSound.
  /// </summary>
  private void BindFeedbackConfig() => _soundVolume = Config.Bind("Audio", "BrushVolume", .65f, new ConfigDescription("Brushing sound volume; follows the game's effects volume.", new AcceptableValueRange<float>(0f, 1f)));
  /// <summary>
  /// Only the local player counts, and only with the brush as the right-hand item.
  /// </summary>
  internal static bool BrushSelected(Player player) => Ready && player && player == Player.m_localPlayer && IsBrush(player.RightItem);
  private static bool CanShowBrush(Player player) => BrushSelected(player) && CanUseTool(player);
  /// <summary>
  /// Reuses the game's build HUD as the brush HUD. It hides the piece menu and the snapping ring,
  /// then fills the selection and description lines according to batch state, aim and ward access.
  /// The requirement slots are hidden whenever the HUD is shown. Aiming at an accessible piece also
  /// sets the live preview of the selected finish.
  /// </summary>
  internal void UpdateBrushHud(Hud hud, Player player) {
    try {
      _brushHud = hud;
      bool shouldShow = CanShowBrush(player) && !PaintModalOpen;
      hud.m_buildHud.SetActive(shouldShow);
      // When the HUD is hidden, the preview is kept if the palette is open, because the palette
      // drives its own preview.
      if (!shouldShow) { if (!PaletteOpen) ClearPreview(); return; }
      if (hud.m_buildUi && hud.m_buildUi.gameObject.activeSelf) hud.m_buildUi.Close();
      if (hud.m_closePieceSelectionButton) hud.m_closePieceSelectionButton.gameObject.SetActive(false);
      if (SnappingIcon.GetValue(hud) is Image ring) ring.enabled = false;
      hud.m_buildSelection.text = (PaintCameraActive ? "Paint camera · " : "Paint · ") + SelectedFinish.Name;
      hud.m_buildIcon.enabled = true;
      hud.m_buildIcon.sprite = _icon;
      if (BuildingClearActive) {
        ClearHover();
        hud.m_buildSelection.text = _buildingMultiPaint ? $"Multi-paint · {_buildingSelection.Count} selected" : "Clear building colours";
        hud.m_pieceDescription.text = BuildingSelectionHint;
        foreach (GameObject requirement in hud.m_requirementItems) requirement.SetActive(false);
        return;
      }
      if (TryGetBrushTarget(player, out BrushTarget target)) {
        _hoverTarget = target;
        // The ward check passes false as its third argument, unlike UseBrush, which passes true.
        if (PrivateArea.CheckAccess(target.Piece.transform.position, 0f, false, false)) {
          bool accepted = NaturalPaintLogic.MaterialRules.Accepts(target.Kind, SelectedFinish.Id);
          SetPreview(target.Piece, SelectedFinish.Id, _selectedOpacity.Value);
          hud.m_pieceDescription.text = (accepted ? "Preview · Click / attack to apply" : "Select a " + target.Kind.ToString().ToLowerInvariant() + " finish") + "\nRight-click / P: palette · " + _cameraKey.Value + ": free camera";
        } else { ClearPreview(); hud.m_pieceDescription.text = "Protected by a ward"; }
      } else {
        ClearHover();
        hud.m_pieceDescription.text = (PaintCameraActive ? "Aim at a building piece within " + CameraPaintReach.ToString() + " metres of your body" : "Aim at a building piece or furniture within 5 metres") + "\nRight-click / P: palette · " + _cameraKey.Value + ": free camera";
      }
      foreach (GameObject requirement in hud.m_requirementItems) requirement.SetActive(false);
    } catch (Exception ex) { ReportOnce("paint.hud", ex); }
  }
  /// <summary>
  /// Adds the piece's saved finish, and whether the selected finish fits it, to the hover name.
  /// Wear health is shown when the piece has WearNTear.
  /// </summary>
  internal void UpdateBrushCrosshair(Hud hud, Player player) {
    if (!CanShowBrush(player) || PaintModalOpen || BuildingClearActive || !_hoverTarget.Piece) return;
    string current = ReadFinish(_hoverTarget.Piece).Name;
    bool accepted = NaturalPaintLogic.MaterialRules.Accepts(_hoverTarget.Kind, SelectedFinish.Id);
    hud.m_hoverName.text = Localization.instance.Localize(_hoverTarget.Piece.m_name) + "\n<color=#F3DCAD>" + current + "</color> · " + (accepted ? "Preview: " + SelectedFinish.Name : "Requires " + _hoverTarget.Kind.ToString().ToLowerInvariant() + " paint");
    hud.m_crosshair.color = new Color(.95f,.86f,.68f);
    hud.m_pieceHealthRoot.gameObject.SetActive(_hoverTarget.Wear != null);
    if (_hoverTarget.Wear) hud.m_pieceHealthBar.SetValue(_hoverTarget.Wear.GetHealthPercentage());
  }
  internal void ClearHover() { _hoverTarget = default; ClearPreview(); }
  /// <summary>
  /// The clip is decoded once from the embedded WAV. AudioClip.Create takes a length in frames, so
  /// interleaved samples are divided by the channel count; for example, 88200 stereo samples make
  /// 44100 frames. If SetData fails, the half-made clip is destroyed so the next call retries.
  /// </summary>
  internal void PlayBrushSound(Vector3 point) {
    if (Application.isBatchMode || _soundVolume.Value <= 0f) return;
    try {
      if (!_brushSound) {
        using var stream = typeof(NaturalPaintPlugin).Assembly.GetManifestResourceStream("PaintYourBuild.BrushRub.wav");
        var wave = NaturalPaintLogic.PcmWave.Read(stream);
        _brushSound = AudioClip.Create("NaturalPaint_ResinRub", wave.Samples.Length / wave.Channels, wave.Channels, wave.SampleRate, false);
        if (!_brushSound.SetData(wave.Samples, 0)) { UnityEngine.Object.Destroy(_brushSound); _brushSound = null; throw new System.IO.InvalidDataException("AudioClip.SetData failed"); }
      }
      // Follow the game's effects mixer group; fall back to the GUI mixer.
      if (!_brushMixer && AudioMan.instance) {
        // The first mixer group named SFX is searched for case-insensitively among all groups of
        // the master mixer.
        var mixer = AudioMan.instance.m_masterMixer;
        if (mixer) _brushMixer = mixer.FindMatchingGroups(string.Empty).FirstOrDefault(group => string.Equals(group.name, "SFX", StringComparison.OrdinalIgnoreCase));
        if (!_brushMixer) _brushMixer = AudioMan.instance.m_guiMixer;
      }
      // Round-robin over the four pooled sources.
      int slot = _nextBrushSource++ % _brushSources.Length;
      AudioSource source = _brushSources[slot];
      if (!source) {
        var child = new GameObject("NaturalPaint_RubAudio" + slot);
        child.transform.SetParent(transform, false);
        source = child.AddComponent<AudioSource>();
        // Fully 3D, with linear rolloff between 4 and 18 m and no Doppler, so strokes are heard
        // only near the painted point.
        source.playOnAwake = false; source.loop = false; source.spatialBlend = 1f;
        source.minDistance = 4f; source.maxDistance = 18f; source.rolloffMode = AudioRolloffMode.Linear; source.dopplerLevel = 0f;
        _brushSources[slot] = source;
      }
      source.transform.position = point;
      source.outputAudioMixerGroup = _brushMixer;
      // Pitch varies by up to 4% either way so repeated strokes do not sound identical.
      source.pitch = UnityEngine.Random.Range(.96f, 1.04f);
      // With a mixer group, the mixer applies the effects volume; without one, the game's SFX
      // volume is multiplied in directly.
      source.PlayOneShot(_brushSound, _soundVolume.Value * (_brushMixer ? 1f : AudioMan.GetSFXVolume()));
    } catch (Exception ex) { ReportOnce("brush.audio", ex); }
  }
  /// <summary>
  /// Clears hover, hides the build HUD the brush had claimed, and destroys the pooled sources and
  /// the clip.
  /// </summary>
  private void ReleaseFeedback() {
    ClearHover();
    if (_brushHud && Player.m_localPlayer && IsBrush(Player.m_localPlayer.RightItem)) _brushHud.m_buildHud.SetActive(false);
    foreach (AudioSource source in _brushSources) if (source) UnityEngine.Object.Destroy(source.gameObject);
    if (_brushSound) UnityEngine.Object.Destroy(_brushSound);
  }
  /// <summary>
  /// The equipped-marker field is looked up on the element type taken from the generic argument of
  /// the element list field.
  /// </summary>
  private static void ResolveHotbarApis() {
    UpdateHotbarIcons = Method(typeof(HotkeyBar), "UpdateIcons", typeof(Player));
    HotbarElements = Field(typeof(HotkeyBar), "m_elements");
    HotbarElementEquipped = Field(HotbarElements.FieldType.GetGenericArguments()[0], "m_equiped");
  }
  /// <summary>
  /// Asks the game to rebuild the hotbar icons through the reflected UpdateIcons.
  /// </summary>
  internal static void RefreshBlockedHotbar(HotkeyBar bar) {
    if (!Ready || !Instance) return;
    try {
      UpdateHotbarIcons.Invoke(bar, new object[] { Player.m_localPlayer });
    } catch (Exception ex) { Instance.ReportOnce("hotbar.refresh", ex); }
  }
  /// <summary>
  /// For each hotbar element whose matching first-row inventory slot holds a brush, shows the
  /// equipped marker only while the player is alive and that brush is the right-hand item.
  /// </summary>
  internal void UpdateBrushHotbar(HotkeyBar bar, Player player, int selectedSlot) {
    try {
      if (!player) return;
      var elements = (System.Collections.IList)HotbarElements.GetValue(bar);
      var inventory = player.GetInventory();
      for (int i = 0; i < elements.Count; i++) {
        ItemDrop.ItemData item = inventory.GetItemAt(i, 0);
        if (!IsBrush(item)) continue;
        GameObject equipped = (GameObject)HotbarElementEquipped.GetValue(elements[i]);
        if (equipped) equipped.SetActive(!player.IsDead() && player.RightItem == item);
      }
    } catch (Exception ex) { ReportOnce("hotbar.indicator", ex); }
  }
  /// <summary>
  /// Any stage other than None counts as a batch in progress. BuildingModalOpen excludes Selecting,
  /// where the player still aims and clicks in the world.
  /// </summary>
  private bool BuildingClearActive => _buildingStage != BuildingStage.None;
  private bool BuildingModalOpen => _buildingStage == BuildingStage.Detecting || _buildingStage == BuildingStage.Review || _buildingStage == BuildingStage.Running;
  private string BuildingSelectionHint => _buildingStage == BuildingStage.Selecting ? "Multi-paint · " + NaturalPaintLogic.Palette.Get(_multiFinish).Name + " · " + _buildingSelection.Count + " selected\nClick / attack: select or deselect\nRight-click / Enter / Y: review · P / Esc / B: cancel" : "Detecting house…";
  /// <summary>
  /// Starts a clear-house batch seeded from the palette target. Candidates are tracked, active,
  /// networked pieces of the same clear material within scope; more than 20000 fails early. The
  /// window then opens in Detecting, and TickBuildingDetection continues the work over later
  /// frames.
  /// </summary>
  private void StartBuildingSelection() {
    Piece seed = _paletteTarget;
    if (!seed) { _paletteCaption.text = "Aim at a house wall or floor, then reopen the palette"; return; }
    _buildingClearMaterial = ClassifyPiece(seed);
    if (_buildingClearMaterial == NaturalPaintLogic.PaintMaterial.Unsupported) { _paletteCaption.text = "Aim at a supported building material first"; return; }
    ClosePalette(); ClearHover();
    _buildingPlayer = Player.m_localPlayer; _buildingIsUndo = false; _buildingMultiPaint = false; _buildingSelection.Clear(); _buildingCandidates.Clear(); _buildingNodes.Clear(); _buildingNodeBounds.Clear(); _buildingSeedPosition = seed.transform.position; _buildingOutsideScope = _buildingInvalidBounds = 0;
    foreach (PaintedPiece entry in _painted.Values) {
      if (entry.Piece && entry.Piece.gameObject.activeInHierarchy && entry.View && entry.View.IsValid() && NaturalPaintLogic.BatchPaintRules.SameClearMaterial(_buildingClearMaterial, ClassifyPiece(entry.Piece))) {
        if (!InBuildingScope(entry.Piece.transform.position)) { _buildingOutsideScope++; continue; }
        _buildingCandidates.Add(entry);
      }
    }
    Logger.LogInfo($"[paint.batch.detect] material={_buildingClearMaterial}; candidates={_buildingCandidates.Count}; outsideScope={_buildingOutsideScope}");
    if (_buildingCandidates.Count > 20000) {
      FailBuilding("Too many nearby loaded pieces. Use Multi-paint with Restore original to select specific pieces.");
      return;
    }
    _buildingSeed = seed; _buildingSeedIndex = -1; _buildingScanIndex = 0;
    _buildingGraph = new NaturalPaintLogic.BuildingConnectivity(); _buildingGraphStarted = false; _buildingHasBounds = false; _buildingCollectIndex = _buildingProtected = 0;
    if (!_buildingCanvas) CreateBuildingWindow();
    _buildingStage = BuildingStage.Detecting;
    _buildingMessage.text = "Finding connected " + NaturalPaintLogic.MaterialRules.DisplayName(_buildingClearMaterial) + " pieces…\nOther material types are excluded.\nEsc / B: cancel";
    _buildingTitle.text = "FINDING HOUSE PIECES"; _buildingConfirm.gameObject.SetActive(false); _buildingEdit.gameObject.SetActive(false); _buildingCancel.gameObject.SetActive(true);
    _buildingCanvas.SetActive(true);
  }
  /// <summary>
  /// Union of the piece's enabled, non-trigger collider bounds. Returns false when no collider
  /// qualifies, and the caller then leaves the piece out of the graph.
  /// </summary>
  private bool TryBuildingBounds(Piece piece, out Bounds bounds) {
    bounds = default; bool found = false;
    foreach (Collider collider in piece.GetComponentsInChildren<Collider>()) {
      if (!collider.enabled || collider.isTrigger) continue;
      // Include only colliders that belong to this piece, not to nested pieces.
      if (collider.GetComponentInParent<Piece>() != piece) continue;
      Bounds childBounds = collider.bounds;
      // Ignore degenerate zero-volume colliders.
      if (childBounds.size.sqrMagnitude < .0001f) continue;
      if (!found) { bounds = childBounds; found = true; }
      else bounds.Encapsulate(childBounds);
    }
    return found;
  }
  /// <summary>
  /// Detection runs in three resumable phases under a shared 2 ms budget per frame. First it adds
  /// candidate boxes to the graph (64 per frame), then steps the flood from the seed (2048 steps),
  /// then turns selected nodes into records (64 per frame). Each phase returns early until it is
  /// done, and the next frame resumes where it stopped.
  /// </summary>
  private void TickBuildingDetection() {
    var timer = Stopwatch.StartNew(); int work = 0;
    while (_buildingScanIndex < _buildingCandidates.Count && work++ < 64 && timer.ElapsedMilliseconds < 2) {
      PaintedPiece candidate = _buildingCandidates[_buildingScanIndex++];
      if (!candidate.Piece || !candidate.View || !candidate.View.IsValid() || !NaturalPaintLogic.BatchPaintRules.SameClearMaterial(_buildingClearMaterial, ClassifyPiece(candidate.Piece))) continue;
      if (!TryBuildingBounds(candidate.Piece, out Bounds bounds)) continue;
      Vector3 min = bounds.min, max = bounds.max;
      int node;
      // Boxes the graph rejects with InvalidOperationException are counted and left out.
      try { node = _buildingGraph.Add(new NaturalPaintLogic.BuildingBox(min.x, min.y, min.z, max.x, max.y, max.z)); }
      catch (InvalidOperationException) { _buildingInvalidBounds++; continue; }
      _buildingNodes.Add(candidate); _buildingNodeBounds.Add(bounds);
      if (candidate.Piece == _buildingSeed) _buildingSeedIndex = node;
    }
    if (_buildingScanIndex < _buildingCandidates.Count) return;
    // The flood starts once, after every candidate has been added. If the seed produced no node,
    // nothing connected can be selected.
    if (!_buildingGraphStarted) {
      if (!_buildingSeed || _buildingSeedIndex < 0) { FailBuilding("Aim at a solid house wall or floor and try again."); return; }
      _buildingGraph.Start(_buildingSeedIndex); _buildingSeed = null; _buildingGraphStarted = true;
    }
    work = 0;
    while (!_buildingGraph.Complete && work++ < 2048 && timer.ElapsedMilliseconds < 2) _buildingGraph.Step();
    if (!_buildingGraph.Complete) return;
    work = 0;
    while (_buildingCollectIndex < _buildingGraph.Selected.Count && work++ < 64 && timer.ElapsedMilliseconds < 2) {
      int node = _buildingGraph.Selected[_buildingCollectIndex++];
      PaintedPiece entry = _buildingNodes[node];
      // Pieces are re-validated because they may have unloaded or changed during earlier frames.
      // Scope is checked again since the player may have moved.
      if (!entry.Piece || !entry.View || !entry.View.IsValid() || !NaturalPaintLogic.BatchPaintRules.SameClearMaterial(_buildingClearMaterial, ClassifyPiece(entry.Piece))) continue;
      if (!InBuildingScope(entry.Piece.transform.position)) { _buildingOutsideScope++; continue; }
      Bounds bounds = _buildingNodeBounds[node];
      if (!_buildingHasBounds) { _buildingBounds = bounds; _buildingHasBounds = true; } else _buildingBounds.Encapsulate(bounds);
      int finish = entry.View.GetZDO().GetInt(PaintHash);
      float opacity = entry.View.GetZDO().GetFloat(CrystalOpacityHash, NaturalPaintLogic.CrystalOpacity.Original);
      // Pieces already in the cleared state are not listed, although the bounds still grow to
      // include them.
      if (!NaturalPaintLogic.BuildingClearRules.Changed(finish, opacity)) continue;
      if (!PrivateArea.CheckAccess(entry.Piece.transform.position, 0f, false, false)) { _buildingProtected++; continue; }
      _buildingSelection.Add(new BuildingRecord { Id = entry.View.GetZDO().m_uid, Piece = entry.Piece, View = entry.View, Finish = finish, Opacity = opacity });
      HighlightBuildingPiece(entry.Piece);
    }
    if (_buildingCollectIndex < _buildingGraph.Selected.Count) return;
    // More than 10000 coloured pieces fails. If no bounds were gathered, no selected piece was
    // still valid.
    if (_buildingSelection.Count > 10000) { FailBuilding("Too many coloured pieces. Use Multi-paint with Restore original to select specific pieces."); return; }
    if (!_buildingHasBounds) { FailBuilding("The selected house is no longer loaded. Nothing changed."); return; }
      ShowBuildingReview("Clear colours from " + _buildingSelection.Count + " connected " + NaturalPaintLogic.MaterialRules.DisplayName(_buildingClearMaterial) + " pieces?\nGREEN surfaces = selected pieces. Hidden pieces are included in the count.\nOnly " + NaturalPaintLogic.MaterialRules.DisplayName(_buildingClearMaterial) + ". Other material types stay unchanged.\n" + _buildingProtected + " protected pieces skipped. Unhighlighted pieces stay unchanged.\nWithin 64 m of target and 96 m of you. Undo last batch is available.");
    Logger.LogInfo($"[paint.batch.preview] material={_buildingClearMaterial}; selected={_buildingSelection.Count}; protected={_buildingProtected}; invalidBounds={_buildingInvalidBounds}");
    // Detection buffers are released once the review is shown.
    _buildingGraph = null; _buildingCandidates.Clear(); _buildingNodes.Clear(); _buildingNodeBounds.Clear();
  }
  /// <summary>
  /// Undo is dropped when a different local player is now in control. Only records whose ZDO still
  /// holds exactly what the batch wrote, and that pass the ward check, are offered for restoring;
  /// repainted pieces are left out.
  /// </summary>
  private void PreviewBuildingUndo() {
    if (_undoPlayer != Player.m_localPlayer) _buildingUndo.Clear();
    if (_buildingUndo.Count == 0) { _paletteCaption.text = "No batch to undo in this session"; return; }
    ClosePalette(); ClearHover();
    _buildingPlayer = Player.m_localPlayer; _buildingIsUndo = true; _buildingMultiPaint = false; _buildingSelection.Clear();
    foreach (BuildingRecord record in _buildingUndo) {
      ResolveBuildingRecord(record);
      if (record.Piece && record.View && record.View.IsValid() && PrivateArea.CheckAccess(record.Piece.transform.position, 0f, false, false) && NaturalPaintLogic.BuildingClearRules.Matches(record.View.GetZDO().GetInt(PaintHash), record.View.GetZDO().GetFloat(CrystalOpacityHash, NaturalPaintLogic.CrystalOpacity.Original), record.AppliedFinish, record.AppliedOpacity)) {
        _buildingSelection.Add(record);
        HighlightBuildingPiece(record.Piece);
      }
    }
    ShowBuildingReview("Restore colours on up to " + _buildingSelection.Count + " pieces?\nGREEN surfaces = previous colours will be restored.\nRepainted, unloaded, missing or protected pieces are skipped.\nUndo is available only in this play session. B / Esc cancels.");
  }
  /// <summary>
  /// Shows the confirmation window and frees the cursor. The release guard is armed so the press
  /// that opened the review is ignored until it is released. Confirm is disabled for an empty
  /// selection, and Edit appears only for multi-paint.
  /// </summary>
  private void ShowBuildingReview(string message) {
    if (!_buildingCanvas) CreateBuildingWindow();
    _buildingStage = BuildingStage.Review; _buildingReviewFrame = Time.frameCount; _buildingTitle.text = _buildingIsUndo ? "UNDO LAST BATCH" : (_buildingMultiPaint ? "APPLY MULTI-PAINT" : "CLEAR HOUSE COLOURS"); _buildingMessage.text = message;
    _buildingEdit.gameObject.SetActive(_buildingMultiPaint && !_buildingIsUndo);
    _buildingConfirm.gameObject.SetActive(true); _buildingConfirm.interactable = _buildingSelection.Count > 0; _buildingCancel.gameObject.SetActive(true); _buildingCanvas.SetActive(true);
    _releaseGuard.Arm(Time.frameCount); ZCursor.LockState = CursorLockMode.None; ZCursor.Show();
  }
  /// <summary>
  /// Sorting order 30001 places this window above the palette at 30000.
  /// </summary>
  private void CreateBuildingWindow() {
    _buildingCanvas = new GameObject("PaintYourBuild_ClearBuilding", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster)); _buildingCanvas.transform.SetParent(transform, false);
    var canvas = _buildingCanvas.GetComponent<Canvas>(); canvas.renderMode = RenderMode.ScreenSpaceOverlay; canvas.sortingOrder = 30001;
    var scaler = _buildingCanvas.GetComponent<CanvasScaler>(); scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize; scaler.referenceResolution = new Vector2(1600, 900); scaler.matchWidthOrHeight = .5f;
    RectTransform panel = Box(_buildingCanvas.transform, "Clear building colours", new Vector2(900, 290), new Vector2(0, -35), new Color(.09f,.085f,.072f,.97f));
    _buildingTitle = Label(panel, "CLEAR HOUSE COLOURS", 28, new Vector2(840,42), new Vector2(0,-14), TextAlignmentOptions.Center);
    _buildingMessage = Label(panel, "", 21, new Vector2(840,166), new Vector2(0,-60), TextAlignmentOptions.Center);
    _buildingConfirm = ActionButton(panel, "Confirm · Enter / A", new Vector2(260,46), new Vector2(-285,-230), BeginBuildingOperation);
    _buildingEdit = ActionButton(panel, "Edit selection · Y", new Vector2(260,46), new Vector2(0,-230), ReturnToMultiSelection); _buildingEdit.gameObject.SetActive(false);
    _buildingCancel = ActionButton(panel, "Cancel / stop · Esc / B", new Vector2(260,46), new Vector2(285,-230), CancelBuildingClear);
  }
  /// <summary>
  /// Confirmation happens only in Review, with something selected, after the release guard clears,
  /// and on a later frame than the one the review opened on. Each record's ownership deadline is
  /// reset so every run gets a fresh claim window.
  /// </summary>
  private void BeginBuildingOperation() {
    if (_buildingStage != BuildingStage.Review || _buildingSelection.Count == 0 || _releaseGuard.Blocked || Time.frameCount <= _buildingReviewFrame) return;
    ClearBuildingPreview();
    _buildingStartedUndoRecord = false; _buildingQueue.Clear();
    foreach (BuildingRecord record in _buildingSelection) { record.OwnershipDeadline = 0; _buildingQueue.Enqueue(record); }
    _buildingChanged = _buildingSkipped = 0; _buildingStage = BuildingStage.Running; _buildingEdit.gameObject.SetActive(false);
    Logger.LogInfo((_buildingIsUndo ? "[paint.batch.start] mode=undo" : _buildingMultiPaint ? "[paint.batch.start] mode=paint" : "[paint.batch.start] mode=clear") + "; count=" + _buildingSelection.Count);
    _buildingConfirm.gameObject.SetActive(false);
    if (EventSystem.current) EventSystem.current.SetSelectedGameObject(null); ClearPreview();
  }
  /// <summary>
  /// Undo history is dropped first if the local player changed. Escape, B or the palette key cancel
  /// any stage. While Running, at most 8 records are handled per frame within 2 ms, so a 500-piece
  /// batch takes at least 63 frames. The run ends through CancelBuildingClear, which logs the
  /// summary.
  /// </summary>
  private void TickBuildingClear() {
    if (_undoPlayer != null && _undoPlayer != Player.m_localPlayer) { _buildingUndo.Clear(); _undoPlayer = null; }
    if (!BuildingClearActive) return;
    try {
      Player player = Player.m_localPlayer;
      if (!player || player != _buildingPlayer || !BrushSelected(player) || !CanUseTool(player)) { CancelBuildingClear(); return; }
      if (ZInput.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("JoyButtonB") || _paletteKey.Value.IsDown()) { CancelBuildingClear(); return; }
      if (_buildingStage == BuildingStage.Selecting) {
        if (!_releaseGuard.Blocked && Time.unscaledTime >= _nextUse && (ZInput.GetKeyDown(KeyCode.Return) || ZInput.GetKeyDown(KeyCode.KeypadEnter) || ZInput.GetButtonDown("JoyButtonY") || ZInput.GetButtonDown("BuildMenu") || ZInput.GetButtonDown("JoyBuildMenu"))) ReviewMultiPaint();
        return;
      }
      if (_buildingStage == BuildingStage.Review && _buildingMultiPaint && !_releaseGuard.Blocked && ZInput.GetButtonDown("JoyButtonY")) { ReturnToMultiSelection(); return; }
      if (_buildingStage == BuildingStage.Detecting) { TickBuildingDetection(); return; }
      if (_buildingStage == BuildingStage.Review && !_releaseGuard.Blocked && Time.frameCount > _buildingReviewFrame && (ZInput.GetKeyDown(KeyCode.Return) || ZInput.GetKeyDown(KeyCode.KeypadEnter) || ZInput.GetButtonDown("JoyButtonA"))) BeginBuildingOperation();
      if (_buildingStage != BuildingStage.Running) return;
      var timer = Stopwatch.StartNew();
      // Records re-enqueued while waiting for ownership still use up one of this frame's eight
      // turns.
      for (int i=Math.Min(8,_buildingQueue.Count); i-->0 && timer.ElapsedMilliseconds<2 && _buildingQueue.Count>0;) {
        BuildingRecord record = _buildingQueue.Dequeue();
        try { ProcessBuildingRecord(record); }
        catch (Exception ex) { _buildingSkipped++; ReportOnce("paint.building.piece", ex); }
      }
      // The progress text is refreshed on every running frame.
      _buildingMessage.text = (_buildingIsUndo ? "Restoring colours…" : _buildingMultiPaint ? "Painting selected pieces…" : "Clearing colours…") + "\nChanged: " + _buildingChanged + " · Skipped: " + _buildingSkipped + " · Remaining: " + _buildingQueue.Count + "\nYou can stop now; completed changes remain undoable.";
      if (_buildingQueue.Count == 0) CancelBuildingClear();
    } catch (Exception ex) { ReportOnce("paint.building", ex); FailBuilding("Batch stopped: " + ex.GetType().Name + ". Details are in LogOutput.log; completed changes can be undone."); }
  }
  /// <summary>
  /// Finds the piece again by ZDO id when the stored Piece or ZNetView is gone, for example after
  /// the area unloaded and reloaded. Unresolved records stay empty and are skipped later.
  /// </summary>
  private void ResolveBuildingRecord(BuildingRecord record) {
    if (!record.Piece || !record.View || !record.View.IsValid()) {
      if (ZNetScene.instance) {
        GameObject instance = ZNetScene.instance.FindInstance(record.Id);
        if (instance) { record.Piece = instance.GetComponent<Piece>(); record.View = instance.GetComponent<ZNetView>(); }
      }
    }
  }
  /// <summary>
  /// Skips a piece that vanished, is more than 96 m from the batch player, or is ward-protected. It
  /// also skips one that changed material class (clear mode), no longer holds the expected values,
  /// or cannot take the multi-paint finish. The expected pair is the applied values for undo and
  /// the pre-batch values otherwise, so an edit made since selection is not overwritten.
  /// </summary>
  private void ProcessBuildingRecord(BuildingRecord record) {
    ResolveBuildingRecord(record);
    if (!record.Piece || !record.View || !record.View.IsValid() || Vector3.Distance(record.Piece.transform.position, _buildingPlayer.transform.position) > 96f || !PrivateArea.CheckAccess(record.Piece.transform.position, 0f, false, false)) { _buildingSkipped++; return; }
    if (!_buildingIsUndo && (!_buildingMultiPaint || _multiFinish == 0) && !NaturalPaintLogic.BatchPaintRules.SameClearMaterial(_buildingClearMaterial, ClassifyPiece(record.Piece))) { _buildingSkipped++; return; }
    ZDO zdo = record.View.GetZDO(); int expectedFinish = _buildingIsUndo ? record.AppliedFinish : record.Finish; float expectedOpacity = _buildingIsUndo ? record.AppliedOpacity : record.Opacity;
    if (!NaturalPaintLogic.BuildingClearRules.Matches(zdo.GetInt(PaintHash), zdo.GetFloat(CrystalOpacityHash, NaturalPaintLogic.CrystalOpacity.Original), expectedFinish, expectedOpacity)) { _buildingSkipped++; return; }
    if (_buildingMultiPaint && !NaturalPaintLogic.MaterialRules.Accepts(ClassifyPiece(record.Piece), _multiFinish)) { _buildingSkipped++; return; }
    // Ownership is requested once. The record is re-queued until this client becomes owner or 2 s
    // pass, after which it counts as skipped.
    if (!record.View.IsOwner()) {
      if (record.OwnershipDeadline == 0) { record.OwnershipDeadline = Time.unscaledTime + 2f; record.View.ClaimOwnership(); }
      if (!record.View.IsOwner()) { if (Time.unscaledTime < record.OwnershipDeadline) _buildingQueue.Enqueue(record); else _buildingSkipped++; return; }
    }
    // Target values: undo restores the pre-batch pair; multi-paint uses the chosen finish and an
    // opacity from BatchPaintRules; clear writes finish 0 with the original opacity.
    int finish = _buildingIsUndo ? record.Finish : (_buildingMultiPaint ? _multiFinish : 0);
    float opacity = _buildingIsUndo ? record.Opacity : (_buildingMultiPaint ? NaturalPaintLogic.BatchPaintRules.Opacity(_multiFinish, ClassifyPiece(record.Piece) == NaturalPaintLogic.PaintMaterial.Crystal, _multiOpacity, record.Opacity) : NaturalPaintLogic.CrystalOpacity.Original);
    // A write that would leave the values unchanged is skipped.
    if (NaturalPaintLogic.BuildingClearRules.Matches(expectedFinish, expectedOpacity, finish, opacity)) { _buildingSkipped++; return; }
    zdo.Set(PaintHash, finish, false); zdo.Set(CrystalOpacityHash, opacity);
    if (!_buildingIsUndo) { record.AppliedFinish = finish; record.AppliedOpacity = opacity; }
    // Restored records leave the undo list. New changes join it, after the old list is cleared on
    // the batch's first change.
    if (_buildingIsUndo) _buildingUndo.Remove(record); else { if (!_buildingStartedUndoRecord) { _buildingUndo.Clear(); _undoPlayer = _buildingPlayer; _buildingStartedUndoRecord = true; } _buildingUndo.Add(record); }
    _buildingChanged++;
    RefreshSaved(record.Piece);
  }
  /// <summary>
  /// Ends any stage. A running batch first reports its changed, skipped and unprocessed counts.
  /// Highlights are removed. When a stage was active, the release guard and a 0.3 s cooldown keep
  /// the closing press from painting.
  /// </summary>
  private void CancelBuildingClear() {
    if (_buildingStage == BuildingStage.Running) { Logger.LogInfo($"[paint.batch.done] changed={_buildingChanged}; skipped={_buildingSkipped}; stopped={_buildingQueue.Count}"); Tell(Player.m_localPlayer, (_buildingIsUndo ? "Restore" : _buildingMultiPaint ? "Paint" : "Clear") + ": " + _buildingChanged + " changed, " + _buildingSkipped + " skipped, " + _buildingQueue.Count + " stopped. Undo remaining: " + _buildingUndo.Count + "."); }
    bool wasActive = BuildingClearActive;
    _buildingStage = BuildingStage.None;
    _buildingMultiPaint = false; _buildingSelection.Clear(); _buildingQueue.Clear(); _buildingPlayer = null; _buildingGraph = null; _buildingCandidates.Clear(); _buildingNodes.Clear(); _buildingNodeBounds.Clear(); _buildingSeed = null;
    if (_buildingCanvas) _buildingCanvas.SetActive(false); ClearBuildingPreview();
    if (wasActive) { _releaseGuard.Arm(Time.frameCount); _nextUse = Time.unscaledTime + .3f; }
    if (EventSystem.current && EventSystem.current.currentSelectedGameObject && _buildingCanvas && EventSystem.current.currentSelectedGameObject.transform.IsChildOf(_buildingCanvas.transform)) EventSystem.current.SetSelectedGameObject(null);
  }
  /// <summary>
  /// Adds the green only once per piece and only for tracked pieces. Surfaces are built first,
  /// since unpainted pieces may not have any yet.
  /// </summary>
  private void HighlightBuildingPiece(Piece piece) {
    if (!piece || !_painted.TryGetValue(piece, out PaintedPiece entry) || !_buildingPreviewPieces.Add(piece)) return;
    BuildSurfaces(entry); ApplyPiece(entry);
  }
  /// <summary>
  /// Removing the piece from the set before RefreshSaved lets ApplySurface draw the saved finish
  /// again.
  /// </summary>
  private void RemoveBuildingHighlight(Piece piece) { _buildingPreviewPieces.Remove(piece); if (piece) RefreshSaved(piece); }
  /// <summary>
  /// Returns false for pieces not in the batch preview, so normal painting runs. Each slot's saved
  /// colour, or its base colour if unpainted, is mixed 65% toward green; for example, unpainted
  /// base (0.8, 0.7, 0.6) gives about (0.36, 0.67, 0.39). Crystal alpha stays at least 0.4 so fully
  /// transparent crystal remains visible.
  /// </summary>
  private bool ApplyBuildingPreview(Surface surface) {
    if (!_buildingPreviewPieces.Contains(surface.Piece.Piece)) return false;
    int saved = surface.Piece.Saved;
    bool active = saved != 0 && NaturalPaintLogic.Palette.IsValid(saved) && NaturalPaintLogic.MaterialRules.Accepts(surface.Piece.Kind, saved);
    NaturalPaintLogic.Finish finish = NaturalPaintLogic.Palette.Get(active ? saved : 0);
    foreach (Slot slot in surface.Slots) {
      Color color = Color.Lerp(active ? new Color(slot.Base.r * finish.R, slot.Base.g * finish.G, slot.Base.b * finish.B, slot.Base.a) : slot.Base, BuildingPreviewColour, .65f);
      color.r = Mathf.Clamp01(color.r); color.g = Mathf.Clamp01(color.g); color.b = Mathf.Clamp01(color.b); color.a = surface.Piece.Kind == NaturalPaintLogic.PaintMaterial.Crystal ? Mathf.Max(.4f, NaturalPaintLogic.CrystalOpacity.Alpha(slot.Base.a, surface.Piece.Opacity)) : slot.Base.a;
      surface.Renderer.GetPropertyBlock(surface.Block); surface.Block.SetColor(slot.Property, color); surface.Renderer.SetPropertyBlock(surface.Block, slot.Index);
    }
    surface.Applied = true; return true;
  }
  /// <summary>
  /// The set is copied and cleared before refreshing, because ApplySurface checks membership and
  /// would otherwise reapply the green.
  /// </summary>
  private void ClearBuildingPreview() {
    var highlighted = new List<Piece>(_buildingPreviewPieces);
    _buildingPreviewPieces.Clear();
    foreach (Piece piece in highlighted) if (piece) try { RefreshSaved(piece); } catch (Exception ex) { ReportOnce("paint.building.preview.restore", ex); }
  }
  /// <summary>
  /// Passes the squared distances from the seed and from the batch player to the scope rule. The
  /// review text states the limits as 64 m and 96 m.
  /// </summary>
  private bool InBuildingScope(Vector3 position) => NaturalPaintLogic.BatchPaintRules.InScope((position - _buildingSeedPosition).sqrMagnitude, (position - _buildingPlayer.transform.position).sqrMagnitude);
  private void FailBuilding(string message) { Logger.LogWarning($"[paint.batch.stop] {message}"); CancelBuildingClear(); Tell(Player.m_localPlayer, message); }
  /// <summary>
  /// Copies the selected finish and normalised opacity, then enters Selecting with a 0.3 s cooldown
  /// so the palette click does not select a piece.
  /// </summary>
  private void StartMultiPaint() {
    _multiFinish = SelectedFinish.Id; _multiOpacity = NaturalPaintLogic.CrystalOpacity.Normalize(_selectedOpacity.Value);
    ClosePalette(); ClearHover(); _buildingPlayer = Player.m_localPlayer; _buildingIsUndo = false; _buildingMultiPaint = true; _buildingSelection.Clear(); _buildingClearMaterial = NaturalPaintLogic.PaintMaterial.Unsupported; _buildingStage = BuildingStage.Selecting; _nextUse = Time.unscaledTime + .3f;
    Tell(_buildingPlayer, "Multi-paint: " + NaturalPaintLogic.Palette.Get(_multiFinish).Name + ". Click pieces to select. Right-click / Enter / Y to review.");
  }
  /// <summary>
  /// Clicking a selected piece removes it, and emptying the selection also unlocks the clear
  /// material. A new piece must fit the batch cap, accept the finish, pass the ward check, have
  /// paintable surfaces, and not already hold the target values. Restore batches (finish 0) lock to
  /// the material of their first piece.
  /// </summary>
  private void ToggleMultiPiece(Player player) {
    if (OverlayBlocksInput || CameraInputSuppressed || Time.unscaledTime < _nextUse || !CanUseTool(player)) return;
    _nextUse = Time.unscaledTime + .25f;
    if (!TryGetBrushTarget(player, out BrushTarget target)) { Tell(player, "Aim at a building piece within brush reach."); return; }
    int existing = _buildingSelection.FindIndex(record => record.Piece == target.Piece);
    if (existing >= 0) { _buildingSelection.RemoveAt(existing); if (_buildingSelection.Count == 0) _buildingClearMaterial = NaturalPaintLogic.PaintMaterial.Unsupported; RemoveBuildingHighlight(target.Piece); return; }
    if (_buildingSelection.Count >= NaturalPaintLogic.BatchPaintRules.MaxPieces) { Tell(player, "Select up to 500 pieces per batch."); return; }
    if (!NaturalPaintLogic.MaterialRules.Accepts(target.Kind, _multiFinish)) { Tell(player, "This finish cannot paint " + NaturalPaintLogic.MaterialRules.DisplayName(target.Kind) + "."); return; }
    if (_multiFinish == 0 && _buildingSelection.Count > 0 && !NaturalPaintLogic.BatchPaintRules.SameClearMaterial(_buildingClearMaterial, target.Kind)) { Tell(player, "This removal batch is " + NaturalPaintLogic.MaterialRules.DisplayName(_buildingClearMaterial) + " only. Clear the selection to choose another material."); return; }
    if (!PrivateArea.CheckAccess(target.Piece.transform.position, 0f, true, false)) return;
    if (!HasPaintableSurfaces(target.Piece)) { Tell(player, "This piece has no supported paint surface."); return; }
    ZNetView view = target.Piece.GetComponent<ZNetView>(); if (!view || !view.IsValid()) return;
    // The pre-batch ZDO values saved here are what ProcessBuildingRecord later expects to find
    // unchanged.
    int finish = view.GetZDO().GetInt(PaintHash); float opacity = view.GetZDO().GetFloat(CrystalOpacityHash, NaturalPaintLogic.CrystalOpacity.Original);
    float targetOpacity = NaturalPaintLogic.BatchPaintRules.Opacity(_multiFinish, target.Kind == NaturalPaintLogic.PaintMaterial.Crystal, _multiOpacity, opacity);
    if (NaturalPaintLogic.BuildingClearRules.Matches(finish, opacity, _multiFinish, targetOpacity)) { Tell(player, "This piece already has the selected finish."); return; }
    if (_multiFinish == 0 && _buildingSelection.Count == 0) _buildingClearMaterial = target.Kind;
    _buildingSelection.Add(new BuildingRecord { Piece = target.Piece, View = view, Id = view.GetZDO().m_uid, Finish = finish, Opacity = opacity });
    HighlightBuildingPiece(target.Piece);
  }
  /// <summary>
  /// An empty selection stays in Selecting with a message; otherwise the review window opens.
  /// </summary>
  private void ReviewMultiPaint() {
    if (_buildingSelection.Count == 0) { Tell(_buildingPlayer, "Select at least one piece first."); return; }
    ClearHover(); ShowBuildingReview("Apply " + NaturalPaintLogic.Palette.Get(_multiFinish).Name + (_multiFinish == 0 ? " (" + NaturalPaintLogic.MaterialRules.DisplayName(_buildingClearMaterial) + " only)" : "") + " to " + _buildingSelection.Count + " selected pieces?\nGREEN marks your selected pieces. It is not the final colour.\nEdit selection / Y: add or remove pieces.\nChanges are applied together after confirmation. Undo last batch is available.");
  }
  /// <summary>
  /// Hides the window and returns to picking. It arms the release guard and the cooldown so the Y
  /// press does not also select a piece.
  /// </summary>
  private void ReturnToMultiSelection() {
    if (!_buildingMultiPaint || _buildingStage != BuildingStage.Review) return;
    if (EventSystem.current) EventSystem.current.SetSelectedGameObject(null);
    _buildingCanvas.SetActive(false); _buildingStage = BuildingStage.Selecting; _releaseGuard.Arm(Time.frameCount); _nextUse = Time.unscaledTime + .3f;
  }
  /// <summary>
  /// Tool use needs a living, non-teleporting player outside cutscenes and the game's free-fly,
  /// with no inventory, radial, menu, console, store, text input, map or focused chat open.
  /// </summary>
  internal static bool CanUseTool(Player player) => player && !player.IsDead() && !player.IsTeleporting() && !player.InCutscene() && !InventoryGui.IsVisible() && !Hud.InRadial() && !Menu.IsVisible() && !Console.IsVisible() && !StoreGui.IsVisible() && !TextInput.IsVisible() && !Minimap.IsOpen() && !(Chat.instance && Chat.instance.HasFocus()) && !GameCamera.InFreeFly();
  /// <summary>
  /// Classifies first from the WearNTear material type and the piece name. If that gives
  /// Unsupported, the materials on renderers owned by this piece (not nested pieces) are scanned
  /// for paintable wood or stone slots, and classification runs again with those flags. RefineKind
  /// has the final say in every branch, including a null piece.
  /// </summary>
  internal static NaturalPaintLogic.PaintMaterial ClassifyPiece(Piece piece) {
    if (!piece) return (NaturalPaintLogic.PaintMaterial)PaintFixtureSupport.SurfaceSupport.RefineKind((int)NaturalPaintLogic.PaintMaterial.Unsupported, null);
    WearNTear wear = piece.GetComponent<WearNTear>(); string type = wear ? wear.m_materialType.ToString() : "";
    NaturalPaintLogic.PaintMaterial material = NaturalPaintLogic.MaterialRules.Classify(type, piece.name, false, false); if (material != NaturalPaintLogic.PaintMaterial.Unsupported) return (NaturalPaintLogic.PaintMaterial)PaintFixtureSupport.SurfaceSupport.RefineKind((int)material, piece);
    bool wood = false, stone = false;
    foreach (Renderer renderer in piece.GetComponentsInChildren<Renderer>(true)) { if (renderer.GetComponentInParent<Piece>() != piece) continue; foreach (Material slotMaterial in renderer.sharedMaterials) if (slotMaterial) { wood |= NaturalPaintLogic.MaterialRules.WoodLabel(slotMaterial.name) && NaturalPaintLogic.MaterialRules.PaintableSlot(NaturalPaintLogic.PaintMaterial.Wood, slotMaterial.name, renderer.name); stone |= NaturalPaintLogic.MaterialRules.StoneLabel(slotMaterial.name) && NaturalPaintLogic.MaterialRules.PaintableSlot(NaturalPaintLogic.PaintMaterial.Stone, slotMaterial.name, renderer.name); } }
    return (NaturalPaintLogic.PaintMaterial)PaintFixtureSupport.SurfaceSupport.RefineKind((int)NaturalPaintLogic.MaterialRules.Classify(type, piece.name, wood, stone), piece);
  }
  internal struct BrushTarget { internal Piece Piece; internal WearNTear Wear; internal NaturalPaintLogic.PaintMaterial Kind; internal Vector3 Point; }
  internal static bool TryGetBrushTarget(Player player, out BrushTarget target) {
    target = default; var gameCamera = GameCamera.instance; if (!player || !gameCamera) return false;
    // Normal reach is 5 m, or the player's place distance if that is smaller; in the free camera
    // it is CameraPaintReach.
    float reach = Instance && Instance.PaintCameraActive ? Instance.CameraPaintReach : Math.Min(5f, player.m_maxPlaceDistance);
    // Cast from the camera lens; reach is measured from the body's eye point.
    float maxRayDistance = CameraMath.BuildRayDistance(Vector3.Distance(gameCamera.transform.position, player.GetEyePoint()), reach, 0f);
    if (!Physics.Raycast(gameCamera.transform.position, gameCamera.transform.forward, out RaycastHit hit, maxRayDistance, (int)RemoveRayMask.GetValue(player), QueryTriggerInteraction.Ignore)) return false;
    // A hit is then accepted only within reach of the eye point, so the camera's offset never
    // extends the reach.
    if (Vector3.Distance(player.GetEyePoint(), hit.point) > reach) return false;
    Piece piece = hit.collider.GetComponentInParent<Piece>(); WearNTear wear = piece ? piece.GetComponent<WearNTear>() : null;
    if (!piece || !Instance) return false; ZNetView view = piece.GetComponent<ZNetView>(); if (!view || !view.IsValid()) return false;
    // Aiming at a piece starts tracking it. Pieces that classify as Unsupported are never tracked,
    // so they are never targets.
    Instance.Track(piece); if (!Instance._painted.TryGetValue(piece, out PaintedPiece entry)) return false;
    target = new BrushTarget { Piece = piece, Wear = wear, Kind = entry.Kind, Point = hit.point };
    return true;
  }
  /// <summary>
  /// Reads the saved finish id and falls back to finish 0 when the piece's material class does not
  /// accept it. Missing or invalid views read as 0.
  /// </summary>
  internal static NaturalPaintLogic.Finish ReadFinish(Piece piece) { ZNetView view = piece ? piece.GetComponent<ZNetView>() : null; int id = view && view.IsValid() ? view.GetZDO().GetInt(PaintHash) : 0; NaturalPaintLogic.PaintMaterial kind = Instance && piece && Instance._painted.TryGetValue(piece, out PaintedPiece entry) ? entry.Kind : ClassifyPiece(piece); return NaturalPaintLogic.Palette.Get(NaturalPaintLogic.MaterialRules.Accepts(kind, id) ? id : 0); }
  /// <summary>
  /// During batch Selecting, a click toggles the aimed piece instead of painting. Otherwise, after
  /// the guards and a 0.3 s cooldown, the piece is checked for material, ward access (third
  /// argument true) and surfaces. Ownership is then claimed, and PaintCommit writes the finish
  /// through NetworkPaintStore.
  /// </summary>
  internal void UseBrush(Player player) {
    if (BuildingClearActive) { if (_buildingStage == BuildingStage.Selecting) { try { ToggleMultiPiece(player); } catch (Exception ex) { ReportOnce("paint.multi.select", ex); FailBuilding("Selection failed. See LogOutput.log."); } } return; }
    if (!BrushSelected(player) || OverlayBlocksInput || CameraInputSuppressed || Time.unscaledTime < _nextUse || !CanUseTool(player)) return;
    _nextUse = Time.unscaledTime + .3f;
    try {
      if (!TryGetBrushTarget(player, out BrushTarget target)) { Tell(player, PaintCameraActive ? "Aim at a building piece inside the free-camera painting radius." : "Aim at a building piece or supported furniture within 5 metres."); return; }
      if (!NaturalPaintLogic.MaterialRules.Accepts(target.Kind, SelectedFinish.Id)) { Tell(player, "This is " + NaturalPaintLogic.MaterialRules.DisplayName(target.Kind) + ". Select its material page in the palette."); return; }
      if (!PrivateArea.CheckAccess(target.Piece.transform.position, 0f, true, false)) { Tell(player, "A ward prevents you from painting this piece."); return; }
      if (!HasPaintableSurfaces(target.Piece)) { Tell(player, "This piece has no supported paint surface yet. Press F10 for details."); return; }
      ZNetView view = target.Piece.GetComponent<ZNetView>(); if (!view || !view.IsValid()) return;
      view.ClaimOwnership();
      NaturalPaintLogic.PaintResult result = NaturalPaintLogic.PaintCommit.Apply(new NetworkPaintStore(view), SelectedFinish.Id, target.Kind);
      // NotOwner means the claim had not taken effect yet, so the player is asked to retry.
      if (result == NaturalPaintLogic.PaintResult.NotOwner) { Tell(player, "Could not acquire the piece. Please try again."); return; }
      if (result != NaturalPaintLogic.PaintResult.Success && result != NaturalPaintLogic.PaintResult.Unchanged) return;
      bool opacityChanged = false;
      // Crystal opacity is set separately. Finish 0 resets it to native, any other finish takes
      // the configured opacity, and the value is written only if ownership is still held.
      if (target.Kind == NaturalPaintLogic.PaintMaterial.Crystal) {
        float opacity = SelectedFinish.Id == 0 ? NaturalPaintLogic.CrystalOpacity.Original : NaturalPaintLogic.CrystalOpacity.Normalize(_selectedOpacity.Value);
        opacityChanged = ReadCrystalOpacity(target.Piece) != opacity;
        if (opacityChanged) {
          if (!view.IsOwner()) { RefreshSaved(target.Piece); Tell(player, "Ownership changed. Please try painting again."); return; }
          view.GetZDO().Set(CrystalOpacityHash, opacity);
        }
      }
      // An unchanged finish with unchanged opacity is reported without sound or animation.
      if (result == NaturalPaintLogic.PaintResult.Unchanged && !opacityChanged) { Tell(player, "This piece already uses " + SelectedFinish.Name + "."); return; }
      // RefreshSaved re-reads the ZDO so the local colour updates at once instead of waiting for
      // the sync queue.
      RefreshSaved(target.Piece);
      PlayBrushSound(target.Point);
      ZSyncAnimation anim = player.GetComponent<ZSyncAnimation>(); if (anim && !string.IsNullOrEmpty(_brushAnimation)) anim.SetTrigger(_brushAnimation);
      Logger.LogInfo("[paint.ok] piece=" + target.Piece.gameObject.name + "; zdo=" + view.GetZDO().m_uid + "; finish=" + SelectedFinish.Id + ":" + SelectedFinish.Name);
    } catch (Exception ex) { ReportOnce("paint.apply", ex); Tell(player, "Painting failed. Please send BepInEx/LogOutput.log."); }
  }
  /// <summary>
  /// Diagnostic dump for the diagnostic key: the target, its classification, and every material's
  /// shader and colour properties.
  /// </summary>
  private void DumpPaintTarget() {
    if (!TryGetBrushTarget(Player.m_localPlayer, out BrushTarget target)) { Logger.LogInfo("[paint.target] No supported target"); return; }
    Logger.LogInfo($"[paint.target] {target.Piece.gameObject.name}; material={target.Kind}; wear={(target.Wear ? target.Wear.m_materialType.ToString() : "none")}; saved={ReadFinish(target.Piece).Name}");
    foreach (Renderer renderer in target.Piece.GetComponentsInChildren<Renderer>(true)) foreach (Material material in renderer.sharedMaterials) if (material) Logger.LogInfo($"[paint.material] renderer={renderer.name}; material={material.name}; shader={(material.shader ? material.shader.name : "none")}; color={material.HasProperty("_Color")}; baseColor={material.HasProperty("_BaseColor")}");
  }
  /// <summary>
  /// Logging here is best-effort, and any exception is swallowed.
  /// </summary>
  internal static void ReportRecoveredObject(string name) { try { if (Instance) Instance.Logger.LogInfo("[paint.recovery.ok] Removed stranded zero-health object " + name + "; no destruction callbacks or loot repeated."); } catch (Exception) { } }
  /// <summary>
  /// A highlighted piece is drawn in its original colours, because ApplySurface restores
  /// highlighted surfaces. Nothing happens while PaintFragmentScope is active.
  /// </summary>
  internal void SetHighlight(WearNTear wear, bool highlighted) {
    try {
      if (PaintFragmentScope.Active || !wear) return;
      Piece piece = wear.GetComponent<Piece>();
      if (!piece || !_painted.TryGetValue(piece, out PaintedPiece entry) || entry == null) return;
      entry.Highlighted = highlighted; ApplyPiece(entry);
    } catch (Exception ex) { ReportCosmeticError(this, "paint.highlight", ex); }
  }
  internal static void UpdateHighlight(WearNTear wear, bool highlighted) {
    NaturalPaintPlugin plugin = Instance;
    try { if (Ready && plugin && !PaintFragmentScope.Active) plugin.SetHighlight(wear, highlighted); }
    catch (Exception ex) { ReportCosmeticError(plugin, "paint.highlight", ex); }
  }
  /// <summary>
  /// Reporting never throws back into the caller.
  /// </summary>
  internal static void ReportCosmeticError(NaturalPaintPlugin plugin, string context, Exception ex) {
    try { if (plugin) plugin.ReportOnce(context, ex); }
    catch (Exception) { }
  }
  /// <summary>
  /// Uses "is null" so a destroyed Unity object, which compares equal to null with ==, is still
  /// removed. Also drops the preview reference and the renderer entries for the piece.
  /// </summary>
  internal void Forget(Piece piece) {
    if (piece is null) return;
    if (!_painted.TryGetValue(piece, out PaintedPiece entry)) return;
    _painted.Remove(piece); if (ReferenceEquals(_previewPiece, piece)) _previewPiece = null;
    if (entry == null) return;
    foreach (Surface surface in entry.Surfaces) if (surface != null && surface.Renderer is not null) _surfaces.Remove(surface.Renderer);
  }
  internal static void ForgetDestroyed(WearNTear wear) { NaturalPaintPlugin plugin = Instance; try { if (plugin && wear) plugin.Forget(wear.GetComponent<Piece>()); } catch (Exception ex) { ReportCosmeticError(plugin, "paint.destroy", ex); } }
  internal static void ForgetDestroyedPiece(Piece piece) { NaturalPaintPlugin plugin = Instance; try { if (plugin) plugin.Forget(piece); } catch (Exception ex) { ReportCosmeticError(plugin, "paint.destroy", ex); } }
  /// <summary>
  /// A missing member throws, which aborts Awake and leaves the brush disabled rather than
  /// half-working.
  /// </summary>
  private static FieldInfo Field(Type type, string name) => HarmonyLib.AccessTools.Field(type, name) ?? throw new MissingFieldException(type.FullName, name);
  private static MethodInfo Method(Type type, string name, params Type[] arguments) => HarmonyLib.AccessTools.Method(type, name, arguments) ?? throw new MissingMethodException(type.FullName, name);
  internal static FieldInfo SelectedRecipeField;
  internal static PropertyInfo SelectedRecipeProperty, SelectedItemProperty;
  internal static MethodInfo NativeCraftComplete, RefreshPanel, NotifyInventory;
  private static MethodInfo AddKnownRecipe;
  private static FieldInfo DbByHash, DbByData, SceneByHash, RemoveRayMask, SnappingIcon;
  /// <summary>
  /// Number of patched methods that VerifyPatches requires this plugin to own; it has to change
  /// whenever the patch set changes.
  /// </summary>
  internal const int ExpectedPatchCount = 42;
  /// <summary>
  /// Resolves every private member used later. Any missing one throws, and startup fails.
  /// </summary>
  private static void ResolveApis() {
    SelectedRecipeField = Field(typeof(InventoryGui), "m_selectedRecipe");
    // The selected-recipe field's type is read at runtime, and its Recipe and ItemData properties
    // are looked up on that type.
    Type state = SelectedRecipeField.FieldType;
    SelectedRecipeProperty = state.GetProperty("Recipe") ?? throw new MissingMemberException(state.FullName, "Recipe");
    SelectedItemProperty = state.GetProperty("ItemData") ?? throw new MissingMemberException(state.FullName, "ItemData");
    NativeCraftComplete = Method(typeof(InventoryGui), "DoCrafting", typeof(Player));
    RefreshPanel = Method(typeof(InventoryGui), "UpdateCraftingPanel", typeof(bool));
    NotifyInventory = Method(typeof(Inventory), "Changed", typeof(bool), typeof(bool));
    AddKnownRecipe = Method(typeof(Player), "AddKnownRecipe", typeof(Recipe));
    DbByHash = Field(typeof(ObjectDB), "m_itemByHash");
    DbByData = Field(typeof(ObjectDB), "m_itemByData");
    SceneByHash = Field(typeof(ZNetScene), "m_namedPrefabs");
    RemoveRayMask = Field(typeof(Player), "m_removeRayMask");
    SnappingIcon = Field(typeof(Hud), "m_snappingIcon");
    ResolveHotbarApis();
  }
  /// <summary>
  /// Counts patched methods whose owners include this plugin's GUID. A mismatch throws, and Awake
  /// then unpatches and stays disabled.
  /// </summary>
  private void VerifyPatches() {
    int mine = HarmonyLib.Harmony.GetAllPatchedMethods().Count(m => HarmonyLib.Harmony.GetPatchInfo(m).Owners.Contains(PluginGuid));
    if (mine != ExpectedPatchCount) throw new InvalidOperationException("Incomplete paint patch set: " + mine);
    Logger.LogInfo($"[patches.ok] {mine} methods patched");
  }
  /// <summary>
  /// Wraps registration so a failure is logged once per distinct message and retried on the next
  /// maintenance pass.
  /// </summary>
  internal static void SafeRegister(ObjectDB db) { if (!Ready || !Instance || !db) return; try { Instance.Register(db); } catch (Exception ex) { Instance.ReportOnce("registration", ex); } }
  /// <summary>
  /// Returns at once when the same ObjectDB and ZNetScene already hold the brush prefab and recipe.
  /// Otherwise it builds the prefab from the hammer once and adds it to the item list and both hash
  /// lookups, including the legacy hash. It adds the prefab to the network prefab tables when a
  /// scene exists, then builds a recipe of 2 Wood at a level-1 workbench.
  /// </summary>
  private void Register(ObjectDB db) {
    if (_registering) return;
    if (_registeredDb == db && _registeredScene == ZNetScene.instance && BrushPrefab && BrushRecipe && db.GetItemPrefab(BrushPrefabName) == BrushPrefab && db.m_recipes.Contains(BrushRecipe)) return;
    _registering = true;
    try {
      GameObject hammer = db.GetItemPrefab("Hammer"), wood = db.GetItemPrefab("Wood");
      if (!hammer || !wood) return;
      if (!BrushPrefab) CreatePrefab(hammer);
      int hash = StringExtensionMethods.GetStableHashCode(BrushPrefabName);
      var itemsByHash = (Dictionary<int, GameObject>)DbByHash.GetValue(db);
      // A different prefab already stored under this hash stops registration instead of being
      // replaced.
      if (itemsByHash.TryGetValue(hash, out GameObject existing) && existing && existing != BrushPrefab) throw new InvalidOperationException("Brush hash already belongs to " + existing.name + ". Remove duplicate mod copies.");
      if (!db.m_items.Contains(BrushPrefab)) db.m_items.Add(BrushPrefab);
      itemsByHash[hash] = BrushPrefab; itemsByHash[LegacyBrushHash] = BrushPrefab;
      ItemDrop drop = BrushPrefab.GetComponent<ItemDrop>();
      ((Dictionary<ItemDrop.ItemData.SharedData, GameObject>)DbByData.GetValue(db))[drop.m_itemData.m_shared] = BrushPrefab;
      ZNetScene scene = ZNetScene.instance;
      if (scene) {
        var sceneByHash = (Dictionary<int, GameObject>)SceneByHash.GetValue(scene);
        if (sceneByHash.TryGetValue(hash, out existing) && existing && existing != BrushPrefab) throw new InvalidOperationException("Duplicate brush network prefab");
        if (!scene.m_prefabs.Contains(BrushPrefab)) scene.m_prefabs.Add(BrushPrefab);
        sceneByHash[hash] = BrushPrefab; sceneByHash[LegacyBrushHash] = BrushPrefab;
      }
      CraftingStation workbench = FindWorkbench(db, hammer, scene); if (!workbench) return;
      if (!BrushRecipe) { BrushRecipe = ScriptableObject.CreateInstance<Recipe>(); BrushRecipe.name = "Recipe_Paintbrush"; }
      BrushRecipe.m_item = drop; BrushRecipe.m_amount = 1; BrushRecipe.m_enabled = true; BrushRecipe.m_noCraftOnlyUpgrade = false; BrushRecipe.m_minStationLevel = 1;
      BrushRecipe.m_craftingStation = workbench; BrushRecipe.m_repairStation = workbench; BrushRecipe.m_requireOnlyOneIngredient = false;
      BrushRecipe.m_resources = new[] { new Piece.Requirement { m_resItem = wood.GetComponent<ItemDrop>(), m_amount = 2, m_amountPerLevel = 0, m_recover = true } };
      // Other recipes that produce the brush are removed, so repeated registrations leave exactly
      // one.
      db.m_recipes.RemoveAll(r => r && r != BrushRecipe && IsBrushRecipe(r));
      if (!db.m_recipes.Contains(BrushRecipe)) db.m_recipes.Add(BrushRecipe);
      // These are set only after the recipe is in place, so an early return for missing Hammer,
      // Wood or workbench retries on the next tick.
      _registeredDb = db; _registeredScene = scene;
      Logger.LogInfo($"[register.ok] prefab={BrushPrefabName}; hash={hash}; activeSelf={BrushPrefab.activeSelf}; activeInHierarchy={BrushPrefab.activeInHierarchy}; station={workbench.m_name}; cost=2 Wood; network={scene != null}");
    } finally { _registering = false; }
  }
  /// <summary>
  /// Looks for the workbench station in the network prefab, then in the hammer's build table, then
  /// on any recipe whose station is named $piece_workbench. Returns null if all three fail.
  /// </summary>
  private static CraftingStation FindWorkbench(ObjectDB db, GameObject hammer, ZNetScene scene) {
    GameObject prefab = scene ? scene.GetPrefab("piece_workbench") : null;
    if (prefab) return prefab.GetComponent<CraftingStation>();
    PieceTable table = hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
    if (table) foreach (GameObject piece in table.m_pieces) if (piece && piece.name == "piece_workbench") return piece.GetComponent<CraftingStation>();
    foreach (Recipe recipe in db.m_recipes) if (recipe && recipe.m_craftingStation && recipe.m_craftingStation.m_name == "$piece_workbench") return recipe.m_craftingStation;
    return null;
  }
  /// <summary>
  /// Clones the hammer under an inactive persistent root, so the clone stays inactive in the
  /// hierarchy while its own activeSelf is true. The item data is replaced with fresh shared data
  /// for a one-handed tool with no attacks or build pieces. Outside batch mode, the hammer's
  /// renderers are disabled and a brush is built from cylinders. Any failure destroys the clone and
  /// rethrows.
  /// </summary>
  private void CreatePrefab(GameObject hammer) {
    if (!_prefabRoot) { _prefabRoot = new GameObject("NaturalPaint_PrefabRoot"); _prefabRoot.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(_prefabRoot); }
    GameObject brush = UnityEngine.Object.Instantiate(hammer, _prefabRoot.transform, false);
    try {
      brush.name = BrushPrefabName; brush.SetActive(true);
      ItemDrop drop = brush.GetComponent<ItemDrop>(); if (!drop) throw new InvalidOperationException("Hammer has no ItemDrop");
      ItemDrop.ItemData.SharedData hammerShared = hammer.GetComponent<ItemDrop>().m_itemData.m_shared;
      _brushAnimation = hammerShared.m_attack.m_attackAnimation;
      drop.m_itemData = new ItemDrop.ItemData();
      var shared = new ItemDrop.ItemData.SharedData {
        m_name = "Paintbrush",
        m_description = "Paint wooden and stone building pieces in natural shades. Right-click or P opens the palette; left-click paints. Includes a live preview and Restore original.",
        m_itemType = ItemDrop.ItemData.ItemType.Tool, m_animationState = ItemDrop.ItemData.AnimationState.OneHanded,
        m_maxStackSize = 1, m_maxQuality = 1, m_weight = .5f, m_useDurability = false, m_maxDurability = 100f, m_equipDuration = .25f,
        m_buildPieces = null, m_dlc = "", m_attackForce = 0f, m_variants = 1, m_attack = new Attack(), m_secondaryAttack = new Attack(),
        m_icons = Application.isBatchMode ? hammerShared.m_icons : new[] { LoadIcon() }
      };
      drop.m_itemData.m_shared = shared;
      drop.m_itemData.m_dropPrefab = brush; drop.m_itemData.m_quality = 1; drop.m_itemData.m_stack = 1; drop.m_itemData.m_durability = 100f;
      // In batch mode no visuals are built and the hammer's icons are kept.
      if (Application.isBatchMode) { BrushPrefab = brush; return; }
      Transform attach = brush.transform.Find("attach"); if (!attach) throw new InvalidOperationException("Hammer attach transform missing");
      Material source = attach.GetComponentsInChildren<Renderer>(true).Select(r => r.sharedMaterial).FirstOrDefault(m => m && m.shader);
      if (!source) throw new InvalidOperationException("No supported material on Hammer");
      foreach (Renderer renderer in attach.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
      Material handle = ColoredMaterial(source, new Color(.6f,.4f,.2f), "BrushWood"), binding = ColoredMaterial(source, new Color(.4f,.26f,.13f), "BrushBinding"), bristles = ColoredMaterial(source, new Color(.68f,.55f,.36f), "BrushBristles");
      MakePart(attach, "Handle", new Vector3(0f, .1f, 0f), new Vector3(.035f, .17f, .035f), handle);
      MakePart(attach, "Binding", new Vector3(0f, .285f, 0f), new Vector3(.067f, .04f, .067f), binding);
      // Seven bristles on a ring of radius 0.023, one every 2π/7 radians, with heights cycling
      // through 0.055, 0.058 and 0.061 via i % 3.
      for (int i = 0; i < 7; i++) { float angle = i * Mathf.PI * 2f / 7f; MakePart(attach, "Bristle" + i, new Vector3(Mathf.Cos(angle) * .023f, .355f, Mathf.Sin(angle) * .023f), new Vector3(.019f, .055f + i % 3 * .003f, .019f), bristles); }
      BrushPrefab = brush;
    } catch { UnityEngine.Object.Destroy(brush); throw; }
  }
  /// <summary>
  /// Order each frame: streaming lifecycle, diagnostic key, camera, palette, batch stages, then
  /// paint sync. The rest runs only every 0.5 s.
  /// </summary>
  private void Update() {
    PaintStreamingLifecycle.Tick();
    if (!Ready) return;
    if (_diagnosticKey.Value.IsDown()) { DumpStatus(); DumpPaintTarget(); }
    TickBrushCamera();
    TickPalette(); TickBuildingClear();
    try { TickPaintSync(); } catch (Exception ex) { ReportOnce("paint.sync", ex); }
    if (Time.unscaledTime < _nextMaintenance) return;
    _nextMaintenance = Time.unscaledTime + 0.5f;
    SafeRegister(ObjectDB.instance);
    // The inventory self-test is tied to one ObjectDB; repeat it when the ObjectDB changes.
    try {
      InventoryGui gui = InventoryGui.instance;
      Player player = Player.m_localPlayer;
      if (player && BrushRecipe && _selfTestDb != ObjectDB.instance) RunInventorySelfTest();
      // The recipe is taught automatically once the player stands at a workbench and can afford
      // it.
      if (player && BrushRecipe && AtWorkbench(player) && !player.IsRecipeKnown("Paintbrush") && player.HaveRequirements(BrushRecipe, true, 1, 1)) AddKnownRecipe.Invoke(player, new object[] { BrushRecipe });
      // Selecting the brush recipe in the crafting panel writes a status dump once for each change
      // of selection.
      if (gui && InventoryGui.IsVisible()) {
        Recipe selected = Selected(gui);
        if (selected != _lastSelected) {
          _lastSelected = selected;
          if (IsBrushRecipe(selected)) DumpStatus();
        }
      }
    } catch (Exception ex) { ReportOnce("maintenance", ex); }
  }
  internal static bool IsBrush(ItemDrop.ItemData item) => item != null && item.m_dropPrefab && item.m_dropPrefab.name == BrushPrefabName;
  internal static bool IsBrushRecipe(Recipe recipe) => recipe && recipe.m_item && recipe.m_item.gameObject.name == BrushPrefabName;
  internal static Recipe Selected(InventoryGui gui) => (Recipe)SelectedRecipeProperty.GetValue(SelectedRecipeField.GetValue(gui), null);
  /// <summary>
  /// Counts only the workbench itself, not its upgrade extensions.
  /// </summary>
  internal static bool AtWorkbench(Player player) { CraftingStation station = player.GetCurrentCraftingStation(); return station && station.m_name == "$piece_workbench" && !station.m_upgrader; }
  /// <summary>
  /// Runs at most once per frame. After the self-test and the checks, it crafts 1 brush, or the
  /// batch amount clamped to 1..100, through Transactions.Craft with GameInventory as the
  /// inventory. Failure messages depend on the outcome; a missing resource reports twice the amount
  /// in Wood, so 3 brushes need 6.
  /// </summary>
  internal void CompleteCraft(InventoryGui gui, Player player, Recipe recipe, ItemDrop.ItemData upgrade, bool multi, int batchAmount) {
    if (!Ready || _lastCraftFrame == Time.frameCount) return;
    _lastCraftFrame = Time.frameCount;
    try {
      if (!player || !IsBrushRecipe(recipe)) return;
      Logger.LogInfo("[craft.complete] recipe=" + recipe.name);
      if (_selfTestDb != ObjectDB.instance) RunInventorySelfTest();
      if (!_selfTestPassed) { Tell(player, "Brush inventory self-test failed. Please send BepInEx/LogOutput.log."); return; }
      if (upgrade != null) { Tell(player, "The Paintbrush has no upgrades."); return; }
      if (!AtWorkbench(player)) { Tell(player, "Use a workbench to craft the Paintbrush."); return; }
      CraftingStation station = player.GetCurrentCraftingStation();
      if (station.GetLevel(true) < 1 || !station.CheckUsable(player, true)) { Logger.LogWarning("[craft.blocked] Workbench is not usable."); return; }
      int amount = multi ? Math.Max(1, Math.Min(100, batchAmount)) : 1;
      // Crafting is free when the player's no-cost cheat or the world's NoCraftCost key is on.
      bool free = player.NoCostCheat() || ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost);
      var inventory = new GameInventory(player);
      int wood = inventory.Count("Wood");
      Exception error;
      NaturalPaintLogic.Outcome outcome = NaturalPaintLogic.Transactions.Craft(inventory, amount, free, out error);
      if (outcome == NaturalPaintLogic.Outcome.Success) {
        Logger.LogInfo($"[craft.ok] brushes={amount}; wood={wood}->{inventory.Count("Wood")}");
        try {
          station.m_craftItemDoneEffects.Create(player.transform.position, Quaternion.identity);
          _craftCompatibility.RecordCraft(Game.instance.GetPlayerProfile(), recipe.m_item.m_itemData.m_shared.m_name, amount, inventory.LastCreatedCheated);
        } catch (Exception ex) { ReportOnce("craft.feedback", ex); }
      } else {
        Logger.LogWarning($"[craft.blocked] result={outcome}; wood={wood}; slots={inventory.FreeSlots}; amount={amount}");
        if (error != null) Logger.LogError(error);
        Tell(player, outcome == NaturalPaintLogic.Outcome.FullInventory ? "You need " + amount + " empty inventory slot(s)." : outcome == NaturalPaintLogic.Outcome.MissingResource ? "You need " + (amount * 2) + " Wood." : "Craft failed; inventory restored. See BepInEx/LogOutput.log.");
      }
      // The crafting panel is refreshed after both success and failure.
      try { RefreshPanel.Invoke(gui, new object[] { false }); } catch (Exception ex) { ReportOnce("ui.refresh", ex); }
    } catch (Exception ex) { Logger.LogError("[craft.error] " + ex); Tell(Player.m_localPlayer, "Brush crafting error. See BepInEx/LogOutput.log."); }
  }
  /// <summary>
  /// Logs each distinct combination of context, exception type and message once, so failures
  /// repeated every frame do not flood the log.
  /// </summary>
  internal void ReportOnce(string context, Exception ex) { if (_reportedErrors.Add(context + ":" + ex.GetType().FullName + ":" + ex.Message)) Logger.LogError($"[{context}.error] {ex}"); }
  private readonly HashSet<string> _reportedErrors = new();
  internal static void Tell(Player player, string message) { if (player) player.Message(MessageHud.MessageType.Center, message); }
  /// <summary>
  /// Creates a brush item, adds it to a throwaway 2x1 inventory, saves and reloads that inventory,
  /// and checks that exactly one valid brush comes back: one stack, an icon, no build pieces and no
  /// attacks. The result is cached against the ObjectDB it ran with.
  /// </summary>
  private void RunInventorySelfTest() {
    _selfTestDb = ObjectDB.instance;
    _selfTestPassed = false;
    bool oldForceDisable = ZNetView.m_forceDisableInit;
    try {
      var parent = new Inventory("NaturalPaint self-test", null, 2, 1);
      var item = new GameInventory(Player.m_localPlayer).CreateBrushItem();
      if (!parent.AddItem(item) || !parent.ContainsItem(item)) throw new InvalidOperationException("Native AddItem rejected the test brush");
      var package = new ZPackage(); parent.Save(package);
      var restored = new Inventory("NaturalPaint restore self-test", null, 2, 1);
      restored.Load(new ZPackage(package.GetArray()));
      var items = restored.GetAllItems();
      if (items.Count != 1 || !IsBrush(items[0]) || items[0].m_stack != 1 || items[0].m_shared.m_buildPieces != null || !items[0].GetIcon() || items[0].HavePrimaryAttack() || items[0].HaveSecondaryAttack()) throw new InvalidOperationException("Native save/load did not restore a valid brush tool");
      _selfTestPassed = true;
      Logger.LogInfo("[selftest.ok] Craft item factory + metadata + native Inventory.AddItem + Save + Load passed in throwaway inventories; player inventory untouched.");
      return;
    } catch (Exception ex) { Logger.LogError("[selftest.failed] " + ex); return; }
    finally { ZNetView.m_forceDisableInit = oldForceDisable; }
  }
  /// <summary>
  /// Writes registration, recipe, UI and patch state to the log.
  /// </summary>
  private void DumpStatus() {
    try {
      InventoryGui gui = InventoryGui.instance; Recipe selected = gui ? Selected(gui) : null; Player player = Player.m_localPlayer;
      Logger.LogInfo($"[status] version={PluginVersion}; ready={Ready}; prefab={BrushPrefab != null}; recipe={BrushRecipe != null}; selected={(selected ? selected.name : "none")}; selectedIsBrush={IsBrushRecipe(selected)}; buttonActive={(gui && gui.m_craftButton && gui.m_craftButton.gameObject.activeInHierarchy)}; buttonInteractable={(gui && gui.m_craftButton && gui.m_craftButton.interactable)}; nativeCraftProgress=true; inventorySelfTest={_selfTestPassed}; workbench={(player && AtWorkbench(player))}; wood={(player ? new GameInventory(player).Count("Wood") : -1)}");
      var patches = HarmonyLib.Harmony.GetPatchInfo(NativeCraftComplete);
      Logger.LogInfo("[status.patches] DoCrafting owners=" + (patches == null ? "NONE" : string.Join(",", patches.Owners.ToArray())));
      if (gui && gui.m_craftButton && InventoryGui.IsVisible() && EventSystem.current) {
        // Hit-test the craft button centre the way the UI raycaster does.
        var rect = gui.m_craftButton.transform as RectTransform; var canvas = gui.m_craftButton.GetComponentInParent<Canvas>();
        // Overlay canvases need a null camera for WorldToScreenPoint.
        Camera cam = canvas && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
        var data = new PointerEventData(EventSystem.current) { position = RectTransformUtility.WorldToScreenPoint(cam, rect.TransformPoint(rect.rect.center)) };
        var hits = new List<RaycastResult>(); EventSystem.current.RaycastAll(data, hits);
        // Up to five hits are logged, each with whether it belongs to the craft button.
        Logger.LogInfo("[status.raycast] Craft button centre hits=" + string.Join(" | ", hits.Take(5).Select(hit => hit.gameObject.name + " (routesToCraft=" + (hit.gameObject.GetComponentInParent<Button>() == gui.m_craftButton) + ")").ToArray()));
      }
    } catch (Exception ex) { Logger.LogError("[status.error] " + ex); }
  }
  /// <summary>
  /// Teardown clears the sync queue and streaming, stops batches and the camera, clears Ready, then
  /// removes the UI, paint overrides, audio, patches and assets.
  /// </summary>
  private void OnDestroy() {
    ClearPaintSync();
    PaintStreamingLifecycle.Stop(); ValheimBuildCamera.ClearBuildingView.Shutdown(); CancelBuildingClear(); StopBrushCamera("Plugin unloaded"); Ready = false; ClosePalette(); ReleasePaint(); ReleaseFeedback(); if (_harmony != null) _harmony.UnpatchAll(PluginGuid); ReleaseAssets(); Instance = null;
  }
  /// <summary>
  /// The ObjectDB the last self-test ran against; a new ObjectDB triggers a fresh test.
  /// </summary>
  private ObjectDB _selfTestDb;
  private bool _selfTestPassed;
  private ConfigEntry<KeyboardShortcut> _diagnosticKey;
  private NaturalPaintLogic.CraftCompatibility _craftCompatibility;
  /// <summary>
  /// Last frame CompleteCraft ran; prevents a double craft when it is reached twice in one frame.
  /// </summary>
  private int _lastCraftFrame = -1;
  /// <summary>
  /// The clear-building view is ticked and drawn only while the painting camera is active, and is
  /// told whether a modal blocks input.
  /// </summary>
  private void TickClearBuildingView() { if (PaintCameraActive) ValheimBuildCamera.ClearBuildingView.Tick(true, CameraModal() || OverlayBlocksInput); }
  private void DrawClearBuildingView() { if (PaintCameraActive) ValheimBuildCamera.ClearBuildingView.Draw(true, CameraModal() || OverlayBlocksInput); }
  private void OnGUI() => DrawClearBuildingView();

  /// <summary>
  /// Local record of a tracked piece. Saved and Opacity mirror the ZDO as last read, Highlighted
  /// follows SetHighlight, and Built marks that Surfaces has been collected, which happens lazily
  /// and only once.
  /// </summary>
  private sealed class PaintedPiece {
    internal Piece Piece; internal WearNTear Wear; internal NaturalPaintLogic.PaintMaterial Kind; internal ZNetView View; internal int Saved; internal bool Highlighted, Built;
    internal float Opacity = NaturalPaintLogic.CrystalOpacity.Original;
    internal readonly List<Surface> Surfaces = new();
  }
  /// <summary>
  /// One material slot: its index on the renderer, the colour property id, and the shared
  /// material's colour before tinting.
  /// </summary>
  private sealed class Slot { internal int Index, Property; internal Color Base; }
  /// <summary>
  /// A paintable renderer of a piece. Applied tells RestoreSurface whether overrides are in place;
  /// Block is a reusable property block.
  /// </summary>
  private sealed class Surface { internal Renderer Renderer; internal PaintedPiece Piece; internal bool Applied; internal readonly List<Slot> Slots = new(); internal readonly MaterialPropertyBlock Block = new(); }
  /// <summary>
  /// Finish store for PaintCommit, backed by the piece's ZDO. Writes are refused with an exception
  /// unless this client owns the piece.
  /// </summary>
  private sealed class NetworkPaintStore : NaturalPaintLogic.IPaintStore {
    private readonly ZNetView _view;
    internal NetworkPaintStore(ZNetView view) { _view = view; }
    public bool CanWrite => _view && _view.IsValid() && _view.IsOwner();
    public int FinishId {
      get => _view.GetZDO().GetInt(PaintHash);
      set {
        if (!CanWrite) throw new InvalidOperationException("Piece ownership changed");
        _view.GetZDO().Set(PaintHash, value, false);
      }
    }
  }
  /// <summary>
  /// Brush inventory over the player's real inventory. Resource arguments are item prefab names,
  /// translated to item display names for counting and removal.
  /// </summary>
  private sealed class GameInventory : NaturalPaintLogic.IBrushInventory {
    private readonly Player _player;
    private readonly Inventory _inventory;
    internal bool LastCreatedCheated;
    internal GameInventory(Player player) { _player = player; _inventory = player.GetInventory(); }
    private static string ResourceName(string prefab) {
      GameObject item = ObjectDB.instance.GetItemPrefab(prefab);
      if (!item) throw new InvalidOperationException("Missing resource prefab " + prefab);
      return item.GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
    }
    public int Count(string resource) => _inventory.CountItems(ResourceName(resource), -1, true);
    public int FreeSlots => _inventory.GetEmptySlots();
    /// <summary>
    /// Capture records item references and stack sizes. Restore puts those items back, resets their
    /// stacks, then raises the inventory change notification.
    /// </summary>
    public object Capture() { var items = new List<ItemDrop.ItemData>(_inventory.GetAllItems()); return new Snapshot { Items = items, Stacks = items.Select(item => item.m_stack).ToArray() }; }
    public void Restore(object state) {
      var snapshot = (Snapshot)state;
      List<ItemDrop.ItemData> items = _inventory.GetAllItems();
      items.Clear(); items.AddRange(snapshot.Items);
      for (int i = 0; i < items.Count; i++) items[i].m_stack = snapshot.Stacks[i];
      try { NotifyInventory.Invoke(_inventory, new object[] { false, false }); } catch (Exception ex) { Instance.ReportOnce("rollback.notify", ex); }
    }
    /// <summary>
    /// Adds a fresh brush and reports success only if the item is present afterwards. It also
    /// accumulates whether any created brush is flagged as cheated.
    /// </summary>
    public bool AddBrush() {
      ItemDrop.ItemData item = CreateBrushItem();
      LastCreatedCheated |= Instance._craftCompatibility.IsItemCheated(item);
      return _inventory.AddItem(item) && _inventory.ContainsItem(item);
    }
    /// <summary>
    /// Clones the prefab's item data and stamps crafter, world level, quality 1 and full
    /// durability. When CraftCompatibility reports item flags, cheat metadata comes from three
    /// sources: the no-cost cheat, flagged wood in the inventory at or above the current world
    /// level, and a flagged crafting station.
    /// </summary>
    internal ItemDrop.ItemData CreateBrushItem() {
      ItemDrop.ItemData item = BrushPrefab.GetComponent<ItemDrop>().m_itemData.Clone();
      item.m_dropPrefab = BrushPrefab; item.m_stack = 1; item.m_quality = 1; item.m_variant = 0; item.m_worldLevel = (byte)Game.m_worldLevel;
      item.m_crafterID = _player.GetPlayerID(); item.m_crafterName = _player.GetPlayerName(); item.m_gridPos = new Vector2i(-1, -1); item.m_equipped = false; item.m_durability = 100f;
      NaturalPaintLogic.CraftCompatibility compatibility = Instance._craftCompatibility;
      if (compatibility.HasItemFlag) {
        string woodName = ResourceName("Wood");
        bool cheatedWood = _inventory.GetAllItems().Any(resource => resource.m_shared.m_name == woodName && resource.m_worldLevel >= Game.m_worldLevel && compatibility.IsItemCheated(resource));
        int? stationKey = compatibility.StationCheatedKey;
        ZDO stationZdo = _player.GetCurrentCraftingStation()?.GetComponent<ZNetView>()?.GetZDO();
        bool cheatedStation = stationKey.HasValue && stationZdo != null && stationZdo.GetBool(stationKey.Value, false);
        compatibility.SetItemMetadata(item, _player.NoCostCheat(), cheatedWood, cheatedStation);
      }
      return item;
    }
    public void Spend(string resource, int amount) => _inventory.RemoveItem(ResourceName(resource), amount, -1, true);
    private sealed class Snapshot { internal List<ItemDrop.ItemData> Items; internal int[] Stacks; }
  }
  /// <summary>
  /// The queue is created on first use.
  /// </summary>
  private void EnqueuePaintSync(PaintedPiece value) => (_syncQueue ??= new()).Enqueue(value);
  /// <summary>
  /// Runs once per frame. The per-frame count aims to visit the whole queue about every 0.5 s,
  /// bounded to 32..512 and by the queue size, with dt capped at 0.1 s. For example, 4000 pieces at
  /// dt 0.016 give 128, while 500 pieces give 16, raised to 32. After the first piece, the loop
  /// stops once 0.35 ms have passed.
  /// </summary>
  private void TickPaintSync() {
    if (Application.isBatchMode || _syncFrame == Time.frameCount) return; _syncFrame = Time.frameCount;
    long start = System.Diagnostics.Stopwatch.GetTimestamp();
    int available = _syncQueue?.Count ?? 0; int count = Math.Min(available, Math.Min(512, Math.Max(32, (int)Math.Ceiling(available * Math.Min(.1, Math.Max(0f, Time.unscaledDeltaTime)) / .5))));
    for (int i = 0; i < count; i++) {
      if (i > 0 && (System.Diagnostics.Stopwatch.GetTimestamp() - start) * 1000.0 / System.Diagnostics.Stopwatch.Frequency >= .35) break;
      // Stale entries for forgotten or replaced pieces are dropped, and dead pieces are forgotten.
      // Live entries go back to the tail so the queue keeps cycling.
      PaintedPiece entry = _syncQueue.Dequeue(); if (entry.Piece is null || !_painted.TryGetValue(entry.Piece, out PaintedPiece tracked) || tracked != entry) continue;
      if (!entry.Piece || !entry.View || !entry.View.IsValid()) { Forget(entry.Piece); continue; }
      _syncQueue.Enqueue(entry); _syncChecked++; int id = entry.View.GetZDO().GetInt(PaintHash); float opacity = ReadCrystalOpacity(entry.Piece);
      // Only a change in finish or opacity reapplies colours.
      if (id != entry.Saved || opacity != entry.Opacity) { entry.Saved = id; entry.Opacity = opacity; ApplyPiece(entry); _syncChanged++; }
    }
    // Every 0.5 s, any preview is cleared if the brush can no longer be used.
    if (Time.unscaledTime >= _nextPaintSync) { _nextPaintSync = Time.unscaledTime + .5f; if (!BrushSelected(Player.m_localPlayer) || !CanUseTool(Player.m_localPlayer)) ClearPreview(); }
    double elapsed = (System.Diagnostics.Stopwatch.GetTimestamp() - start) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
    _syncMs += elapsed; _syncMax = Math.Max(_syncMax, elapsed);
    // Every 10 s a summary is logged if anything was checked, and then the counters reset.
    if (Time.unscaledTime >= _syncNextReport) {
      _syncNextReport = Time.unscaledTime + 10f;
      if (_syncChecked > 0) UnityEngine.Debug.Log($"[paint.sync] checked={_syncChecked} changed={_syncChanged} queued={_syncQueue?.Count ?? 0} cpu_ms={_syncMs:F2} max_ms={_syncMax:F2} frame_budget_ms=0.35 local_paint_immediate=true");
      _syncChanged = _syncChecked = 0; _syncMs = _syncMax = 0;
    }
  }
  private void ClearPaintSync() { _syncQueue?.Clear(); _syncFrame = -1; _syncChecked = _syncChanged = 0; _syncMs = _syncMax = 0; _syncNextReport = 0; }
  /// <summary>
  /// Finish 0 always previews native opacity. An identical preview is not reapplied. Otherwise the
  /// old preview is cleared first, and the new one is set only if the piece is tracked and its
  /// material accepts the finish.
  /// </summary>
  internal void SetPreview(Piece piece, int finish, float opacity = NaturalPaintLogic.CrystalOpacity.Original) {
    opacity = finish == 0 ? NaturalPaintLogic.CrystalOpacity.Original : NaturalPaintLogic.CrystalOpacity.Normalize(opacity);
    if (_previewPiece == piece && _previewFinish == finish && _previewOpacity == opacity) return;
    ClearPreview(); Track(piece); if (!_painted.TryGetValue(piece, out PaintedPiece entry) || !NaturalPaintLogic.MaterialRules.Accepts(entry.Kind, finish)) return;
    _previewPiece = piece; _previewFinish = finish; _previewOpacity = opacity; ApplyPiece(entry);
  }
  /// <summary>
  /// Reapplies the previous piece so its saved finish shows again.
  /// </summary>
  internal void ClearPreview() { Piece previous = _previewPiece; _previewPiece = null; if (previous && _painted.TryGetValue(previous, out PaintedPiece entry)) ApplyPiece(entry); }
  /// <summary>
  /// Starts tracking a networked, supported piece once and adds it to the sync queue. The piece is
  /// painted immediately when it already has a valid non-zero finish.
  /// </summary>
  internal void Track(Piece piece) {
    if (!Ready || Application.isBatchMode || !piece || _painted.ContainsKey(piece)) return;
    ZNetView view = piece.GetComponent<ZNetView>(); if (!view || !view.IsValid()) return;
    NaturalPaintLogic.PaintMaterial kind = ClassifyPiece(piece); if (kind == NaturalPaintLogic.PaintMaterial.Unsupported) return;
    var entry = new PaintedPiece { Piece = piece, Wear = piece.GetComponent<WearNTear>(), Kind = kind, View = view, Saved = view.GetZDO().GetInt(PaintHash) };
    entry.Opacity = ReadCrystalOpacity(piece);
    _painted.Add(piece, entry); EnqueuePaintSync(entry);
    if (NaturalPaintLogic.Palette.IsValid(entry.Saved) && entry.Saved != 0) ApplyPiece(entry);
  }
  /// <summary>
  /// Re-reads finish and opacity from the ZDO and reapplies them; untracked pieces are ignored.
  /// </summary>
  internal void RefreshSaved(Piece piece) { if (!_painted.TryGetValue(piece, out PaintedPiece entry)) return; entry.Saved = entry.View.GetZDO().GetInt(PaintHash); entry.Opacity = ReadCrystalOpacity(piece); ApplyPiece(entry); }
  internal bool HasPaintableSurfaces(Piece piece) { if (!_painted.TryGetValue(piece, out PaintedPiece entry)) return false; BuildSurfaces(entry); return entry.Surfaces.Count > 0; }
  /// <summary>
  /// Collects, once per piece, the paintable material slots on its own mesh and skinned renderers.
  /// Snow and wet overlays and renderers of nested pieces are left out. A slot qualifies if the
  /// fixture support and render queue accept it, it exposes _Color or _BaseColor, and no property
  /// block is already set on it.
  /// </summary>
  private void BuildSurfaces(PaintedPiece entry) {
    if (entry.Built) return; entry.Built = true;
    foreach (Renderer renderer in entry.Piece.GetComponentsInChildren<Renderer>(true)) {
      if (renderer is not MeshRenderer && renderer is not SkinnedMeshRenderer) continue;
      if (renderer.GetComponentInParent<Piece>() != entry.Piece) continue;
      if (entry.Wear && (renderer == entry.Wear.m_snow || renderer == entry.Wear.m_snowWorn || renderer == entry.Wear.m_snowBroken)) continue;
      if (entry.Wear && entry.Wear.m_wet && renderer.transform.IsChildOf(entry.Wear.m_wet.transform)) continue;
      var surface = new Surface { Renderer = renderer, Piece = entry };
      Material[] materials = renderer.sharedMaterials;
      for (int i = 0; i < materials.Length; i++) {
        Material material = materials[i];
        if (!material || !material.shader || !PaintFixtureSupport.SurfaceSupport.AcceptSlot((int)entry.Kind, material, renderer, entry.Piece) || !NaturalPaintLogic.MaterialRules.PaintableQueue(entry.Kind, material.renderQueue)) continue;
        int property = material.HasProperty("_Color") ? Shader.PropertyToID("_Color") : material.HasProperty("_BaseColor") ? Shader.PropertyToID("_BaseColor") : -1;
        if (property == -1) continue;
        renderer.GetPropertyBlock(surface.Block, i);
        // Skip slots that already carry a property block from another source.
        if (!surface.Block.isEmpty) continue;
        surface.Slots.Add(new Slot { Index = i, Property = property, Base = material.GetColor(property) });
      }
      // Renderers without any qualifying slot are not recorded.
      if (surface.Slots.Count > 0) { entry.Surfaces.Add(surface); _surfaces[renderer] = surface; }
    }
  }
  /// <summary>
  /// Surfaces are built only when there is a real finish to show or a batch highlight, so unpainted
  /// pieces keep no per-renderer data.
  /// </summary>
  private void ApplyPiece(PaintedPiece entry) {
    int id = entry.Piece == _previewPiece ? _previewFinish : entry.Saved;
    if ((id != 0 && NaturalPaintLogic.Palette.IsValid(id)) || _buildingPreviewPieces.Contains(entry.Piece)) BuildSurfaces(entry);
    foreach (Surface surface in entry.Surfaces) ApplySurface(surface);
  }
  /// <summary>
  /// The batch highlight wins, then the preview or saved finish. Finish 0, a finish the material
  /// rejects, or a game highlight restores the original. Otherwise each slot's base colour is
  /// multiplied by the finish; for example, base (0.8, 0.6, 0.4) with finish (0.5, 0.5, 0.5) gives
  /// (0.4, 0.3, 0.2). Alpha changes only for crystal, via CrystalOpacity.Alpha.
  /// </summary>
  private void ApplySurface(Surface surface) {
    if (!surface.Renderer) return;
    if (ApplyBuildingPreview(surface)) return;
    int id = surface.Piece.Piece == _previewPiece ? _previewFinish : surface.Piece.Saved;
    if (id == 0 || !NaturalPaintLogic.MaterialRules.Accepts(surface.Piece.Kind, id) || surface.Piece.Highlighted) { RestoreSurface(surface); return; }
    NaturalPaintLogic.Finish finish = NaturalPaintLogic.Palette.Get(id);
    float opacity = surface.Piece.Piece == _previewPiece ? _previewOpacity : surface.Piece.Opacity;
    foreach (Slot slot in surface.Slots) {
      surface.Renderer.GetPropertyBlock(surface.Block);
      surface.Block.SetColor(slot.Property, new Color(slot.Base.r * finish.R, slot.Base.g * finish.G, slot.Base.b * finish.B, surface.Piece.Kind == NaturalPaintLogic.PaintMaterial.Crystal ? NaturalPaintLogic.CrystalOpacity.Alpha(slot.Base.a, opacity) : slot.Base.a));
      surface.Renderer.SetPropertyBlock(surface.Block, slot.Index);
    }
    surface.Applied = true;
  }
  /// <summary>
  /// Normalised opacity from the ZDO, or Original when the piece has no valid view.
  /// </summary>
  private static float ReadCrystalOpacity(Piece piece) {
    ZNetView view = piece ? piece.GetComponent<ZNetView>() : null;
    return view && view.IsValid() ? NaturalPaintLogic.CrystalOpacity.Normalize(view.GetZDO().GetFloat(CrystalOpacityHash, NaturalPaintLogic.CrystalOpacity.Original)) : NaturalPaintLogic.CrystalOpacity.Original;
  }
  /// <summary>
  /// Base alpha of the first crystal slot, or 1 when the piece is not tracked crystal or has no
  /// slots. The transparency display starts from this native value.
  /// </summary>
  private float NativeCrystalAlpha(Piece piece) {
    if (piece && _painted.TryGetValue(piece, out PaintedPiece entry) && entry.Kind == NaturalPaintLogic.PaintMaterial.Crystal) {
      BuildSurfaces(entry);
      foreach (Surface surface in entry.Surfaces) foreach (Slot slot in surface.Slots) return slot.Base.a;
    }
    return 1f;
  }
  /// <summary>
  /// Clearing each slot's property block returns it to the shared material; nothing happens when no
  /// override was applied.
  /// </summary>
  private static void RestoreSurface(Surface surface) {
    if (!surface.Applied || !surface.Renderer) return;
    foreach (Slot slot in surface.Slots) surface.Renderer.SetPropertyBlock(null, slot.Index);
    surface.Applied = false;
  }
  /// <summary>
  /// Reapplies paint to tracked renderers that appear in the list of renderers whose materials were
  /// updated.
  /// </summary>
  internal void NativeMaterialsUpdated(List<Renderer> renderers) {
    if (_surfaces.Count == 0) return;
    foreach (Renderer renderer in renderers) if (renderer && _surfaces.TryGetValue(renderer, out Surface surface)) ApplySurface(surface);
  }
  /// <summary>
  /// Removes every override and forgets all pieces; used on unload.
  /// </summary>
  private void ReleasePaint() { _previewPiece = null; foreach (Surface surface in _surfaces.Values) RestoreSurface(surface); _surfaces.Clear(); _painted.Clear(); }
  internal static bool PaletteOpen => Instance && Instance._paletteCanvas && Instance._paletteCanvas.activeSelf;
  /// <summary>
  /// Input is blocked while the palette or a batch window is open, or while the release guard waits
  /// for buttons to be released.
  /// </summary>
  internal static bool OverlayBlocksInput => Ready && Instance && (PaletteOpen || Instance.BuildingModalOpen || Instance._releaseGuard.Blocked);
  internal static bool PaintModalOpen => PaletteOpen || Instance && Instance.BuildingModalOpen;
  internal static bool ExplicitPaletteToolSwitch => Instance && Instance._explicitPaletteToolSwitch;
  private NaturalPaintLogic.Finish SelectedFinish => NaturalPaintLogic.Palette.Get(_selectedId.Value);
  /// <summary>
  /// Wherever the stored opacity is used, it goes through CrystalOpacity.Normalize or is copied
  /// from palette state.
  /// </summary>
  private void BindPaintConfig() {
    _paletteKey = Config.Bind("Controls", "PaletteKey", new KeyboardShortcut(KeyCode.P), "Open the natural colour palette while the paintbrush is equipped.");
    _selectedId = Config.Bind("Palette", "SelectedFinish", 2, $"Last selected finish. IDs 0 through {NaturalPaintLogic.Palette.All.Length - 1}; 0 restores the original appearance.");
    _selectedOpacity = Config.Bind("Palette", "CrystalOpacity", -1f, "Crystal wall opacity: -1 keeps the native material, 0 is fully transparent, 1 is fully opaque.");
  }
  /// <summary>
  /// Either stick counts as held past a 0.25 deflection.
  /// </summary>
  private bool PaletteInputHeld() { foreach (string button in PaletteButtonsHeld) if (ZInput.GetButton(button)) return true; return ZInput.GetMouseButton(0) || ZInput.GetMouseButton(1) || ZInput.GetKey(_paletteKey.Value.MainKey, true) || ZInput.GetKey(KeyCode.Return, true) || ZInput.GetKey(KeyCode.KeypadEnter, true) || ZInput.GetKey(KeyCode.Escape, true) || ZInput.GetKey(KeyCode.LeftArrow, true) || ZInput.GetKey(KeyCode.RightArrow, true) || ZInput.GetKey(KeyCode.UpArrow, true) || ZInput.GetKey(KeyCode.DownArrow, true) || Mathf.Abs(BrushCameraCompatibility.StickInput.LeftStickX()) > .25f || Mathf.Abs(BrushCameraCompatibility.StickInput.LeftStickY()) > .25f; }
  /// <summary>
  /// The release guard ticks while the palette is closed and resets if there is no player. Batch
  /// stages take all input. With the palette open, input on the opening frame is ignored, and
  /// hotbar keys close it, stop the camera and use the item. Other keys handle pages, colour sets,
  /// transparency, focus and activation. When closed, the palette opens on its key once the guard
  /// and cooldown allow.
  /// </summary>
  private void TickPalette() {
    if (Application.isBatchMode) return;
    Player player = Player.m_localPlayer;
    try {
      if (!PaletteOpen && _releaseGuard.Blocked) { if (!player) _releaseGuard.Reset(); else _releaseGuard.Tick(Time.frameCount, PaletteInputHeld()); }
      if (BuildingClearActive) return;
      if (!BrushSelected(player) || !CanUseTool(player)) { if (PaletteOpen) ClosePalette(); return; }
      if (PaletteOpen) {
        // Toolbar keys 1..8 take priority over palette controls so they close the
        // palette and switch tools instead of being swallowed.
        if (Time.frameCount == _openedFrame) return;
        // The explicit-switch flag is set only for the duration of UseHotbarItem and cleared in
        // finally.
        for (int i = 1; i <= 8; i++) if (ZInput.GetButtonDown("Hotbar" + i) && player.GetInventory().GetItemAt(i - 1, 0) != null) { ClosePalette(); StopBrushCamera("Toolbar tool selected"); _explicitPaletteToolSwitch = true; try { player.UseHotbarItem(i); } finally { _explicitPaletteToolSwitch = false; } return; }
        if (_paletteKey.Value.IsDown() || ZInput.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("JoyButtonB")) { ClosePalette(); return; }
        if (ZInput.GetButtonDown("JoyLBumper") || ZInput.GetKeyDown(KeyCode.PageUp)) SetPalettePage(NaturalPaintLogic.PaletteLayout.NextPage(_pageIndex, -1));
        else if (ZInput.GetButtonDown("JoyRBumper") || ZInput.GetKeyDown(KeyCode.PageDown)) SetPalettePage(NaturalPaintLogic.PaletteLayout.NextPage(_pageIndex, 1));
        bool crystal = NaturalPaintLogic.PaletteLayout.Materials[_pageIndex] == NaturalPaintLogic.PaintMaterial.Crystal;
        bool transparencyModifier = crystal && ZInput.GetButton("JoyButtonX");
        if (crystal) {
          // Holding X with a trigger, or pressing the bracket keys, moves transparency by 45
          // percent per second.
          float direction = (transparencyModifier && ZInput.GetButton("JoyRTrigger") || ZInput.GetKey(KeyCode.RightBracket, true) ? 1f : 0f) - (transparencyModifier && ZInput.GetButton("JoyLTrigger") || ZInput.GetKey(KeyCode.LeftBracket, true) ? 1f : 0f);
          if (direction != 0f) ChangeTransparency(_opacitySlider.value + direction * 45f * Time.unscaledDeltaTime);
          if (ZInput.GetButtonDown("JoyButtonY")) UseNativeTransparency();
        }
        // Triggers change the colour set only when transparency is not being adjusted and the page
        // has more than one set.
        if (!transparencyModifier && NaturalPaintLogic.PaletteLayout.SetCount(_pageIndex) > 1) {
          if (ZInput.GetButtonDown("JoyLTrigger") || ZInput.GetKeyDown(KeyCode.Minus)) ChangeColourSet(-1);
          else if (ZInput.GetButtonDown("JoyRTrigger") || ZInput.GetKeyDown(KeyCode.Equals)) ChangeColourSet(1);
        }
        if (ZInput.GetKeyDown(KeyCode.LeftArrow) || ZInput.GetButtonDown("JoyDPadLeft") || ZInput.GetButtonDown("JoyLStickLeft")) FocusSlot(NaturalPaintLogic.PaletteLayout.Move(_focusSlot, -1, 0));
        else if (ZInput.GetKeyDown(KeyCode.RightArrow) || ZInput.GetButtonDown("JoyDPadRight") || ZInput.GetButtonDown("JoyLStickRight")) FocusSlot(NaturalPaintLogic.PaletteLayout.Move(_focusSlot, 1, 0));
        else if (ZInput.GetKeyDown(KeyCode.UpArrow) || ZInput.GetButtonDown("JoyDPadUp") || ZInput.GetButtonDown("JoyLStickUp")) FocusSlot(NaturalPaintLogic.PaletteLayout.Move(_focusSlot, 0, -1));
        else if (ZInput.GetKeyDown(KeyCode.DownArrow) || ZInput.GetButtonDown("JoyDPadDown") || ZInput.GetButtonDown("JoyLStickDown")) FocusSlot(NaturalPaintLogic.PaletteLayout.Move(_focusSlot, 0, 1));
        if (ZInput.GetKeyDown(KeyCode.Return) || ZInput.GetKeyDown(KeyCode.KeypadEnter) || ZInput.GetButtonDown("JoyButtonA")) ActivateSlot(_focusSlot);
        return;
      }
      if (_releaseGuard.Blocked || Time.unscaledTime < _nextUse) return;
      if (_paletteKey.Value.IsDown() || ZInput.GetButtonDown("BuildMenu") || ZInput.GetButtonDown("JoyBuildMenu")) OpenPalette();
    } catch (Exception ex) { ReportOnce("paint.palette", ex); ClosePalette(); }
  }
  /// <summary>
  /// The target is kept only if it is in reach and passes the ward check. The palette reopens on
  /// the last page with focus on slot 0. Opacity starts from a crystal target's saved value, or
  /// else from config.
  /// </summary>
  private void OpenPalette() {
    if (!_paletteCanvas) CreatePalette();
    _paletteTarget = TryGetBrushTarget(Player.m_localPlayer, out BrushTarget target) && PrivateArea.CheckAccess(target.Piece.transform.position, 0f, false, false) ? target.Piece : null;
    _releaseGuard.Reset();
    _paletteCanvas.SetActive(true); _openedFrame = Time.frameCount; _nextUse = Time.unscaledTime + .3f;
    _pageIndex = _lastPageIndex;
    _paletteOpacity = _paletteTarget && ClassifyPiece(_paletteTarget) == NaturalPaintLogic.PaintMaterial.Crystal ? ReadCrystalOpacity(_paletteTarget) : NaturalPaintLogic.CrystalOpacity.Normalize(_selectedOpacity.Value);
    _focusSlot = 0; SetPalettePage(_lastPageIndex);
    if (EventSystem.current) EventSystem.current.SetSelectedGameObject(null);
    ZCursor.LockState = CursorLockMode.None; ZCursor.Show();
  }
  /// <summary>
  /// Arms the release guard and a 0.3 s cooldown so the closing press does not paint.
  /// </summary>
  internal void ClosePalette() { if (!_paletteCanvas || !_paletteCanvas.activeSelf) return; _paletteCanvas.SetActive(false); _releaseGuard.Arm(Time.frameCount); _nextUse = Time.unscaledTime + .3f; _paletteTarget = null; ClearPreview(); ClearPaletteSelection(); }
  private void ClearPaletteSelection() { var current = EventSystem.current; if (current && current.currentSelectedGameObject && _paletteCanvas && current.currentSelectedGameObject.transform.IsChildOf(_paletteCanvas.transform)) current.SetSelectedGameObject(null); }
  /// <summary>
  /// Drops every interactive state and the release guard when the game menu opens.
  /// </summary>
  internal void ReleaseToGameMenu() { CancelBuildingClear(); ClosePalette(); _releaseGuard.Reset(); StopBrushCamera("Game menu opened"); _cameraChord = false; _cameraSuppressUntil = 0f; }
  /// <summary>
  /// Out-of-range pages are ignored, and the colour set is clamped to the page's set count. Labels
  /// and swatch colours are filled from FinishAt, then the current slot is refocused so preview and
  /// caption follow.
  /// </summary>
  private void SetPalettePage(int page, int colourSet = 0) {
    if (page < 0 || page >= NaturalPaintLogic.PaletteLayout.Pages.Length) return;
    _pageIndex = page; _lastPageIndex = page;
    _colourSet = Mathf.Clamp(colourSet, 0, NaturalPaintLogic.PaletteLayout.SetCount(page) - 1);
    for (int slot = 0; slot < NaturalPaintLogic.PaletteLayout.SwatchesPerPage; slot++) {
      NaturalPaintLogic.Finish finish = NaturalPaintLogic.Palette.Get(NaturalPaintLogic.PaletteLayout.FinishAt(page, _colourSet, slot));
      _swatchLabels[slot].text = finish.Name;
      ColorUtility.TryParseHtmlString(finish.Swatch, out Color color); _swatchImages[slot].color = color;
    }
    _pageTitle.text = NaturalPaintLogic.MaterialRules.DisplayName(NaturalPaintLogic.PaletteLayout.Materials[page]) + "  " + (page + 1) + "/" + NaturalPaintLogic.PaletteLayout.Pages.Length;
    _pageHint.text = NaturalPaintLogic.MaterialRules.Description(NaturalPaintLogic.PaletteLayout.Materials[page]);
    _opacityControls.SetActive(NaturalPaintLogic.PaletteLayout.Materials[page] == NaturalPaintLogic.PaintMaterial.Crystal);
    _colourSetControls.SetActive(NaturalPaintLogic.PaletteLayout.SetCount(page) > 1); _colourSetLabel.text = "Colours " + (_colourSet + 1) + " / " + NaturalPaintLogic.PaletteLayout.SetCount(page);
    RefreshOpacityUi(); FocusSlot(_focusSlot);
  }
  /// <summary>
  /// Wraps in both directions; for example, set 0 with direction -1 and 3 sets gives (0 - 1 + 3) %
  /// 3 = 2.
  /// </summary>
  private void ChangeColourSet(int direction) { int count = NaturalPaintLogic.PaletteLayout.SetCount(_pageIndex); SetPalettePage(_pageIndex, (_colourSet + direction + count) % count); }
  /// <summary>
  /// Swatch slots map to finish ids, and command slots use id 0. Sets the caption, marks the
  /// focused button, and previews on the target only for swatch slots and slots up to RestoreSlot.
  /// </summary>
  internal void FocusSlot(int slot) {
    if (slot < 0 || slot >= NaturalPaintLogic.PaletteLayout.SlotCount) return;
    _focusSlot = slot; int id = slot < NaturalPaintLogic.PaletteLayout.SwatchesPerPage ? NaturalPaintLogic.PaletteLayout.FinishAt(_pageIndex, _colourSet, slot) : 0;
    NaturalPaintLogic.Finish finish = NaturalPaintLogic.Palette.Get(id);
    if (slot == NaturalPaintLogic.PaletteLayout.CopySlot) _paletteCaption.text = _paletteTarget ? "Copy saved finish: " + ReadFinish(_paletteTarget).Name : "Aim at a piece before opening the palette";
    else if (slot == NaturalPaintLogic.PaletteLayout.CloseSlot) _paletteCaption.text = "Close the palette";
    else if (slot == NaturalPaintLogic.PaletteLayout.ClearBuildingSlot) _paletteCaption.text = "Aim at a house · Clear connected pieces of the same material only";
    else if (slot == NaturalPaintLogic.PaletteLayout.UndoBuildingSlot) _paletteCaption.text = "Undo the last clear or multi-paint batch: " + _buildingUndo.Count + " pieces";
    else if (slot == NaturalPaintLogic.PaletteLayout.MultiPaintSlot) _paletteCaption.text = "Select several pieces to paint with " + SelectedFinish.Name;
    else _paletteCaption.text = id == 0 ? "Restore original colour and transparency" : finish.Name + " · " + NaturalPaintLogic.MaterialRules.DisplayName(NaturalPaintLogic.PaletteLayout.Materials[_pageIndex]);
    if (_paletteTarget && slot < NaturalPaintLogic.PaletteLayout.SwatchesPerPage && !NaturalPaintLogic.MaterialRules.Accepts(ClassifyPiece(_paletteTarget), id)) _paletteCaption.text += "\nChoose the " + NaturalPaintLogic.MaterialRules.DisplayName(ClassifyPiece(_paletteTarget)) + " page for this target";
    for (int i = 0; i < _paletteButtons.Length; i++) _paletteButtons[i].GetComponent<Image>().color = i == slot ? new Color(.38f, .30f, .18f, 1f) : new Color(.16f, .15f, .13f, 1f);
    if (_paletteTarget && slot <= NaturalPaintLogic.PaletteLayout.RestoreSlot) SetPreview(_paletteTarget, id, _paletteOpacity); else ClearPreview();
  }
  /// <summary>
  /// Dispatches a slot: swatches and restore select a finish, and the command slots copy, close, or
  /// start a clear, undo or multi-paint batch.
  /// </summary>
  private void ActivateSlot(int slot) {
    if (!PaletteOpen) return;
    if (slot >= 0 && slot < NaturalPaintLogic.PaletteLayout.SwatchesPerPage) SelectFinish(NaturalPaintLogic.PaletteLayout.FinishAt(_pageIndex, _colourSet, slot));
    else if (slot == NaturalPaintLogic.PaletteLayout.RestoreSlot) SelectFinish(0); else if (slot == NaturalPaintLogic.PaletteLayout.CopySlot) CopyTarget(); else if (slot == NaturalPaintLogic.PaletteLayout.CloseSlot) ClosePalette(); else if (slot == NaturalPaintLogic.PaletteLayout.ClearBuildingSlot) StartBuildingSelection(); else if (slot == NaturalPaintLogic.PaletteLayout.UndoBuildingSlot) PreviewBuildingUndo(); else if (slot == NaturalPaintLogic.PaletteLayout.MultiPaintSlot) StartMultiPaint();
  }
  /// <summary>
  /// Invalid ids are ignored. Restore resets opacity to native, crystal-group finishes store the
  /// palette opacity, and other finishes leave it as it is. The config is saved right away.
  /// </summary>
  private void SelectFinish(int id) { if (!NaturalPaintLogic.Palette.IsValid(id)) return; _selectedId.Value = id; if (id == 0) _selectedOpacity.Value = NaturalPaintLogic.CrystalOpacity.Original; else if (NaturalPaintLogic.Palette.Get(id).Group == "Crystal") _selectedOpacity.Value = _paletteOpacity; Config.Save(); ClosePalette(); Tell(Player.m_localPlayer, "Selected: " + NaturalPaintLogic.Palette.Get(id).Name); }
  /// <summary>
  /// Copy takes both the target's opacity and its readable finish.
  /// </summary>
  private void CopyTarget() { if (!_paletteTarget) { _paletteCaption.text = "Aim at a building piece before opening the palette"; return; } _paletteOpacity = ReadCrystalOpacity(_paletteTarget); SelectFinish(ReadFinish(_paletteTarget).Id); }
  /// <summary>
  /// The slider shows transparency as (1 - alpha) x 100, so alpha 0.7 shows 30%. The label says
  /// native while the palette opacity is negative.
  /// </summary>
  private void RefreshOpacityUi() { float alpha = NaturalPaintLogic.CrystalOpacity.Alpha(NativeCrystalAlpha(_paletteTarget), _paletteOpacity); _opacitySlider.SetValueWithoutNotify((1f - alpha) * 100f); _opacityLabel.text = _paletteOpacity < 0f ? "Transparency: native" : "Transparency: " + Mathf.RoundToInt((1f - alpha) * 100f) + "%"; }
  /// <summary>
  /// Converts the slider percent to opacity and refocuses a swatch (slot 0 if a command was
  /// focused) so the preview updates.
  /// </summary>
  private void ChangeTransparency(float percent) { _paletteOpacity = NaturalPaintLogic.CrystalOpacity.FromTransparency(percent); RefreshOpacityUi(); FocusSlot(_focusSlot < NaturalPaintLogic.PaletteLayout.SwatchesPerPage ? _focusSlot : 0); }
  private void UseNativeTransparency() { _paletteOpacity = NaturalPaintLogic.CrystalOpacity.Original; RefreshOpacityUi(); FocusSlot(_focusSlot < NaturalPaintLogic.PaletteLayout.SwatchesPerPage ? _focusSlot : 0); }
  /// <summary>
  /// The UI helpers anchor to the parent's top centre with a top-centre pivot, so positions are
  /// offsets down from the top.
  /// </summary>
  private RectTransform Box(Transform parent, string name, Vector2 size, Vector2 pos, Color color) { var go = new GameObject(name, typeof(RectTransform), typeof(Image)); var r = go.GetComponent<RectTransform>(); r.SetParent(parent, false); r.anchorMin = r.anchorMax = new Vector2(.5f, 1); r.pivot = new Vector2(.5f, 1); r.sizeDelta = size; r.anchoredPosition = pos; go.GetComponent<Image>().color = color; return r; }
  private TMP_Text Label(Transform parent, string text, float size, Vector2 dimensions, Vector2 position, TextAlignmentOptions align = TextAlignmentOptions.Left) { var go = new GameObject("Label", typeof(RectTransform), typeof(TextMeshProUGUI)); var r = go.GetComponent<RectTransform>(); r.SetParent(parent, false); r.anchorMin = r.anchorMax = new Vector2(.5f, 1); r.pivot = new Vector2(.5f, 1); r.sizeDelta = dimensions; r.anchoredPosition = position; var t = go.GetComponent<TextMeshProUGUI>(); t.font = Hud.instance && Hud.instance.m_pieceDescription ? Hud.instance.m_pieceDescription.font : TMP_Settings.defaultFontAsset; t.text = text; t.fontSize = size; t.color = new Color(.94f,.90f,.82f); t.alignment = align; t.raycastTarget = false; return t; }
  /// <summary>
  /// Buttons take no keyboard navigation and clear the palette's UI selection before running the
  /// action.
  /// </summary>
  private Button ActionButton(Transform parent, string name, Vector2 size, Vector2 pos, System.Action action) { var r=Box(parent,name,size,pos,new Color(.23f,.21f,.17f)); var b=r.gameObject.AddComponent<Button>(); b.targetGraphic=r.GetComponent<Image>(); b.transition=Selectable.Transition.None; b.navigation=new Navigation{mode=Navigation.Mode.None}; b.onClick.AddListener(()=>{ ClearPaletteSelection(); action(); }); Label(r,name,20,size,Vector2.zero).alignment=TextAlignmentOptions.Center; return b; }
  /// <summary>
  /// Built once, hidden at first, and sorted at 30000, just below the batch window.
  /// </summary>
  private void CreatePalette() {
    _paletteCanvas = new GameObject("PaintYourBuild_Palette", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
    _paletteCanvas.transform.SetParent(transform, false); _paletteCanvas.SetActive(false);
    var canvas = _paletteCanvas.GetComponent<Canvas>(); canvas.renderMode = RenderMode.ScreenSpaceOverlay; canvas.sortingOrder = 30000;
    var scaler = _paletteCanvas.GetComponent<CanvasScaler>(); scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize; scaler.referenceResolution = new Vector2(1600, 900); scaler.matchWidthOrHeight = .5f;
    var shade = Box(_paletteCanvas.transform, "Shade", Vector2.zero, Vector2.zero, new Color(0, 0, 0, .48f)); shade.anchorMin = Vector2.zero; shade.anchorMax = Vector2.one; shade.offsetMin = shade.offsetMax = Vector2.zero;
    var panel = Box(_paletteCanvas.transform, "Natural finishes", new Vector2(770, 880), Vector2.zero, new Color(.09f,.085f,.072f,.99f)); panel.anchorMin = panel.anchorMax = panel.pivot = new Vector2(.5f,.5f);
    Label(panel, "PAINT YOUR BUILD", 32, new Vector2(690,48), new Vector2(0,-24));
    _pageHint = Label(panel, "", 20, new Vector2(690,32), new Vector2(0,-71));
    _pageHint.enableAutoSizing = true; _pageHint.fontSizeMin = 16; _pageHint.fontSizeMax = 20;
    ActionButton(panel, "<  Previous", new Vector2(160,40), new Vector2(-265,-110), () => SetPalettePage(NaturalPaintLogic.PaletteLayout.NextPage(_pageIndex,-1)));
    _pageTitle = Label(panel, "", 23, new Vector2(360,40), new Vector2(0,-110), TextAlignmentOptions.Center);
    _pageTitle.enableAutoSizing = true; _pageTitle.fontSizeMin = 16; _pageTitle.fontSizeMax = 23;
    ActionButton(panel, "Next  >", new Vector2(160,40), new Vector2(265,-110), () => SetPalettePage(NaturalPaintLogic.PaletteLayout.NextPage(_pageIndex,1)));
    for (int slot = 0; slot < NaturalPaintLogic.PaletteLayout.SwatchesPerPage; slot++) {
      // Three columns 232 px apart and rows 72 px apart; slot 4 sits at x 0, y -240.
      int captured = slot; float x = (slot % 3 - 1) * 232; float y = -168 - slot / 3 * 72;
      var cell = Box(panel, "Finish " + slot, new Vector2(220,64), new Vector2(x,y), new Color(.16f,.15f,.13f)); var button = cell.gameObject.AddComponent<Button>(); button.targetGraphic=cell.GetComponent<Image>(); button.transition=Selectable.Transition.None; button.navigation=new Navigation{mode=Navigation.Mode.None}; button.onClick.AddListener(() => ActivateSlot(captured)); cell.gameObject.AddComponent<PaintPaletteHover>().SlotIndex=slot;
      var swatch = Box(cell, "Colour", new Vector2(24,36), new Vector2(-85,-15), Color.white); _swatchImages[slot] = swatch.GetComponent<Image>(); _swatchImages[slot].raycastTarget=false;
      _swatchLabels[slot] = Label(cell, "", 19, new Vector2(162,58), new Vector2(21,-4), TextAlignmentOptions.MidlineLeft);
      _swatchLabels[slot].enableAutoSizing = true; _swatchLabels[slot].fontSizeMin = 15; _swatchLabels[slot].fontSizeMax = 19;
      _paletteButtons[slot] = button;
    }
    var setControls = Box(panel, "Colour sets", new Vector2(690,38), new Vector2(0,-526), Color.clear); setControls.GetComponent<Image>().raycastTarget=false; _colourSetControls=setControls.gameObject;
    ActionButton(setControls, "< Colours / LT", new Vector2(210,36), new Vector2(-240,0), () => ChangeColourSet(-1));
    _colourSetLabel = Label(setControls, "", 20, new Vector2(240,36), Vector2.zero, TextAlignmentOptions.Center);
    ActionButton(setControls, "Colours / RT >", new Vector2(210,36), new Vector2(240,0), () => ChangeColourSet(1));
    var opacityBox = Box(panel, "Crystal transparency", new Vector2(690,38), new Vector2(0,-566), Color.clear); opacityBox.GetComponent<Image>().raycastTarget=false; _opacityControls = opacityBox.gameObject;
    _opacityLabel = Label(opacityBox, "", 18, new Vector2(220,32), new Vector2(-235,0), TextAlignmentOptions.MidlineLeft);
    var track = Box(opacityBox, "Transparency slider", new Vector2(240,32), new Vector2(10,0), new Color(.18f,.18f,.18f)); _opacitySlider = track.gameObject.AddComponent<Slider>(); _opacitySlider.minValue=0; _opacitySlider.maxValue=100; _opacitySlider.navigation=new Navigation{mode=Navigation.Mode.None};
    var handle = Box(track, "Handle", new Vector2(12,32), Vector2.zero, new Color(.9f,.86f,.71f)); _opacitySlider.handleRect=handle; _opacitySlider.targetGraphic=handle.GetComponent<Image>(); _opacitySlider.onValueChanged.AddListener(ChangeTransparency);
    ActionButton(opacityBox, "Native / Y", new Vector2(170,32), new Vector2(260,0), UseNativeTransparency);
    _paletteCaption = Label(panel, "", 20, new Vector2(690,52), new Vector2(0,-606), TextAlignmentOptions.Center);
    string[] commands = {"Restore original", "Copy target colour", "Close"};
    // Command buttons take the slot numbers right after RestoreSlot and ClearBuildingSlot, so
    // ActivateSlot and FocusSlot address them like swatches, and their hover components report
    // those slots.
    for (int i=0;i<commands.Length;i++) { int captured=NaturalPaintLogic.PaletteLayout.RestoreSlot+i; _paletteButtons[NaturalPaintLogic.PaletteLayout.RestoreSlot+i]=ActionButton(panel, commands[i], new Vector2(220,47), new Vector2((i-1)*232,-660), () => ActivateSlot(captured)); _paletteButtons[NaturalPaintLogic.PaletteLayout.RestoreSlot+i].gameObject.AddComponent<PaintPaletteHover>().SlotIndex=NaturalPaintLogic.PaletteLayout.RestoreSlot+i; }
    string[] building = {"Clear house colours", "Undo last batch", "Multi-paint"};
    for (int i=0;i<building.Length;i++) { int captured=NaturalPaintLogic.PaletteLayout.ClearBuildingSlot+i; _paletteButtons[NaturalPaintLogic.PaletteLayout.ClearBuildingSlot+i]=ActionButton(panel, building[i], new Vector2(220,47), new Vector2((i-1)*232,-714), () => ActivateSlot(captured)); _paletteButtons[NaturalPaintLogic.PaletteLayout.ClearBuildingSlot+i].gameObject.AddComponent<PaintPaletteHover>().SlotIndex=NaturalPaintLogic.PaletteLayout.ClearBuildingSlot+i; }
    Label(panel, "Stick / D-pad: browse · A: select · B: close · LB/RB: material\nKeyboard: arrows, Enter, Esc, PgUp/PgDn · LT/RT or -/+: colour set\nCrystal transparency: hold X + LT/RT, or [ / ] · Y: native", 17, new Vector2(690,84), new Vector2(0,-774), TextAlignmentOptions.Center);
  }
  /// <summary>
  /// Config is bound first, so all entries exist even if startup fails. Stick input, reflection,
  /// craft compatibility, Harmony, the clear-building view, patching and verification then run in
  /// order. Ready is set only after all of them succeed; any failure unpatches and leaves the
  /// plugin disabled.
  /// </summary>
  private void Awake() { Instance = this; _diagnosticKey = Config.Bind("Diagnostics", "DumpStatus", new KeyboardShortcut(KeyCode.F10), "Write brush registration, selected recipe, UI state and patch owners to BepInEx/LogOutput.log."); BindFeedbackConfig(); BindPaintConfig(); BindCameraConfig();
    try { BrushCameraCompatibility.StickInput.Initialize(typeof(ZInput), message => Logger.LogWarning(message)); ResolveApis(); var nativeAssembly = typeof(PlayerProfile).Assembly; _craftCompatibility = new NaturalPaintLogic.CraftCompatibility(typeof(ItemDrop.ItemData), typeof(PlayerProfile), nativeAssembly.GetType("PlayerStatType"), nativeAssembly.GetType("ZDOVars"), ReportOnce); Logger.LogInfo("[compat.craft] " + _craftCompatibility.Description); _harmony = new Harmony(PluginGuid); ValheimBuildCamera.ClearBuildingView.Initialize(this); _harmony.PatchAll(typeof(NaturalPaintPlugin).Assembly); VerifyPatches(); Ready = true; PaintStreamingLifecycle.Start(); Logger.LogInfo($"[startup.ok] Paint Your Build {PluginVersion}; game={Application.version}; unity={Application.unityVersion}; plugin={Info.Location}"); }
    catch (Exception ex) { Ready = false; if (_harmony != null) _harmony.UnpatchAll(PluginGuid); Logger.LogError("[startup.failed] Brush disabled; critical API/patch missing. " + ex); }
  }
  /// <summary>
  /// Destroys everything the plugin created and clears the static prefab and recipe references.
  /// </summary>
  private void ReleaseAssets() { foreach (Material material in _materials) if (material) UnityEngine.Object.Destroy(material); if (_icon) { UnityEngine.Object.Destroy(_icon.texture); UnityEngine.Object.Destroy(_icon); } if (_prefabRoot) UnityEngine.Object.Destroy(_prefabRoot); if (BrushRecipe) UnityEngine.Object.Destroy(BrushRecipe); BrushRecipe = null; BrushPrefab = null; }
  /// <summary>
  /// Copies the source material with a white main texture so the solid colour shows, and sets
  /// whichever colour properties exist.
  /// </summary>
  private Material ColoredMaterial(Material source, Color color, string name) { Material material = new Material(source) { name = name }; if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", Texture2D.whiteTexture); if (material.HasProperty("_Color")) material.SetColor("_Color", color); if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color); _materials.Add(material); return material; }
  /// <summary>
  /// The primitive's collider is disabled and destroyed, so brush parts never block raycasts or
  /// physics.
  /// </summary>
  private static void MakePart(Transform parent, string name, Vector3 position, Vector3 scale, Material material) { var part=GameObject.CreatePrimitive(PrimitiveType.Cylinder); part.name=name; part.transform.SetParent(parent,false); part.transform.localPosition=position; part.transform.localScale=scale; var collider=part.GetComponent<Collider>(); collider.enabled=false; UnityEngine.Object.Destroy(collider); part.GetComponent<Renderer>().sharedMaterial=material; part.layer=parent.gameObject.layer; }
  /// <summary>
  /// Cached after the first load. The PNG becomes a sprite at 128 pixels per unit, and the texture
  /// is destroyed if decoding fails.
  /// </summary>
  private Sprite LoadIcon() { if (_icon) return _icon; using var stream=typeof(NaturalPaintPlugin).Assembly.GetManifestResourceStream("PaintYourBuild.NaturalPaintIcon.png"); if (stream==null) throw new InvalidOperationException("Embedded brush icon missing"); using var ms=new System.IO.MemoryStream(); stream.CopyTo(ms); Texture2D texture = new Texture2D(2,2,TextureFormat.RGBA32,false); if (!ImageConversion.LoadImage(texture, ms.ToArray(), true)) { UnityEngine.Object.Destroy(texture); throw new InvalidOperationException("Invalid brush PNG"); } texture.name="NaturalPaintIcon"; _icon=Sprite.Create(texture,new Rect(0,0,texture.width,texture.height),new Vector2(.5f,.5f),128f); return _icon; }
}
