/*
 * Builds a set of particle systems once in Init and then fires one-shot bursts into them through
 * Emit with explicit position, velocity, size, life and colour. Make creates each system as a
 * child of this object with emission and shape turned off, so most systems show particles only
 * when a burst method emits them. The motes system is the exception: Init re-enables its emission
 * and parents it to the camera. Init must run before any burst method, since the particle fields
 * stay null until then. Splash also forwards a ripple to WaterSystem.I so the water surface
 * reacts.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using Rand = UnityEngine.Random;

namespace BRARIRIO
{
    // Particle systems, all created in code. Bursts reuse the systems so allocation is zero during play.
    public class GameFX : MonoBehaviour
    {
        /// <summary>
        /// Set by Init; null until Init has run.
        /// </summary>
        public static GameFX I;

        private ParticleSystem _drops, _spray, _mist, _debris, _feathers, _streaks, _wake, _motes, _embers, _impact;
        private GameAssets _a;

        public void Init(GameAssets a, Transform cam)
        {
            I = this;
            _a = a;
            // The gravity argument is an acceleration in units per second squared, e.g. 18 gives a
            // modifier of 18 / 9.81 ≈ 1.83, so drops fall fast.
            _drops = Make("SplashDrops", Mats.ParticleAlpha, 400, ParticleSystemRenderMode.Stretch, 18f, 0.9f);
            _spray = Make("SplashSpray", Mats.ParticleAlpha, 200, ParticleSystemRenderMode.Billboard, 3.0f, 1.6f);
            _mist = Make("Mist", Mats.ParticleAlpha, 120, ParticleSystemRenderMode.Billboard, 0.1f, 3.5f);
            _debris = Make("Debris", Mats.ParticleAlpha, 150, ParticleSystemRenderMode.Billboard, 22f, 2.0f);
            var featherMat = Mats.Particle(a.featherTex, false);
            _feathers = Make("Feathers", featherMat, 120, ParticleSystemRenderMode.Billboard, 0.9f, 3.0f);
            var streakMat = Mats.Particle(a.streakTex, true);
            _streaks = Make("WindStreaks", streakMat, 200, ParticleSystemRenderMode.Stretch, 0f, 1.2f);
            _wake = Make("Wake", Mats.ParticleAlpha, 600, ParticleSystemRenderMode.Billboard, 6f, 1.1f);
            _impact = Make("Impact", Mats.ParticleAdd, 60, ParticleSystemRenderMode.Billboard, 0f, 0.35f);
            // Negative gravity makes particles drift upward: -0.3 / 9.81 ≈ -0.03.
            _embers = Make("Embers", Mats.ParticleAdd, 500, ParticleSystemRenderMode.Billboard, -0.3f, 7f);
            _motes = Make("Motes", Mats.ParticleAdd, 160, ParticleSystemRenderMode.Billboard, -0.02f, 9f);

            // Motes stay in the player's cloud — simulated in world space but parented to the camera so they're
            // always around you (you're always inside the field). World space means the cloud doesn't swirl when
            // you turn; the camera-relative spawn box is what gives the "floating around you" feel.
            var m = _motes.main; m.simulationSpace = ParticleSystemSimulationSpace.World;
            // With worldPositionStays false the system sits at the camera's origin, so the 9-unit
            // spawn sphere is centred on the camera.
            _motes.transform.SetParent(cam, false);
            // 14 per second with the 9-second life from Make keeps about 126 alive, under the 160
            // cap.
            var mEm = _motes.emission; mEm.rateOverTime = 14f; mEm.enabled = true;
            var mSh = _motes.shape; mSh.enabled = true; mSh.shapeType = ParticleSystemShapeType.Sphere; mSh.radius = 9f;
            m.startSize = new ParticleSystem.MinMaxCurve(0.02f, 0.05f);
            m.startColor = new Color(0.9f, 0.9f, 0.8f, 0.25f);
            m.startSpeed = new ParticleSystem.MinMaxCurve(0.05f, 0.25f);
            _motes.Play();

            var db = _debris.main; db.startColor = new Color(0.45f, 0.43f, 0.4f, 1f);
        }

        private ParticleSystem Make(string n, Material m, int max, ParticleSystemRenderMode mode, float gravity, float life)
        {
            var go = new GameObject(n);
            go.transform.SetParent(transform, false);
            var ps = go.AddComponent<ParticleSystem>();
            // AddComponent leaves playOnAwake on, and duration can only be set on a stopped
            // system, so it is stopped and cleared first.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.playOnAwake = false;
            main.maxParticles = max;
            main.loop = true;
            main.duration = 5f;
            // Divides by standard gravity so the argument reads as an acceleration rather than a
            // multiplier.
            main.gravityModifier = gravity / 9.81f;
            main.startLifetime = life;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;

            // With emission and shape disabled nothing spawns on its own; particles come only from
            // Emit.
            var e = ps.emission; e.enabled = false;
            var sh = ps.shape; sh.enabled = false;

            var col = ps.colorOverLifetime; col.enabled = true;
            var g = new Gradient();
            // Alpha goes 1 → 0.8 at mid-life → 0 at death, multiplying each particle's start
            // colour so bursts fade out.
            g.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.8f, 0.5f), new GradientAlphaKey(0f, 1f) });
            col.color = g;

            var sol = ps.sizeOverLifetime; sol.enabled = true;
            // Size grows linearly from 0.7× to 1.3× the start size over each particle's life.
            sol.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.7f, 1f, 1.3f));

            var pr = go.GetComponent<ParticleSystemRenderer>();
            pr.sharedMaterial = m;
            pr.renderMode = mode;
            if (mode == ParticleSystemRenderMode.Stretch)
            {
                // Stretched particles get longer with speed, so fast drops and streaks read as
                // lines.
                pr.velocityScale = 0.06f;
                pr.lengthScale = 1.5f;
            }
            pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            pr.receiveShadows = false;
            // Playing is needed for emitted particles to simulate; with emission off this spawns
            // nothing.
            ps.Play();
            return ps;
        }

        private static void Emit(ParticleSystem ps, Vector3 pos, Vector3 vel, float size, float life, Color c, float rot = 0f)
        {
            // Shape is not applied, so the given position is used as is.
            var ep = new ParticleSystem.EmitParams
            {
                position = pos, velocity = vel, startSize = size, startLifetime = life,
                startColor = c, rotation = rot, applyShapeToPosition = false
            };
            ps.Emit(ep, 1);
        }

        public void Splash(Vector3 p, float power)
        {
            var c = new Color(0.62f, 0.66f, 0.6f, 0.9f);
            // Count scales with power: power 1 gives 70 drops, 0.5 gives 35, and 0 or less gives
            // none.
            int n = Mathf.RoundToInt(70 * power);
            for (int i = 0; i < n; i++)
            {
                var d = Rand.insideUnitCircle;
                var v = new Vector3(d.x * 3.2f, 4.5f + Rand.value * 6f * power, d.y * 3.2f);
                // Drops start within 0.4 of the centre and rise at 4.5 up to 4.5 + 6 × power.
                Emit(_drops, p + new Vector3(d.x, 0.05f, d.y) * 0.4f, v, 0.035f + Rand.value * 0.05f, 0.6f + Rand.value * 0.6f, c);
            }
            // Float bound gives ceil(18 × power) puffs, e.g. power 0.55 → 9.9 → 10.
            for (int i = 0; i < 18f * power; i++)
            {
                // Normalized direction puts spray on a ring of radius 0.5 instead of a filled
                // disc.
                var d = Rand.insideUnitCircle.normalized;
                var v = new Vector3(d.x * 1.8f, 2.5f + Rand.value * 2f, d.y * 1.8f);
                Emit(_spray, p + new Vector3(d.x, 0.2f, d.y) * 0.5f, v, 0.6f + Rand.value * 0.6f, 0.9f + Rand.value * 0.6f, new Color(0.7f, 0.74f, 0.7f, 0.55f), Rand.value * 6f);
            }
            // Mist is a fixed six puffs whatever the power.
            for (int i = 0; i < 6; i++)
            {
                Emit(_mist, p + Rand.insideUnitSphere * 0.6f + Vector3.up * 0.4f, Rand.insideUnitSphere * 0.3f,
                    2.2f + Rand.value * 1.5f, 2.5f + Rand.value * 1f, new Color(0.75f, 0.78f, 0.75f, 0.28f), Rand.value * 6f);
            }
            // Skipped when no WaterSystem has been initialized.
            WaterSystem.I?.Ripple(p, 1.2f * power);
        }

        public void Wake(Vector3 p, Vector3 dir, float speed)
        {
            // One to eight particles per call, e.g. speed 12 → 3, speed 40 → 10 clamped to 8,
            // speed 0 → 1.
            int n = Mathf.Clamp(Mathf.RoundToInt(speed * 0.25f), 1, 8);
            // Horizontal perpendicular to dir; lateral picks left or right per particle.
            var side = Vector3.Cross(Vector3.up, dir).normalized;
            for (int i = 0; i < n; i++)
            {
                // V-wake spreading behind: lateral spray + upward arcs
                float lateral = (Rand.value < 0.5f ? -1f : 1f);
                // Sideways 1.5–4, upward 1.5–5, plus 15% of speed along dir.
                var v = side * lateral * (1.5f + Rand.value * 2.5f) + Vector3.up * (1.5f + Rand.value * 3.5f) + dir * speed * 0.15f;
                Emit(_wake, p + side * lateral * Rand.value * 0.6f, v, 0.25f + Rand.value * 0.45f, 0.6f + Rand.value * 0.5f, new Color(0.62f, 0.66f, 0.62f, 0.6f), Rand.value * 6f);
            }
        }

        public void Debris(Vector3 p)
        {
            for (int i = 0; i < 30; i++)
            {
                // Adding Vector3.up biases the random spread so most chips fly upward.
                var v = Rand.insideUnitSphere * 2f + Vector3.up;
                Emit(_debris, p + Rand.insideUnitSphere * 0.8f, v, 0.05f + Rand.value * 0.12f, 1.4f, new Color(0.5f, 0.47f, 0.43f, 1f), 0f);
            }
            for (int i = 0; i < 6; i++)
                Emit(_mist, p + Rand.insideUnitSphere * 0.6f, Rand.insideUnitSphere * 0.4f, 1.6f, 2f, new Color(0.6f, 0.58f, 0.55f, 0.3f), 0f);
        }

        public void Feathers(Vector3 p, Vector3 dir)
        {
            for (int i = 0; i < 26; i++)
            {
                var v = Rand.insideUnitSphere * 2.2f + dir * 1.5f + Vector3.up * 0.6f;
                Emit(_feathers, p + Rand.insideUnitSphere * 0.3f, v, 0.08f + Rand.value * 0.08f, 2f + Rand.value * 1.5f, new Color(0.1f, 0.1f, 0.12f, 1f), Rand.value * 6f);
            }
            for (int i = 0; i < 3; i++)
                Emit(_impact, p, Vector3.zero, 0.7f + i * 0.3f, 0.18f, new Color(1f, 0.95f, 0.9f, 0.5f), 0f);
        }

        public void WindStreaks(Vector3 around, Vector3 dir, float seconds)
        {
            // A sheet of long faint streaks receding in the wind direction around the player.
            var side = Vector3.Cross(Vector3.up, dir);
            for (int i = 0; i < 90; i++)
            {
                // Spawns 6–12 behind along dir, ±7 to the side and -0.5 to 3.5 up, so streaks
                // moving along dir sweep past the centre.
                var p = around - dir * (6f + Rand.value * 6f) + side * (Rand.value - 0.5f) * 14f + Vector3.up * (Rand.value * 4f - 0.5f);
                // Life is 0.9 plus up to seconds.
                Emit(_streaks, p, dir * (11f + Rand.value * 7f), 0.03f, 0.9f + Rand.value * seconds, new Color(0.9f, 0.92f, 0.9f, 0.18f), 0f);
            }
        }

        public void Embers(Vector3 around, int n)
        {
            for (int i = 0; i < n; i++)
            {
                // Spread over a 60 × 60 square centred on around, 0.2 below it.
                var p = around + new Vector3((Rand.value - 0.5f) * 60f, -0.2f, (Rand.value - 0.5f) * 60f);
                var c = Color.Lerp(new Color(1f, 0.6f, 0.3f, 0.9f), new Color(1f, 0.9f, 0.6f, 0.9f), Rand.value);
                // Rises at 1.2–3.0 with a small sideways drift; the weak negative gravity keeps
                // them rising.
                Emit(_embers, p, new Vector3(Rand.value - 0.5f, 1.2f + Rand.value * 1.8f, Rand.value - 0.5f), 0.12f + Rand.value * 0.2f, 6f + Rand.value * 4f, c, 0f);
            }
        }
    }
}
