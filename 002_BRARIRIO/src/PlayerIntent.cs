/*
 * Holds one frame's move, look, jump and sprint input, produced by any IIntentSource.
 */
using UnityEngine;

namespace BRARIRIO
{
    public struct PlayerIntent
    {
        public Vector2 move;
        public Vector2 look;
        public bool jumpPressed;
        public bool sprint;
    }

    public interface IIntentSource { PlayerIntent Read(PlayerMotor m, float dt); }
}
