using System;

namespace NaturalPaintLogic
{
    sealed class PaletteReleaseGuard
    {
        internal Boolean Blocked { get; private set; }
        Int32 _closedFrame;
        Int32 _neutralFrame = -1;

        internal void Arm(Int32 frame) { Blocked = true; _closedFrame = frame; _neutralFrame = -1; }
        internal void Reset() { Blocked = false; _neutralFrame = -1; }
        /// <summary>
        /// Input stays blocked until the button is seen released on two separate frames after the
        /// closing frame; any press in between restarts the count, so a held click cannot leak into
        /// the game.
        /// </summary>
        internal void Tick(Int32 frame, Boolean held)
        {
            if (!Blocked || frame <= _closedFrame) return;
            if (held) _neutralFrame = -1;
            else if (_neutralFrame < 0) _neutralFrame = frame;
            else if (frame > _neutralFrame) Reset();
        }
    }
}
