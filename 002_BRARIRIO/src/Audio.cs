/*
 * Declares audio category values and a serializable pairing of a name with a clip.
 */
using UnityEngine;

namespace BRARIRIO
{
    public enum AudioCat { Music, Ambient, Monster, Sfx, Jumpscare, Voice }

    [System.Serializable]
    public struct NamedClip { public string name; public AudioClip clip; }
}
