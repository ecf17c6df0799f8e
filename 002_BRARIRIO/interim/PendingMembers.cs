// INTERIM, not game code: the compiled subset of src/ names three members whose own files (PlayerMotor.cs,
// Waterpark.cs) join the build later with the rest of the engine-bound game. Until then they are declared here
// with the values of those files: PlayerMotor.JumpVelocity (LevelValidator.Reach), the PlayerMotor type
// (IIntentSource) and Waterpark.Names (GameSettings.Clamp). Delete this file when those two files are compiled.
using UnityEngine;

namespace BRARIRIO
{
    public class PlayerMotor : MonoBehaviour
    {
        public const float Gravity = 24f;       // as PlayerMotor.cs
        public const float JumpHeight = 1.35f;  // as PlayerMotor.cs
        public static float JumpVelocity => Mathf.Sqrt(2f * Gravity * JumpHeight);
    }

    public static class Waterpark
    {
        public static readonly string[] Names = { "ORIGINAL", "ABANDONED WATERPARK" };  // as Waterpark.cs
    }
}
