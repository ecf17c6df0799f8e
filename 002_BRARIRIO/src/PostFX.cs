/*
 * Builds a global post-processing volume in code, then re-grades it every frame from four gameplay
 * levels. Init has to run before Update: it publishes the instance to the static I, creates the
 * Volume and a new profile, and keeps references to the overrides that Update rewrites. Update
 * mixes the current VisualPresets palette with danger, scare, darken and victory, and scales the
 * scare terms by the jumpscare intensity setting.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace BRARIRIO
{
    /// <summary>
    /// The whole "it knows" look, built in code so there is no asset pipeline to
    /// depend on: a global volume with tonemapping and a grade tuned for a horror
    /// game, and controls that ramp it up with danger and snap it on a jumpscare.
    /// </summary>
    public class PostFX : MonoBehaviour
    {
        public static PostFX I;
        Volume _vol;
        Vignette _vig;
        ColorAdjustments _ca;
        ChromaticAberration _chroma;
        LensDistortion _lens;
        FilmGrain _grain;
        Bloom _bloom;

        // 0..1, set by Scares / gameplay
        public float danger;   // slow ramp while hunted
        public float scare;    // snaps, decays fast
        public float darken;   // extinguished / careless
        public float victory;

        public void Init()
        {
            I = this;
            _vol = gameObject.AddComponent<Volume>();
            _vol.isGlobal = true;
            // Global with priority 10, so its overrides take precedence over any lower-priority
            // volume that blends the same components.
            _vol.priority = 10f;
            var p = ScriptableObject.CreateInstance<VolumeProfile>();

            var tonemap = p.Add<Tonemapping>(true);
            tonemap.mode.Override(TonemappingMode.ACES);

            _ca = p.Add<ColorAdjustments>(true);
            _ca.postExposure.Override(0.35f);
            _ca.contrast.Override(14f);
            _ca.saturation.Override(-22f);
            _ca.colorFilter.Override(new Color(0.97f, 1f, 0.98f));

            var lift = p.Add<LiftGammaGain>(true);
            lift.lift.Override(new Vector4(0.96f, 1.0f, 1.03f, 0.02f));
            lift.gain.Override(new Vector4(1.03f, 1.0f, 0.96f, 0f));

            _bloom = p.Add<Bloom>(true);
            _bloom.intensity.Override(0.45f);
            _bloom.threshold.Override(1.05f);
            _bloom.scatter.Override(0.72f);

            _vig = p.Add<Vignette>(true);
            _vig.intensity.Override(0.3f);
            _vig.smoothness.Override(0.45f);
            _vig.color.Override(Color.black);

            _grain = p.Add<FilmGrain>(true);
            _grain.type.Override(FilmGrainLookup.Medium3);
            _grain.intensity.Override(0.28f);
            _grain.response.Override(0.75f);

            _chroma = p.Add<ChromaticAberration>(true);
            _chroma.intensity.Override(0.05f);

            _lens = p.Add<LensDistortion>(true);
            // Starts at zero, so distortion only shows once Update pushes it negative with danger
            // or scare.
            _lens.intensity.Override(0f);

            _vol.sharedProfile = p;
        }

        void Update()
        {
            // Only danger and scare are clamped here, while darken and victory are used as they
            // are.
            float d = Mathf.Clamp01(danger), s = Mathf.Clamp01(scare);
            // Maps the 0..1 setting onto 0.35..1, so a setting of 0.5 gives 0.675 and scare
            // effects never fall below 35% strength. With no settings loaded they run at full
            // strength.
            float jsI = Store.Settings != null ? Mathf.Lerp(0.35f, 1f, Store.Settings.jumpscareIntensity) : 1f;
            var pal = VisualPresets.Current;
            _ca.colorFilter.value = pal.tint;
            // With a palette vignette of 0.3, danger 1 and everything else 0, this gives 0.45. A
            // full scare then trims the danger part by 30% and adds 0.08 times the jumpscare
            // scale.
            _vig.intensity.value = Mathf.Lerp(pal.vignette, pal.vignette + 0.15f, d) * (1f - s * 0.3f) + s * 0.08f * jsI + darken * 0.5f - victory * 0.12f;
            _vig.color.value = Color.Lerp(Color.black, new Color(0.25f, 0.02f, 0.02f), d * 0.6f + s * 0.4f);
            _ca.saturation.value = Mathf.Lerp(pal.saturation, pal.saturation - 23f, d) - s * 30f * jsI + victory * 22f;
            _ca.postExposure.value = pal.exposure - darken * 6f + s * 0.15f * jsI + victory * 0.25f;
            _ca.contrast.value = pal.contrast + d * 12f + s * 20f * jsI;
            _chroma.intensity.value = 0.05f + d * 0.25f + s * 0.75f * jsI;
            _lens.intensity.value = -d * 0.12f - s * 0.38f * jsI;
            _grain.intensity.value = pal.grain + d * 0.25f + s * 0.4f * jsI;
            _bloom.intensity.value = pal.bloom + victory * 0.6f;
        }
    }
}
