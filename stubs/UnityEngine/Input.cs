// Stand-in for the game engine's input devices: the keyboard and mouse (Input) and the gamepad
// (InputSystem.Gamepad). The input script reader presses, holds and releases their controls.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space, Minus, Equals, LeftBracket, RightBracket, Backslash, Semicolon, Quote, Comma, Period, Slash, BackQuote,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Keypad0, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9, KeypadEnter, KeypadPlus, KeypadMinus,
        UpArrow, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown, Delete,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0, Mouse1, Mouse2,
    }

    public enum CursorLockMode { None, Locked }

    public static class Input
    {
        private static readonly HashSet<KeyCode> Held = new(), Tapped = new(), Now = new(), Before = new(), Down = new();
        private static Vector2 _mouseDelta, _pendingMouse;
        /// <summary>True when the last input came from the keyboard or mouse rather than the gamepad.</summary>
        public static bool MouseIsLastDevice { get; private set; } = true;

        public static bool GetKey(KeyCode key) => Now.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => !Now.Contains(key) && Before.Contains(key);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        /// <summary>Mouse movement this frame, in the engine's axis units.</summary>
        public static float GetAxis(string axis) => axis == "Mouse X" ? _mouseDelta.x : axis == "Mouse Y" ? _mouseDelta.y : 0f;

        /// <summary>Presses a key for the next frame only; a tap is a new press even right after another.</summary>
        public static void Tap(KeyCode key) { Tapped.Add(key); MouseIsLastDevice = true; }
        public static void Hold(KeyCode key) { Held.Add(key); MouseIsLastDevice = true; }
        public static void Release(KeyCode key) => Held.Remove(key);
        public static void MoveMouse(float dx, float dy) { _pendingMouse += new Vector2(dx, dy); MouseIsLastDevice = true; }
        internal static void UseGamepad() => MouseIsLastDevice = false;

        internal static void BeginFrame()
        {
            Now.Clear(); Now.UnionWith(Held); Now.UnionWith(Tapped);
            Down.Clear(); Down.UnionWith(Tapped); Down.UnionWith(Held.Except(Before)); Tapped.Clear();
            _mouseDelta = _pendingMouse; _pendingMouse = Vector2.zero;
            Gamepad.current.BeginFrame();
        }
        internal static void EndFrame() { Before.Clear(); Before.UnionWith(Now); Gamepad.current.EndFrame(); }
        internal static void Reset() { Held.Clear(); Tapped.Clear(); Now.Clear(); Before.Clear(); Down.Clear(); _mouseDelta = _pendingMouse = Vector2.zero; MouseIsLastDevice = true; Gamepad.current = new Gamepad(); }
    }
}

namespace UnityEngine.InputSystem
{
    public class ButtonControl
    {
        internal bool HeldFlag, Tapped, Now, Before, Down;
        public bool isPressed => Now;
        public bool wasPressedThisFrame => Down;
        public bool wasReleasedThisFrame => !Now && Before;
    }

    public class Gamepad
    {
        public static Gamepad current { get; internal set; } = new();
        private readonly Dictionary<string, ButtonControl> _buttons = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, float> _axes = new(StringComparer.OrdinalIgnoreCase), _axesBefore = new(StringComparer.OrdinalIgnoreCase);
        public ButtonControl leftStickButton => Button("leftStickButton");
        public ButtonControl rightStickButton => Button("rightStickButton");
        public ButtonControl buttonNorth => Button("buttonNorth");
        /// <summary>A button by its control name (buttonSouth, leftShoulder, dpadDown, start, ...).</summary>
        public ButtonControl Button(string control) { if (!_buttons.TryGetValue(control, out ButtonControl button)) _buttons[control] = button = new ButtonControl(); return button; }
        /// <summary>A stick axis (LeftX, LeftY, RightX, RightY) as last set, from -1 to 1; Y is positive upwards.</summary>
        public float Axis(string axis) => _axes.TryGetValue(axis, out float value) ? value : 0f;
        /// <summary>The axis as it was in the previous frame.</summary>
        public float AxisBefore(string axis) => _axesBefore.TryGetValue(axis, out float value) ? value : 0f;
        public void SetAxis(string axis, float value) { _axes[axis] = Mathf.Clamp(value, -1f, 1f); Input.UseGamepad(); }
        public void Tap(string control) { Button(control).Tapped = true; Input.UseGamepad(); }
        public void Hold(string control) { Button(control).HeldFlag = true; Input.UseGamepad(); }
        public void Release(string control) => Button(control).HeldFlag = false;
        internal void BeginFrame() { foreach (ButtonControl b in _buttons.Values) { b.Now = b.HeldFlag || b.Tapped; b.Down = b.Tapped || b.HeldFlag && !b.Before; b.Tapped = false; } }
        internal void EndFrame() { foreach (ButtonControl b in _buttons.Values) b.Before = b.Now; foreach (var pair in _axes) _axesBefore[pair.Key] = pair.Value; }
    }
}
