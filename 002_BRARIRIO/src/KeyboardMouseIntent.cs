/*
 * Samples the current keyboard and mouse on each call and packs them into a fresh PlayerIntent; a
 * device that is not present leaves its fields at their defaults.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace BRARIRIO
{
    /// <summary>Keyboard + mouse.</summary>
    public class KeyboardMouseIntent : IIntentSource
    {
        public PlayerIntent Read(PlayerMotor m, float dt)
        {
            var it = new PlayerIntent();
            var kb = Keyboard.current;
            var mouse = Mouse.current;
            if (kb != null)
            {
                // Opposite keys cancel, so A with D gives 0, and diagonals come out as (1, 1), not
                // normalized.
                float x = (kb.dKey.isPressed ? 1 : 0) - (kb.aKey.isPressed ? 1 : 0);
                float y = (kb.wKey.isPressed ? 1 : 0) - (kb.sKey.isPressed ? 1 : 0);
                it.move = new Vector2(x, y);
                // True only on the frame space goes down, so holding it does not repeat jumps.
                it.jumpPressed = kb.spaceKey.wasPressedThisFrame;
                it.sprint = kb.leftShiftKey.isPressed || kb.rightShiftKey.isPressed;
            }
            if (mouse != null)
            {
                float s = Store.Settings.mouseSensitivity * 0.08f;
                var d = mouse.delta.ReadValue();
                it.look = new Vector2(d.x * s, d.y * s * (Store.Settings.invertY ? 1 : -1));
            }
            return it;
        }
    }
}
