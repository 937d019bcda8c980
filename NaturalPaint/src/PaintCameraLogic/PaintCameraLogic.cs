using System;

namespace PaintCameraLogic {
    internal static class BrushSessionRules {
        internal static bool CanStay(bool brushSelected, bool playerAlive,
            bool activityChanged) {
            return brushSelected && playerAlive && !activityChanged;
        }
    }

    internal struct MovementVector { internal float X,Y,Z; internal MovementVector(float x,float y,float z){X=x;Y=y;Z=z;} }

    internal static class CameraMath {
        /// <summary>
        /// Both inputs fall back to their maximum on NaN or infinity. For example, a base of 40
        /// with minimum 10 and multiplier 3 gives 25 * 2 = 50 metres.
        /// </summary>
        internal static float FreeCameraRange(float baseMetres, float minimumBase,
            float multiplier) {
            return Clamp(baseMetres, 25f, minimumBase, 25f) *
                Clamp(multiplier, 2f, 1f, 2f);
        }
        internal static float BuildRayDistance(float cameraEyeDistance,
            float appliedReach, float pieceExtraDistance) {
            // The sum adds one metre of slack and never goes below 50; a negative piece extra
            // counts as zero. For example, 6 + 8 + 2 + 1 = 17, so 50 is used.
            return Math.Max(50f, cameraEyeDistance + appliedReach +
                Math.Max(0f, pieceExtraDistance) + 1f);
        }
        internal static MovementVector ViewRelativeMovement(float yawDegrees,
            float pitchDegrees, float strafe, float vertical, float forward) {
            double yaw = yawDegrees*Math.PI/180.0;
            double pitch = pitchDegrees*Math.PI/180.0;
            float sy = (float)Math.Sin(yaw), cy = (float)Math.Cos(yaw);
            // Positive pitch makes forward movement go downward, and yaw 0 faces +Z.
            float cp = (float)Math.Cos(pitch), sp = (float)Math.Sin(pitch);
            float rightX = cy, rightZ = -sy;
            float forwardX = sy*cp, forwardY = -sp, forwardZ = cy*cp;
            return new MovementVector(rightX*strafe + forwardX*forward,
                vertical + forwardY*forward,
                rightZ*strafe + forwardZ*forward);
        }
        internal static float Clamp(float value, float fallback, float min,
            float max) {
            // A non-finite value returns the fallback unclamped, so callers pass a fallback that
            // already lies within min and max.
            if (float.IsNaN(value) || float.IsInfinity(value)) return fallback;
            return Math.Max(min, Math.Min(max, value));
        }
        // Diagonal movement remains full speed, but normalised sources retain
        // their analogue magnitude rather than snapping back to full deflection.
        internal static void NormalizeInput(
            ref float x, ref float y, ref float z) {
            float squared = x * x + y * y + z * z;
            if (squared <= 1f) return;
            float length = (float)Math.Sqrt(squared);
            x /= length;
            y /= length;
            z /= length;
        }
        // Vectors inside the radius pass unchanged; longer ones are scaled
        // back onto the sphere.
        internal static void ClampToSphere(ref float x, ref float y,
            ref float z, float radius) {
            float squared = x * x + y * y + z * z, allowed = radius * radius;
            // Near-zero vectors are left alone so the division below cannot blow up.
            if (squared <= allowed || squared < 1e-10f) return;
            float scale = radius / (float)Math.Sqrt(squared);
            x *= scale;
            y *= scale;
            z *= scale;
        }
        // Caller supplies shared rejection state such as a chat/menu modal.
        internal static bool ControllerToggleEligible(bool enabled,
            bool localPlayerPresent, bool modal, bool active, bool hasBuildingTool) {
            return enabled && localPlayerPresent && !modal && (active || hasBuildingTool);
        }
    }

    internal sealed class HoldToggle {
        float _held; bool _fired;
        /// <summary>
        /// Fires once after 0.5 s of continuous hold and not again until release. Each frame adds
        /// at most 0.1 s, so a hitch cannot trigger it early.
        /// </summary>
        internal bool Step(bool pressed, float dt) {
            if (!pressed) { Reset(); return false; }
            _held += CameraMath.Clamp(dt, 0f, 0f, 0.1f);
            if (_fired || _held < 0.5f) return false;
            _fired = true;
            return true;
        }
        internal void Reset() { _held = 0f; _fired = false; }
    }

    internal sealed class ButtonChordToggle {
        float _window, _bothHeld; bool _fired;
        internal bool Step(bool left, bool right, float dt) {
            dt = CameraMath.Clamp(dt, 0f, 0f, 0.1f);
            if (!left && !right) { Reset(); return false; }
            _window = Math.Min(2f, _window + dt);
            if (left && right) {
                _bothHeld = Math.Min(1f, _bothHeld + dt);
                // The chord fires if both buttons land within 0.35 s of the first press, or once
                // both have been held together for 0.25 s, and only once per press sequence.
                // Releasing one button resets the together time but not the window.
                if (!_fired && (_window <= 0.35f || _bothHeld >= 0.25f)) {
                    _fired = true;
                    return true;
                }
            } else _bothHeld = 0f;
            return false;
        }
        internal void Reset() { _window = 0f; _bothHeld = 0f; _fired = false; }
    }

    // The key waits one frame for a possible key+button chord. Either a
    // controller chord or, on a later frame, the pending key press toggles.
    // Both paths are edge-driven, so holding a chord opens only once.
    internal sealed class CameraToggleInput {
        readonly ButtonChordToggle _chord = new ButtonChordToggle();
        int _keyboardFrame = -1;
        bool _waitForRelease;
        internal bool HasPendingKeyboard => _keyboardFrame >= 0;

        internal bool Step(int frame, bool keyDown, bool keyboardAllowed,
            bool left, bool right, bool controllerAllowed, float dt) {
            if (_waitForRelease) {
                // A chord that lost track of itself (focus loss, load,
                // rapid repetition) must not reopen before every input has
                // truly returned to rest.
                if (keyDown || left || right) return false;
                _waitForRelease = false;
            }
            bool chord = _chord.Step(left, right, dt);
            if (!keyboardAllowed) CancelPending();
            // A key press recorded on an earlier frame with no chord in between toggles now. A
            // pending key press is also cleared when a chord fires, so one gesture never toggles
            // twice.
            bool keyboardAlone = HasPendingKeyboard && frame > _keyboardFrame;
            if (chord && controllerAllowed || keyboardAlone) {
                CancelPending();
                return true;
            }
            if (keyDown && keyboardAllowed) _keyboardFrame = frame;
            return false;
        }
        internal void CancelPending() { _keyboardFrame = -1; }
        internal void Reset(bool waitForRelease) {
            CancelPending();
            _chord.Reset();
            _waitForRelease = waitForRelease;
        }
    }
}
