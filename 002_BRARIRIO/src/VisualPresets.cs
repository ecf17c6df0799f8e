using UnityEngine;

namespace BRARIRIO
{
    // The look of the island, as numbers. Bright is the default because
    // viewers watching along need to see what the player is doing — "survival
    // horror" stops being scary when people in chat cannot tell what just
    // happened.
    public static class VisualPresets
    {
        public static readonly string[] Names = { "STREAMER BRIGHT", "BALANCED", "CLASSIC HORROR", "CINEMATIC" };

        static readonly VisualProfile[] P =
        {
            // Bright first. Fog pulled closer and a lot less opaque, ambient and
            // sun well up, and the water made shallow so the bottom reads.
            new VisualProfile
            {
                exposure = 0.75f, contrast = 8f, saturation = 2f,
                fogMult = 0.62f, sunMult = 1.3f, ambientMult = 1.45f,
                waterShallow = 1.5f, absorb = 0.8f,
                vignette = 0.18f, grain = 0.12f, bloom = 0.4f,
                tint = new Color(1.0f, 1.0f, 0.98f),
            },
            new VisualProfile
            {
                exposure = 0.50f, contrast = 12f, saturation = -10f,
                fogMult = 0.85f, sunMult = 1.1f, ambientMult = 1.2f,
                waterShallow = 1.2f, absorb = 0.95f,
                vignette = 0.26f, grain = 0.20f, bloom = 0.42f,
                tint = new Color(0.98f, 1.0f, 0.98f),
            },
            new VisualProfile
            {
                exposure = 0.30f, contrast = 16f, saturation = -28f,
                fogMult = 1.10f, sunMult = 0.9f, ambientMult = 1.0f,
                waterShallow = 0.9f, absorb = 1.1f,
                vignette = 0.34f, grain = 0.30f, bloom = 0.45f,
                tint = new Color(0.93f, 0.99f, 1.03f),
            },
            new VisualProfile
            {
                // cinematic
                exposure = 0.55f, contrast = 20f, saturation = 6f,
                fogMult = 1.0f, sunMult = 1.4f, ambientMult = 1.15f,
                waterShallow = 1.3f, absorb = 0.9f,
                vignette = 0.30f, grain = 0.16f, bloom = 0.85f,
                tint = new Color(1.04f, 0.99f, 0.93f),
            },
        };

        public static VisualProfile Current
        {
            get
            {
                var s = Store.Settings;
                var p = P[Mathf.Clamp(s != null ? s.visualPreset : 0, 0, P.Length - 1)];
                if (s == null) return p;
                // the sliders are offsets laid on top of the chosen preset, so
                // they refine rather than overriding the style that was picked
                p.exposure += s.exposure * 1.6f + s.brightness * 0.6f;
                p.ambientMult *= 1 + s.brightness;
                p.fogMult *= Mathf.Max(0.15f, 1 + s.fogDensity * 1.6f);
                p.waterShallow *= 1 + s.waterClarity;
                p.absorb *= Mathf.Max(0.3f, 1 - s.waterClarity);
                p.saturation += s.saturation * 60f;
                p.contrast += s.contrast * 40f;
                return p;
            }
        }
    }

}
