/*
 * Turns level definitions from LevelLibrary into scene objects and runs them each frame. Init
 * fixes the route order across every level and should run first, since section building looks up
 * route indices in the map it fills. Focus picks the level, and Tick advances the shared clock,
 * lets Stream build one missing section or trim far ones, steps platform motions and hazards
 * inside the corridor, syncs physics and then applies wind to the player. Built sections are held
 * by level number, and route platforms are also kept in a transform map so colliders and route
 * indices can be turned into scene geometry. Each section draws its randomness from a generator
 * seeded by its level number, so rebuilding a level repeats the same random choices.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace BRARIRIO
{
    // Builds the instrumented staircase and keeps it alive.
    //
    // Sections are streamed around the focused level: a few ahead and one behind
    // are built, far ones are torn down, and only that corridor is simulated each
    // frame.

    public class CourseRuntime : MonoBehaviour
    {
        /// <summary>
        /// Corridor size in levels around focus. With focus 5, levels 4 to 8 are built and
        /// simulated, and sections up to one level further out on each side survive trimming.
        /// </summary>
        public const int Behind = 1, Ahead = 3;

        /// <summary>
        /// Everything built for one level: its scene root, the motions and hazards Tick steps, and
        /// the wind volumes TickWind tests against the player.
        /// </summary>
        class Section
        {
            public int level;
            /// <summary>
            /// Parent of every object built for the level, so destroying it removes the whole
            /// section.
            /// </summary>
            public Transform root;
            public readonly List<PlatformMotion> motions = new List<PlatformMotion>();
            public readonly List<Hazard> hazards = new List<Hazard>();
            /// <summary>
            /// Wind obstacles get no scene component of their own; they stay as definitions and are
            /// evaluated each frame in TickWind.
            /// </summary>
            public readonly List<ObstacleDef> winds = new List<ObstacleDef>();
        }

        /// <summary>
        /// Set by Init and handed to tilt, sink and crumble motions when they are built, so Init
        /// has to come before any section is built.
        /// </summary>
        PlayerMotor _player;
        /// <summary>
        /// Level number to built section; levels 1 to LevelLibrary.Count are the only keys
        /// EnsureBuilt allows.
        /// </summary>
        readonly Dictionary<int, Section> _sections = new Dictionary<int, Section>();
        // Segment transforms are keyed by the platform recipe. The collider returned
        // from a movement raycast belongs to the part below the root; walking its
        // parent chain finds its route segment even for compound platforms.
        readonly Dictionary<PlatformDef, Transform> _routeT = new Dictionary<PlatformDef, Transform>();
        /// <summary>
        /// Route position of each route platform, filled once by Init. Unlike _routeT, it is kept
        /// when sections are torn down.
        /// </summary>
        readonly Dictionary<PlatformDef, int> _routeIndex = new Dictionary<PlatformDef, int>();
        /// <summary>
        /// The level the corridor is centred on; Focus clamps it to 1..LevelLibrary.Count.
        /// </summary>
        public int focus = 1;
        /// <summary>
        /// Seconds of course time, the shared input to every motion, hazard and wind cycle;
        /// ResetAttempt does not rewind it.
        /// </summary>
        public float clock;
        /// <summary>
        /// Route platforms in order across all levels, as returned by LevelValidator; null until
        /// Init runs.
        /// </summary>
        public List<PlatformDef> Route { get; private set; }
        public LevelDef def => LevelLibrary.Get(focus);
        public Bounds bounds => def.bounds;

        public int SectionsBuilt => _sections.Count;

        public enum Gust { Idle, Warning, Blowing }
        /// <summary>
        /// Wind state the player is in this frame; reset to Idle at the start of every TickWind.
        /// </summary>
        public Gust gust { get; private set; }
        /// <summary>
        /// Push direction of the last wind whose box held the player; it keeps its last value after
        /// the player leaves.
        /// </summary>
        public Vector3 GustDir { get; private set; }
        int _gustWind = -1; // which wind is currently announced

        /// <summary>
        /// Call once per frame. Stream runs first, so a section built this frame is stepped in the
        /// same frame, and wind runs last, after physics has seen the new platform poses.
        /// </summary>
        public void Tick(float dt)
        {
            clock += dt;
            // Builds at most one section per call, so after a far jump the corridor fills over
            // several frames.
            Stream();
            foreach (var s in _sections.Values)
            {
                // Built sections outside focus-Behind..focus+Ahead are the hysteresis margin
                // Stream keeps; they stay in the scene but freeze.
                if (s.level < focus - Behind || s.level > focus + Ahead) continue;
                for (int i = 0; i < s.motions.Count; i++) s.motions[i].Tick(dt, clock);
                for (int i = 0; i < s.hazards.Count; i++) s.hazards[i].Step(clock, dt);
            }
            // Push the moved transforms into physics so this frame's casts see them.
            Physics.SyncTransforms();
            // Wind only while the player is near live air.
            TickWind(dt);
        }

        /// <summary>
        /// Tests every wind in every built section, not only the corridor. Where boxes overlap, the
        /// last wind visited decides gust and GustDir.
        /// </summary>
        void TickWind(float dt)
        {
            gust = Gust.Idle;
            // A frozen player gets no wind, and gust stays Idle, which also lets _gustWind reset
            // below.
            if (_player == null || _player.frozen) return;
            // Counts winds across all sections in the dictionary's enumeration order; the count
            // only identifies which wind has already been announced.
            int windIndex = 0;
            foreach (var s in _sections.Values)
                foreach (var ob in s.winds)
                {
                    int idx = windIndex++;
                    // Player near the air's box?
                    Vector3 local = Quaternion.Euler(0, -ob.yaw, 0) * (_player.transform.position - ob.pos);
                    // The player's offset is rotated into the wind's frame, then tested against a
                    // box centred on ob.pos in x and z, reaching from 3 below up to size.y above.
                    // Example: size.x 8 means the player must be within 4 of the centre along
                    // local x.
                    if (Mathf.Abs(local.x) > ob.size.x / 2 || Mathf.Abs(local.z) > ob.size.z / 2 || local.y < -3 || local.y > ob.size.y) continue;
                    // When is it in a gust?
                    float shifted = Mathf.Repeat(clock / ob.speed + ob.phase, 1f) * ob.speed;
                    // The push runs along the wind's local x axis (yaw plus 90 degrees); a
                    // negative strength flips it.
                    Vector3 dir = Quaternion.Euler(0, ob.yaw + 90, 0) * Vector3.forward * Mathf.Sign(ob.strength);
                    GustDir = dir;
                    // shifted is the time within one cycle of length ob.speed, in [0, speed). The
                    // last 3.2 seconds of each cycle are active: 1.2 seconds of Warning, then 2
                    // seconds of Blowing. Example: speed 10, phase 0, clock 27 gives 0.7 times 10
                    // = 7, which is between 6.8 and 8, so Warning. A speed of 3.2 or less leaves
                    // no quiet phase.
                    if (shifted < ob.speed - 3.2f)
                    {
                        // quiet
                    }
                    else if (shifted < ob.speed - 2f)
                    {
                        gust = Gust.Warning;
                        // Sound and streaks fire once per warning: the index is remembered until
                        // no wind is active.
                        if (_gustWind != idx)
                        {
                            _gustWind = idx;
                            GameAudio.I?.Play2D("wind_gust", 0.9f, 1f);
                            GameFX.I?.WindStreaks(_player.transform.position, dir, 2.4f);
                        }
                    }
                    else
                    {
                        gust = Gust.Blowing;
                        // Airborne players are pushed harder. Example: strength 4 gives 3 per
                        // second grounded and 4.6 per second in the air.
                        float force = Mathf.Abs(ob.strength) * (_player.grounded ? 0.75f : 1.15f);
                        // Moves the character controller directly, by speed times dt; a player in
                        // water is not pushed, though gust still reads Blowing.
                        if (!_player.inWater) _player.cc.Move(dir * force * dt);
                    }
                }
            // Once no wind is warning or blowing, the next warning of any wind plays its cue
            // again.
            if (gust == Gust.Idle) _gustWind = -1;
        }

        public void Init(PlayerMotor player)
        {
            _player = player;
            // Builds the route from every level at once, so route indices are global across the
            // whole course.
            Route = LevelValidator.Route(LevelLibrary.All());
            // If a platform appears twice in the route, its later position wins.
            for (int i = 0; i < Route.Count; i++) _routeIndex[Route[i]] = i;
        }

        /// <summary>
        /// Moves the focus to the given level; with buildNow the level and its
        /// direct neighbours are built immediately.
        /// </summary>
        public void Focus(int level, bool buildNow)
        {
            // Only moves the corridor; Stream will build the rest over the next frames.
            focus = Mathf.Clamp(level, 1, LevelLibrary.Count);
            // Builds focus-1 to focus+1 at once, so the player has ground and the next level on
            // the first frame; Stream adds the rest of the Ahead levels later.
            if (buildNow)
                for (int n = focus - Behind; n <= focus + 1; n++) EnsureBuilt(n);
        }

        void EnsureBuilt(int n)
        {
            // Out-of-range levels and already built ones are ignored, so callers can loop past the
            // ends of the course.
            if (n < 1 || n > LevelLibrary.Count || _sections.ContainsKey(n)) return;
            // The section exists only in the scene after BuildSection returns; its motions and
            // hazards are first stepped by the next Tick.
            _sections[n] = BuildSection(LevelLibrary.Get(n));
        }

        /// <summary>
        /// Does one unit of work per call, in this order: the focused level, then up to Ahead
        /// levels ahead, then the one behind, and only when all are present, trims far sections.
        /// </summary>
        void Stream()
        {
            // Build the next section toward the focused level. Runtime jumps are the
            // common case, so rebuilding missing neighbours first is what keeps a
            // player from outrunning geometry that has not arrived yet.
            for (int d = 0; d <= Ahead; d++)
            {
                int n = focus + d;
                // Returns right after one build, so a single frame never builds more than one
                // section.
                if (n <= LevelLibrary.Count && !_sections.ContainsKey(n)) { EnsureBuilt(n); return; }
            }
            if (focus - Behind >= 1 && !_sections.ContainsKey(focus - Behind)) { EnsureBuilt(focus - Behind); return; }
            // Tear down far sections, keep the corridor hysteresis for route streaming.
            List<int> trim = null;
            // Trimming keeps focus-2 to focus+4, one level wider than the built corridor, so
            // moving focus back and forth by one does not rebuild sections. Keys are collected
            // first because the dictionary cannot change while it is enumerated.
            foreach (var k in _sections.Keys)
                if (k < focus - Behind - 1 || k > focus + Ahead + 1)
                    (trim ?? (trim = new List<int>())).Add(k);
            if (trim != null)
                foreach (var k in trim)
                {
                    var s = _sections[k];
                    // Only the transform map is cleared for the level's platforms; their route
                    // indices stay valid, and RouteTransform returns null for them until the level
                    // is rebuilt.
                    foreach (var p in LevelLibrary.Get(k).platforms) _routeT.Remove(p);
                    // Destroy is deferred by Unity to the end of the frame, but the section leaves
                    // the dictionary now, so it is neither stepped nor built twice.
                    Object.Destroy(s.root.gameObject);
                    _sections.Remove(k);
                }
        }

        /// <summary>
        /// Removes all built geometry. Route, route indices, focus, clock and wind state are left
        /// as they are, so sections can be rebuilt without calling Init again.
        /// </summary>
        public void Clear()
        {
            foreach (var s in _sections.Values) Object.Destroy(s.root.gameObject);
            _sections.Clear(); _routeT.Clear();
        }

        /// <summary>
        /// Every hazard in the simulated corridor, not only the currently focused level.
        /// </summary>
        public IEnumerable<Hazard> ActiveHazards()
        {
            // Iterated lazily, so it reflects the sections present when the caller enumerates,
            // using the same corridor Tick simulates.
            foreach (var s in _sections.Values)
                if (s.level >= focus - Behind && s.level <= focus + Ahead)
                    foreach (var h in s.hazards) yield return h;
        }

        /// <summary>
        /// Pendulum swings, sinks reset, belt phase restarts, tilt leaves its player
        /// behind. A death puts every instrument around the level back where it began.
        /// </summary>
        public void ResetAttempt(int level)
        {
            // Resets only the given level and its direct neighbours, a narrower range than the
            // simulated corridor; missing sections are skipped.
            for (int n = level - 1; n <= level + 1; n++)
                if (_sections.TryGetValue(n, out var s))
                {
                    // The Unity truth test skips components that have been destroyed.
                    foreach (var m in s.motions) if (m) m.ResetState();
                    foreach (var h in s.hazards) if (h) h.ResetState();
                }
            // Clears the gust state right away so the restart does not show a leftover wind
            // warning; it is recomputed in the next Tick.
            gust = Gust.Idle;
            // So casts made before the next Tick see platforms at their reset poses.
            Physics.SyncTransforms();
        }

        /// <summary>The route index of the segment a collider belongs to, or -1.</summary>
        public int RouteIndexOf(Collider c)
        {
            if (!c) return -1;
            // Searches the collider's own object and its ancestors for the marker BuildSection put
            // on the route platform's root, so any part of a compound platform maps to its
            // segment.
            var m = c.GetComponentInParent<RouteMarker>();
            return m ? m.index : -1;
        }

        /// <summary>
        /// Returns null when the index is outside the route or when that segment's section is not
        /// built.
        /// </summary>
        public Transform RouteTransform(int i)
        {
            return i >= 0 && i < Route.Count && _routeT.TryGetValue(Route[i], out var t) ? t : null;
        }
        /// <summary>
        /// Works for any level, built or not, once Init has run; -1 for platforms that are not on
        /// the route.
        /// </summary>
        public int RouteIndex(PlatformDef p) => _routeIndex.TryGetValue(p, out var i) ? i : -1;

        /// <summary>
        /// Finds the route point a given horizontal distance ahead of p. The start is the route
        /// segment whose top is horizontally nearest p among levels focus-1 to focus+1; the walk
        /// then follows straight lines between successive route tops in the XZ plane. Returns false
        /// without a route, with no candidate, or when the nearest segment is the last one.
        /// </summary>
        public bool AlongRoute(Vector3 p, float metres, out Vector3 point, out Vector3 dir)
        {
            // Defaults for every false return: point stays at p, dir faces world forward.
            point = p; dir = Vector3.forward;
            if (Route == null || Route.Count < 2) return false;
            int best = -1; float d2 = float.MaxValue;
            for (int i = 0; i < Route.Count; i++)
            {
                var r = Route[i];
                // Only route segments near the focused level are considered, so a distant part of
                // the route that passes nearby cannot be picked.
                if (r.level < focus - 1 || r.level > focus + 1) continue;
                // Height is ignored, so a segment directly above or below counts as close.
                float d = new Vector3(r.top.x - p.x, 0, r.top.z - p.z).sqrMagnitude;
                if (d < d2) { d2 = d; best = i; }
            }
            if (best < 0) return false;
            float left = metres;
            Vector3 cur = Route[best].top;
            // Example: nearest top at (0, 0), next at (0, 4), then (3, 4), metres 6. The first
            // span is 4, so 2 remain; the second span is 3, which covers 2, so dir is +x and point
            // is (2, 0, 4).
            for (int i = best + 1; i < Route.Count; i++)
            {
                Vector3 to = Route[i].top;
                Vector3 span = new Vector3(to.x - cur.x, 0, to.z - cur.z);
                // On the last span the walk stops even if metres run past the route, so the point
                // is clamped to the final top.
                if (span.magnitude >= left || i == Route.Count - 1)
                {
                    // Spans shorter than 0.1 keep the previous direction instead of normalising a
                    // near-zero vector.
                    dir = span.sqrMagnitude > .01f ? span.normalized : dir;
                    point = cur + dir * Mathf.Min(left, span.magnitude);
                    // The point is flattened to height 0; callers get a ground position, not the
                    // platform height.
                    point.y = 0;
                    return true;
                }
                left -= span.magnitude; cur = to;
            }
            return false;
        }

        /// <summary>Distance to the nearest platform edge around the focus, and the direction away from it.</summary>
        public float NearestPlatform(Vector3 p, out Vector3 away)
        {
            // Returns float.MaxValue with a zero away vector when no level in range has platforms.
            float best = float.MaxValue;
            away = Vector3.zero;
            // Scans the focused level, the one behind and two ahead, directly from the
            // definitions, so unbuilt levels count too.
            for (int n = focus - 1; n <= focus + 2; n++)
            {
                if (n < 1 || n > LevelLibrary.Count) continue;
                foreach (var pl in LevelLibrary.Get(n).platforms)
                {
                    Vector3 d = new Vector3(p.x - pl.top.x, 0, p.z - pl.top.z);
                    // Approximates the edge as a circle of radius 0.6 times the larger side, so
                    // the result goes negative inside. Example: a 4 by 2 platform whose top is 5
                    // away gives 5 - 2.4 = 2.6.
                    float r = d.magnitude - Mathf.Max(pl.size.x, pl.size.y) * 0.6f;
                    // away points horizontally from the platform's top to p; it is zero when p is
                    // directly above the top.
                    if (r < best) { best = r; away = d.normalized; }
                }
            }
            return best;
        }

        // BUILD

        Section BuildSection(LevelDef l)
        {
            // Builds the whole level under one root: platforms first, then obstacles, then
            // scenery, all drawing from one generator, so the order of these steps fixes the
            // random choices.
            var s = new Section { level = l.number };
            s.root = new GameObject($"Level {l.number:000} {l.name}").transform;
            // Parented without keeping world position, so definitions' coordinates are local to
            // this object.
            s.root.SetParent(transform, false);
            // Seed from the level number: level 3 uses 100, so every build of level 3 draws the
            // same numbers.
            var rng = new System.Random(l.number * 31 + 7);
            for (int i = 0; i < l.platforms.Count; i++)
            {
                var p = l.platforms[i];
                var go = BuildPlatform(p, s, rng);
                // Only route platforms get a marker and a transform entry; the marker's index is
                // -1 if Init has not mapped this platform.
                if (p.route)
                {
                    go.AddComponent<RouteMarker>().index = RouteIndex(p);
                    _routeT[p] = go.transform;
                }
            }
            foreach (var ob in l.obstacles)
            {
                // Wind becomes visible poles and flags plus a definition for TickWind; it gets no
                // Hazard component.
                if (ob.kind == OKind.Wind)
                {
                    s.winds.Add(ob);
                    BuildWindMarkers(ob, s.root);
                    continue;
                }
                var go = new GameObject(ob.kind.ToString());
                go.transform.SetParent(s.root, false);
                // Hazards are placed at the obstacle position and turned about Y only.
                go.transform.SetPositionAndRotation(ob.pos, Quaternion.Euler(0, ob.yaw, 0));
                Hazard h;
                switch (ob.kind)
                {
                    case OKind.Sweeper: h = go.AddComponent<SweeperHazard>(); break;
                    case OKind.Pendulum: h = go.AddComponent<PendulumHazard>(); break;
                    case OKind.Piston: h = go.AddComponent<PistonHazard>(); break;
                    case OKind.Roller: h = go.AddComponent<RollerHazard>(); break;
                    case OKind.Hand: h = go.AddComponent<HandHazard>(); break;
                    // Any obstacle kind not listed above becomes a dropper.
                    default: h = go.AddComponent<DropperHazard>(); break;
                }
                // def must be set before Build, which builds the hazard from it.
                h.def = ob;
                h.Build();
                // A zero-length step poses the hazard at the current clock, so a section built
                // mid-course appears in phase with the rest.
                h.Step(clock, 0);
                s.hazards.Add(h);
            }
            // Scenery runs after all platforms so it draws from the generator last and cannot
            // shift platform randomness.
            Scenery(l, s.root, rng);
            return s;
        }

        /// <summary>
        /// The returned object's origin is the platform's top surface centre; every part hangs
        /// below it by offsets of th. Returns the root that motions move, and keeps one collider
        /// object, col, that carries the platform's tag.
        /// </summary>
        GameObject BuildPlatform(PlatformDef p, Section s, System.Random rng)
        {
            var go = new GameObject(p.kind.ToString());
            go.transform.SetParent(s.root, false);
            go.transform.SetPositionAndRotation(p.top, Quaternion.Euler(0, p.yaw, 0));
            PlatformTag tag; PlatformMotion mo;
            float th = p.Thickness;
            // Footprint of size.x by size.y with the definition's thickness as height.
            Vector3 box = new Vector3(p.size.x, th, p.size.y);
            // Bob is left out, so bobbing platforms count as fixed here and still get pillars or
            // beams.
            bool moves = p.motion is PMotion.Linear or PMotion.Circle or PMotion.Swing or PMotion.Spin or PMotion.Tilt or PMotion.Vanish;
            // Each case below must assign col; the tag step after the switch uses it.
            GameObject col = null;

            switch (p.kind)
            {
                case PKind.Crumble:
                case PKind.Slab:
                case PKind.Start:
                case PKind.Finish:
                    {
                        // Materials are ordered top face first, side faces second; Part uses the
                        // first only when the mesh has more than one submesh.
                        var mats = p.kind == PKind.Crumble
                            ? new[] { Mats.Crumble, Mats.Crumble }
                            : p.kind == PKind.Start
                                ? new[] { Mats.ConcreteStart, Mats.ConcreteSide }
                                : new[] { Mats.ConcreteTop, Mats.ConcreteSide };
                        // Offset down by half the thickness so the box's upper face sits at the
                        // platform's top.
                        col = Part(go.transform, "Top",
                            MeshFactory.RoundedBox(box, 0.07f),
                            mats, new Vector3(0, -th / 2, 0));
                        AddBox(col, box);
                        // Only platforms that stay put get a column.
                        if (!moves) Pillar(go.transform, p, th, p.kind == PKind.Crumble);
                        // Crumbling platforms get no trim strips.
                        if (p.kind != PKind.Crumble) Trim(go.transform, p);
                        if (p.kind == PKind.Start) CheckpointGate(go.transform, p);
                        if (p.kind == PKind.Finish) FinaleGate(go.transform, p);

                        // Only slabs, and only on about 35% of them, draw rebar; the draw is taken
                        // only for slabs, so other kinds do not consume this number.
                        if (p.kind == PKind.Slab && rng.NextDouble() < 0.35)
                            Rebar(go.transform, p, rng);
                        break;
                    }

                case PKind.Round:
                case PKind.Pipe:
                    {
                        float rr = p.size.x * .5f;
                        var mats = p.kind == PKind.Pipe
                            ? new[] { Mats.RustTop, Mats.MetalSide }
                            : new[] { Mats.ConcreteTop, Mats.ConcreteSide };
                        // Length top.y + 7 takes the column from the top surface down to local
                        // height -7.
                        float len = p.top.y + 7f;       // down to the water, everywhere
                        col = Part(go.transform, "Column",
                            MeshFactory.Cylinder(rr, len, 28, 1, p.kind == PKind.Pipe ? .03f : .06f),
                            mats, new Vector3(0, -len / 2, 0));
                        // One capsule covers the whole column; its height is at least the
                        // diameter, since a capsule cannot be shorter than its two end caps, and
                        // direction 1 is the Y axis.
                        var cap = col.AddComponent<CapsuleCollider>();
                        cap.radius = rr; cap.height = Mathf.Max(len, 2 * rr); cap.direction = 1;
                        // Capsule platforms need the tag added here, since AddBox is not used.
                        col.AddComponent<PlatformTag>();
                        // The cap rim, so the eye gets the top's true edge.
                        Part(go.transform, "Ring",
                            MeshFactory.Cylinder(rr + .04f, .06f, 28, 1, 0),
                            new[] { Mats.Trim, Mats.Trim }, new Vector3(0, -.05f, 0));
                        break;
                    }

                case PKind.Grate:
                case PKind.Barge:
                case PKind.Swing:
                    {
                        // Deck material follows kind: rusted for barges, wood for swings, metal
                        // for grates.
                        col = Part(go.transform, "Deck", MeshFactory.RoundedBox(box, 0.04f),
                            new[] { p.kind == PKind.Barge ? Mats.RustTop : (p.kind == PKind.Swing ? Mats.WoodTop : Mats.MetalTop), Mats.MetalSide },
                            new Vector3(0, -th / 2, 0));
                        AddBox(col, box);
                        Trim(go.transform, p);
                        // Supports depend on kind and motion: barges get pontoons, swings get
                        // chains up to a frame, fixed decks a beam, and other moving decks two
                        // hanging chains.
                        if (p.kind == PKind.Barge)
                            for (int side = -1; side <= 1; side += 2)
                                Part(go.transform, "Pontoon", MeshFactory.Cylinder(.32f, p.size.y * .9f, 16, 1, .02f),
                                    new[] { Mats.Buoy, Mats.Buoy },
                                    new Vector3(side * p.size.x * .32f, -th - .15f, 0)).transform.localRotation = Quaternion.Euler(90, 0, 0);
                        else if (p.kind == PKind.Swing)
                        {
                            // chains up to a frame high above
                            float h = p.offset.y;
                            // Two chains at 45% of the width either side, each offset.y long and
                            // centred halfway up, reaching the frame's beam.
                            for (int side = -1; side <= 1; side += 2)
                                Part(go.transform, "Chain", MeshFactory.Cylinder(.04f, h, 6, 4, 0),
                                    new[] { Mats.Rebar, Mats.Rebar },
                                    new Vector3(side * p.size.x * .45f, h / 2, 0));
                            // The frame goes under the section root, not the deck, so it stays
                            // still while the deck swings.
                            SwingFrame(s.root, p);
                        }
                        else if (!moves)
                        {
                            // a single beam down to the water
                            float len = p.top.y - th + 7f;
                            // The beam starts below the deck and runs down to local height -7.
                            var post = Part(go.transform, "Beam",
                                MeshFactory.RoundedBox(new Vector3(.38f, len, .38f), .03f),
                                new[] { Mats.MetalSide, Mats.MetalSide }, new Vector3(0, -th - len / 2, 0));
                            // Posts carry box colliders too, so the player can collide with them.
                            AddBox(post, new Vector3(.38f, len, .38f));
                        }
                        else for (int side = -1; side <= 1; side += 2)
                            Part(go.transform, "Chain", MeshFactory.Cylinder(.035f, 14, 6, 4, 0),
                                new[] { Mats.Rebar, Mats.Rebar }, new Vector3(side * p.size.x * .42f, 7, 0));
                        break;
                    }

                case PKind.Beam:
                    {
                        col = Part(go.transform, "Girder", MeshFactory.RoundedBox(box, 0.04f),
                            new[] { Mats.RustTop, Mats.MetalSide }, new Vector3(0, -th / 2, 0));
                        AddBox(col, box);
                        // twin legs down to the water
                        for (int side = -1; side <= 1; side += 2)
                        {
                            // Each leg runs from under the girder down to local height -7; legs
                            // sit 0.3 in from each end along the girder's length.
                            float h = p.top.y - th + 7f;
                            AddBox(Part(go.transform, "Post", MeshFactory.RoundedBox(new Vector3(.3f, h, .3f), .03f),
                                new[] { Mats.MetalSide, Mats.MetalSide },
                                new Vector3(0, -th - h / 2, side * (p.size.y * .5f - .3f))), new Vector3(.3f, h, .3f));
                        }
                        break;
                    }

                case PKind.Raft:
                case PKind.Sink:
                    {
                        // About 0.42 wide per plank, at least three. Example: width 2.5 gives
                        // 5.95, rounded to 6 planks of about 0.417 each.
                        int planks = Mathf.Max(3, Mathf.RoundToInt(p.size.x / .42f));
                        float pw = p.size.x / planks;
                        for (int i = 0; i < planks; i++)
                        {
                            // Centres each plank in its slot; planks are drawn at 94% width with
                            // random length and offset, so gaps vary.
                            float x = -p.size.x / 2 + pw * (i + .5f);
                            var plank = Part(go.transform, "Plank",
                                MeshFactory.RoundedBox(new Vector3(pw * .94f, .12f, p.size.y * (.92f + (float)rng.NextDouble() * .12f)), .03f),
                                new[] { Mats.WoodTop, Mats.WoodSide },
                                new Vector3(x, -.06f, ((float)rng.NextDouble() - .5f) * .1f));
                            // A small random turn of up to 1.5 degrees either way.
                            plank.transform.localRotation = Quaternion.Euler(0, ((float)rng.NextDouble() - .5f) * 3f, 0);
                        }
                        // cross battens
                        for (int end = -1; end <= 1; end += 2)
                            Part(go.transform, "Cross", MeshFactory.RoundedBox(new Vector3(p.size.x, .16f, .22f), .03f),
                                new[] { Mats.WoodSide, Mats.WoodSide }, new Vector3(0, -.2f, end * (p.size.y * .32f)));
                        // Planks carry no colliders; one plain box on its own object stands in for
                        // the whole raft.
                        col = new GameObject("Collider");
                        col.transform.SetParent(go.transform, false);
                        col.transform.localPosition = new Vector3(0, -th / 2, 0);
                        AddBox(col, box);
                        break;
                    }

                case PKind.Buoy:
                    {
                        float r = p.size.x * .5f;
                        col = Part(go.transform, "Drum", MeshFactory.Cylinder(r, th, 24, 1, .05f),
                            new[] { Mats.Buoy, Mats.Buoy }, new Vector3(0, -th / 2, 0));
                        var cap = col.AddComponent<CapsuleCollider>();
                        // Height at least the diameter, as for the round columns.
                        cap.radius = r; cap.height = Mathf.Max(th, 2 * r); cap.direction = 1;
                        col.AddComponent<PlatformTag>();
                        break;
                    }

                case PKind.Container:
                    {
                        // One random draw picks between two container colours.
                        var mat = rng.NextDouble() < .5 ? Mats.Container1 : Mats.Container2;
                        col = Part(go.transform, "Container", MeshFactory.RoundedBox(box, 0.05f),
                            new[] { mat, mat }, new Vector3(0, -th / 2, 0));
                        AddBox(col, box);
                        break;
                    }

                case PKind.Conveyor:
                    col = Part(go.transform, "Belt", MeshFactory.RoundedBox(box, .08f),
                        new[] { Mats.Belt, Mats.MetalSide }, new Vector3(0, -th / 2, 0));
                    AddBox(col, box);
                    // the belt's own supports
                    Pillar(go.transform, p, th, false);
                    // ConveyorVisual builds from the definition after the belt and pillar exist.
                    go.AddComponent<ConveyorVisual>().Build(p);
                    break;

                case PKind.Bounce:
                    // A larger corner radius than other plates.
                    col = Part(go.transform, "Pad", MeshFactory.RoundedBox(box, .15f),
                        new[] { Mats.Bouncy, Mats.MetalSide }, new Vector3(0, -th / 2, 0));
                    // Springs sit at the four corners at 30% of the size from centre: i % 2 gives
                    // x, i / 2 gives z.
                    AddBox(col, box);
                    // four springs along the pad's span
                    for (int i = 0; i < 4; i++)
                        Part(go.transform, "Spring", MeshFactory.Cylinder(.12f, .6f, 10, 1, 0), new[] { Mats.Rebar, Mats.Rebar },
                            new Vector3((i % 2 - .5f) * p.size.x * .6f, -th - .3f, (i / 2 - .5f) * p.size.y * .6f));
                    // The pillar is measured from below the springs, so it starts 0.6 lower than
                    // the plate bottom.
                    Pillar(go.transform, p, th + .6f, false);
                    break;

                case PKind.Tilt:
                    col = Part(go.transform, "Plate", MeshFactory.RoundedBox(box, .05f),
                        new[] { Mats.MetalTop, Mats.MetalSide }, new Vector3(0, -th / 2, 0));
                    AddBox(col, box);
                    // The pivot is placed under the section root in world space, so it does not
                    // tilt with the plate; it reaches from below the plate to local height -7.
                    Trim(go.transform, p);
                    // pivot housing under the plate
                    Part(s.root, "Pivot", MeshFactory.Cylinder(.25f, p.top.y + 7f, 12, 1, 0), new[] { Mats.MetalSide, Mats.MetalSide },
                        Vector3.zero).transform.position = p.top + Vector3.down * ((p.top.y + 7f) / 2 + th);
                    break;

                case PKind.Slick:
                    col = Part(go.transform, "Tiles", MeshFactory.RoundedBox(box, .06f),
                        new[] { Mats.SlickMat, Mats.ConcreteSide }, new Vector3(0, -th / 2, 0));
                    AddBox(col, box);
                    Pillar(go.transform, p, th, false);
                    break;

                case PKind.Vanish:
                    col = Part(go.transform, "Panel", MeshFactory.RoundedBox(box, .04f),
                        new[] { Mats.Ghost, Mats.Ghost }, new Vector3(0, -th / 2, 0));
                    // Vanishing panels get no support at all.
                    AddBox(col, box);
                    break;

                case PKind.Disk:
                    {
                        // mesh collider so the rim is honest about its circle
                        float r = p.size.x * .5f;
                        col = Part(go.transform, "Disk", MeshFactory.Cylinder(r, th, 40, 1, .05f),
                            new[] { Mats.MetalTop, Mats.MetalSide }, new Vector3(0, -th / 2, 0));
                        // A convex mesh collider follows the disk's circular edge, where a box
                        // would stick out at its corners.
                        var mc = col.AddComponent<MeshCollider>();
                        // A second mesh is built with the same arguments for collision.
                        mc.sharedMesh = MeshFactory.Cylinder(r, th, 40, 1, .05f);
                        mc.convex = true;
                        col.AddComponent<PlatformTag>();
                        // Four spokes 45 degrees apart; each spans the full diameter, so they form
                        // an eight-armed star.
                        for (int spoke = 0; spoke < 4; spoke++)
                            Part(go.transform, "Spoke", MeshFactory.RoundedBox(new Vector3(.18f, .02f, r * 1.9f), .01f),
                                new[] { Mats.Trim, Mats.Trim }, new Vector3(0, .005f, 0)).transform.localRotation = Quaternion.Euler(0, spoke * 45, 0);
                        // Placed under the section root like the tilt pivot, so the axle does not
                        // spin with the disk.
                        Part(s.root, "Axle", MeshFactory.Cylinder(.4f, p.top.y + 7f, 14, 1, 0), new[] { Mats.MetalSide, Mats.MetalSide }, Vector3.zero)
                            .transform.position = p.top + Vector3.down * ((p.top.y + 7f) / 2 + th);
                        break;
                    }

                default:
                    // Unlisted kinds fall back to a plain concrete slab.
                    col = Part(go.transform, "Top", MeshFactory.RoundedBox(box, 0.07f),
                        new[] { Mats.ConcreteTop, Mats.ConcreteSide }, new Vector3(0, -th / 2, 0));
                    AddBox(col, box);
                    break;
            }

            // The checkpoint/finish flag lives on the collider object, so a hit
            // finds it directly.
            tag = col.GetComponent<PlatformTag>() ?? col.AddComponent<PlatformTag>();
            // Every platform's collider object carries the definition, whether its tag came from
            // AddBox or was added here.
            tag.def = p;
            // Start platforms record their level as the checkpoint.
            if (p.kind == PKind.Start) tag.checkpoint = p.level;
            if (p.kind == PKind.Finish) tag.finish = true;

            mo = null;
            switch (p.motion)
            {
                // Linear moves by offset over period; Circle uses offset.x as radius.
                case PMotion.Linear: var lm = go.AddComponent<LinearMotion>(); lm.offset = p.offset; lm.period = p.period; mo = lm; break;
                case PMotion.Circle: var cm = go.AddComponent<CircleMotion>(); cm.radius = p.offset.x; cm.period = p.period; mo = cm; break;
                // A non-positive offset.x falls back to a 0.08 bob.
                case PMotion.Bob: var bm = go.AddComponent<BobMotion>(); bm.amp = p.offset.x > 0 ? p.offset.x : .08f; bm.period = p.period; mo = bm; break;
                case PMotion.Swing: mo = go.AddComponent<SwingMotion>(); break;
                case PMotion.Spin: mo = go.AddComponent<SpinMotion>(); break;
                // Tilt, sink and crumble need the player reference set by Init.
                case PMotion.Tilt: var tm = go.AddComponent<TiltMotion>(); tm.player = _player; mo = tm; break;
                case PMotion.Vanish: mo = go.AddComponent<VanishMotion>(); break;
            }
            // Sink and crumble are chosen by kind, not motion, and take the place of any motion
            // set above in mo.
            if (p.kind == PKind.Sink) { var sk = go.AddComponent<SinkMotion>(); sk.player = _player; mo = sk; }
            if (p.kind == PKind.Crumble) { var cr = go.AddComponent<CrumbleMotion>(); cr.player = _player; mo = cr; }

            if (mo != null)
            {
                // Motion fields must be set before Init, and the zero-length Tick poses it at the
                // current clock, so a newly built section joins the cycle in phase.
                mo.def = p; mo.phase = p.phase;
                mo.Init(); mo.Tick(0, clock);
                // Only the motion in mo is added to the section, and only those are ticked.
                s.motions.Add(mo);
                // Moving platforms get a kinematic Rigidbody so physics treats their colliders as
                // moved bodies rather than static ones.
                var rb = go.AddComponent<Rigidbody>(); rb.isKinematic = true;
            }
            return go;
        }

        /// <summary>
        /// Creates a child mesh object at a local position. With one submesh only mats[1], the side
        /// material, is used; with more, the whole array.
        /// </summary>
        static GameObject Part(Transform parent, string name, Mesh mesh, Material[] mats, Vector3 localPos)
        {
            var g = new GameObject(name);
            g.transform.SetParent(parent, false);
            g.transform.localPosition = localPos;
            g.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = g.AddComponent<MeshRenderer>();
            // Callers always pass at least two materials, so mats[1] exists.
            mr.sharedMaterials = mesh.subMeshCount > 1 ? mats : new[] { mats[1] };
            return g;
        }

        /// <summary>
        /// Adds a box sized in the object's local space and a tag with default fields.
        /// </summary>
        static void AddBox(GameObject go, Vector3 size)
        {
            go.AddComponent<BoxCollider>().size = size;
            go.AddComponent<PlatformTag>();
        }

        /// <summary>
        /// A support block half the platform's width and depth, at least 0.6 each way, running from
        /// under the plate to local height -7. A stump is 55% of that height and set 0.25 lower,
        /// leaving a gap under the plate.
        /// </summary>
        static void Pillar(Transform root, PlatformDef p, float th, bool stump)
        {
            float h = p.top.y - th + 7f;
            // Example: top.y 5, th 0.5 gives h 11.5; a stump is 6.325 tall.
            var size = new Vector3(Mathf.Max(.6f, p.size.x * .5f), h * (stump ? .55f : 1), Mathf.Max(.6f, p.size.y * .5f));
            var col = Part(root, "Pillar", MeshFactory.RoundedBox(size, .05f),
                new[] { Mats.ConcreteSide, Mats.ConcreteSide }, new Vector3(0, -th - size.y / 2 - (stump ? .25f : 0), 0));
            AddBox(col, size);
            // Pillars are tagged safe.
            col.GetComponent<PlatformTag>().safe = true;
            // Moves the stump out of the platform root into the section root, keeping its world
            // pose, so anything done to the platform object leaves it behind.
            if (stump) col.transform.SetParent(root.parent, true); // crumbling stumps keep their shape when the plate goes
        }

        static void Trim(Transform root, PlatformDef p)
        {
            // Round platforms get no trim.
            if (p.Round) return;
            float w = p.size.x * .5f, l = p.size.y * .5f;
            // Four thin strips set 0.06 in from each edge and 0.005 above the top.
            Part(root, "TrimF", MeshFactory.RoundedBox(new Vector3(p.size.x, .03f, .1f), .01f),
                new[] { Mats.Trim, Mats.Trim }, new Vector3(0, .005f, l - .06f));
            Part(root, "TrimB", MeshFactory.RoundedBox(new Vector3(p.size.x, .03f, .1f), .01f),
                new[] { Mats.Trim, Mats.Trim }, new Vector3(0, .005f, -l + .06f));
            Part(root, "TrimL", MeshFactory.RoundedBox(new Vector3(.1f, .03f, p.size.y), .01f),
                new[] { Mats.Trim, Mats.Trim }, new Vector3(-w + .06f, .005f, 0));
            Part(root, "TrimR", MeshFactory.RoundedBox(new Vector3(.1f, .03f, p.size.y), .01f),
                new[] { Mats.Trim, Mats.Trim }, new Vector3(w - .06f, .005f, 0));
        }

        static void Rebar(Transform parent, PlatformDef p, System.Random rng)
        {
            // One or two bars, since the upper bound is exclusive.
            int n = rng.Next(1, 3);
            for (int i = 0; i < n; i++)
            {
                float x = ((float)rng.NextDouble() - .5f) * p.size.x * .9f;
                // Each bar sits on the front or back edge, picked at random.
                float z = (rng.NextDouble() < .5 ? -1 : 1) * p.size.y * .5f;
                var r = Part(parent, "Rebar", MeshFactory.Cylinder(.018f, .5f + (float)rng.NextDouble() * .6f, 5, 4, 0),
                    new[] { Mats.Rebar, Mats.Rebar }, new Vector3(x, -p.Thickness * .5f, z));
                // Tilted 30 to 100 degrees around X, away from the platform on either edge, with
                // up to 20 degrees of random sideways lean.
                r.transform.localRotation = Quaternion.Euler((float)(rng.NextDouble() * 70 + 30) * (z > 0 ? 1 : -1), 0,
                    ((float)rng.NextDouble() - .5f) * 40);
            }
        }

        static void CheckpointGate(Transform root, PlatformDef p)
        {
            // The gate spans 86% of the width and stands 42% of the depth behind centre.
            float w = p.size.x * .86f, z = -p.size.y * .42f;
            for (int side = -1; side <= 1; side += 2)
                Part(root, "Post", MeshFactory.RoundedBox(new Vector3(.25f, 3.2f, .25f), .04f),
                    new[] { Mats.Finish, Mats.Finish }, new Vector3(side * w / 2, 1.6f, z));
            Part(root, "Beam", MeshFactory.RoundedBox(new Vector3(w + .4f, .55f, .25f), .04f),
                new[] { Mats.Finish, Mats.Finish }, new Vector3(0, 3.3f, z));
            Part(root, "Glow", MeshFactory.RoundedBox(new Vector3(w - .2f, .06f, .27f), .02f),
                new[] { Mats.GateGlow, Mats.GateGlow }, new Vector3(0, 3.0f, z));

            var sign = new GameObject("Sign", typeof(Canvas));
            sign.transform.SetParent(root, false);
            sign.transform.localPosition = new Vector3(0, 3.3f, z - .14f);
            sign.transform.localRotation = Quaternion.identity;
            // Scale 0.01 maps canvas pixels to world units: a sizeDelta of w * 100 is w units
            // wide, and 55 pixels is 0.55 high.
            sign.transform.localScale = Vector3.one * .01f;
            var cv = sign.GetComponent<Canvas>();
            cv.renderMode = RenderMode.WorldSpace;
            ((RectTransform)sign.transform).sizeDelta = new Vector2(w * 100, 55);
            // Prints the level number padded to three digits, so level 7 reads 007.
            var lab = UIKit.Label(sign.transform, $"{p.level:000}", 46, UIKit.Title, new Color(.95f, .92f, .8f), TextAnchor.MiddleCenter);
            lab.fontStyle = FontStyle.Bold;

            // the gate glows so the eye finds the way home
            var light = new GameObject("Light");
            // A point light 0.6 in front of the gate line, with no shadows.
            light.transform.SetParent(root, false);
            light.transform.localPosition = new Vector3(0, 2.6f, z + .6f);
            var l = light.AddComponent<Light>();
            l.type = LightType.Point; l.range = 9; l.intensity = 1.8f; l.color = new Color(.6f, 1f, .85f);
            l.shadows = LightShadows.None;
        }

        static void FinaleGate(Transform root, PlatformDef p)
        {
            // The finale gate spans 80% of the width, 30% of the depth ahead of centre, and stands
            // 7 tall.
            float w = p.size.x * .8f;
            for (int side = -1; side <= 1; side += 2)
                Part(root, "GatePost", MeshFactory.RoundedBox(new Vector3(.5f, 7, .5f), .06f),
                    new[] { Mats.Finish, Mats.Finish }, new Vector3(side * w / 2, 3.5f, p.size.y * .3f));
            Part(root, "GateTop", MeshFactory.RoundedBox(new Vector3(w + 1, .6f, .6f), .06f),
                new[] { Mats.Finish, Mats.Finish }, new Vector3(0, 7f, p.size.y * .3f));
            var lamp = Part(root, "Lantern", MeshFactory.RoundedBox(new Vector3(.5f, .7f, .5f), .1f),
                new[] { Mats.Lamp, Mats.Lamp }, new Vector3(0, 5.8f, p.size.y * .3f));
            var light = new GameObject("LanternLight");
            // The light is a child of the lantern so it sits at the lantern's centre.
            light.transform.SetParent(lamp.transform, false);
            var l = light.AddComponent<Light>();
            l.type = LightType.Point; l.range = 18; l.intensity = 4; l.color = new Color(1, .72f, .42f);
            l.shadows = LightShadows.None;
            // Flicker drives the lantern light.
            light.AddComponent<Flicker>();
        }

        /// <summary>
        /// Builds a fixed frame, in world space under the given parent, at offset.y above the
        /// swing's top.
        /// </summary>
        static void SwingFrame(Transform parent, PlatformDef p)
        {
            float h = p.offset.y;
            Vector3 top = p.top + Vector3.up * h;
            // Across the route, not along it: the deck swings across your course.
            Vector3 dir = Quaternion.Euler(0, p.yaw, 0) * Vector3.right;
            // The frame reaches 1.2 beyond each side of the deck.
            float half = p.size.x * .5f + 1.2f;
            Part(parent, "SwingBeam", MeshFactory.RoundedBox(new Vector3(half * 2 + .4f, .35f, .35f), .04f),
                new[] { Mats.MetalSide, Mats.MetalSide }, Vector3.zero).transform.SetPositionAndRotation(top, Quaternion.Euler(0, p.yaw, 0));
            for (int side = -1; side <= 1; side += 2)
            {
                // Each leg runs from the beam height down to height -7.
                float legH = top.y + 7f;
                Part(parent, "SwingPost", MeshFactory.RoundedBox(new Vector3(.35f, legH, .35f), .04f),
                    new[] { Mats.MetalSide, Mats.MetalSide }, Vector3.zero).transform
                    .SetPositionAndRotation(top + dir * side * half + Vector3.down * (legH / 2), Quaternion.Euler(0, p.yaw, 0));
            }
        }

        // A visible flag so the section's air can be read from the route.
        static void BuildWindMarkers(ObstacleDef w, Transform parent)
        {
            // Same direction formula as TickWind, so the flags point where the wind pushes.
            Vector3 dir = Quaternion.Euler(0, w.yaw + 90, 0) * Vector3.forward * Mathf.Sign(w.strength);
            Vector3 across = Quaternion.Euler(0, w.yaw, 0) * Vector3.forward;
            for (int side = -1; side <= 1; side += 2)
            {
                // Two poles across the wind, each 40% of size.z from centre, set back upwind by
                // 45% of size.x and placed at height 0.
                Vector3 at = w.pos + across * side * (w.size.z * .4f) - dir * (w.size.x * .45f);
                at.y = 0;
                var pole = Part(parent, "WindPole", MeshFactory.Cylinder(.06f, 9, 6, 1, 0), new[] { Mats.MetalSide, Mats.MetalSide },
                    Vector3.zero);
                // A 9-high pole centred 3.5 up runs from -1 to 8.
                pole.transform.position = at + Vector3.up * 3.5f;
                var flag = Part(parent, "Flag", MeshFactory.RoundedBox(new Vector3(1.6f, .8f, .03f), .01f),
                    new[] { Mats.HazardRed, Mats.HazardRed }, Vector3.zero);
                // The flag hangs near the pole top, 0.85 downwind, turned so its face is across
                // the wind's direction.
                flag.transform.position = at + Vector3.up * 7.4f + dir * .85f;
                flag.transform.rotation = Quaternion.LookRotation(Vector3.Cross(dir, Vector3.up), Vector3.up);
            }
        }

        // Props sit well away from the route.

        void Scenery(LevelDef l, Transform parent, System.Random rng)
        {
            float R() => (float)rng.NextDouble();
            // Needs at least one route platform in the level; every prop is anchored on one of
            // them.
            var anchors = l.platforms.FindAll(p => p.route);
            // Seven props are attempted; any that finds no clear spot after ten tries is skipped.
            for (int k = 0; k < 7; k++)
            {
                var a = anchors[rng.Next(anchors.Count)].top;
                Vector3 pos = default;
                bool placed = false;
                for (int tries = 0; tries < 10 && !placed; tries++)
                {
                    // A random direction at 12 to 34 units from the anchor's top.
                    pos = a + Quaternion.Euler(0, R() * 360f, 0) * Vector3.forward * (12f + R() * 22f);
                    placed = true;
                    // The spot must be over 9 units horizontally from every platform top in this
                    // level and both neighbours; 81 is 9 squared.
                    for (int nb = l.number - 1; nb <= l.number + 1 && placed; nb++)
                    {
                        if (nb < 1 || nb > LevelLibrary.Count) continue;
                        foreach (var pl in LevelLibrary.Get(nb).platforms)
                            if (new Vector2(pl.top.x - pos.x, pl.top.z - pos.z).sqrMagnitude < 81f) { placed = false; break; }
                    }
                }
                // A rejected prop still consumed random numbers, so the later draws stay fixed for
                // the level.
                if (!placed) continue;
                var go = new GameObject("Scenery");
                go.transform.SetParent(parent, false);
                // Props stand on height 0 with a random turn about Y.
                go.transform.SetPositionAndRotation(new Vector3(pos.x, 0, pos.z), Quaternion.Euler(0, R() * 360f, 0));
                ZoneProp(l.zone, go.transform, rng);
            }
        }

        /// <summary>
        /// Picks one of four variants from a single draw, and builds it from children of t whose
        /// layout depends on the zone; some zones share variants.
        /// </summary>
        static void ZoneProp(Zone z, Transform t, System.Random rng)
        {
            float R() => (float)rng.NextDouble();
            // Helper for one shadowless prop part using the same material on top and sides.
            GameObject M(Mesh mesh, Material mat, Vector3 pos, Vector3 rot)
            {
                var go = Part(t, "p", mesh, new[] { mat, mat }, pos);
                go.transform.localRotation = Quaternion.Euler(rot);
                go.GetComponent<MeshRenderer>().shadowCastingMode = ShadowCastingMode.Off;
                return go;
            }
            // pick is 0 to 3; zones with fewer variants map several picks to one.
            int pick = rng.Next(0, 4);
            switch (z)
            {
                case Zone.Docks:
                    // Containers lean by up to 10 degrees and settle 15 to 30 degrees on their
                    // side.
                    if (pick == 0) M(MeshFactory.RoundedBox(new Vector3(2.4f, 2.6f, 6f), .05f), R() < .5f ? Mats.Container1 : Mats.Container2,
                        new Vector3(0, .3f, 0), new Vector3(R() * 10, 0, 15 + R() * 15));
                    else if (pick == 1) for (int i = 0; i < 4; i++)
                            M(MeshFactory.Cylinder(.25f, 5, 10, 1), Mats.WoodSide, new Vector3(i * 1.6f, 1, R()), new Vector3(R() * 8, 0, R() * 8));
                    else if (pick == 2) M(MeshFactory.Cylinder(.8f, 1.2f, 18, 1, .05f), Mats.Buoy, new Vector3(0, .3f, 0), new Vector3(R() * 20, 0, R() * 20));
                    else
                    {
                        // A post with an arm, roughly a crane shape.
                        M(MeshFactory.RoundedBox(new Vector3(1, 14, 1), .05f), Mats.MetalSide, new Vector3(0, 5, 0), Vector3.zero);
                        M(MeshFactory.RoundedBox(new Vector3(9, .8f, .8f), .05f), Mats.MetalSide, new Vector3(3.5f, 11.5f, 0), Vector3.zero);
                    }
                    break;
                case Zone.Ruins:
                case Zone.Drowned:
                    // Picks 0 and 1 give a tilted broken column whose base sits 2 below the
                    // ground.
                    if (pick <= 1)
                    {
                        float h = 4 + R() * 8;
                        M(MeshFactory.RoundedBox(new Vector3(1.6f, h + 4, 1.6f), .06f), Mats.ConcreteSide, new Vector3(0, h / 2 - 2, 0), new Vector3(R() * 6, 0, R() * 6));
                    }
                    else if (pick == 2)
                    {
                        M(MeshFactory.RoundedBox(new Vector3(7, 6, .6f), .06f), Mats.ConcreteSide, new Vector3(0, 1.5f, 0), Vector3.zero);
                        M(MeshFactory.RoundedBox(new Vector3(.6f, 4, 4), .06f), Mats.ConcreteSide, new Vector3(3.2f, .5f, 2), Vector3.zero);
                    }
                    else
                    {
                        // Two pillars with a lintel across.
                        for (int side = -1; side <= 1; side += 2)
                            M(MeshFactory.RoundedBox(new Vector3(.9f, 9, .9f), .08f), Mats.ConcreteSide, new Vector3(side * 3, 2.5f, 0), Vector3.zero);
                        M(MeshFactory.RoundedBox(new Vector3(7.5f, 1.2f, 1), .08f), Mats.ConcreteSide, new Vector3(0, 7.2f, 0), Vector3.zero);
                    }
                    break;
                case Zone.Walkways:
                    // Picks 0 and 1 give a raised deck on four posts; others a hut on taller
                    // posts.
                    if (pick <= 1)
                    {
                        M(MeshFactory.RoundedBox(new Vector3(4, .25f, 4), .03f), Mats.WoodTop, new Vector3(0, 2.2f, 0), new Vector3(0, 0, R() * 12));
                        for (int i = 0; i < 4; i++)
                            M(MeshFactory.Cylinder(.15f, 6, 8, 1), Mats.WoodSide, new Vector3((i % 2 - .5f) * 3.4f, -.8f, (i / 2 - .5f) * 3.4f), Vector3.zero);
                    }
                    else
                    {
                        M(MeshFactory.RoundedBox(new Vector3(3, 2.4f, 3), .05f), Mats.WoodSide, new Vector3(0, 3.5f, 0), Vector3.zero);
                        for (int i = 0; i < 4; i++)
                            M(MeshFactory.Cylinder(.15f, 7, 8, 1), Mats.WoodSide, new Vector3((i % 2 - .5f) * 2.6f, 0, (i / 2 - .5f) * 2.6f), Vector3.zero);
                    }
                    break;
                case Zone.Maintenance:
                case Zone.Machinery:
                    // Rusted tanks and pipes for machinery zones.
                    if (pick == 0) M(MeshFactory.Cylinder(1.2f, 10, 20, .5f, .03f), Mats.MetalSide, new Vector3(0, .3f, 0), new Vector3(80, 0, 0));
                    else if (pick == 1) M(MeshFactory.Cylinder(2.5f, 6, 24, .5f, .1f), Mats.RustTop, new Vector3(0, 2, 0), Vector3.zero);
                    else if (pick == 2) M(MeshFactory.Cylinder(3, .4f, 24, .5f, .05f), Mats.RustTop, new Vector3(0, 3, 0), new Vector3(90, 0, 0));
                    else
                    {
                        M(MeshFactory.RoundedBox(new Vector3(1, 16, 1), .05f), Mats.MetalSide, new Vector3(0, 6, 0), Vector3.zero);
                        M(MeshFactory.RoundedBox(new Vector3(12, 1, 1), .05f), Mats.MetalSide, new Vector3(4, 13, 0), Vector3.zero);
                    }
                    break;
                case Zone.Facility:
                    // Three of four picks give a concrete block; the last a small warning cube.
                    if (pick <= 2)
                    {
                        float h = 6 + R() * 8;
                        M(MeshFactory.RoundedBox(new Vector3(8, h, 6), .1f), Mats.ConcreteSide, new Vector3(0, h / 2 - 2, 0), Vector3.zero);
                    }
                    else M(MeshFactory.RoundedBox(new Vector3(.3f, .3f, .3f), .05f), Mats.Warning, new Vector3(0, 4, 0), Vector3.zero);
                    break;
                // Any zone not listed above gets a striped pole.
                default: // Maw
                    {
                        // Heights 10 to 18, sunk 2 into the ground and tilted 18 to 28 degrees.
                        float h = 10 + R() * 8;
                        M(MeshFactory.Cylinder(.6f, h, 12, .5f), Mats.Stripe, new Vector3(0, h / 2 - 2, 0), new Vector3(0, 0, 18 + R() * 10));
                        break;
                    }
            }
        }
    }
}
