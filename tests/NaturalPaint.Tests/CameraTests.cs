/*
 * Checks the free painting camera, the clear building view and their input helpers, first in a
 * scripted game and then by calling CameraMath, the toggle and chord classes and StickInput
 * directly. CameraOn gives the player a Paintbrush, builds a floor at z 20, selects hotbar slot 2
 * and presses F6. Body finds the player's body renderer, so the tests can see whether it is hidden
 * while the camera is away. The unit tests pass frame numbers, button states and time steps by
 * hand, so each assert traces one call of a small state machine.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrushCameraCompatibility;
using PaintCameraLogic;
using UnityEngine;
using ValheimBuildCamera;
using Xunit;

namespace NaturalPaint.Tests;

public class CameraTests
{
    private static TestGame CameraOn()
    {
        var game = new TestGame();
        game.Play("give Paintbrush 1", "build wood_floor far1 0 0 20", "button Hotbar2", "frames 2", "key F6", "frames 1");
        return game;
    }
    private static Renderer Body => Player.m_localPlayer.GetVisual().GetComponentsInChildren<Renderer>().Single(r => r.name == "Body");

    [Fact]
    public void PaintingCameraFliesAwayFromTheStillBodyAndPaintsFarPieces()
    {
        using TestGame game = CameraOn();
        Transform view = GameCamera.instance.transform;
        Assert.Contains(game.Log, line => line.Contains("[paint.camera] ON; radius=50; paint reach=50"));
        // Expected position is 12 units from (0, 1, 5) along a 50 degree pitch: y = 1 + 12 sin 50°
        // ≈ 10.19 and z = 5 − 12 cos 50° ≈ −2.71, within 0.01.
        Assert.True(Vector3.Distance(new Vector3(0f, 1f + 12f * Mathf.Sin(50f * Mathf.Deg2Rad), 5f - 12f * Mathf.Cos(50f * Mathf.Deg2Rad)), view.position) < .01f);
        Assert.Equal(45f, GameCamera.instance.GetComponent<Camera>().fieldOfView);
        Assert.True(Body.forceRenderingOff);
        Vector3 before = view.position;
        game.Play("hold Forward", "wait 1", "release Forward");
        // One second of Forward moves the camera 4.5 to 5.5 units, while the next assert shows
        // that the player never leaves the origin.
        Assert.InRange(Vector3.Distance(before, view.position), 4.5f, 5.5f);
        Assert.Equal(Vector3.zero, Player.m_localPlayer.transform.position);
        // F7, a small mouse turn and Attack paint the floor at z 20, inside the logged reach of
        // 50.
        game.Play("key F7", "mouse 0 26", "button Attack");
        Assert.Contains(game.Log, line => line.Contains("[paint.ok] piece=wood_floor(Clone)"));
        // Damage ends the camera mode: the body is drawn again and the field of view goes from 45
        // back to 60.
        game.Play("damage player 5");
        Assert.Contains(game.Log, line => line.Contains("[paint.camera] OFF: Player damaged"));
        Assert.False(Body.forceRenderingOff);
        Assert.Equal(60f, GameCamera.instance.GetComponent<Camera>().fieldOfView);
    }

    [Fact]
    public void ClearBuildingViewGivesSunnyNoonAndHidesMistForTheMainCameraOnly()
    {
        using TestGame game = CameraOn();
        game.Play("key F11", "frames 2");
        // F11 applies the Clear environment at day fraction .5.
        Assert.Equal(("Clear", .5f), (EnvMan.instance.AppliedEnvironment, EnvMan.instance.AppliedDayFraction));
        // Mist counts as drawn for a camera when EngineLoop recorded, for that camera, a particle
        // renderer under a MistEmitter.
        bool Mist(Camera camera) => EngineLoop.Drawn[camera].Any(r => r is ParticleSystemRenderer && r.GetComponentInParent<MistEmitter>());
        Assert.False(Mist(Camera.main));
        // Mist is hidden from the main camera only; the sky camera still draws it.
        Assert.True(Mist(GameCamera.instance.m_skyCamera));
        game.Play("click Clear building view", "frames 2");
        // Clicking the menu entry turns the view back to Misty.
        Assert.Equal("Misty", EnvMan.instance.AppliedEnvironment);
        // A second F11 followed by Escape also ends with Misty and with the mist drawn again by
        // the main camera.
        game.Play("key F11", "frames 2", "key Escape", "frames 1");
        Assert.Equal("Misty", EnvMan.instance.AppliedEnvironment);
        Assert.True(Mist(Camera.main));
    }

    [Fact]
    public void CameraMathClampsFallsBackMovesAndNormalises()
    {
        // The test expects 50 when the first argument is NaN and the third is infinite, and the
        // middle value 8 when the others are 1 and .5.
        Assert.Equal(50f, CameraMath.FreeCameraRange(float.NaN, 8f, float.PositiveInfinity));
        Assert.Equal(8f, CameraMath.FreeCameraRange(1f, 8f, .5f));
        Assert.Equal(50f, CameraMath.BuildRayDistance(6f, 8f, -2f));
        Assert.Equal(71f, CameraMath.BuildRayDistance(20f, 50f, 0f));
        // A yaw of 90 turns forward input (last argument 1) into +X; rounding to 4 places hides
        // the float error from sine and cosine.
        MovementVector forward = CameraMath.ViewRelativeMovement(90f, 0f, 0f, 0f, 1f);
        Assert.Equal((1f, 0f, 0f), (MathF.Round(forward.X, 4), MathF.Round(forward.Y, 4), MathF.Round(forward.Z, 4)));
        // A pitch of 90 turns the same forward input straight down, Y = −1.
        MovementVector down = CameraMath.ViewRelativeMovement(0f, 90f, 0f, 0f, 1f);
        Assert.Equal(-1f, down.Y, 4);
        float x = 3f, y = 0f, z = 4f;
        // (3, 0, 4) has length 5 and becomes (.6, .8); (.3, .4) has length .5 and is left as it
        // is, so a shorter input is not scaled up.
        CameraMath.NormalizeInput(ref x, ref y, ref z);
        Assert.Equal((.6f, .8f), (x, z));
        x = .3f; z = .4f;
        CameraMath.NormalizeInput(ref x, ref y, ref z);
        Assert.Equal((.3f, .4f), (x, z));
        x = 60f; y = 0f; z = 80f;
        // (60, 0, 80) has length 100, twice the radius 50, so it is halved to (30, 40).
        CameraMath.ClampToSphere(ref x, ref y, ref z, 50f);
        Assert.Equal((30f, 40f), (x, z));
    }

    [Fact]
    public void ToggleInputWaitsAFrameForTheKeyFiresAChordOnceAndWaitsForReleaseAfterReset()
    {
        var toggle = new CameraToggleInput();
        // A press in frame 1 does not fire at once; the toggle fires in frame 2, one frame later.
        Assert.False(toggle.Step(1, true, true, false, false, true, .016f));
        Assert.True(toggle.Step(2, false, true, false, false, true, .016f));
        // Frame 3 again does not fire at once; frame 4, with the fourth flag also set, fires, and
        // frame 5 with the same flags does not fire again.
        Assert.False(toggle.Step(3, true, true, true, false, true, .016f));
        Assert.True(toggle.Step(4, false, true, true, true, true, .016f));
        Assert.False(toggle.Step(5, false, true, true, true, true, .016f));
        Assert.False(toggle.Step(6, false, true, false, false, true, .016f));
        // After Reset(true), neither frame 7 nor frame 8 fires, although frames 1 and 2 gave the
        // same input.
        toggle.Reset(true);
        Assert.False(toggle.Step(7, true, true, false, false, true, .016f));
        Assert.False(toggle.Step(8, false, true, false, false, true, .016f));

        // Late second button: fires once both are held together for 0.25 s, and only once.
        var chord = new ButtonChordToggle();
        // The first button is held alone for four 0.1 s steps; then, with both held, 0.1 s and 0.2
        // s do not fire, 0.3 s passes 0.25 and fires, and the next step does not repeat.
        for (int i = 0; i < 4; i++) Assert.False(chord.Step(true, false, .1f));
        Assert.False(chord.Step(true, true, .1f));
        Assert.False(chord.Step(true, true, .1f));
        Assert.True(chord.Step(true, true, .1f));
        Assert.False(chord.Step(true, true, .1f));
        chord.Reset();
        // After Reset, the second button joins after a single 0.1 s step and the chord fires on
        // the first step both are held.
        Assert.False(chord.Step(true, false, .1f));
        Assert.True(chord.Step(true, true, .1f));
    }

    [Fact]
    public void ClearViewInputFiresTheChordOnItsPressEdgeOnly()
    {
        var input = new ClearViewInput();
        // A chord already held on the first call does not fire; it fires after a call with it
        // released, and not again while it stays held.
        Assert.False(input.Step(true, false, true));
        Assert.False(input.Step(true, false, false));
        Assert.True(input.Step(true, false, true));
        Assert.False(input.Step(true, false, true));
        // A call with the first flag false lets the next call with it true fire, although the
        // third flag stayed set.
        Assert.False(input.Step(false, true, true));
        Assert.True(input.Step(true, true, true));
    }

    /// <summary>
    /// Static methods with different parameter shapes, which StickInput.Bind looks up by name.
    /// </summary>
    private static class Axes
    {
        public static float Plain() => 1f;
        public static float Smoothed(bool smooth = true) => smooth ? 2f : -2f;
        public static float Defaults(int device = 3, float scale = 1.5f) => device * scale;
        public static float ByRef(ref int device) => device;
    }

    [Fact]
    public void StickBindingUsesEachOverloadFormAndAnUnboundAxisReadsZero()
    {
        var warnings = new List<string>();
        // Bind passes default values for optional parameters: Smoothed gets true and returns 2,
        // and Defaults gives 3 × 1.5 = 4.5.
        Assert.Equal(1f, StickInput.Bind(typeof(Axes), "Plain", warnings.Add)());
        Assert.Equal(2f, StickInput.Bind(typeof(Axes), "Smoothed", warnings.Add)());
        Assert.Equal(4.5f, StickInput.Bind(typeof(Axes), "Defaults", warnings.Add)());
        Assert.Empty(warnings);
        // A ref parameter and an unknown name both give a delegate that returns 0, and each adds
        // one warning, two in all.
        Assert.Equal(0f, StickInput.Bind(typeof(Axes), "ByRef", warnings.Add)());
        Assert.Equal(0f, StickInput.Bind(typeof(Axes), "Missing", warnings.Add)());
        Assert.Equal(2, warnings.Count);
    }
}
