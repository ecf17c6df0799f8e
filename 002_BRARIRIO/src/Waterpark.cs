/*
 * Builds and animates a scatter of procedurally modelled waterpark structures placed beside the
 * level platforms. Build walks consecutive level start points, puts two structures per level on
 * alternating sides of that path, pushes each one outwards until it clears every platform, then
 * hands the new root to a builder for its kind. Each builder assembles boxes, lathed shapes and
 * swept tubes as child objects. The materials are shared static state, created once through
 * EnsureMaterials. Tick re-blends their colours toward the fog and drives the sign emission, and
 * it does nothing until Build has run. Cull switches the recorded roots on and off by distance
 * from the camera.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace BRARIRIO
{
    // The beach turns out to be a drowned amusement waterpark. Huge structures off the beach - the slide, the
    // tornado, the bucket ride, a fallen lifeguard chair, the wave pool, the entrance arch. They are all solid
    // colour silhouettes, tinted into the mist until they are nearly part of it.
    public static class Waterpark
    {
        /// <summary>
        /// Names[Index] is "ABANDONED WATERPARK".
        /// </summary>
        public const int Index = 1;
        public static readonly string[] Names = { "ORIGINAL", "ABANDONED WATERPARK" };

        // The vaporwave palette.
        static readonly Color CRed = new Color(0.62f, 0.22f, 0.20f), CYellow = new Color(0.74f, 0.60f, 0.26f),
            CBlue = new Color(0.22f, 0.40f, 0.60f), CTeal = new Color(0.25f, 0.55f, 0.55f), CRust = new Color(0.42f, 0.28f, 0.20f),
            CTile = new Color(0.70f, 0.76f, 0.76f), CConcrete = new Color(0.50f, 0.50f, 0.48f), CPalm = new Color(0.28f, 0.26f, 0.20f);

        // How far each kind of structure spreads from its centre.
        static readonly float[] Reach = { 46f, 16f, 12f, 5f, 24f, 18f, 13f, 14f, 12f, 21f };
        /// <summary>
        /// Holds the root transform of each placed structure. Build clears and refills it, Cull
        /// walks it, and Count reports its size.
        /// </summary>
        static readonly List<Transform> _parts = new List<Transform>();

        /// <summary>
        /// All nine are assigned together in EnsureMaterials, so _red alone serves as the "already
        /// built" test in EnsureMaterials and in Tick.
        /// </summary>
        static Material _red, _yellow, _blue, _teal, _rust, _tile, _concrete, _palm, _sign;
        /// <summary>
        /// _flicker accumulates time for the sign's noise. _cullT counts down to the next Cull pass
        /// and starts at zero, so the first Cull call runs at once.
        /// </summary>
        static float _flicker, _cullT;

        /// <summary>
        /// Copies the template, sets the base colour and zeroes emission so the copy does not glow.
        /// The name comes from Color's string form, such as "WP_RGBA(...)".
        /// </summary>
        static Material Mat(Material from, Color c)
        {
            var m = new Material(from) { name = "WP_" + c }; m.SetColor("_BaseColor", c); m.SetColor("_EmissionColor", Color.black); return m;
        }

        static void EnsureMaterials()
        {
            // Because Unity's bool test on a destroyed object is false, a destroyed _red makes
            // every material get rebuilt.
            if (_red) return;
            var from = Mats.Silhouette;
            _red = Mat(from, CRed); _yellow = Mat(from, CYellow); _blue = Mat(from, CBlue); _teal = Mat(from, CTeal);
            // Rust uses Mats.RustTop when that material is present, and otherwise falls back to
            // the silhouette template.
            _rust = Mat(Mats.RustTop ? Mats.RustTop : from, CRust); _tile = Mat(from, CTile); _concrete = Mat(from, CConcrete);
            _palm = Mat(from, CPalm);
            // The sign starts nearly black and gets the _EMISSION keyword, so the emission colour
            // that Tick writes actually shows.
            _sign = Mat(from, new Color(0.1f, 0.1f, 0.1f)); _sign.EnableKeyword("_EMISSION");
        }

        // The whole world is re-lit to match: fog towards blue-grey, sun towards pink.
        public static void Tint(ref Color fog, ref Color sky, ref Color equator, ref Color ground, ref Color sun,
                                ref float density, ref float sunIntensity, ref float sunPitch)
        {
            // Each colour moves 70% of the way toward a fixed target. For example, a fog red of
            // 0.2 becomes 0.2 + 0.7 × (0.56 − 0.2) = 0.452.
            var mist = new Color(0.56f, 0.66f, 0.68f);
            fog = Color.Lerp(fog, mist, 0.7f); sky = Color.Lerp(sky, new Color(0.50f, 0.62f, 0.70f), 0.7f);
            equator = Color.Lerp(equator, new Color(0.56f, 0.56f, 0.6f), 0.7f);
            ground = Color.Lerp(ground, new Color(0.20f, 0.26f, 0.27f), 0.7f);
            sun = Color.Lerp(sun, new Color(0.95f, 0.80f, 0.72f), 0.7f);
            // Density moves 85% toward 0.0155, so 0.03 becomes 0.03 − 0.85 × 0.0145 = 0.017675.
            density = Mathf.Lerp(density, 0.0155f, 0.85f);
            sunIntensity = Mathf.Lerp(sunIntensity, 0.95f, 0.7f);
        }

        // Fades the colours into the fog, and flickers the broken neon sign.
        public static void Tick(Color fog, float dt)
        {
            // Returns early until EnsureMaterials has run through Build.
            if (!_red) return;
            // Blends from the constant palette rather than from the material's current colour, so
            // the fade does not compound from frame to frame. The target is the fog dimmed to 62%.
            // Example: CRed's red channel 0.62 against a fog red of 0.56 gives a target of 0.3472,
            // and with into = 0.15 the result is 0.62 + 0.15 × (0.3472 − 0.62) ≈ 0.579.
            void F(Material m, Color c, float into) { m.SetColor("_BaseColor", Color.Lerp(c, fog * 0.62f, into)); }
            F(_red, CRed, 0.15f); F(_yellow, CYellow, 0.15f); F(_blue, CBlue, 0.15f); F(_teal, CTeal, 0.15f);
            // Concrete, palm and rust sink further into the fog (0.25, 0.2, 0.18) than the painted
            // colours (0.15).
            F(_rust, CRust, 0.18f); F(_tile, CTile, 0.15f); F(_concrete, CConcrete, 0.25f); F(_palm, CPalm, 0.2f);
            _flicker += dt;
            // The sign needs two conditions to be lit. Slow Perlin noise above 0.28 gives long
            // dropouts, and a fast sine at 47 rad/s above −0.85 adds short blinks inside the lit
            // stretches.
            float n = Mathf.PerlinNoise(_flicker * 3.1f, 0.3f);
            bool on = n > 0.28f && Mathf.Sin(_flicker * 47f) > -0.85f;
            // Components above 1 push the pink past plain white-level brightness. When off, the
            // sign keeps 8% of that emission.
            _sign.SetColor("_EmissionColor", new Color(1.3f, 0.3f, 0.5f) * (on ? 1f : 0.08f));
        }

        public static int Count => _parts.Count;
        /// <summary>
        /// The smallest gap, from the last Build, between any placed structure's footprint radius
        /// and its nearest platform. It stays float.MaxValue if nothing was placed.
        /// </summary>
        public static float MinClearance { get; private set; }

        public static void Build(Transform root)
        {
            EnsureMaterials(); _parts.Clear();
            // The fixed seed gives the same layout on every Build, as long as the order of random
            // draws below stays unchanged.
            var rng = new System.Random(7341);
            var pts = new List<Vector2>(LevelLibrary.AllPlatforms.Count);
            // Platforms are flattened to XZ, so clearance ignores height.
            foreach (var p in LevelLibrary.AllPlatforms) pts.Add(new Vector2(p.top.x, p.top.z));
            // A brute-force nearest platform search. It compares squared distances and takes one
            // square root at the end. With no platforms it returns sqrt(float.MaxValue), so every
            // structure passes.
            float Clearance(Vector2 c)
            {
                float best = float.MaxValue;
                foreach (var p in pts) best = Mathf.Min(best, (p - c).sqrMagnitude);
                return Mathf.Sqrt(best);
            }

            // One structure each side of every jump, scattered along the beach. 200 of them, and they have to stay
            // mutually distant - so we take the biggest footprint we can afford and push out until the gap opens up.
            int[] spec = { 0, 3, 4, 6, 1, 8, 3, 5, 9, 2, 6, 3, 7, 4, 8, 3, 9, 6 };
            // k advances once per structure slot, including slots later skipped for clearance.
            // That keeps the spec cycle and the kinds of later structures independent of which
            // slots were dropped.
            MinClearance = float.MaxValue; int k = 0;
            // Levels are numbered from 1 to Count inclusive.
            for (int i = 1; i <= LevelLibrary.Count; i++)
            {
                // a is this level's start. b is the next level's start, or this level's own finish
                // for the last level.
                var a = LevelLibrary.Get(i).Start.top; var b = i < LevelLibrary.Count ? LevelLibrary.Get(i + 1).Start.top : LevelLibrary.Get(i).Finish.top;
                // Legs shorter than 1 unit have no usable direction. They are skipped before k or
                // the rng advance, so they shift nothing else.
                var fw = new Vector2(b.x - a.x, b.z - a.z); if (fw.sqrMagnitude < 1f) continue; fw.Normalize();
                // side is the forward direction rotated 90° to the left in the XZ plane.
                var side = new Vector2(-fw.y, fw.x); var mid = new Vector2((a.x + b.x) * 0.5f, (a.z + b.z) * 0.5f);
                for (int s = 0; s < 2; s++)
                {
                    int kind = spec[k++ % spec.Length];
                    // Kinds 0, 1, 2 and 7 are built at 1.45× scale (see the localScale below), so
                    // their reach is scaled to match. For a slide, 46 × 1.45 = 66.7; for a
                    // lifeguard chair it stays 5.
                    float half = (kind <= 2 || kind == 7 ? 1.45f : 1f) * Reach[kind];
                    // On even levels the first structure goes to +side and the second to −side;
                    // odd levels swap. The offset is the footprint plus 30 to 55 units.
                    float sgn = ((s == 0) == (i % 2 == 0)) ? 1f : -1f; float off = half + 30f + Rand(rng) * 25f;
                    // Adds along-path jitter of ±10 units.
                    var pos = mid + side * sgn * off + fw * ((Rand(rng) - 0.5f) * 20f);

                    // Keep the whole footprint clear of every platform, however big the structure is.
                    int guard = 0; while (Clearance(pos) < half + 18f && guard++ < 30) { off += 10f; pos = mid + side * sgn * off; }
                    // The loop above pushes out 10 units at a time, up to 30 times, and each push
                    // drops the along-path jitter. A lifeguard chair (half 5) therefore needs a
                    // platform distance of at least 23 before it stops moving.
                    float clr = Clearance(pos) - half;
                    // A slot still too close after the pushes is dropped, but its random draws are
                    // already spent.
                    if (clr < 18f) continue;
                    MinClearance = Mathf.Min(MinClearance, clr);

                    // The name carries the level number, so both structures of a level share it.
                    var go = new GameObject("WP_L" + i); go.transform.SetParent(root, false);
                    go.transform.position = new Vector3(pos.x, 0f, pos.y);
                    // The yaw is also drawn from rng, so reordering these calls changes every
                    // later placement.
                    go.transform.rotation = Quaternion.Euler(0, Rand(rng) * 360f, 0);
                    // Must match the 1.45 factor used for half above, or the clearance test would
                    // not fit the built size.
                    go.transform.localScale = Vector3.one * (kind <= 2 || kind == 7 ? 1.45f : 1f);
                    go.isStatic = true;

                    var t = go.transform;
                    // spec holds kinds 0–9, matching Reach's ten entries. Kind 9 falls to the
                    // default branch.
                    switch (kind)
                    {
                        case 0: SlideTower(t, rng); break;
                        case 1: Tornado(t); break;
                        case 2: BucketTower(t); break;
                        // The chair is tipped with a 35% chance.
                        case 3: LifeguardTower(t, fallenRight: Rand(rng) < .35f); break;
                        case 4: PoolRim(t, rng); break;
                        case 5: WavePoolHouse(t); break;
                        case 6: Palms(t, rng); break;
                        case 7: Entrance(t); break;
                        case 8: Umbrellas(t, rng); break;
                        default: LightPoles(t, rng); break;
                    }
                    _parts.Add(t);
                }
            }
        }

        // Only structures within 300m of the camera are kept active, checked twice a second.
        public static void Cull(Vector3 cam, float dt)
        {
            // Runs at most every 0.5 s. When the countdown passes zero it works and resets.
            _cullT -= dt; if (_cullT > 0f) return; _cullT = 0.5f;
            foreach (var t in _parts)
            {
                // Destroyed structures stay in the list and are just skipped here.
                if (!t) continue;
                // Uses horizontal distance only, comparing squared values against 90000 to avoid a
                // square root.
                var d = t.position - cam; bool on = d.x * d.x + d.z * d.z < 300f * 300f;
                // Calls SetActive only when the state actually changes.
                if (t.gameObject.activeSelf != on) t.gameObject.SetActive(on);
            }
        }

        // ---------------------------------------------------- The structures
        //
        // These are built from rounded boxes, Lathe - a profile revolved once - and Tube, a ring swept along a
        // curve. The generated meshes get UVs and tangents, which the silhouette shader needs.

        static float Rand(System.Random r) => (float)r.NextDouble();

        // A slide: a tower with four legs and a platform at the top, and a tube spiralling down it.
        static void SlideTower(Transform t, System.Random rng)
        {
            // The tower height is between 22 and 30.
            float h = 22f + (float)rng.NextDouble() * 8f;
            for (int i = 0; i < 4; i++)
            {
                // i % 2 and i / 2 map i = 0..3 to the corners (−1,−1), (1,−1), (−1,1), (1,1) times
                // 3.2. Legs centred at h/2 − 2 span from −2 up to the platform at h − 2.
                float x = (i % 2 * 2 - 1) * 3.2f, z = (i / 2 * 2 - 1) * 3.2f;
                Box(t, _rust, new Vector3(0.7f, h, .7f), new Vector3(x, h / 2f - 2, z));
            }
            // Cross braces up one side.
            for (float y = 4f; y < h - 2; y += 4.5f) Box(t, _rust, new Vector3(7f, .35f, .35f), new Vector3(0f, y, 3.2f), new Vector3(0, 0, 32));
            Box(t, _concrete, new Vector3(8.5f, .6f, 8.5f), new Vector3(0f, h - 2f, 0f));
            Mesh(t, Cone(5.5f, 3.2f, 16), _blue, new Vector3(0f, h - 1.4f, 0f), Quaternion.Euler(0, 0, 4));
            // The spiral starts just under the platform with radius 7 and runs 2.3 turns, dropping
            // h − 3.5 so it ends 1 unit above ground.
            Mesh(t, Tube(Helix(new Vector3(0, h - 2.5f, 0), 7f, h - 3.5f, 2.3f, 0f), 1.1f, 12), _red, Vector3.zero, Quaternion.identity);

            // The exit run - swept around with Tube instead of 24 little boxes.
            var path = new List<Vector3>();
            // The run has 25 points with x from 4 to 38. Height eases from h − 2.5 down to 0.4
            // along a smoothstep, plus a wobble that fades with (1 − f), while z sways by ±9.
            for (int i = 0; i <= 24; i++)
            {
                float f = i / 24f;
                path.Add(new Vector3(4f + f * 34f, Mathf.Lerp(h - 2.5f, 0.4f, Mathf.SmoothStep(0, 1, f)) + Mathf.Sin(f * 9f) * 1.2f * (1 - f), Mathf.Sin(f * 5f) * 9f));
            }
            Mesh(t, Tube(path, 1.2f, 12), _yellow, Vector3.zero, Quaternion.identity);
            // The splash ring sits at the run's last point: f = 1 gives x = 38 and z = sin(5) × 9.
            Mesh(t, Ring(5.5f, 6.4f, 1.1f, 24), _tile, new Vector3(38, -.5f, Mathf.Sin(5f) * 9), Quaternion.identity);
            // Six supports sit under path points 0, 4, … 20. Each is as tall as its point's height
            // and is centred so it spans from −1 to y − 1.
            for (int i = 0; i < 6; i++) Box(t, _rust, new Vector3(.4f, path[i * 4].y, .4f), new Vector3(path[i * 4].x, path[i * 4].y / 2f - 1, path[i * 4].z));
        }

        // A tornado ride: a tilted funnel on five legs, with a tube spiralling into it.
        static void Tornado(Transform t)
        {
            // The funnel widens from radius 1.5 to 13.5 over 7.5 units of height. It is mounted at
            // y = 9 and tilted 10°.
            var prof = new[] { new Vector2(1.5f, 0f), new Vector2(3f, 1.5f), new Vector2(7f, 4f), new Vector2(11, 6), new Vector2(13.5f, 7.5f) };
            Mesh(t, Lathe(prof, 32), _teal, new Vector3(0, 9, 0), Quaternion.Euler(10, 0, 0));
            for (int i = 0; i < 5; i++)
            {
                // Five legs sit 72° apart at radius 6. At height 11, centred at 3.5, they run from
                // −2 up to the funnel base at 9.
                float a = i * 72 * Mathf.Deg2Rad;
                Box(t, _rust, new Vector3(.6f, 11f, .6f), new Vector3(Mathf.Cos(a) * 6, 3.5f, Mathf.Sin(a) * 6));
            }
            // The feed tube is a 1.2-turn spiral at radius 3.5, offset by phase 0.5 and dropping
            // 8.5.
            Mesh(t, Tube(Helix(new Vector3(0, 9f, 0), 3.5f, 8.5f, 1.2f, 0.5f), 1f, 10), _teal, Vector3.zero, Quaternion.identity);
        }

        // A bucket ride: two uprights, a beam, and a big bucket that tips.
        static void BucketTower(Transform t)
        {
            // The uprights span −2 to 22, and the beam at 21.5 rests across their tops.
            Box(t, _rust, new Vector3(1, 24, 1), new Vector3(-4, 10, 0));
            Box(t, _rust, new Vector3(1, 24, 1), new Vector3(4, 10, 0));
            Box(t, _rust, new Vector3(9, .8f, 1), new Vector3(0, 21.5f, 0));
            var prof = new[] { new Vector2(2.2f, 0), new Vector2(3.2f, 1.8f), new Vector2(3.6f, 4.2f), new Vector2(3.5f, 4.5f) };
            // The bucket sits above the beam, tipped 38° about Z.
            Mesh(t, Lathe(prof, 24), _yellow, new Vector3(0, 23, 0), Quaternion.Euler(0, 0, 38));
            // Three decks at y = 3, 8 and 13 alternate blue, red, blue.
            for (int i = 0; i < 3; i++) Box(t, i % 2 == 0 ? _blue : _red, new Vector3(10, .5f, 7), new Vector3(0, 3 + i * 5, 0));
            Mesh(t, Cylinder(.5f, 14, 10), _rust, new Vector3(-6, 5, 2), Quaternion.Euler(0, 0, -25));
        }

        // A lifeguard chair, sometimes tipped over.
        static void LifeguardTower(Transform parent, bool fallenRight)
        {
            // The chair is built under its own child transform, so a fallen chair tilts 24° as one
            // piece.
            float h = 5.5f;
            var go = new GameObject("lifeguard").transform;
            go.SetParent(parent, false);
            go.localRotation = fallenRight ? Quaternion.Euler(0f, 0f, 24f) : Quaternion.identity;
            for (int i = 0; i < 4; i++)
            {
                float x = (i % 2 * 2 - 1) * .9f, z = (i / 2 * 2 - 1) * .9f;
                // Each leg's tilt sign follows its corner, so all four splay 6° toward the
                // outside.
                Box(go, _concrete, new Vector3(.22f, h, .22f), new Vector3(x, h / 2 - 1.5f, z), new Vector3((i / 2 * 2 - 1) * -6, 0, (i % 2 * 2 - 1) * 6));
            }
            Box(go, _red, new Vector3(1.9f, .18f, 1.9f), new Vector3(0, h - 1.5f, 0));
            Box(go, _red, new Vector3(1.9f, 1.4f, .16f), new Vector3(0, h - .8f, -.9f));
            // Five ladder steps climb and move back, each pitched −15°.
            for (int i = 0; i < 5; i++) Box(go, _tile, new Vector3(1.2f, .12f, .3f), new Vector3(0, .2f + i * .8f, 1.4f + i * .18f), new Vector3(-15, 0, 0));
            // The umbrella pole and its yellow cone.
            Mesh(go, Cylinder(.06f, 2.6f, 6), _concrete, new Vector3(.8f, h + .2f, .6f), Quaternion.identity);
            // The cone is tipped 14° only on an upright chair.
            Mesh(go, Cone(1.7f, .9f, 10), _yellow, new Vector3(.8f, h + 1.4f, .6f), Quaternion.Euler(fallenRight ? 0 : 14, 0, 0));
            // The base slab goes on the parent, not the tilting child, so it stays level when the
            // chair falls.
            Box(parent, _concrete, new Vector3(3.2f, .9f, 3.2f), new Vector3(0, -1.6f, 0));
        }

        // A wave pool's boundary: a tiled rim with a pipe and a sign.
        static void PoolRim(Transform t, System.Random rng)
        {
            // Width runs from 26 to 42 and depth from 14 to 22.
            float w = 26f + (float)rng.NextDouble() * 16f, d = 14f + (float)rng.NextDouble() * 8f;
            Box(t, _tile, new Vector3(w, 1.4f, .8f), new Vector3(0, .1f, -d / 2));
            Box(t, _tile, new Vector3(w, 1.4f, .8f), new Vector3(0, .1f, d / 2));
            Box(t, _tile, new Vector3(.8f, 1.4f, d), new Vector3(-w / 2, .1f, 0));
            // The fourth wall is shorter (55% of the depth), lower, shifted and tilted −8°,
            // leaving a gap in the rim.
            Box(t, _tile, new Vector3(.8f, 1f, d * .55f), new Vector3(w / 2, -.1f, -d * .2f), new Vector3(0, 0, -8));
            Box(t, _blue, new Vector3(w, .18f, .2f), new Vector3(0, .95f, -d / 2 - .3f));          // old water line
            for (int i = 0; i < 3; i++)
            {
                // Rail pairs stand at x = −w/3, 0 and w/3, each pair 0.7 apart.
                float x = -w / 3f + i * w / 3f;
                Mesh(t, Cylinder(.07f, 2.2f, 6), _concrete, new Vector3(x - .35f, .9f, d / 2 - .5f), Quaternion.Euler(-12, 0, 0));
                Mesh(t, Cylinder(.07f, 2.2f, 6), _concrete, new Vector3(x + .35f, .9f, d / 2 - .5f), Quaternion.Euler(-12, 0, 0));
            }
            // A pipe snaking along the rim.
            var pipe = new List<Vector3>();
            // Thirteen points run the full width with small sine wiggles in height and depth.
            for (int i = 0; i <= 12; i++) pipe.Add(new Vector3(-w / 2 + w * i / 12f, 0.15f + Mathf.Sin(i * 0.9f) * 0.1f, Mathf.Sin(i * .5f) * .6f));
            Mesh(t, Tube(pipe, .18f, 6), _red, Vector3.zero, Quaternion.identity);
            // A leaning sign at the corner.
            Box(t, _concrete, new Vector3(1.4f, 2.6f, .15f), new Vector3(w / 2 - 3, 1.5f, -d / 2 - 1.2f), new Vector3(0, 0, -11));
            Box(t, _red, new Vector3(1f, .5f, .17f), new Vector3(w / 2 - 3.1f, 2.3f, -d / 2 - 1.2f), new Vector3(0, 0, -11));
        }

        // The wave pool building: a long shed with pipes rising from its roof.
        static void WavePoolHouse(Transform t)
        {
            // The shed is 30 × 10 × 12, centred at y = 3, so its top is at 8 and the roof slab at
            // 8.4 rests on it.
            Box(t, _concrete, new Vector3(30, 10, 12), new Vector3(0, 3, 0));
            // Six panels are spaced 5 apart along the front face, just past the shed's half-depth
            // of 6.
            for (int i = 0; i < 6; i++) Box(t, _rust, new Vector3(3, 4.2f, .4f), new Vector3(-12.5f + i * 5, 2.5f, 6.1f));
            Box(t, _teal, new Vector3(31, .9f, 13), new Vector3(0, 8.4f, 0), new Vector3(0, 0, 2));
            Mesh(t, Cylinder(.9f, 9, 12), _rust, new Vector3(11, 12, -3), Quaternion.identity);
            Mesh(t, Cylinder(.9f, 6, 12), _rust, new Vector3(13, 10.5f, -3), Quaternion.Euler(0, 0, 18));
        }

        // Palms: a leaning trunk and six fronds.
        static void Palms(Transform t, System.Random rng)
        {
            // Next's upper bound is exclusive, so n is 2, 3 or 4.
            int n = 2 + rng.Next(0, 3);
            for (int i = 0; i < n; i++)
            {
                // Trunks are spaced 5 apart starting at −n × 2.5, with up to 4 units of random
                // depth.
                var at = new Vector3(i * 5 - n * 2.5f, -1f, (float)rng.NextDouble() * 4f);
                float h = 9f + (float)rng.NextDouble() * 5f, lean = 1.5f + (float)rng.NextDouble() * 3f;
                var path = new List<Vector3>();
                // The lean grows with f², so the trunk is upright at the base and bends most near
                // the crown.
                for (int k = 0; k <= 8; k++) { float f = k / 8f; path.Add(at + new Vector3(lean * f * f, h * f, 0)); }
                Mesh(t, Tube(path, .35f, 8), _palm, Vector3.zero, Quaternion.identity);
                var crown = path[path.Count - 1];
                // Six fronds sit 60° apart around the crown, drooping alternately −32° and −46°.
                for (int f = 0; f < 6; f++) Box(t, _palm, new Vector3(4.2f, .08f, .7f), crown + Quaternion.Euler(0, f * 60, 0) * new Vector3(1.8f, -.7f, 0), new Vector3(0, f * 60, -32 - (f % 2) * 14));
            }
        }

        // The entrance: a pillared arch and a sign.
        static void Entrance(Transform t)
        {
            // The pillars span −2 to 12, and the arch tube starts at their tops, y = 12.
            Box(t, _yellow, new Vector3(2.2f, 14, 2.2f), new Vector3(-10, 5, 0));
            Box(t, _yellow, new Vector3(2.2f, 14, 2.2f), new Vector3(10, 5, 0));
            var arc = new List<Vector3>();
            // The arch rises 4 units at the middle following a half sine.
            for (int i = 0; i <= 16; i++) { float f = i / 16f; arc.Add(new Vector3(-10 + 20 * f, 12 + Mathf.Sin(f * Mathf.PI) * 4f, 0)); }
            Mesh(t, Tube(arc, .9f, 10), _blue, Vector3.zero, Quaternion.identity);
            Box(t, _concrete, new Vector3(14, 3.2f, .4f), new Vector3(0, 12.5f, .6f), new Vector3(0, 0, -3));
            // Both bars use _sign, so they flicker with Tick.
            Box(t, _sign, new Vector3(12, .35f, .2f), new Vector3(0, 13.6f, .85f), new Vector3(0, 0, -3));
            Box(t, _sign, new Vector3(9, .35f, .2f), new Vector3(-.5f, 11.6f, .85f), new Vector3(0, 0, -3));
            Mesh(t, Ring(2.2f, 3f, .9f, 20), _red, new Vector3(6, -.2f, 6), Quaternion.Euler(8, 0, 0)); // a ring buoy propped against it
        }

        // A row of umbrellas and sunbeds on the sand, most blown over.
        static void Umbrellas(Transform t, System.Random rng)
        {
            // Five umbrellas sit from x = −9 to 9 with ±3 of depth jitter.
            for (int i = 0; i < 5; i++)
            {
                var at = new Vector3(i * 4.5f - 9, -.8f, (float)rng.NextDouble() * 6 - 3);
                // A downed umbrella has a 40% chance. Its pole pitches 35° and its canopy tips a
                // further 50°.
                bool down = rng.NextDouble() < .4;
                var q = Quaternion.Euler(down ? 35 : 4, (float)rng.NextDouble() * 360, 0);
                Mesh(t, Cylinder(.08f, 3.6f, 6), _concrete, at + q * new Vector3(0, 1.8f, 0), q);
                // Canopies alternate red and teal.
                Mesh(t, Cone(2.1f, 1f, 8), (i % 2 == 0) ? _red : _teal, at + q * new Vector3(0, 3.4f, 0), q * Quaternion.Euler(down ? 50 : 0, 0, 0));
            }
            Box(t, _tile, new Vector3(14, .5f, 7), new Vector3(0, -1.2f, 0));
        }

        // Three light poles in a crooked row.
        static void LightPoles(Transform t, System.Random rng)
        {
            // Poles stand 9 apart. Only the middle one leans 9°, and only the last lamp uses
            // _sign, so it flickers.
            for (int i = 0; i < 3; i++)
            {
                float h = 11f + (float)rng.NextDouble() * 4f;
                var q = Quaternion.Euler(0, 0, (i == 1 ? 9 : 0));
                Mesh(t, Cylinder(.22f, h, 8), _rust, new Vector3(i * 9, h / 2 - 1.5f, 0), q);
                Box(t, _rust, new Vector3(2.4f, .4f, .4f), new Vector3(i * 9 + 1, h - 1.6f, 0), new Vector3(0, 0, i == 1 ? 9 : -4));
                Box(t, i == 2 ? _sign : _concrete, new Vector3(.9f, .35f, .6f), new Vector3(i * 9 + 2.1f, h - 1.9f, 0));
            }
        }

        // ---------------------------------------------------- Shapes

        // A rounded box, so the gloss shader has no sharp edges to pick up on.
        static GameObject Box(Transform p, Material m, Vector3 size, Vector3 pos, Vector3 euler = default)
            => Mesh(p, MeshFactory.RoundedBox(size, Mathf.Min(.12f, Mathf.Min(size.x, Mathf.Min(size.y, size.z)) * .3f), .1f), m, pos, Quaternion.Euler(euler));

        static Mesh Cylinder(float r, float h, int seg) => MeshFactory.Cylinder(r, h, seg, .5f, 0);

        /// <summary>
        /// Parents a new child at the given local position and rotation. The same material goes
        /// into every submesh slot, with at least one slot. Shadows and light and reflection probes
        /// are turned off.
        /// </summary>
        static GameObject Mesh(Transform parent, Mesh mesh, Material mat, Vector3 pos, Quaternion rot)
        {
            var go = new GameObject("m"); go.transform.SetParent(parent, false);
            go.transform.localPosition = pos; go.transform.localRotation = rot;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            var mats = new Material[Mathf.Max(1, mesh.subMeshCount)];
            for (int i = 0; i < mats.Length; i++) mats[i] = mat;
            mr.sharedMaterials = mats;
            mr.shadowCastingMode = ShadowCastingMode.Off; mr.receiveShadows = false;
            mr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off; mr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            return go;
        }

        // A spiral for a slide tube, 20 points to the turn.
        static List<Vector3> Helix(Vector3 top, float radius, float drop, float turns, float phase)
        {
            // steps = ceil(turns × 20); 2.3 turns gives 46 steps and 47 points. f runs from 0 to
            // 1, lowering height linearly by drop while the angle sweeps turns × 2π from phase.
            var p = new List<Vector3>();
            int steps = Mathf.CeilToInt(turns * 20);
            for (int i = 0; i <= steps; i++)
            {
                float f = (float)i / steps, a = phase + f * turns * Mathf.PI * 2;
                p.Add(top + new Vector3(Mathf.Cos(a) * radius, -drop * f, Mathf.Sin(a) * radius));
            }
            return p;
        }

        // Sweep a closed ring of 'seg' sides along a path - pipes, slide tubes, rings, arches. Tangents are
        // recalculated, which is what the silhouette shader's normal maps need.
        public static Mesh Tube(List<Vector3> path, float r, int seg)
        {
            // Each ring gets seg + 1 vertices, the last duplicating the first, so u can run from 0
            // to 1 without wrapping.
            var verts = new List<Vector3>(); var normals = new List<Vector3>(); var uv = new List<Vector2>(); var tris = new List<int>();
            Vector3 last = Vector3.up; float len = 0f;
            for (int i = 0; i < path.Count; i++)
            {
                // The tangent is a central difference, falling back to a one-sided difference at
                // either end.
                var tan = (path[Mathf.Min(i + 1, path.Count - 1)] - path[Mathf.Max(i - 1, 0)]).normalized;
                if (i > 0) len += Vector3.Distance(path[i], path[i - 1]);
                // Each frame is built from the previous ring's side vector, starting with world
                // up. When that is parallel to the tangent, the cross product with world right
                // stands in.
                var up = Vector3.Cross(last, tan);
                if (up.sqrMagnitude < 1e-4f) up = Vector3.Cross(Vector3.right, tan);
                up.Normalize();
                var side = Vector3.Cross(tan, up).normalized;   // keeps the ring from twisting as the path turns
                last = side;
                for (int s = 0; s <= seg; s++)
                {
                    float a = (float)s / seg * Mathf.PI * 2f;
                    var n = up * Mathf.Cos(a) + side * Mathf.Sin(a);
                    // v is 0.2 × path length travelled, so the texture repeats every 5 units along
                    // the tube.
                    verts.Add(path[i] + n * r); normals.Add(n); uv.Add(new Vector2((float)s / seg, len * 0.2f));
                }
            }
            for (int i = 0; i < path.Count - 1; i++)
                for (int s = 0; s < seg; s++)
                {
                    // a and b lie on ring i, c and d on ring i + 1, and each quad becomes two
                    // triangles. A path with fewer than two points gives no triangles.
                    int a = i * (seg + 1) + s, b = a + 1, c = a + seg + 1, d = c + 1;
                    tris.Add(a); tris.Add(b); tris.Add(c); tris.Add(b); tris.Add(d); tris.Add(c);
                }
            var m = new Mesh { name = "wp_tube" };
            // Vertices are set before triangles, because Unity checks triangle indices against the
            // current vertex count.
            m.SetVertices(verts); m.SetNormals(normals); m.SetUVs(0, uv); m.SetTriangles(tris, 0); m.RecalculateTangents(); m.RecalculateBounds();
            return m;
        }

        // Revolve a profile (x = radius, y = height) round the Y axis - buckets, cones, funnels.
        static Mesh Lathe(Vector2[] prof, int seg)
        {
            // Both passes emit identical vertices. Keeping them separate lets each side get its
            // own recalculated normals.
            var verts = new List<Vector3>(); var uv = new List<Vector2>(); var tris = new List<int>();
            for (int pass = 0; pass < 2; pass++)                // a single-sided ring is invisible half the time
                for (int i = 0; i < prof.Length; i++)
                    for (int s = 0; s <= seg; s++)
                    {
                        float a = (float)s / seg * Mathf.PI * 2f;
                        verts.Add(new Vector3(Mathf.Cos(a) * prof[i].x, prof[i].y, Mathf.Sin(a) * prof[i].x));
                        uv.Add(new Vector2((float)s / seg, prof[i].y * 0.1f));
                    }
            // Offset from the first pass's vertices to the second's.
            int half = prof.Length * (seg + 1);
            for (int i = 0; i < prof.Length - 1; i++)
                for (int s = 0; s < seg; s++)
                {
                    int a = i * (seg + 1) + s, b = a + 1, c = a + seg + 1, d = c + 1;
                    // The first pass winds a, c, b and the second a, b, c, so the two copies face
                    // opposite ways.
                    tris.Add(a); tris.Add(c); tris.Add(b); tris.Add(b); tris.Add(c); tris.Add(d);
                    tris.Add(half + a); tris.Add(half + b); tris.Add(half + c); tris.Add(half + b); tris.Add(half + d); tris.Add(half + c);
                }
            var m = new Mesh { name = "wp_lathe" };
            m.SetVertices(verts); m.SetUVs(0, uv); m.SetTriangles(tris, 0); m.RecalculateNormals(); m.RecalculateTangents(); m.RecalculateBounds();
            return m;
        }

        /// <summary>
        /// Three profile points narrow to radius 0.05 at the tip, so the top has no hole.
        /// </summary>
        static Mesh Cone(float r, float h, int seg)
            => Lathe(new[] { new Vector2(r, 0), new Vector2(r * .5f, h * .6f), new Vector2(.05f, h) }, seg);

        static Mesh Ring(float inner, float outer, float height, int seg)
        {
            // rr is the mean radius and th the half wall thickness. The tube radius is the larger
            // of th and half the height. Example: Ring(5.5, 6.4, 1.1, 24) gives rr = 5.95, th =
            // 0.45, and radius max(0.45, 0.55) = 0.55.
            float rr = (inner + outer) * .5f, th = (outer - inner) * .5f;
            var path = new List<Vector3>();
            // The point at s = seg repeats s = 0, so the swept ring closes.
            for (int s = 0; s <= seg; s++) { float a = (float)s / seg * Mathf.PI * 2f; path.Add(new Vector3(Mathf.Cos(a) * rr, height * .5f, Mathf.Sin(a) * rr)); }
            return Tube(path, Mathf.Max(th, height * .5f), 10);
        }
    }
}
