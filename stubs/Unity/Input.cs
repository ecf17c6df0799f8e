/*
 * STAND-IN for the Unity engine: UnityEngine.InputSystem's Keyboard and Mouse. There is no device until a
 * host makes one current (Keyboard.current / Mouse.current are null by default, which the game checks); a
 * host then presses and releases keys and moves the mouse. wasPressedThisFrame is true in the frame after
 * the press (the frame counter decides, as the input system updates before the frame's Update).
 */
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public class Keyboard
    {
        public static Keyboard current { get; private set; }

        /// <summary>Makes a keyboard the current one (null removes it).</summary>
        public static void MakeCurrent(Keyboard keyboard) => current = keyboard;

        public KeyControl aKey { get; } = new KeyControl();
        public KeyControl dKey { get; } = new KeyControl();
        public KeyControl sKey { get; } = new KeyControl();
        public KeyControl wKey { get; } = new KeyControl();
        public KeyControl rKey { get; } = new KeyControl();
        public KeyControl spaceKey { get; } = new KeyControl();
        public KeyControl escapeKey { get; } = new KeyControl();
        public KeyControl leftCtrlKey { get; } = new KeyControl();
        public KeyControl leftShiftKey { get; } = new KeyControl();
        public KeyControl rightShiftKey { get; } = new KeyControl();
    }

    public class Mouse
    {
        public static Mouse current { get; private set; }

        /// <summary>Makes a mouse the current one (null removes it).</summary>
        public static void MakeCurrent(Mouse mouse) => current = mouse;

        public Vector2Control delta { get; } = new Vector2Control();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        private int _pressedFrame = -1;

        public bool isPressed { get; private set; }

        /// <summary>True during the frame that follows the press.</summary>
        public bool wasPressedThisFrame => isPressed && _pressedFrame == Time.frameCount - 1;

        public void Press()
        {
            if (!isPressed) _pressedFrame = Time.frameCount;
            isPressed = true;
        }

        public void Release() => isPressed = false;
    }

    public class KeyControl : ButtonControl { }

    /// <summary>The movement since the last frame: a host sets it, and it counts for the next frame only.</summary>
    public class Vector2Control
    {
        private Vector2 _value;
        private int _frame = -1;

        public void Set(Vector2 value)
        {
            _value = value;
            _frame = Time.frameCount;
        }

        public Vector2 ReadValue() => _frame == Time.frameCount - 1 ? _value : Vector2.zero;
    }
}
