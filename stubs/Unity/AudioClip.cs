/*
 * STAND-IN for the Unity engine: AudioClip, a sound asset (no sound data; its length is stored).
 */
namespace UnityEngine
{
    public class AudioClip : Object
    {
        public float length { get; set; }
    }
}
