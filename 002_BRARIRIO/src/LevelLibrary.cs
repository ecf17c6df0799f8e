/*
 * Builds the game's fixed set of Count level definitions on first access, caches them, and serves
 * them by number, in order, or as one pooled platform list. Ensure walks the table from Defs in
 * order and runs each entry's builder callback on one shared CourseBuilder. It then tops up short
 * routes, adds the finale to the last level, collects the platforms, and computes a padded
 * bounding box for each level. The three accessors all call Ensure first, so the cache is filled
 * in that single pass and then reused. ZoneOf and ZoneName map level numbers to eight zones and
 * their display names without touching the cache.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BRARIRIO
{
    public static class LevelLibrary
    {
        /// <summary>
        /// Count sets the cache size, the build loop bound, the clamp range in Get and the
        /// last-level test in Ensure. Defs must supply at least this many entries, or defs[i]
        /// throws IndexOutOfRangeException during the build. ZoneOf sends every number above 88 to
        /// Maw, so raising Count would add the extra levels to that zone.
        /// </summary>
        public const int Count = 100;
        /// <summary>
        /// Cache indexed by level number minus one, so level 1 is at index 0. While it is null the
        /// levels have not been built, and Ensure uses exactly that as its signal to build.
        /// </summary>
        static LevelDef[] _levels;
        /// <summary>
        /// Every platform of every level, appended level by level in build order. During the build
        /// this same list is passed to RescueRafts, so each call sees the platforms of the current
        /// level and of every earlier level, but none from later ones.
        /// </summary>
        static List<PlatformDef> _all;

        /// <summary>
        /// The clamp keeps out-of-range numbers from throwing. Get(0) and Get(-5) both clamp to 1
        /// and read index 0. Get(150) clamps to 100 and reads index 99. Get(37) reads index 36. A
        /// caller asking for a level past the end therefore silently gets the last level.
        /// </summary>
        public static LevelDef Get(int n) { Ensure(); return _levels[Mathf.Clamp(n, 1, Count) - 1]; }
        /// <summary>
        /// Returns the cached array itself as an enumerable, in level order from 1 to Count. The
        /// LevelDef objects are the same instances Get hands out, so a caller that edits one
        /// changes what later lookups return.
        /// </summary>
        public static IEnumerable<LevelDef> All() { Ensure(); return _levels; }
        /// <summary>
        /// Gives the shared list instance, not a copy, holding the platforms of all levels in level
        /// order. Anything a caller adds to or removes from it stays in the cache.
        /// </summary>
        public static List<PlatformDef> AllPlatforms { get { Ensure(); return _all; } }

        /// <summary>
        /// Builds all levels in one loop, and each level depends on state left by earlier ones: the
        /// shared builder, and the growing platform list passed to RescueRafts. Levels therefore
        /// cannot be built one at a time or out of order without changing what RescueRafts sees.
        /// </summary>
        static void Ensure()
        {
            // Fast path once the cache exists. Every public accessor goes through here, so only
            // the first access pays for the build.
            if (_levels != null) return;

            // Defs returns (name, identity, builder) tuples, and the position in the array becomes
            // the level number. Moving an entry renumbers it, can move it into a different zone
            // through ZoneOf, and changes which entry is last and so gets the finale. Each builder
            // lambda is an Action, so whatever its chain of calls returns at the end is discarded.
            // A new array is created on every call to Defs, but the guard above means Ensure calls
            // it only once.
            var defs = Defs();
            // _levels is assigned here, before the loop fills it, so the guard above already sees
            // a non-null cache while this loop is still running.
            _levels = new LevelDef[Count];
            // Starts the pooled list empty; it only grows, through the AddRange below, once per
            // level.
            _all = new List<PlatformDef>();
            // A single builder is shared by all levels. BeginLevel is called at the start of each
            // iteration, before that level's callback runs, to point it at the new def.
            var b = new CourseBuilder();
            // i is zero-based; the level number is always i + 1, both in the def and in the calls
            // to ZoneOf and Guide.
            for (int i = 0; i < Count; i++)
            {
                // Unpacks the tuple by position: Item1 is the display name, Item2 the short
                // identity text, Item3 the course-building callback.
                var t = defs[i];
                string name = t.Item1, iden = t.Item2;
                System.Action<CourseBuilder> mk = t.Item3;
                // The zone comes from the level number, not from the entry's place in a teaching
                // group. For example, i = 12 gives number 13, which ZoneOf places in Ruins.
                var def = new LevelDef
                {
                    number = i + 1, name = name, identity = iden,
                    zone = ZoneOf(i + 1)
                };
                // Passes this def and the level's Guide value to the builder. For level 1,
                // Guide(1) is about 22.16, as traced at Guide. This has to happen before mk runs
                // so the callback's chained calls act on this level.
                b.BeginLevel(def, Guide(i + 1));
                // Runs the entry's chain of builder calls, such as Steps, Floats or SweepDeck, on
                // the shared builder. The checks that follow read def.platforms and def.obstacles
                // after this call.
                mk(b);
                // never leave a level too short to read
                int routeN = def.platforms.FindAll(p => p.route).Count;
                // Only platforms whose route flag is set count toward the threshold of 13. For
                // example, if routeN is 9, Zigzag is asked for 13 - 9 = 4 more. If routeN is 13 or
                // more, nothing is added. The last level (i == Count - 1) is never padded this way
                // and gets the finale below instead.
                if (routeN < 13 && i < Count - 1)
                    b.Zigzag(13 - routeN, b.G(2.3f, 2.9f), 1.8f, PKind.Grate, 1.9f);
                // Only the final iteration calls Finale, so whichever entry sits last in Defs
                // receives it.
                if (i == Count - 1) b.Finale(2.6f);
                // Runs after padding and finale, so platforms added by those calls are included in
                // the pooled list along with the callback's own.
                _all.AddRange(def.platforms);
                // Called once per level with the cumulative list. For level n it holds the
                // platforms of levels 1 through n, because this level was just appended on the
                // previous line.
                b.RescueRafts(_all);
                // A UnityEngine.Bounds built from a center and a size: a 1×1×1 box around the
                // start platform's top. Starting from this box means the result is never empty,
                // even if the level had no other platforms or obstacles.
                var box = new Bounds(def.Start.top, Vector3.one);
                // Grows the box to include each platform's top point only. A platform's width
                // beyond that point is covered only by the margin added below.
                foreach (var p in def.platforms) box.Encapsulate(p.top);
                // Obstacles add their position points the same way; their size is not taken into
                // account.
                foreach (var o in def.obstacles) box.Encapsulate(o.pos);
                // Expand adds to the total size, so the box grows by 5 on each side along x and z
                // and by 2 above and below along y. For example, if the points span x from 0 to
                // 40, the final x range is -5 to 45.
                box.Expand(new Vector3(10f, 4f, 10f));
                // Computed last, so the bounds cover everything in def.platforms and def.obstacles
                // at this point, including padding and finale.
                def.bounds = box;
                // Stored at index i, matching the number - 1 lookup in Get.
                _levels[i] = def;
            }
        }

        /// <summary>
        /// Upper bounds are inclusive and tested from low to high, so the first match wins. The
        /// zones hold 12, 13, 12, 13, 12, 13, 13 and 12 levels, which covers numbers 1 to 100
        /// exactly. For example, 50 gives Maintenance and 51 gives Facility. There is no clamp
        /// here: numbers below 1 fall into Docks and numbers above 88 fall into Maw.
        /// </summary>
        public static Zone ZoneOf(int n)
        {
            if (n <= 12) return Zone.Docks;
            if (n <= 25) return Zone.Ruins;
            if (n <= 37) return Zone.Walkways;
            if (n <= 50) return Zone.Maintenance;
            if (n <= 62) return Zone.Facility;
            if (n <= 75) return Zone.Machinery;
            if (n <= 88) return Zone.Drowned;
            // Catch-all for 89 and above, which includes any number beyond Count.
            return Zone.Maw;
        }

        /// <summary>
        /// Maps each zone to its display name. ZoneName(ZoneOf(n)) gives the zone title for level
        /// n, for example "Rust Machinery" for level 70.
        /// </summary>
        public static string ZoneName(Zone z)
        {
            switch (z)
            {
                case Zone.Docks: return "Flooded Docks";
                case Zone.Ruins: return "Concrete Ruins";
                case Zone.Walkways: return "Rotten Walkways";
                case Zone.Maintenance: return "Maintenance Works";
                case Zone.Facility: return "The Dark Facility";
                case Zone.Machinery: return "Rust Machinery";
                case Zone.Drowned: return "Drowned Architecture";
                // The default branch serves Maw, and it also catches any Zone value not listed
                // above, which would likewise be shown as "The Maw".
                default: return "The Maw";
            }
        }

        /// <summary>
        /// Gives each level a smooth, repeatable value for BeginLevel. It is the sum of two sine
        /// waves, so it always lies between -38 and 38. The first wave repeats about every 14
        /// levels and the second about every 48. For example, Guide(1) = 26·sin(0.45) +
        /// 12·sin(1.13) ≈ 11.31 + 10.85 ≈ 22.16, and Guide(2) = 26·sin(0.9) + 12·sin(1.26) ≈ 20.37
        /// + 11.43 ≈ 31.79. Because the value depends only on n, reordering Defs changes which
        /// course gets which value.
        /// </summary>
        static float Guide(int n) { return 26f * Mathf.Sin(n * 0.45f) + 12f * Mathf.Sin(n * 0.13f + 1f); }

        // (name, identity, builder) in teaching order
        static (string, string, System.Action<CourseBuilder>)[] Defs() { return new (string, string, System.Action<CourseBuilder>)[]
        {
            ("First Steps", "learning to jump",
                (CourseBuilder b) => b.Steps(5, b.G(1.5f, 2f), PKind.Slab, 3f, 12f, 0.15f).Floats(2, 1.8f, PKind.Raft).Stairs(4, 1.8f, .35f, PKind.Slab, 2.2f).Steps(4, 2f, PKind.Round, 2.4f, 15f, 0.3f).Zigzag(4, 2f, 1.8f, PKind.Slab, 2.4f)),
            ("Mooring Posts", "round posts",
                (CourseBuilder b) => b.Steps(4, 1.9f, PKind.Round, 2.2f, 22f, .35f).Floats(3, 1.9f, PKind.Buoy).Steps(5, 2f, PKind.Pipe, 1.8f, 20f, .25f).Stairs(4, 2f, .35f, PKind.Slab, 2.2f).Steps(3, 2.1f, PKind.Slab, 2.2f, 15f, 0.3f)),
            ("Driftwood", "floating rafts",
                (CourseBuilder b) => b.Steps(3, 2f, PKind.Slab, 2.2f, 15f, 0.3f).Floats(4, 1.9f, PKind.Raft).Beams(3, 1.8f, 1.1f, 4f, 22f).Floats(3, 2f, PKind.Raft).Steps(4, 2.2f, PKind.Slab, 2.2f, 18f, 0.3f)),
            ("The Ferry", "first moving platforms",
                (CourseBuilder b) => b.Steps(4, 2f, PKind.Slab, 2.2f, 15f, 0.3f).Movers(2, 2f, 'x', 3.5f, 6f, PKind.Barge).Steps(3, 2.2f, PKind.Round, 2.2f, 15f, 0.3f).Movers(2, 2f, 'z', 3f, 6f, PKind.Barge).Zigzag(4, 2.1f, 2f, PKind.Slab, 2.2f)),
            ("Broken Pier", "beams",
                (CourseBuilder b) => b.Steps(3, 2f, PKind.Slab, 2.2f, 15f, 0.3f).Beams(5, 1.8f, 1.1f, 4.6f, 18f).Floats(2, 2f, PKind.Raft).Beams(4, 1.9f, 1f, 4.2f, 25f).Steps(3, 2.2f, PKind.Slab, 2.2f, 15f, 0.3f)),
            ("First Collapse", "crumbling concrete",
                (CourseBuilder b) => b.Steps(3, 2.1f, PKind.Slab, 2.2f, 15f, 0.3f).Collapse(4, 2f, 2.4f).Stairs(4, 2f, .3f, PKind.Slab, 2.2f).Collapse(4, 2.1f, 2.2f).Steps(3, 2.2f, PKind.Round, 2.2f, 15f, 0.3f)),
            ("Lift Gate", "lifts",
                (CourseBuilder b) => b.Steps(3, 2f, PKind.Slab, 2.2f, 15f, 0.3f).Movers(3, 2f, 'y', 1.4f, 5.5f, PKind.Barge).Steps(4, 2.2f, PKind.Pipe, 1.8f, 18f, 0.3f).Movers(2, 2f, 'y', 1.6f, 5f, PKind.Barge).Steps(3, 2.2f, PKind.Slab, 2.2f, 15f, 0.3f)),
            ("Rope Swing", "swinging platform",
                (CourseBuilder b) => b.Steps(4, 2.1f, PKind.Slab, 2.2f, 15f, 0.3f).SwingRide(2f, 24f, 6.5f, 4.8f).Steps(4, 2.2f, PKind.Round, 2.2f, 15f, 0.3f).SwingRide(2f, 26f, 6.5f, 4.6f).Zigzag(4, 2.2f, 2f, PKind.Slab, 1.8f)),
            ("Old Crane", "a first sweeper",
                (CourseBuilder b) => b.Steps(3, 2.1f, PKind.Slab, 2.2f, 15f, 0.3f).SweepDeck(9f, 3.2f, 45f, 1, 2.2f).Steps(4, 2.2f, PKind.Slab, 2.2f, 18f, 0.3f).SweepDeck(9f, 3.2f, 50f, 1, 2.2f).Floats(2, 2f, PKind.Raft).Steps(3, 2.3f, PKind.Slab, 2.2f, 15f, 0.3f)),
            ("Dock Exam", "everything so far",
                (CourseBuilder b) => b.Steps(3, 2.2f, PKind.Slab, 2.2f, 15f, 0.3f).Movers(2, 2.1f, 'x', 3.5f, 5.5f, PKind.Barge).Collapse(3, 2.1f, 2f).SwingRide(2.2f, 26f, 6.5f, 4.6f).SweepDeck(9f, 3.2f, 55f, 1, 2.2f).Beams(3, 2f, 1f, 4f, 22f).Steps(3, 2.3f, PKind.Slab, 2.2f, 15f, 0.3f)),

            ("Clockwork", "rotating arms",
                (CourseBuilder b) => b.Steps(3, 2.2f, PKind.Slab, 2.2f, 15f, 0.3f).BladeStones(4, 2.2f, 60f).Steps(3, 2.3f, PKind.Round, 2.2f, 15f, 0.3f).SweepDeck(10f, 3.3f, 60f, 2, 2.2f).Steps(3, 2.3f, PKind.Slab, 2.2f, 15f, 0.3f).BladeStones(3, 2.3f, 70f)),
            ("Blink", "stepping stones",
                (CourseBuilder b) => b.Steps(3, 2.2f, PKind.Slab, 2.2f, 15f, 0.3f).Steps(5, 2.1f, PKind.Round, 2.2f, 15f, 0.3f).Steps(3, 2.3f, PKind.Pipe, 1.8f, 15f, 0.3f).Steps(6, 2.2f, PKind.Grate, 2.2f, 15f, 0.3f).Stairs(4, 2.2f, .35f, PKind.Slab, 2.2f)),
            ("Crossing Barges", "side-to-side movers",
                (CourseBuilder b) => b.Steps(2, 2.3f, PKind.Slab, 2.2f, 15f, 0.3f).Movers(3, 2.2f, 'x', 4f, 5f, PKind.Barge).Zigzag(3, 2.3f, 2.2f, PKind.Slab, 1.8f).Movers(3, 2.2f, 'x', 4.5f, 4.6f, PKind.Barge).Steps(3, 2.4f, PKind.Round, 2.2f, 15f, 0.3f)),
            ("Twin Blades", "double sweepers",
                (CourseBuilder b) => b.Steps(3, 2.3f, PKind.Slab, 2.2f, 15f, 0.3f).SweepDeck(10f, 3.3f, 55f, 2, 2.2f).Collapse(3, 2.2f, 2f).SweepDeck(11f, 3.3f, -60f, 2, 2.2f).Steps(3, 2.4f, PKind.Slab, 2.2f, 15f, 0.3f).BladeStones(3, 2.3f, 75f)),
            ("Carousel", "circling platforms",
                (CourseBuilder b) => b.Steps(3, 2.3f, PKind.Slab, 2.2f, 15f, 0.3f).Movers(3, 2.3f, 'c', 3.4f, 6.5f, PKind.Grate).Steps(3, 2.4f, PKind.Round, 2f, 15f, 0.3f).Movers(2, 2.3f, 'c', 3.6f, 6f, PKind.Grate).Zigzag(4, 2.3f, 2.2f, PKind.Slab, 1.8f)),
            ("Phase Shift", "stones + movers",
                (CourseBuilder b) => b.Steps(2, 2.3f, PKind.Slab, 2.2f, 15f, 0.3f).Steps(4, 2.2f, PKind.Round, 2.2f, 15f, 0.3f).Movers(2, 2.2f, 'z', 3.5f, 5f, PKind.Barge).Steps(5, 2.2f, PKind.Grate, 2.2f, 15f, 0.3f).Steps(3, 2.4f, PKind.Slab, 2.2f, 15f, 0.3f).Movers(2, 2.2f, 'x', 4f, 5f, PKind.Barge)),
            ("Turntable", "rotating disks",
                (CourseBuilder b) => b.Steps(3, 2.3f, PKind.Slab, 2.2f, 15f, 0.3f).Turntable(3.6f, 35f).Steps(3, 2.4f, PKind.Pipe, 1.8f, 15f, 0.3f).Turntable(3.4f, 45f).BladeStones(3, 2.3f, 65f).Turntable(3.8f, 40f).Steps(2, 2.4f, PKind.Slab, 2.2f, 15f, 0.3f)),
            ("Clock Tower", "sweepers in sequence",
                (CourseBuilder b) => b.Steps(2, 2.3f, PKind.Slab, 2.2f, 15f, 0.3f).BladeStones(5, 2.3f, 70f).SweepDeck(10f, 3.4f, 65f, 1, 2.2f).Stairs(4, 2.3f, .35f, PKind.Slab, 2.2f).SweepDeck(10f, 3.4f, -70f, 2, 2.2f)),
            ("Ghost Ferry", "ferries and stones",
                (CourseBuilder b) => b.Steps(3, 2.3f, PKind.Slab, 2.2f, 15f, 0.3f).Movers(3, 2.3f, 'x', 4f, 5f, PKind.Barge).Steps(6, 2.2f, PKind.Round, 2.2f, 15f, 0.3f).SwingRide(2.3f, 26f, 6.5f, 4.6f).Steps(3, 2.5f, PKind.Slab, 2.2f, 15f, 0.3f)),
            ("The Timekeeper", "timing exam",
                (CourseBuilder b) => b.Steps(2, 2.4f, PKind.Slab, 2.2f, 15f, 0.3f).BladeStones(3, 2.4f, 75f).Steps(4, 2.3f, PKind.Grate, 2.2f, 15f, 0.3f).Movers(2, 2.3f, 'c', 3.4f, 6f, PKind.Grate).SweepDeck(11f, 3.4f, 70f, 2, 2.2f).Turntable(3.6f, 45f).Steps(3, 2.5f, PKind.Slab, 2.2f, 15f, 0.3f)),

            ("Conveyor Docks", "conveyor belts",
                (CourseBuilder b) => b.Steps(3, 2.4f, PKind.Slab, 2.2f, 15f, 0.3f).Conveyors(4, 2.2f, 2.5f, 1).Steps(3, 2.4f, PKind.Slab, 2.2f, 15f, 0.3f).Conveyors(4, 2.3f, 2.5f, -1).Stairs(4, 2.3f, .35f, PKind.Slab, 2.2f)),
            ("Spring Yard", "bounce pads",
                (CourseBuilder b) => b.Steps(3, 2.4f, PKind.Slab, 2.2f, 15f, 0.3f).Bounces(2, 12f, 5f, 0.8f).Steps(3, 2.5f, PKind.Round, 2.2f, 15f, 0.3f).Bounces(2, 12.5f, 5.4f, 1f).Steps(3, 2.5f, PKind.Slab, 2.2f, 15f, 0.3f)),
            ("Long Reach", "long jumps",
                (CourseBuilder b) => b.Steps(4, 2.9f, PKind.Slab, 2.8f, 10f, 0.3f).Floats(2, 2.5f, PKind.Raft).Steps(4, 3f, PKind.Slab, 2.6f, 14f, 0.3f).Beams(3, 2.6f, 1.2f, 5f, 22f).Steps(3, 3f, PKind.Slab, 2.6f, 15f, 0.3f)),
            ("Crosscurrent", "side conveyors",
                (CourseBuilder b) => b.Steps(3, 2.4f, PKind.Slab, 2.2f, 15f, 0.3f).Conveyors(4, 2.3f, 2.2f, 0).Zigzag(3, 2.5f, 2.2f, PKind.Slab, 1.8f).Conveyors(3, 2.3f, 2.6f, 0).Steps(3, 2.5f, PKind.Slab, 2.2f, 15f, 0.3f)),
            ("Trampoline Pier", "bounce chains",
                (CourseBuilder b) => b.Steps(2, 2.5f, PKind.Slab, 2.2f, 15f, 0.3f).Bounces(3, 12.5f, 5.2f, 0.6f).Movers(2, 2.4f, 'x', 3.5f, 5f, PKind.Barge).Bounces(2, 13f, 5.8f, 1.2f).Steps(2, 2.6f, PKind.Slab, 2.2f, 15f, 0.3f)),
            ("Momentum", "conveyors into jumps",
                (CourseBuilder b) => b.Steps(2, 2.5f, PKind.Slab, 2.2f, 15f, 0.3f).Conveyors(3, 2.4f, 3f, 1).Steps(4, 3.1f, PKind.Slab, 2.6f, 12f, 0.3f).Conveyors(3, 2.4f, 2.8f, -1).Steps(3, 2.8f, PKind.Slab, 2.2f, 15f, 0.3f)),
            ("Skimming Stones", "fast rafts + hands",
                (CourseBuilder b) => b.Steps(2, 2.5f, PKind.Slab, 2.2f, 15f, 0.3f).Floats(4, 2.4f, PKind.Buoy).Sinks(4, 2.3f).Floats(3, 2.4f, PKind.Raft).Steps(4, 2.8f, PKind.Round, 2.2f, 15f, 0.3f).HandWalk(11f, 2, 5f, 2.6f)),
            ("Launch Bay", "bounce + swing",
                (CourseBuilder b) => b.Steps(3, 2.5f, PKind.Slab, 2.2f, 15f, 0.3f).Bounces(2, 12.5f, 5.4f, 0.8f).SwingRide(2.4f, 28f, 6.8f, 4.4f).Bounces(1, 13f, 6f, 1f).Steps(3, 2.7f, PKind.Slab, 2.2f, 15f, 0.3f)),
            ("Express Line", "conveyors + movers",
                (CourseBuilder b) => b.Steps(2, 2.5f, PKind.Slab, 2.2f, 15f, 0.3f).Conveyors(3, 2.4f, 3f, 1).Movers(3, 2.4f, 'z', 4f, 4.6f, PKind.Barge).Conveyors(3, 2.4f, 2.6f, 0).Steps(3, 2.6f, PKind.Slab, 2.2f, 15f, 0.3f)),
            ("Velocity Exam", "momentum exam",
                (CourseBuilder b) => b.Steps(2, 2.6f, PKind.Slab, 2.2f, 15f, 0.3f).Bounces(2, 13f, 5.6f, 0.9f).Conveyors(3, 2.4f, 3f, -1).Steps(3, 3.1f, PKind.Slab, 2.6f, 15f, 0.3f).Sinks(3, 2.4f).SwingRide(2.5f, 28f, 6.5f, 4.6f).Steps(2, 2.7f, PKind.Slab, 2.2f, 15f, 0.3f)),

            ("Seesaw", "tilting platforms",
                (CourseBuilder b) => b.Steps(3, 2.5f, PKind.Slab, 2.2f, 15f, 0.3f).Tilts(4, 2.3f, 2.8f).Steps(3, 2.5f, PKind.Round, 2.2f, 15f, 0.3f).Tilts(4, 2.4f, 2.6f).Steps(2, 2.6f, PKind.Slab, 2.2f, 15f, 0.3f)),
            ("Slick Steps", "slippery surfaces",
                (CourseBuilder b) => b.Steps(2, 2.5f, PKind.Slab, 2.2f, 15f, 0.3f).IceRun(4, 2.3f, 3.6f).Steps(3, 2.5f, PKind.Slab, 2.2f, 15f, 0.3f).IceRun(4, 2.4f, 3.2f).Stairs(4, 2.4f, .35f, PKind.Slab, 2.2f)),
            ("Tightrope", "narrow beams",
                (CourseBuilder b) => b.Steps(2, 2.5f, PKind.Slab, 2.2f, 15f, 0.3f).Beams(5, 2.2f, 0.75f, 4.6f, 24f).Steps(2, 2.5f, PKind.Pipe, 1.6f, 15f, 0.3f).Beams(5, 2.3f, .7f, 5f, 28f).Steps(2, 2.6f, PKind.Slab, 2.2f, 15f, 0.3f)),
            ("Algae Ice", "slick + tilt + hands",
                (CourseBuilder b) => b.Steps(2, 2.6f, PKind.Slab, 2.2f, 15f, 0.3f).IceRun(3, 2.4f, 3.6f).Tilts(3, 2.4f, 2.8f).IceRun(3, 2.5f, 3f).Tilts(3, 2.4f, 2.8f).Steps(2, 2.6f, PKind.Slab, 2.2f, 15f, 0.3f).HandWalk(11f, 2, 4.8f, 2.6f)),
            ("Balancing Act", "tilt + beams",
                (CourseBuilder b) => b.Steps(2, 2.6f, PKind.Slab, 2.2f, 15f, 0.3f).Tilts(3, 2.4f, 2.5f).Beams(4, 2.3f, .75f, 4.6f, 22f).Tilts(3, 2.5f, 2.4f).Beams(3, 2.3f, .7f, 4.8f, 22f).Steps(2, 2.6f, PKind.Slab, 2.2f, 15f, 0.3f)),
            ("Wet Planks", "slick beams",
                (CourseBuilder b) => b.Steps(2, 2.6f, PKind.Slab, 2.2f, 15f, 0.3f).Beams(3, 2.3f, .9f, 4.6f, 22f).IceRun(4, 2.5f, 3.6f).Beams(3, 2.4f, .8f, 4.8f, 22f).Collapse(3, 2.4f, 2f).Steps(2, 2.7f, PKind.Slab, 2.2f, 15f, 0.3f)),
            ("Pinpoints", "small pipes",
                (CourseBuilder b) => b.Steps(2, 2.6f, PKind.Slab, 2.2f, 15f, 0.3f).Steps(5, 2.5f, PKind.Pipe, 1.4f, 26f, 0.3f).Tilts(2, 2.5f, 2.8f).Steps(5, 2.6f, PKind.Pipe, 1.35f, 26f, 0.35f).Steps(2, 2.7f, PKind.Slab, 2.2f, 15f, 0.3f)),
            ("Sliding Floor", "slick + conveyor",
                (CourseBuilder b) => b.Steps(2, 2.6f, PKind.Slab, 2.2f, 15f, 0.3f).IceRun(3, 2.5f, 3.6f).Conveyors(3, 2.4f, 2.4f, 0).IceRun(3, 2.5f, 3.4f).Conveyors(2, 2.4f, 2.6f, -1).Steps(2, 2.7f, PKind.Slab, 2.2f, 15f, 0.3f)),
            ("Crumbling Balance", "tilt + collapse",
                (CourseBuilder b) => b.Steps(2, 2.6f, PKind.Slab, 2.2f, 15f, 0.3f).Tilts(3, 2.5f, 2.8f).Collapse(4, 2.4f, 2f).Tilts(3, 2.5f, 2.5f).Collapse(3, 2.5f, 1.9f)),
            ("Balance Exam", "balance exam",
                (CourseBuilder b) => b.Steps(2, 2.7f, PKind.Slab, 2.2f, 15f, 0.3f).Beams(3, 2.4f, .75f, 4.8f, 22f).IceRun(3, 2.5f, 3.6f).Tilts(3, 2.5f, 2.8f).Steps(4, 2.6f, PKind.Pipe, 1.4f, 24f, 0.3f).Collapse(2, 2.5f, 2f)),

            ("Pendulum Hall", "pendulums",
                (CourseBuilder b) => b.Steps(2, 2.6f, PKind.Slab, 2.2f, 15f, 0.3f).PendulumWalk(14f, 3, 3.4f, 2.2f).Steps(3, 2.6f, PKind.Slab, 2.2f, 15f, 0.3f).PendulumWalk(16f, 4, 3.2f, 2.2f).Steps(2, 2.7f, PKind.Slab, 2.2f, 15f, 0.3f)),
            ("Piston Row", "pistons",
                (CourseBuilder b) => b.Steps(2, 2.6f, PKind.Slab, 2.2f, 15f, 0.3f).PistonWalk(14f, 3, 3.6f, 2.4f).Steps(3, 2.6f, PKind.Round, 2.2f, 15f, 0.3f).PistonWalk(16f, 4, 3.4f, 2.4f).Steps(2, 2.7f, PKind.Slab, 2.2f, 15f, 0.3f)),
            ("Barrel Run", "rolling drums + hands",
                (CourseBuilder b) => b.Steps(2, 2.6f, PKind.Slab, 2.2f, 15f, 0.3f).RollerLane(12f, 4f, 2).Steps(3, 2.7f, PKind.Slab, 2.2f, 15f, 0.3f).RollerLane(14f, 3.6f, 3).Steps(2, 2.7f, PKind.Slab, 2.2f, 15f, 0.3f).HandWalk(12f, 2, 4.6f, 2.6f)),
            ("Crane Drops", "falling crates",
                (CourseBuilder b) => b.Steps(2, 2.6f, PKind.Slab, 2.2f, 15f, 0.3f).Droppers(4, 2.5f, 3.8f).Steps(2, 2.7f, PKind.Slab, 2.2f, 15f, 0.3f).Droppers(4, 2.6f, 3.4f).Steps(2, 2.7f, PKind.Slab, 2.2f, 15f, 0.3f)),
            ("Grinder", "sweepers + pistons",
                (CourseBuilder b) => b.Steps(2, 2.6f, PKind.Slab, 2.2f, 15f, 0.3f).SweepDeck(11f, 3.4f, 70f, 2, 2.2f).PistonWalk(14f, 3, 3.4f, 2.4f).BladeStones(3, 2.5f, 80f).Steps(2, 2.7f, PKind.Slab, 2.2f, 15f, 0.3f)),
            ("Wrecking Yard", "pendulums + drums",
                (CourseBuilder b) => b.Steps(2, 2.7f, PKind.Slab, 2.2f, 15f, 0.3f).PendulumWalk(14f, 3, 3.2f, 2.2f).RollerLane(12f, 3.6f, 2).Droppers(3, 2.6f, 3.4f).Steps(2, 2.7f, PKind.Slab, 2.2f, 15f, 0.3f)),
            ("Assembly Line", "conveyor + pistons",
                (CourseBuilder b) => b.Steps(2, 2.7f, PKind.Slab, 2.2f, 15f, 0.3f).Conveyors(3, 2.5f, 2.6f, 1).PistonWalk(14f, 4, 3.3f, 2.4f).Conveyors(3, 2.5f, 2.4f, 0).Steps(2, 2.7f, PKind.Slab, 2.2f, 15f, 0.3f)),
            ("Hammer Hall", "pendulums over beams",
                (CourseBuilder b) => b.Steps(2, 2.7f, PKind.Slab, 2.2f, 15f, 0.3f).PendulumWalk(16f, 4, 3.0f, 1.6f).Beams(3, 2.4f, .8f, 4.6f, 22f).PendulumWalk(14f, 3, 2.9f, 1.6f).Steps(2, 2.7f, PKind.Slab, 2.2f, 15f, 0.3f)),
            ("Pressure Plates", "droppers + collapse",
                (CourseBuilder b) => b.Steps(2, 2.7f, PKind.Slab, 2.2f, 15f, 0.3f).Droppers(3, 2.6f, 3.2f).Collapse(3, 2.5f, 2f).Droppers(3, 2.6f, 3f).RollerLane(12f, 3.4f, 2).Steps(2, 2.7f, PKind.Slab, 2.2f, 15f, 0.3f)),
            ("Machine Exam", "mechanical exam",
                (CourseBuilder b) => b.Steps(2, 2.7f, PKind.Slab, 2.2f, 15f, 0.3f).PistonWalk(12f, 3, 3.2f, 2.4f).SweepDeck(11f, 3.4f, -75f, 2, 2.2f).PendulumWalk(12f, 3, 3f, 2.2f).Droppers(2, 2.6f, 3f).RollerLane(12f, 3.4f, 2)),

            ("Gale Jetty", "wind",
                (CourseBuilder b) => b.Steps(2, 2.7f, PKind.Slab, 2.2f, 15f, 0.3f).WindRun(5, 2.4f, 2f, 6f).Steps(3, 2.7f, PKind.Slab, 2.2f, 15f, 0.3f).WindRun(5, 2.5f, 2.2f, 5.5f).Steps(2, 2.8f, PKind.Slab, 2.2f, 15f, 0.3f)),
            ("Storm Drains", "wind + movers + hands",
                (CourseBuilder b) => b.Steps(2, 2.7f, PKind.Slab, 2.2f, 15f, 0.3f).WindRun(4, 2.5f, 2f, 6f).Movers(3, 2.5f, 'x', 4f, 5f, PKind.Barge).WindRun(4, 2.5f, 2.2f, 5f).Steps(2, 2.8f, PKind.Slab, 2.2f, 15f, 0.3f).HandWalk(12f, 3, 4.6f, 2.6f)),
            ("Falling Debris", "droppers in the dark",
                (CourseBuilder b) => b.Steps(2, 2.7f, PKind.Slab, 2.2f, 15f, 0.3f).Droppers(4, 2.6f, 3.2f).Steps(4, 2.5f, PKind.Round, 2.2f, 15f, 0.3f).Droppers(3, 2.6f, 3).Steps(3, 2.8f, PKind.Slab, 2.2f, 15f, 0.3f)),
            ("Undertow", "sinking rafts + wind",
                (CourseBuilder b) => b.Steps(2, 2.7f, PKind.Slab, 2.2f, 15f, 0.3f).Sinks(4, 2.5f).WindRun(4, 2.5f, 2f, 5.5f).Sinks(3, 2.5f).Steps(2, 2.8f, PKind.Slab, 2.2f, 15f, 0.3f)),
            ("Blackout", "stones in the fog",
                (CourseBuilder b) => b.Steps(2, 2.8f, PKind.Slab, 2.2f, 15f, 0.3f).Steps(6, 2.5f, PKind.Grate, 2.2f, 15f, 0.3f).Turntable(3.6f, 50f).Steps(5, 2.5f, PKind.Round, 2.2f, 15f, 0.3f).Steps(2, 2.8f, PKind.Slab, 2.2f, 15f, 0.3f)),
            ("Squall", "wind + beams",
                (CourseBuilder b) => b.Steps(2, 2.8f, PKind.Slab, 2.2f, 15f, 0.3f).WindRun(4, 2.5f, 1.8f, 6f).Beams(4, 2.4f, .9f, 4.6f, 22f).WindRun(4, 2.6f, 2.2f, 5f).Steps(2, 2.8f, PKind.Slab, 2.2f, 15f, 0.3f)),
            ("Rolling Thunder", "drums + wind",
                (CourseBuilder b) => b.Steps(2, 2.8f, PKind.Slab, 2.2f, 15f, 0.3f).RollerLane(14f, 3.4f, 3).WindRun(4, 2.6f, 2f, 5.5f).RollerLane(12f, 3.2f, 2).Steps(2, 2.8f, PKind.Slab, 2.2f, 15f, 0.3f)),
            ("Flood Gates", "lifts + collapse + hands",
                (CourseBuilder b) => b.Steps(2, 2.8f, PKind.Slab, 2.2f, 15f, 0.3f).Movers(3, 2.6f, 'y', 1.8f, 4.8f, PKind.Barge).Collapse(4, 2.5f, 2f).Movers(2, 2.6f, 'y', 1.8f, 4.4f, PKind.Barge).Steps(3, 2.8f, PKind.Slab, 2.2f, 15f, 0.3f).HandWalk(13f, 3, 4.4f, 2.6f)),
            ("Spray", "slick in the wind",
                (CourseBuilder b) => b.Steps(2, 2.8f, PKind.Slab, 2.2f, 15f, 0.3f).IceRun(3, 2.5f, 3.6f).WindRun(4, 2.6f, 2f, 5f).IceRun(3, 2.6f, 3.2f).Steps(2, 2.8f, PKind.Slab, 2.2f, 15f, 0.3f)),
            ("Tempest", "environment exam",
                (CourseBuilder b) => b.Steps(2, 2.8f, PKind.Slab, 2.2f, 15f, 0.3f).WindRun(4, 2.6f, 2.2f, 5f).Droppers(3, 2.6f, 3f).Sinks(3, 2.5f).Steps(4, 2.6f, PKind.Grate, 2.2f, 15f, 0.3f).Steps(2, 2.9f, PKind.Slab, 2.2f, 15f, 0.3f)),

            ("Stepping Spiral", "spiral climb",
                (CourseBuilder b) => b.Steps(2, 2.8f, PKind.Slab, 2.2f, 15f, 0.3f).Spiral(5, 2.6f, 22f, 0.35f, PKind.Pipe, 1.5f).Spiral(4, 2.7f, -24f, -0.4f, PKind.Pipe, 1.5f).Bounces(1, 12.5f, 5.6f, 0.8f).Steps(3, 2.9f, PKind.Slab, 2.2f, 15f, 0.3f)),
            ("Chain Reaction", "movers in a chain",
                (CourseBuilder b) => b.Steps(2, 2.8f, PKind.Slab, 2.2f, 15f, 0.3f).Movers(4, 2.6f, 'x', 4.5f, 4.4f, PKind.Barge).Movers(3, 2.6f, 'z', 4f, 4.2f, PKind.Barge).Movers(2, 2.6f, 'c', 3.6f, 5.5f, PKind.Grate)),
            ("Vault", "bounce over hazards",
                (CourseBuilder b) => b.Steps(2, 2.8f, PKind.Slab, 2.2f, 15f, 0.3f).Bounces(2, 13f, 6f, 1.2f).SweepDeck(11f, 3.4f, 70f, 1, 2.2f).Bounces(2, 13.5f, 6.4f, 1.4f).Steps(2, 2.9f, PKind.Slab, 2.2f, 15f, 0.3f)),
            ("Skywalk", "high beams",
                (CourseBuilder b) => b.Stairs(4, 2.6f, .45f, PKind.Slab, 2.2f).Beams(5, 2.5f, .75f, 4.8f, 26f).Steps(3, 2.8f, PKind.Pipe, 1.5f, 22f, 0.3f).Beams(4, 2.5f, .7f, 5f, 24f)),
            ("Ricochet", "conveyor + bounce",
                (CourseBuilder b) => b.Steps(2, 2.8f, PKind.Slab, 2.2f, 15f, 0.3f).Conveyors(3, 2.6f, 3f, 1).Bounces(2, 13f, 6f, 1f).Conveyors(3, 2.6f, 3f, 0).Steps(3, 2.9f, PKind.Slab, 2.2f, 15f, 0.3f)),
            ("Merry-go-round", "turntables + orbits + hands",
                (CourseBuilder b) => b.Steps(2, 2.8f, PKind.Slab, 2.2f, 15f, 0.3f).Turntable(3.6f, 55f).Movers(3, 2.6f, 'c', 3.8f, 5.5f, PKind.Grate).Turntable(3.4f, 60f).Turntable(3.8f, -50f).Steps(2, 2.9f, PKind.Slab, 2.2f, 15f, 0.3f).HandWalk(12f, 3, 4.4f, 2.6f)),
            ("Pinball", "bounce + tilt",
                (CourseBuilder b) => b.Steps(2, 2.8f, PKind.Slab, 2.2f, 15f, 0.3f).Bounces(2, 13f, 5.8f, 0.8f).Tilts(3, 2.6f, 2.5f).Bounces(2, 13.5f, 6.2f, 1.2f).Steps(2, 2.9f, PKind.Slab, 2.2f, 15f, 0.3f)),
            ("Swingset", "swing chain",
                (CourseBuilder b) => b.Steps(2, 2.8f, PKind.Slab, 2.2f, 15f, 0.3f).SwingRide(2.6f, 28f, 6.8f, 4.4f).SwingRide(2.7f, 30f, 7f, 4.2f).Steps(3, 2.9f, PKind.Round, 2f, 15f, 0.3f).SwingRide(2.8f, 30f, 7f, 4f).Steps(4, 2.9f, PKind.Slab, 2.2f, 15f, 0.3f)),
            ("Crumble Sprint", "collapse at speed",
                (CourseBuilder b) => b.Steps(2, 2.8f, PKind.Slab, 2.2f, 15f, 0.3f).Collapse(5, 2.7f, 1.9f).Conveyors(2, 2.6f, 3f, 1).Collapse(5, 2.7f, 1.8f).Steps(2, 2.9f, PKind.Slab, 2.2f, 15f, 0.3f)),
            ("Acrobat", "advanced exam",
                (CourseBuilder b) => b.Steps(2, 2.9f, PKind.Slab, 2.2f, 15f, 0.3f).Spiral(4, 2.7f, 25f, 0.3f, PKind.Pipe, 1.5f).SwingRide(2.8f, 30f, 6.5f, 4.6f).Bounces(1, 13.5f, 6.4f, 1f).Beams(3, 2.6f, .75f, 4.8f, 22f).Turntable(3.6f, 60f).Steps(2, 2.9f, PKind.Slab, 2.2f, 15f, 0.3f)),

            ("Machine Garden", "blades + stones",
                (CourseBuilder b) => b.Steps(2, 2.9f, PKind.Slab, 2.2f, 15f, 0.3f).BladeStones(4, 2.6f, 85f).Steps(5, 2.6f, PKind.Round, 2.2f, 15f, 0.3f).BladeStones(3, 2.6f, 90f).Steps(2, 2.9f, PKind.Slab, 2.2f, 15f, 0.3f)),
            ("Ice Factory", "slick + pistons",
                (CourseBuilder b) => b.Steps(2, 2.9f, PKind.Slab, 2.2f, 15f, 0.3f).IceRun(3, 2.6f, 3.6f).PistonWalk(14f, 4, 3.2f, 2.4f).IceRun(3, 2.6f, 3.2f).Droppers(2, 2.7f, 3f)),
            ("Drowned Chapel", "pendulums + swings",
                (CourseBuilder b) => b.Steps(2, 2.9f, PKind.Slab, 2.2f, 15f, 0.3f).PendulumWalk(14f, 3, 3f, 2.2f).SwingRide(2.8f, 30f, 6.5f, 4.6f).PendulumWalk(12f, 3, 2.8f, 1.8f).Steps(2, 2.9f, PKind.Slab, 2.2f, 15f, 0.3f)),
            ("Conveyor Maze", "conveyors + droppers + hands",
                (CourseBuilder b) => b.Steps(2, 2.9f, PKind.Slab, 2.2f, 15f, 0.3f).Conveyors(3, 2.6f, 3f, 0).Droppers(3, 2.7f, 3f).Conveyors(3, 2.6f, 3f, -1).RollerLane(12f, 3.2f, 2).HandWalk(13f, 3, 4.2f, 2.6f)),
            ("Tilting Tide", "tilt + sinking + wind",
                (CourseBuilder b) => b.Steps(2, 2.9f, PKind.Slab, 2.2f, 15f, 0.3f).Tilts(3, 2.6f, 2.8f).Sinks(3, 2.6f).WindRun(4, 2.6f, 2f, 5f).Tilts(3, 2.6f, 2.4f)),
            ("Gearwork", "turntables + sweepers",
                (CourseBuilder b) => b.Steps(2, 2.9f, PKind.Slab, 2.2f, 15f, 0.3f).Turntable(3.6f, 60f).SweepDeck(11f, 3.4f, 80f, 2, 2.2f).Turntable(3.8f, -65f).BladeStones(3, 2.6f, 90f).Steps(2, 2.9f, PKind.Slab, 2.2f, 15f, 0.3f)),
            ("Shatter", "collapse + bounce",
                (CourseBuilder b) => b.Steps(2, 2.9f, PKind.Slab, 2.2f, 15f, 0.3f).Collapse(4, 2.7f, 1.9f).Steps(4, 2.6f, PKind.Grate, 2.2f, 15f, 0.3f).Bounces(2, 13.5f, 6.2f, 1f).Collapse(3, 2.7f, 2f)),
            ("Rust Belt", "movers + drums + pistons",
                (CourseBuilder b) => b.Steps(2, 2.9f, PKind.Slab, 2.2f, 15f, 0.3f).Movers(3, 2.6f, 'x', 4.5f, 4.4f, PKind.Barge).RollerLane(12f, 3.2f, 2).PistonWalk(12f, 3, 3f, 2.4f).Steps(2, 3f, PKind.Slab, 2.2f, 15f, 0.3f)),
            ("Siphon", "lifts + wind + ice",
                (CourseBuilder b) => b.Steps(2, 2.9f, PKind.Slab, 2.2f, 15f, 0.3f).Movers(3, 2.7f, 'y', 2f, 4.4f, PKind.Barge).WindRun(3, 2.7f, 2.2f, 5f).IceRun(3, 2.6f, 3.6f).Steps(2, 3f, PKind.Slab, 2.2f, 15f, 0.3f)),
            ("Mixed Exam", "mixed exam",
                (CourseBuilder b) => b.Steps(2, 3f, PKind.Slab, 2.2f, 15f, 0.3f).BladeStones(2, 2.7f, 95f).Conveyors(2, 2.6f, 3f, 1).Tilts(2, 2.6f, 2.8f).PendulumWalk(12f, 3, 2.8f, 2.2f).Steps(4, 2.7f, PKind.Round, 2.2f, 15f, 0.3f).Bounces(1, 13.5f, 6.2f, 1f)),

            ("Knife Edge", "beams + sweepers",
                (CourseBuilder b) => b.Steps(2, 3f, PKind.Slab, 2.2f, 15f, 0.3f).Beams(4, 2.7f, 0.7f, 5f, 26f).SweepDeck(12f, 3.4f, 85f, 2, 2.2f).Beams(4, 2.7f, .65f, 5f, 28f).Steps(2, 3f, PKind.Slab, 2.2f, 15f, 0.3f)),
            ("Clockbreaker", "fast sweepers",
                (CourseBuilder b) => b.Steps(2, 3f, PKind.Slab, 2.2f, 15f, 0.3f).BladeStones(5, 2.7f, 100f).SweepDeck(12f, 3.4f, -90f, 2, 2.2f).BladeStones(3, 2.7f, 105f)),
            ("Long Night", "long jumps in fog",
                (CourseBuilder b) => b.Steps(4, 3.3f, PKind.Slab, 2.6f, 14f, 0.3f).Steps(4, 2.8f, PKind.Grate, 2.2f, 15f, 0.3f).Steps(4, 3.4f, PKind.Round, 2.4f, 18f, 0.3f).Sinks(3, 2.7f)),
            ("Hammerfall", "pendulums + droppers",
                (CourseBuilder b) => b.Steps(2, 3f, PKind.Slab, 2.2f, 15f, 0.3f).PendulumWalk(16f, 4, 2.7f, 2.2f).Droppers(4, 2.8f, 2.8f).PendulumWalk(14f, 4, 2.6f, 1.8f).Steps(2, 3f, PKind.Slab, 2.2f, 15f, 0.3f)),
            ("Slipstream", "ice + conveyor + wind + hands",
                (CourseBuilder b) => b.Steps(2, 3f, PKind.Slab, 2.2f, 15f, 0.3f).IceRun(3, 2.7f, 3.6f).Conveyors(3, 2.7f, 3.2f, 0).WindRun(4, 2.7f, 2.4f, 4.5f).IceRun(3, 2.7f, 3.2f).HandWalk(14f, 3, 4f, 2.6f)),
            ("Pressure", "pistons everywhere",
                (CourseBuilder b) => b.Steps(2, 3f, PKind.Slab, 2.2f, 15f, 0.3f).PistonWalk(16f, 5, 3f, 2.4f).Movers(2, 2.7f, 'z', 4f, 4.2f, PKind.Barge).PistonWalk(16f, 5, 2.8f, 2.2f).Steps(2, 3f, PKind.Slab, 2.2f, 15f, 0.3f)),
            ("Freefall", "bounces over the deep",
                (CourseBuilder b) => b.Steps(2, 3f, PKind.Slab, 2.2f, 15f, 0.3f).Bounces(3, 14f, 6.8f, 1.2f).SwingRide(3f, 32f, 7.2f, 4f).Bounces(2, 14f, 7f, 1.4f)),
            ("Vertigo", "spiral + tilt + pipes",
                (CourseBuilder b) => b.Steps(2, 3f, PKind.Slab, 2.2f, 15f, 0.3f).Spiral(5, 2.8f, 24f, 0.4f, PKind.Pipe, 1.5f).Tilts(3, 2.7f, 2.4f).Spiral(4, 2.8f, -26f, -0.45f, PKind.Pipe, 1.5f).Steps(3, 3f, PKind.Pipe, 1.4f, 22f, 0.3f)),
            ("Grind House", "every machine",
                (CourseBuilder b) => b.Steps(2, 3f, PKind.Slab, 2.2f, 15f, 0.3f).RollerLane(14f, 3f, 3).SweepDeck(12f, 3.4f, 90f, 2, 2.2f).PistonWalk(14f, 4, 2.8f, 2.4f).Droppers(3, 2.8f, 2.8f)),
            ("Nightmare Exam", "high difficulty exam",
                (CourseBuilder b) => b.Steps(2, 3.1f, PKind.Slab, 2.2f, 15f, 0.3f).Steps(4, 2.8f, PKind.Round, 2.2f, 15f, 0.3f).BladeStones(3, 2.8f, 100f).Tilts(2, 2.7f, 2.8f).Conveyors(2, 2.7f, 3.2f, -1).PendulumWalk(12f, 3, 2.6f, 2.2f).Bounces(1, 14f, 6.8f, 1.2f).Collapse(3, 2.8f, 2f)),
            ("The Descent", "spiral into the dark",
                (CourseBuilder b) => b.Steps(2, 3.1f, PKind.Slab, 2.2f, 15f, 0.3f).Spiral(5, 2.9f, -24f, -0.3f, PKind.Pipe, 1.5f).Sinks(3, 2.8f).Spiral(4, 2.9f, 26f, 0.4f, PKind.Pipe, 1.5f).Collapse(3, 2.9f, 1.9f)),
            ("Jawbones", "giant blades",
                (CourseBuilder b) => b.Steps(2, 3.1f, PKind.Slab, 2.2f, 15f, 0.3f).SweepDeck(13f, 3.6f, 95f, 2, 2.2f).BladeStones(4, 2.9f, 105f).SweepDeck(13f, 3.6f, -100f, 2, 2.2f)),
            ("Ribcage", "pendulums through the ribs",
                (CourseBuilder b) => b.Steps(2, 3.1f, PKind.Slab, 2.2f, 15f, 0.3f).PendulumWalk(18f, 5, 2.6f, 1.8f).Beams(3, 2.8f, .7f, 5f, 22f).PendulumWalk(16f, 4, 2.5f, 1.6f)),
            ("Gullet", "conveyors against you",
                (CourseBuilder b) => b.Steps(2, 3.1f, PKind.Slab, 2.2f, 15f, 0.3f).Conveyors(4, 2.8f, 3.4f, -1).Droppers(3, 2.9f, 2.6f).Conveyors(3, 2.8f, 3.6f, 0).Steps(2, 3.1f, PKind.Slab, 2.2f, 15f, 0.3f)),
            ("The Throat", "wind and stones",
                (CourseBuilder b) => b.Steps(2, 3.1f, PKind.Slab, 2.2f, 15f, 0.3f).WindRun(5, 2.8f, 2.4f, 4.4f).Steps(5, 2.8f, PKind.Grate, 2.2f, 15f, 0.3f).WindRun(4, 2.9f, 2.6f, 4.2f)),
            ("Heartbeat", "pistons + lifts",
                (CourseBuilder b) => b.Steps(2, 3.1f, PKind.Slab, 2.2f, 15f, 0.3f).Movers(3, 2.8f, 'y', 2.2f, 4f, PKind.Barge).PistonWalk(16f, 5, 2.6f, 2.4f).Movers(3, 2.8f, 'x', 5f, 4f, PKind.Grate).Steps(2, 3.1f, PKind.Slab, 2.2f, 15f, 0.3f)),
            ("Last Light", "everything, in fog",
                (CourseBuilder b) => b.Steps(2, 3.2f, PKind.Slab, 2.2f, 15f, 0.3f).Bounces(2, 14f, 7f, 1.2f).Tilts(3, 2.8f, 2.4f).RollerLane(14f, 2.9f, 3).IceRun(3, 2.8f, 3.6f).Steps(2, 3.2f, PKind.Slab, 2.2f, 15f, 0.3f)),
            ("Teeth", "blade gauntlet",
                (CourseBuilder b) => b.Steps(2, 3.2f, PKind.Slab, 2.2f, 15f, 0.3f).BladeStones(6, 2.9f, 110f).Turntable(3.6f, 70f).BladeStones(4, 2.9f, 115f)),
            ("The Abyss", "the hardest run",
                (CourseBuilder b) => b.Steps(2, 3.2f, PKind.Slab, 2.2f, 15f, 0.3f).SwingRide(3.1f, 32f, 7.2f, 3.8f).Collapse(4, 2.9f, 1.8f).Beams(3, 2.9f, .65f, 5f, 22f).Bounces(2, 14.5f, 7.2f, 1.4f).PendulumWalk(14f, 4, 2.5f, 1.6f).Steps(2, 2.9f, PKind.Slab, 2.2f, 15f, 0.3f)),
            ("The Maw", "the finale",
                (CourseBuilder b) => b.Steps(2, 3.2f, PKind.Slab, 2.2f, 15f, 0.3f)
                .SweepDeck(14f, 3.8f, 90f, 2, 2.2f)
                .Steps(4, 2.9f, PKind.Round, 2.2f, 15f, 0.3f).PistonWalk(14f, 4, 2.6f, 2.4f).Movers(3, 2.8f, 'x', 4f, 5f, PKind.Barge)
                .HandWalk(14f, 3, 4.2f, 2.6f).BladeStones(3, 2.8f, 90f).Conveyors(2, 2.7f, 3.2f, 1).Bounces(2, 14.5f, 7.2f, 1.2f)
                .Tilts(2, 2.7f, 2.8f).Turntable(3.6f, 55f).RollerLane(12f, 3.4f, 2).Steps(3, 2.9f, PKind.Grate, 2.2f, 15f, 0.3f).Droppers(3, 2.8f, 3f).WindRun(4, 2.8f, 2.4f, 4.4f).PendulumWalk(16f, 4, 2.5f, 2.2f).Spiral(4, 2.9f, 22f, 0.35f, PKind.Pipe, 1.5f)),
        };
        }
    }
}
