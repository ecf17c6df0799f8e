/*
 * Produces per-frame input that turns the motor toward a fixed ground point, keeps pushing forward
 * and presses jump on a timer.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace BRARIRIO {
    /// <summary>Steers straight at the target, runs forward and jumps every quarter second.</summary>
    public class EscapeIntent : IIntentSource {
        public Vector3 target;
        float _t;
        public PlayerIntent Read(PlayerMotor m, float dt) {
            _t += dt;
            Vector3 to = new Vector3(target.x - m.transform.position.x, 0f, target.z - m.transform.position.z);
            // Within 0.1 units of the target horizontally the direction is too short to use, so
            // the code falls back to yaw 0.
            float yaw = Quaternion.LookRotation(to.sqrMagnitude > 0.01f ? to : Vector3.forward).eulerAngles.y;
            float err = Mathf.DeltaAngle(m.yaw, yaw);
            // Turning is capped at 600 per second: at dt 0.02 an error of 90 yields 12 this frame.
            // Jump fires on the frame where _t passes a multiple of 0.25; for example, _t 0.51
            // gives 0.01, which is below 0.02.
            return new PlayerIntent {
                look = new Vector2(Mathf.Clamp(err, -600f * dt, 600f * dt), 0f),
                move = new Vector2(0f, 1f),
                jumpPressed = _t % 0.25f < dt
            };
        }
    }
}
