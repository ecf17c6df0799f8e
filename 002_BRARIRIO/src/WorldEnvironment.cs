/*
 * Drives global fog, trilight ambient light, the sun, the skybox material and a realtime
 * reflection probe from a per-zone palette, and builds a distant background from generated meshes.
 * Init must run first: it creates the sun and the probe and configures RenderSettings. Apply sets
 * the target palette from a level's zone, builds the background on first use and re-renders the
 * probe when the course centre moves far. Update then eases a current palette toward that target
 * every frame, scales it by the active visual preset and lightBoost, and writes the result into
 * RenderSettings, the sun and shared materials. Update also rebuilds the background when the
 * chosen background setting changes.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace BRARIRIO
{
    // Per-zone atmosphere. The sky gets hand-built distant silhouette skylines in the far band so
    // there is always something remote and inhuman on the horizon. A reflection probe gives the
    // water and chrome a sky to mirror.
    public class WorldEnvironment : MonoBehaviour
    {
        /// <summary>
        /// Created and assigned by Init; Update null-checks it before setting colour, intensity and
        /// rotation.
        /// </summary>
        public Light sun;
        /// <summary>
        /// Created by Init; Apply uses it without a null check, so Init has to run before Apply.
        /// </summary>
        public ReflectionProbe probe;
        public Transform follow;            // the player; the skyline is parked around them

        /// <summary>
        /// Root of the current background; null until Apply builds the first one, and Update only
        /// reacts to background setting changes once it exists.
        /// </summary>
        Transform _skyline;
        /// <summary>
        /// Original concrete base colours, captured once so they can be restored when the waterpark
        /// background is left.
        /// </summary>
        Color _concTop, _concSide;
        /// <summary>
        /// Index of the background currently built; -1 means none has been built yet.
        /// </summary>
        int _bg = -1;
        Zone _builtZone = (Zone)(-1);
        /// <summary>
        /// Skybox material handed to Init, whose colour properties Update rewrites every frame.
        /// </summary>
        Material _sky;
        /// <summary>
        /// Centre the probe was last rendered for; starts at the origin, so the first Apply relies
        /// on the missing texture to trigger a render when the course is near the origin.
        /// </summary>
        Vector3 _probeAt;

        public int Background { get { return _bg; } }
        /// <summary>
        /// Returns Vector3.zero while no background exists.
        /// </summary>
        public Vector3 SkylinePosition { get { return _skyline ? _skyline.position : Vector3.zero; } }

        // colours the current zone wants; everything eases toward these
        struct Palette
        {
            public Color fog, sky, equator, ground, sun;
            /// <summary>
            /// density is the exponential-squared fog density; sunPitch and sunYaw are Euler
            /// degrees for the sun rotation.
            /// </summary>
            public float density, sunIntensity, sunPitch, sunYaw;
        }
        /// <summary>
        /// _pal is the target for the current zone; _palNow is the eased state actually applied.
        /// </summary>
        Palette _pal, _palNow;
        /// <summary>
        /// Lets the first Apply copy the target straight into _palNow instead of fading up from
        /// all-zero colours.
        /// </summary>
        bool _first = true;

        /// <summary>
        /// Builds a fresh target palette for a zone; each zone listed in the switch has its own
        /// entry.
        /// </summary>
        static Palette Pal(Zone z)
        {
            switch (z)
            {
                case Zone.Docks:       return new Palette { fog = new Color(.64f,.69f,.68f), sky = new Color(.58f,.66f,.70f), equator = new Color(.54f,.58f,.56f), ground = new Color(.24f,.27f,.26f), sun = new Color(1f,.92f,.80f), density = .019f, sunIntensity = 1.0f, sunPitch = 34f, sunYaw = 210f };
                case Zone.Ruins:       return new Palette { fog = new Color(.70f,.67f,.60f), sky = new Color(.66f,.64f,.58f), equator = new Color(.58f,.55f,.48f), ground = new Color(.26f,.24f,.20f), sun = new Color(1f,.88f,.70f), density = .020f, sunIntensity = 1.05f, sunPitch = 28f, sunYaw = 240f };
                case Zone.Walkways:    return new Palette { fog = new Color(.60f,.66f,.56f), sky = new Color(.56f,.64f,.56f), equator = new Color(.50f,.56f,.46f), ground = new Color(.22f,.25f,.20f), sun = new Color(1f,.84f,.55f), density = .020f, sunIntensity = 1.0f, sunPitch = 20f, sunYaw = 260f };
                case Zone.Maintenance: return new Palette { fog = new Color(.56f,.63f,.70f), sky = new Color(.50f,.60f,.70f), equator = new Color(.48f,.54f,.60f), ground = new Color(.20f,.23f,.27f), sun = new Color(.9f,.95f,1.0f), density = .021f, sunIntensity = 0.95f, sunPitch = 42f, sunYaw = 160f };
                case Zone.Facility:    return new Palette { fog = new Color(.44f,.50f,.58f), sky = new Color(.36f,.42f,.52f), equator = new Color(.40f,.45f,.53f), ground = new Color(.16f,.18f,.22f), sun = new Color(.78f,.86f,1.0f), density = .023f, sunIntensity = 0.85f, sunPitch = 50f, sunYaw = 120f };
                case Zone.Machinery:   return new Palette { fog = new Color(.66f,.56f,.46f), sky = new Color(.62f,.52f,.42f), equator = new Color(.56f,.47f,.38f), ground = new Color(.26f,.20f,.16f), sun = new Color(1.0f,.74f,.50f), density = .021f, sunIntensity = 1.0f, sunPitch = 18f, sunYaw = 280f };
                case Zone.Drowned:     return new Palette { fog = new Color(.50f,.62f,.64f), sky = new Color(.46f,.60f,.64f), equator = new Color(.44f,.55f,.56f), ground = new Color(.18f,.24f,.25f), sun = new Color(.85f,.95f,.95f), density = .024f, sunIntensity = 0.9f, sunPitch = 38f, sunYaw = 200f };
                default:      return new Palette { fog = new Color(.56f,.42f,.42f), sky = new Color(.50f,.36f,.38f), equator = new Color(.50f,.38f,.38f), ground = new Color(.22f,.15f,.15f), sun = new Color(1f,.55f,.42f), density = .022f, sunIntensity = 0.95f, sunPitch = 12f, sunYaw = 290f };
            }
        }

        /// <summary>
        /// Each call creates a new Sun child and a new ReflectionProbe child and points
        /// RenderSettings at them.
        /// </summary>
        public void Init(Material sky)
        {
            _sky = sky;
            RenderSettings.skybox = sky;
            RenderSettings.fog = true;
            // Exponential-squared fog is the mode the small per-zone density values are written
            // for.
            RenderSettings.fogMode = FogMode.ExponentialSquared;
            // Trilight ambient uses the sky, equator and ground colours that Update writes every
            // frame.
            RenderSettings.ambientMode = AmbientMode.Trilight;
            RenderSettings.defaultReflectionMode = DefaultReflectionMode.Skybox;

            var sunGo = new GameObject("Sun");
            sunGo.transform.SetParent(transform, false);
            sun = sunGo.AddComponent<Light>();
            sun.type = LightType.Directional;
            sun.shadows = LightShadows.Soft;
            sun.shadowStrength = 0.7f;
            sun.shadowBias = 0.03f;
            sun.shadowNormalBias = 0.35f;
            RenderSettings.sun = sun;

            var pg = new GameObject("ReflectionProbe");
            pg.transform.SetParent(transform, false);
            probe = pg.AddComponent<ReflectionProbe>();
            probe.mode = ReflectionProbeMode.Realtime;
            // The probe only re-renders on RenderProbe calls, which come from Apply after a large
            // move and from BuildBackground.
            probe.refreshMode = ReflectionProbeRefreshMode.ViaScripting;
            probe.timeSlicingMode = ReflectionProbeTimeSlicingMode.AllFacesAtOnce;
            // The capture box is centred on the probe's position, which Apply sets near the
            // course.
            probe.size = new Vector3(600f, 200f, 600f);
            probe.resolution = 128;
            probe.hdr = true;
            probe.clearFlags = ReflectionProbeClearFlags.Skybox;
            probe.importance = 1; // prioritised reflection source
        }

        /// <summary>
        /// Takes the target palette from the level's zone, builds the background on the first call
        /// and keeps the reflection probe near the course.
        /// </summary>
        public void Apply(LevelDef l, Vector3 courseCenter)
        {
            _pal = Pal(l.zone);
            if (_first) { _palNow = _pal; _first = false; }   // first spawn happens over the loading screen, so snap here
            // Only the first build happens here; later background changes are picked up by Update
            // comparing the setting with _bg. A missing Settings falls back to background 0.
            if (_skyline == null) BuildBackground(Store.Settings?.background ?? 0);
            // Re-renders when the centre moved more than 30 units: moving from the origin to
            // (20,0,25) gives 400+625=1025 > 900 and renders, while (20,0,20) gives 800 and keeps
            // the old capture. It also renders while the probe has no texture yet.
            if ((courseCenter - _probeAt).sqrMagnitude > 30f * 30f || probe.texture == null)
            {
                _probeAt = courseCenter;
                // Only x and z follow the course; the probe height is fixed at 3.
                probe.transform.position = new Vector3(courseCenter.x, 3f, courseCenter.z);
                probe.RenderProbe();
            }
        }

        static Color Lerp(Color a, Color b, float k) { return Color.Lerp(a, b, k); }

        /// <summary>
        /// Replaces the whole background: destroys the old root, records bg, builds either the
        /// waterpark scene or the city skyline, then swaps the concrete colours and re-renders the
        /// probe so the reflections show the new scene.
        /// </summary>
        void BuildBackground(int bg)
        {
            if (_skyline) Destroy(_skyline.gameObject);
            _skyline = null;
            _bg = bg;
            // Any index other than Waterpark.Index gets the city skyline.
            if (bg == Waterpark.Index)
            {
                _skyline = new GameObject("Skyline_Waterpark").transform;
                _skyline.SetParent(transform, false);
                Waterpark.Build(_skyline);
            }
            else BuildSkyline(Zone.Docks);
            if (follow && bg != Waterpark.Index)
            {
                // the city background stays in the shared base-zone style and recentres on the player
                _skyline.position = new Vector3(follow.position.x, 0f, follow.position.z);
            }
            // the fluorescent museum floor is only its own colour in the waterpark scene; elsewhere
            // it reverts to the shared neutral concrete so it never clashes with the zone
            if (Mats.ConcreteTop)
            {
                // The originals are read only while _concTop still holds its default value, so
                // later calls restore the captured colours instead of re-reading the waterpark
                // ones.
                if (_concTop == default) { _concTop = Mats.ConcreteTop.GetColor("_BaseColor"); _concSide = Mats.ConcreteSide.GetColor("_BaseColor"); }
                bool wp = bg == Waterpark.Index;
                Mats.ConcreteTop.SetColor("_BaseColor", wp ? new Color(.68f, .75f, .74f) : _concTop);
                Mats.ConcreteSide.SetColor("_BaseColor", wp ? new Color(.50f, .58f, .58f) : _concSide);
            }
            if (probe) probe.RenderProbe();
        }

        // tints flow through the fog/sky/light system, so the waterpark is tinted into the same
        // hazy pale way as everything else.
        public float lightBoost = 1f;          // post-pass: >1 brightens overall light (brighter menu backdrop)

        void Update()
        {
            // ease the atmosphere toward the zone's look so the transition feels willed rather than cut
            float t = Time.unscaledDeltaTime;
            // At 60 fps k is 0.6/60 = 0.01, so each frame closes about 1% of the remaining gap.
            // Unscaled time keeps the fade running while timeScale is zero, and the clamp stops a
            // hitch longer than about 1.67 s from overshooting.
            float k = Mathf.Clamp01(t * 0.6f);

            // background choice (Settings > City background) swaps the long-distance world
            int wantBg = Store.Settings?.background ?? 0;
            // Waits until Apply has built the first background, so no background is built before a
            // level is applied.
            if (_skyline != null && wantBg != _bg)
            {
                BuildBackground(wantBg);
                k = 1f;     // swap instantly
            }
            // Palette is a struct, so this is a copy: Waterpark.Tint can adjust it every frame
            // without altering the zone target in _pal.
            var want = _pal;
            if (_bg == Waterpark.Index) Waterpark.Tint(ref want.fog, ref want.sky, ref want.equator, ref want.ground, ref want.sun,
                                         ref want.density, ref want.sunIntensity, ref want.sunPitch);
            _palNow.fog      = Lerp(_palNow.fog,      want.fog,      k);
            _palNow.sky      = Lerp(_palNow.sky,      want.sky,      k);
            _palNow.equator  = Lerp(_palNow.equator,  want.equator,  k);
            _palNow.ground   = Lerp(_palNow.ground,   want.ground,   k);
            _palNow.sun      = Lerp(_palNow.sun,      want.sun,      k);
            _palNow.density  = Mathf.Lerp(_palNow.density,  want.density,  k);
            _palNow.sunIntensity = Mathf.Lerp(_palNow.sunIntensity, want.sunIntensity, k);
            _palNow.sunPitch = Mathf.Lerp(_palNow.sunPitch, want.sunPitch, k);
            // LerpAngle takes the short way round, so 350 easing toward 10 passes through 0, not
            // 180. Yaw eases toward _pal directly because the waterpark tint has no yaw input.
            _palNow.sunYaw   = Mathf.LerpAngle(_palNow.sunYaw, _pal.sunYaw, k);

            // Preset multipliers are applied on top of the eased palette, so changing the preset
            // takes effect on the next frame without restarting the fade.
            var vp = VisualPresets.Current;
            var p = _palNow;
            // Apply every frame from the current easing state (not gated on "is this the target?",
            // an exact-float check that's unreliable and would otherwise freeze the interpolation).
            float lb = lightBoost;
            // With density 0.02 and fogMult 1, lb 2 gives 0.01, while lb 0.2 is floored to 0.5 and
            // gives 0.04.
            RenderSettings.fogDensity = p.density * vp.fogMult / Mathf.Max(0.5f, lb);
            // With ambientMult 1 the factor is 0.92 + 0.08 = 1.0; it hits the 1.3 cap once
            // ambientMult reaches 4.75.
            RenderSettings.fogColor = p.fog * Mathf.Min(1.3f, 0.92f + 0.08f * vp.ambientMult) * Mathf.Min(1.3f, lb);
            RenderSettings.ambientSkyColor = p.sky * vp.ambientMult * lb;
            RenderSettings.ambientEquatorColor = p.equator * vp.ambientMult * lb;
            RenderSettings.ambientGroundColor = p.ground * vp.ambientMult;
            if (sun)
            {
                sun.color = p.sun;
                sun.intensity = p.sunIntensity * vp.sunMult * lb;
                // The pitch tilts the light down from the horizon and the yaw turns it around the
                // vertical axis.
                sun.transform.rotation = Quaternion.Euler(p.sunPitch, p.sunYaw, 0f);
            }
            if (_sky)
            {
                // Reads back the fog colour set above, so this has to stay after that line for the
                // horizon to match fogged geometry.
                _sky.SetColor("_Horizon", RenderSettings.fogColor);
                // With ambientMult 1 the factor is 0.9 + 0.1 = 1.0, giving 0.92 times the sky
                // colour; the cap of 1.3 applies from ambientMult 4.
                _sky.SetColor("_Zenith", p.sky * 0.92f * Mathf.Min(1.3f, 0.9f + 0.1f * vp.ambientMult));
                _sky.SetColor("_Below", p.fog * 0.45f);
                _sky.SetColor("_Glow", p.sun);
                _sky.SetFloat("_GlowStrength", 0.30f * vp.sunMult);
            }
            // water absorption driven by the visual profile
            if (Mats.Water)
            {
                bool wp = _bg == Waterpark.Index;
                Mats.Water.SetColor("_ShallowColor", (wp ? new Color(0.12f, 0.24f, 0.23f) : new Color(0.16f, 0.21f, 0.19f)) * vp.waterShallow);
                // The deep colour brightens only for waterShallow above 1: a value of 1 or less
                // gives a factor of 1, 1.5 gives 1.4, and 2 or more gives 1.8.
                Mats.Water.SetColor("_DeepColor", (wp ? new Color(0.015f, 0.06f, 0.065f) : new Color(0.03f, 0.05f, 0.055f)) * Mathf.Lerp(1f, 1.8f, Mathf.Clamp01(vp.waterShallow - 1f)));
                Mats.Water.SetFloat("_Absorb", 1.1f * vp.absorb);
            }
            // followed background (segments stream through us) re-registers its centre each frame
            if (_skyline && follow && _bg != Waterpark.Index) _skyline.position = new Vector3(follow.position.x, 0f, follow.position.z);
            if (_bg == Waterpark.Index)
            {
                // Gets the eased fog colour and unscaled delta time, so the waterpark follows the
                // same tint and keeps running under a zero timeScale.
                Waterpark.Tick(p.fog, t);
                if (follow) Waterpark.Cull(follow.position, t);   // distant rides skip their draw/update
            }
            if (Mats.Silhouette)
            {
                // Silhouettes are a darkened fog colour so distant structures read as haze; the
                // far material is 0.62 × 0.9 = 0.558 of the fog colour.
                Mats.Silhouette.SetColor("_BaseColor", p.fog * 0.62f);
                Mats.SilhouetteFar.SetColor("_BaseColor", p.fog * 0.62f * 0.9f);
            }
        }

        // ---------------- skyline ----------------
        void BuildSkyline(Zone band)
        {
            // Builds a fresh skyline root and scatters generated structures around it in a ring.
            if (_skyline) Destroy(_skyline.gameObject);
            _skyline = new GameObject("Skyline").transform;
            _skyline.SetParent(transform, false);
            _builtZone = band;
            // band is reassigned to Docks here, so the seed and type rules below run with Docks
            // whatever value was passed in.
            band = Zone.Docks;

            // A fixed seed (1000 for Docks, the first Zone) gives the same layout on every
            // rebuild.
            var rng = new System.Random(1000 + (int)band * 17);
            // Each call consumes one draw, so adding or removing an R() call anywhere in the loop
            // shifts every later structure.
            float R() { return (float)rng.NextDouble(); }
            int count = 26;
            for (int i = 0; i < count; i++)
            {
                // Spreads the structures evenly at 360/26 ≈ 13.8 degree steps plus up to 10
                // degrees of jitter; for example i = 13 lands between 180 and 190 degrees.
                float ang = (i / (float)count) * 360f + R() * 10f;
                // Distances run from 85 to 225; anything past 160 uses the darker far material.
                float dist = 85f + R() * 140f;
                var pos = Quaternion.Euler(0, ang, 0) * Vector3.forward * dist;
                var mat = dist > 160f ? Mats.SilhouetteFar : Mats.Silhouette;

                // Next's upper bound is exclusive, so type is 0 to 6, and 6 falls to the default
                // case.
                int type = rng.Next(0, 7);
                if (band == Zone.Maintenance || band == Zone.Facility) { if (type == 0) type = 5; }
                // This R() draw happens whether or not the override fires. With Docks, 40% of
                // structures become type 3.
                if (band == Zone.Docks || band == Zone.Machinery) { if (R() < .4f) type = 3; }
                if (band == Zone.Ruins) { if (R() < .4f) type = 2; }

                var b = new GameObject("Structure").transform;
                b.SetParent(_skyline, false);
                b.localPosition = pos;
                // The random yaw turns each structure around its own origin so repeated types
                // don't face the same way.
                b.localRotation = Quaternion.Euler(0, R() * 360f, 0);

                switch (type)
                {
                    case 0: // useless hourglass lathe – chrome banding, wide silhouette
                    {
                        float s = 0.8f + R() * 0.7f;
                        var prof = new[] {
                            new Vector2(22f,-2f), new Vector2(19f,12f), new Vector2(15f,28f),
                            new Vector2(13.5f,40f), new Vector2(14.5f,50f), new Vector2(15.5f,56f)
                        };
                        // Scales the whole profile by s, which ranges from 0.8 to 1.5, so both the
                        // width and the height vary.
                        for (int k = 0; k < prof.Length; k++) prof[k] *= s;
                        Mesh(b, MeshFactory.Lathe(prof, 36, 0.10f), mat, Vector3.zero, Vector3.one);
                        break;
                    }
                    case 1: // cluster of towers
                    {
                        // Gives 1 to 3 towers, spaced 7 units apart along local x.
                        int n = rng.Next(1, 4);
                        for (int k = 0; k < n; k++)
                        {
                            float h = 40f + R() * 45f;
                            Mesh(b, MeshFactory.Cylinder(1.8f + R(), h, 16, 0.10f, 0f), mat, new Vector3(k * 7f, h / 2f - 2f, R() * 4f), Vector3.one);
                        }
                        break;
                    }
                    case 2: // squat block with a smaller block offset on top - like the scary building
                    {
                        float w = 14f + R() * 18f, h = 12f + R() * 22f, dz = 10f + R() * 14f;
                        Mesh(b, MeshFactory.RoundedBox(new Vector3(w, h, dz), 0.2f, 0.1f), mat, new Vector3(0, h / 2f - 3f, 0), Vector3.one);
                        Mesh(b, MeshFactory.RoundedBox(new Vector3(w * 0.4f, h * 0.35f, dz * 0.8f), 0.2f, 0.1f), mat,
                             new Vector3(w * 0.25f, h + h * 0.12f - 3f, 0), Vector3.one);
                        break;
                    }
                    case 3: // twin monolithic pillars joined by a sign (looming signage)
                    {
                        float h = 26f + R() * 14f, gap = 18f + R() * 10f;
                        // s takes only -1 and 1, placing the pillars at ±gap/2.
                        for (int s = -1; s <= 1; s += 2)
                            Mesh(b, MeshFactory.RoundedBox(new Vector3(1.2f, h, 1.2f), 0.05f, 0.1f), mat, new Vector3(s * gap / 2f, h / 2f - 2f, 0), Vector3.one);
                        // The sign bar is 14 units wider than the gap and shifted 4 units along x,
                        // so it overhangs one pillar more than the other.
                        Mesh(b, MeshFactory.RoundedBox(new Vector3(gap + 14f, 2.2f, 2f), 0.05f, 0.1f), mat, new Vector3(4f, h - 2f, 0), Vector3.one);
                        Mesh(b, MeshFactory.Cylinder(0.08f, h * 0.5f, 6, 0.5f, 0f), mat, new Vector3(8f, h * 0.72f - 2f, 0), Vector3.one);
                        break;
                    }
                    case 4: // water tower (chrome wobbly ball on legs)
                    {
                        float h = 22f + R() * 10f;
                        // k%2 and k/2 map k = 0..3 to the corners (-4,-4), (4,-4), (-4,4) and
                        // (4,4) in x and z; each leg is tilted 5 degrees on x and z, with the
                        // signs taken from its corner.
                        for (int k = 0; k < 4; k++)
                            Mesh(b, MeshFactory.Cylinder(0.35f, h, 8, 0.5f, 0f), mat,
                                 new Vector3(((k % 2) * 2 - 1) * 4f, h / 2f - 2f, ((k / 2) * 2 - 1) * 4f), Vector3.one)
                                .transform.localRotation = Quaternion.Euler(((k / 2) * 2 - 1) * -5f, 0, ((k % 2) * 2 - 1) * 5f);
                        Mesh(b, MeshFactory.Cylinder(6.5f, 8f, 24, 0.2f, 0.5f), mat, new Vector3(0, h + 2f, 0), Vector3.one);
                        break;
                    }
                    case 5: // long low facility with vent stacks
                    {
                        float len = 30f + R() * 20f, h = 14f + R() * 6f;
                        Mesh(b, MeshFactory.RoundedBox(new Vector3(len, h, 16f), 0.2f, 0.1f), mat, new Vector3(0, h / 2f - 2f, 0), Vector3.one);
                        // Places the stacks at x = -len/3, 0 and len/3; for example len 45 gives
                        // -15, 0 and 15.
                        for (int k = 0; k < 3; k++)
                            Mesh(b, MeshFactory.Cylinder(1.1f, 18f, 12, 0.2f, 0f), mat, new Vector3(-len / 3f + k * len / 3f, h + 7f, 3f), Vector3.one);
                        break;
                    }
                    default: // pylon crown (a needlessly tall chrome lattice tower)
                    {
                        float h = 34f + R() * 12f;
                        Mesh(b, MeshFactory.RoundedBox(new Vector3(1.4f, h, 1.4f), 0.05f, 0.1f), mat, new Vector3(0, h / 2f - 2f, 0), Vector3.one);
                        Mesh(b, MeshFactory.RoundedBox(new Vector3(16f, 0.8f, 0.8f), 0.05f, 0.1f), mat, new Vector3(0, h * 0.85f, 0), Vector3.one);
                        Mesh(b, MeshFactory.RoundedBox(new Vector3(11f, 0.7f, 0.7f), 0.05f, 0.1f), mat, new Vector3(0, h * 0.7f, 0), Vector3.one);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Adds one static child with the mesh and the same material in both slots, casting and
        /// receiving no shadows, and returns it so callers such as the water-tower legs can adjust
        /// its transform.
        /// </summary>
        static GameObject Mesh(Transform parent, Mesh mesh, Material mat, Vector3 pos, Vector3 scale)
        {
            var go = new GameObject("m");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localScale = scale;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterials = new[] { mat, mat };
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            go.isStatic = true;
            return go;
        }
    }
}
