// Stand-in for Unity's Input System package: the keyboard keys and mouse controls that the plug-in
// reads. The host program sets what is held; PlayerLoop.Step latches it once a frame, so
// wasPressedThisFrame holds only in the frame a key goes down.
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        private bool _held;

        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame { get; private set; }

        /// <summary>Holds the button down or lets it go from the next frame on (stand-in only).</summary>
        public void SetHeld(bool held) => _held = held;

        internal void Advance()
        {
            wasPressedThisFrame = _held && !isPressed;
            isPressed = _held;
        }
    }

    public class KeyControl : ButtonControl { }

    public class DeltaControl
    {
        private Vector2 _pending, _value;

        public Vector2 ReadValue() => _value;

        /// <summary>Mouse movement for the next frame (stand-in only).</summary>
        public void Move(Vector2 d) => _pending += d;

        internal void Advance() { _value = _pending; _pending = Vector2.zero; }
    }
}

namespace UnityEngine.InputSystem
{
    public class Keyboard
    {
        public static Keyboard current { get; set; } = new Keyboard();

        public KeyControl eKey { get; } = new KeyControl();
        public KeyControl cKey { get; } = new KeyControl();
        public KeyControl escapeKey { get; } = new KeyControl();
        public KeyControl f9Key { get; } = new KeyControl();

        internal void Advance()
        {
            eKey.Advance(); cKey.Advance(); escapeKey.Advance(); f9Key.Advance();
        }
    }

    public class Mouse
    {
        public static Mouse current { get; set; } = new Mouse();

        public DeltaControl delta { get; } = new DeltaControl();
        public ButtonControl rightButton { get; } = new ButtonControl();

        internal void Advance() { delta.Advance(); rightButton.Advance(); }
    }
}
