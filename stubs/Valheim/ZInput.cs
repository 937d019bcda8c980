// Stand-in for the game's input layer: named game buttons bound to keyboard, mouse and gamepad
// controls, the mouse delta and the gamepad sticks, read from the engine's devices.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.InputSystem;

public class ZInput
{
    public static ZInput instance { get; } = new();

    /// <summary>Each game button's key (or mouse button) and gamepad control.</summary>
    public static readonly Dictionary<string, (KeyCode Key, string Pad)> Bindings = new(StringComparer.Ordinal)
    {
        ["Attack"] = (KeyCode.Mouse0, null), ["SecondaryAttack"] = (KeyCode.Mouse2, null), ["Block"] = (KeyCode.None, null), ["BuildMenu"] = (KeyCode.Mouse1, null),
        ["Forward"] = (KeyCode.W, null), ["Backward"] = (KeyCode.S, null), ["Left"] = (KeyCode.A, null), ["Right"] = (KeyCode.D, null),
        ["Jump"] = (KeyCode.Space, null), ["Crouch"] = (KeyCode.LeftControl, null), ["Run"] = (KeyCode.LeftShift, null), ["AutoRun"] = (KeyCode.Q, null),
        ["Dodge"] = (KeyCode.LeftAlt, null), ["Use"] = (KeyCode.E, null), ["Inventory"] = (KeyCode.Tab, null), ["GP"] = (KeyCode.F, null),
        ["Hotbar1"] = (KeyCode.Alpha1, null), ["Hotbar2"] = (KeyCode.Alpha2, null), ["Hotbar3"] = (KeyCode.Alpha3, null), ["Hotbar4"] = (KeyCode.Alpha4, null),
        ["Hotbar5"] = (KeyCode.Alpha5, null), ["Hotbar6"] = (KeyCode.Alpha6, null), ["Hotbar7"] = (KeyCode.Alpha7, null), ["Hotbar8"] = (KeyCode.Alpha8, null),
        ["JoyButtonA"] = (KeyCode.None, "buttonSouth"), ["JoyButtonB"] = (KeyCode.None, "buttonEast"), ["JoyButtonX"] = (KeyCode.None, "buttonWest"), ["JoyButtonY"] = (KeyCode.None, "buttonNorth"),
        ["JoyJump"] = (KeyCode.None, "buttonSouth"), ["JoyUse"] = (KeyCode.None, "buttonWest"), ["JoyInventory"] = (KeyCode.None, "buttonNorth"),
        ["JoyLStick"] = (KeyCode.None, "leftStickButton"), ["JoyRStick"] = (KeyCode.None, "rightStickButton"), ["JoyRun"] = (KeyCode.None, "leftStickButton"), ["JoyCrouch"] = (KeyCode.None, "rightStickButton"),
        ["JoyLBumper"] = (KeyCode.None, "leftShoulder"), ["JoyRBumper"] = (KeyCode.None, "rightShoulder"), ["JoyLTrigger"] = (KeyCode.None, "leftTrigger"), ["JoyRTrigger"] = (KeyCode.None, "rightTrigger"),
        ["JoyAttack"] = (KeyCode.None, "rightTrigger"), ["JoyBuildMenu"] = (KeyCode.None, "select"), ["JoyMenu"] = (KeyCode.None, "start"),
        ["JoyDPadUp"] = (KeyCode.None, "dpadUp"), ["JoyDPadDown"] = (KeyCode.None, "dpadDown"), ["JoyDPadLeft"] = (KeyCode.None, "dpadLeft"), ["JoyDPadRight"] = (KeyCode.None, "dpadRight"),
    };
    /// <summary>Stick directions that act as buttons once the stick is pushed past half way.</summary>
    private static readonly Dictionary<string, (string Axis, float Sign)> StickButtons = new()
    {
        ["JoyLStickLeft"] = ("LeftX", -1f), ["JoyLStickRight"] = ("LeftX", 1f), ["JoyLStickUp"] = ("LeftY", 1f), ["JoyLStickDown"] = ("LeftY", -1f),
    };

    private static bool Pressed(string name, bool down)
    {
        if (StickButtons.TryGetValue(name, out var stick))
            return Gamepad.current.Axis(stick.Axis) * stick.Sign > .5f && (!down || Gamepad.current.AxisBefore(stick.Axis) * stick.Sign <= .5f);
        if (!Bindings.TryGetValue(name, out var binding)) return false;
        bool key = binding.Key != KeyCode.None && (down ? Input.GetKeyDown(binding.Key) : Input.GetKey(binding.Key));
        bool pad = binding.Pad != null && (down ? Gamepad.current.Button(binding.Pad).wasPressedThisFrame : Gamepad.current.Button(binding.Pad).isPressed);
        return key || pad;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButton(string name) => Pressed(name, false);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonDown(string name) => Pressed(name, true);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonUp(string name)
        => Bindings.TryGetValue(name, out var binding) && (binding.Key != KeyCode.None && Input.GetKeyUp(binding.Key) || binding.Pad != null && Gamepad.current.Button(binding.Pad).wasReleasedThisFrame);
    public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);
    public static bool GetMouseButton(int button) => Input.GetMouseButton(button);
    public static Vector2 GetMouseDelta() => new(Input.GetAxis("Mouse X"), Input.GetAxis("Mouse Y"));
    public static bool IsMouseActive() => Input.MouseIsLastDevice;
    public static bool IsGamepadActive() => !Input.MouseIsLastDevice;
    public static bool IsGamepadMouseActive() => false;
    /// <summary>The game's stick axes: X is positive to the right, Y is positive downwards.</summary>
    public static float GetJoyLeftStickX(bool smooth = false) => Gamepad.current.Axis("LeftX");
    /// <summary>
    /// smooth is ignored by all four stick getters here; the game smooths the stick value when it
    /// is set.
    /// </summary>
    public static float GetJoyLeftStickY(bool smooth = true) => -Gamepad.current.Axis("LeftY");
    public static float GetJoyRightStickX(bool smooth = false) => Gamepad.current.Axis("RightX");
    public static float GetJoyRightStickY(bool smooth = true) => -Gamepad.current.Axis("RightY");
}
