using UnityEngine;

namespace BRARIRIO
{
    // Named blend of all the global look knobs, so we can ship a few presets (and let the player
    // pick) instead of hand-tuning every number in the sliders.
    public struct VisualProfile
    {
        public float exposure, contrast, saturation;        // 0..2, 1 = neutral
        public float fogMult, sunMult, ambientMult;          // multipliers/offsets on top of zone values
        public float waterShallow, absorb;                   // volume tinting
        public float vignette, grain, bloom;                 // screen polish
        public Color tint;                                    // subtle grade toward a hue
    }
}
