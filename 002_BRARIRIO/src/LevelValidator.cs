/*
 * Builds a text report of problems in a list of levels without running the game. Route gathers the
 * flagged platforms of every level in order. Measure samples each consecutive pair over time,
 * using OffsetAt, Footprint and PolyDistance for the horizontal gap and Reach for how far a jump
 * carries at that rise. ValidateCourse turns these results into report lines, compares static
 * footprints through a 10 m grid, checks obstacle speed values and their distance to level starts,
 * and bounds EstimateSeconds per level. Nothing is stored between calls, and an empty report means
 * no check fired.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace BRARIRIO
{
    /// <summary>
    /// Checks a course analytically. Each jump along the route is measured against the physics reach
    /// over the cycle of both platforms. The report also lists overlapping footprints, fast obstacles,
    /// obstacles that reach a neighbouring start, and levels whose estimated time is out of range.
    /// </summary>
    public static class LevelValidator
    {
        /// <summary>
        /// Result of Measure for one consecutive pair of route platforms. gap and reach are
        /// extremes over all samples, so they need not come from the same moment.
        /// </summary>
        public struct Jump
        {
            public PlatformDef from, to;
            public float gap;          // shortest horizontal distance over all phases of both platforms
            public float dy;           // rise (negative = drop)
            public float reach;        // max horizontal gap the jump allows at that rise
            public float frac;         // gap / reach
            public float okShare;      // fraction of the cycle where the jump is actually possible
        }

        /// <summary>max horizontal gap the player can clear when landing dy higher, moving at `speed`
        /// m/s with launch velocity v0 (default: the player's jump velocity)</summary>
        public static float Reach(float dy, float speed = PlayerMotor.SprintSpeed, float v0 = -1f)
        {
            // A negative v0 selects the player's own jump velocity, so a bounce pad can pass its
            // launch speed while ordinary jumps use the default.
            if (v0 < 0f) v0 = PlayerMotor.JumpVelocity;
            // Airtime is the rise time under Gravity plus the fall time from the peak under the
            // separate down value, so the descent uses its own acceleration; horizontal reach is
            // speed times that airtime plus 0.3 m.
            float g = PlayerMotor.Gravity, down = 26.88f;
            float tu = v0 / g;                                // time to the peak
            float peak = v0 * v0 / (2f * g);
            float dh = peak - dy;                             // fall from the peak to the landing height
            // A landing within 0.05 m of the peak, or above it, counts as unreachable and returns
            // 0, which ValidateCourse reports as a climb higher than a jump.
            if (dh <= 0.05f) return 0f;
            float td = Mathf.Sqrt(2f * dh / down);            // time to come back down to dy
            return speed * (tu + td) + 0.3f;
        }

        /// <summary>hardest acceptable fraction of the reach for a level (first levels are generous)</summary>
        public static float MaxFraction(int level) => 0.55f + 0.25f * (level - 1) / 99f;

        /// <summary>
        /// Outline of a platform top in the x-z plane at its offset position. Round platforms get a
        /// 16-point circle of diameter size.x, with size.y and yaw unused. Others get the four
        /// corners of a size.x by size.y rectangle turned by yaw, listed in one winding order so
        /// the convex tests below apply.
        /// </summary>
        public static List<Vector2> Footprint(PlatformDef p, Vector3 offset)
        {
            var c = new List<Vector2>();
            var t = p.top + offset;
            if (p.Round)
            {
                for (int i = 0; i < 16; i++)
                {
                    float a = i / 16f * Mathf.PI * 2f;
                    c.Add(new Vector2(t.x + Mathf.Cos(a) * p.size.x * 0.5f, t.z + Mathf.Sin(a) * p.size.x * 0.5f));
                }
                return c;
            }
            var rot = Quaternion.Euler(0f, p.yaw, 0f);
            Vector3 ax = rot * Vector3.right * (p.size.x * 0.5f), az = rot * Vector3.forward * (p.size.y * 0.5f);
            foreach (var s in new[] { new Vector2(-1, -1), new Vector2(1, -1), new Vector2(1, 1), new Vector2(-1, 1) })
            {
                var w = t + ax * s.x + az * s.y;
                c.Add(new Vector2(w.x, w.z));
            }
            return c;
        }

        /// <summary>smallest distance between two convex footprints in plan (0 if they touch)</summary>
        public static float PolyDistance(List<Vector2> a, List<Vector2> b)
        {
            // Containment is tested both ways, because a small polygon lying fully inside a larger
            // one has none of the larger polygon's corners inside it.
            if (Overlap(a, b) || Overlap(b, a)) return 0f;
            float d = float.MaxValue;
            // Otherwise the result is the least corner-to-edge distance in either direction, which
            // for separated convex polygons is the true gap between them.
            for (int i = 0; i < a.Count; i++)
            {
                for (int j = 0; j < b.Count; j++)
                {
                    d = Mathf.Min(d, PointSeg(a[i], b[j], b[(j + 1) % b.Count]));
                    d = Mathf.Min(d, PointSeg(b[j], a[i], a[(i + 1) % a.Count]));
                    if (Crosses(a[i], a[(i + 1) % a.Count], b[j], b[(j + 1) % b.Count])) return 0f;   // edges cross, no corner inside
                }
            }
            return d;
        }

        static bool Overlap(List<Vector2> a, List<Vector2> b)
        {
            foreach (var p in a)
                if (Inside(p, b)) return true;
            return false;
        }

        /// <summary>
        /// Convex point test: the point is inside when its cross product with every edge has one
        /// sign. Zero results are ignored, so a point on an edge counts as inside, and the test
        /// works for either winding.
        /// </summary>
        static bool Inside(Vector2 p, List<Vector2> poly)
        {
            bool pos = false, neg = false;
            for (int i = 0; i < poly.Count; i++)
            {
                var p0 = poly[i]; var p1 = poly[(i + 1) % poly.Count];
                float cr = (p1.x - p0.x) * (p.y - p0.y) - (p1.y - p0.y) * (p.x - p0.x);
                if (cr > 0f) pos = true; else if (cr < 0f) neg = true;
                if (pos && neg) return false;
            }
            return true;
        }

        /// <summary>
        /// Strict crossing test: each segment's ends must lie on opposite sides of the other
        /// segment. Touching or collinear segments return false, and those cases already yield
        /// distance 0 through PointSeg.
        /// </summary>
        static bool Crosses(Vector2 p, Vector2 q, Vector2 r, Vector2 s)
        {
            float Side(Vector2 o, Vector2 u, Vector2 v) => (u.x - o.x) * (v.y - o.y) - (u.y - o.y) * (v.x - o.x);
            return Side(p, q, r) * Side(p, q, s) < 0f && Side(r, s, p) * Side(r, s, q) < 0f;
        }

        static float PointSeg(Vector2 p, Vector2 a, Vector2 b)
        {
            var ab = b - a;
            // Projects p onto the segment and clamps the result to its ends. The 1e-6 floor keeps
            // a zero-length segment from dividing by zero, giving t = 0 and the distance to a.
            float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / Mathf.Max(1e-6f, ab.sqrMagnitude));
            return Vector2.Distance(p, a + ab * t);
        }

        /// <summary>
        /// Smooth 0-to-1 cosine ease over each period: s = 0 gives 0, s = 0.5 gives 1, and s = 1
        /// returns to 0.
        /// </summary>
        public static float LinearAt(float tt, float period, float phase)
        {
            float s = tt / period + phase;
            return 0.5f - 0.5f * Mathf.Cos(s * Mathf.PI * 2f);
        }

        public static Vector3 OffsetAt(PlatformDef p, float time)
        {
            switch (p.motion)
            {
                case PMotion.Linear:
                    // Subtracting 0.5 centres the motion on the rest position, so a linear
                    // platform travels half of offset to each side; at time 0 with phase 0 it sits
                    // at -0.5 * offset.
                    return p.offset * (LinearAt(time, p.period, p.phase) - 0.5f);
                case PMotion.Circle:
                {
                    float a = (time / p.period + p.phase) * Mathf.PI * 2f;
                    // Circle motion stays in the horizontal plane with radius offset.x and starts
                    // at +x when time and phase are 0.
                    return new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * p.offset.x;
                }
                case PMotion.Swing:
                {
                    // Swing treats offset.y as the arm length: the platform moves sin(a) * length
                    // along its yaw forward and rises (1 - cos a) * length, so at a = 0 the offset
                    // is zero.
                    float a = SwingAngle(p, time) * Mathf.Deg2Rad;
                    Vector3 dir = Quaternion.Euler(0f, p.yaw, 0f) * Vector3.forward;
                    return dir * (Mathf.Sin(a) * p.offset.y) + Vector3.up * ((1f - Mathf.Cos(a)) * p.offset.y);
                }
                default:
                    // Any other motion kind, including Vanish and Tilt, adds no offset here.
                    return Vector3.zero;
            }
        }

        /// <summary>swing angle (degrees) of a Swing platform at that time</summary>
        public static float SwingAngle(PlatformDef p, float time) => p.offset.x * Mathf.Sin((time / p.period + p.phase) * Mathf.PI * 2f);

        public static bool SolidAt(PlatformDef p, float time)
        {
            // Only Vanish platforms can report not solid. Repeat gives the cycle position in [0,
            // 1), and the platform is solid below onFraction; e.g. period 2, phase 0 and
            // onFraction 0.6 at time 1.5 give 0.75, so it is not solid.
            if (p.motion != PMotion.Vanish) return true;
            return Mathf.Repeat(time / p.period + p.phase, 1f) < p.onFraction;
        }

        /// <summary>the route platforms of all levels, in order</summary>
        public static List<PlatformDef> Route(IEnumerable<LevelDef> levels)
        {
            var r = new List<PlatformDef>();
            foreach (var l in levels)
                foreach (var p in l.platforms)
                    if (p.route) r.Add(p);
            return r;
        }

        public static Jump Measure(PlatformDef a, PlatformDef b)
        {
            // A vanishing target is sampled over time even when neither platform moves, because
            // its solid window matters. A static pair needs only one sample, at time 0.
            bool moving = a.Moves || b.Moves || b.motion == PMotion.Vanish;
            int steps = moving ? 160 : 1;
            // the cycle is twice the longest period involved
            float cycle = Mathf.Max(a.period, b.period) * 2f;
            // Jumps off a bounce pad accept 85 % of the reach. Others use the limit for the
            // target's level, e.g. 0.55 at level 1 and about 0.67 at level 50.
            float frac = a.bounce > 0f ? 0.85f : MaxFraction(b.level);
            float gap = float.MaxValue, reach = 0f;
            int ok = 0;
            for (int i = 0; i < steps; i++)
            {
                float t = moving ? (float)i / steps * cycle : 0f;
                var oa = OffsetAt(a, t); var ob = OffsetAt(b, t);
                float g = PolyDistance(Footprint(a, oa), Footprint(b, ob));
                float dy = b.top.y + ob.y - (a.top.y + oa.y);
                // From a bounce pad the reach uses 7 m/s and the pad's bounce as launch velocity,
                // in place of the player defaults.
                float need = a.bounce > 0f ? Reach(dy, 7f, a.bounce) : Reach(dy);
                gap = Mathf.Min(gap, g);
                reach = Mathf.Max(reach, need);
                // a vanishing target must be solid 0.2 s and 0.7 s after the jump starts
                if (g <= need * frac && SolidAt(b, t + 0.7f) && SolidAt(b, t + 0.2f)) ok++;
            }
            // dy in the result is the rise between rest positions, while frac divides the smallest
            // gap by the largest reach; e.g. a 3 m gap over a 6 m reach gives 0.5. The value 9
            // marks a pair with no reach at any sample.
            return new Jump { from = a, to = b, gap = gap, dy = b.top.y - a.top.y,
                              reach = reach, frac = reach > 0f ? gap / reach : 9f,
                              okShare = (float)ok / steps };
        }

        /// <summary>rough completion time, for pacing: stepping between platforms + waiting for moves
        /// and vanish windows + getting past obstacles</summary>
        public static float EstimateSeconds(LevelDef l, PlatformDef nextCheckpoint)
        {
            float t = 0f;
            var route = l.platforms.FindAll(p => p.route);
            // The next level's start is appended so the jump out of this level is counted; with
            // null, the last route platform adds no step.
            if (nextCheckpoint != null) route.Add(nextCheckpoint);
            for (int i = 0; i < route.Count - 1; i++)
            {
                var a = route[i]; var b = route[i + 1];
                // Each step costs 1.1 s plus walking half the longer side of the source platform
                // at 5 m/s, e.g. a 4 by 2 m platform adds 1.5 s.
                t += 1.1f + Mathf.Max(a.size.x, a.size.y) * 0.5f / 5f;
                if (b.Moves) t += b.period * 0.25f;                              // wait for alignment
                // A vanishing target adds half its off time, e.g. period 4 s with onFraction 0.5
                // adds 1 s.
                if (b.motion == PMotion.Vanish) t += b.period * (1f - b.onFraction) * 0.5f;
                if (b.motion == PMotion.Tilt) t += 0.4f;
                if (b.friction < 0.5f) t += 0.4f;
            }
            foreach (var o in l.obstacles)
                switch (o.kind)
                {
                    // Sweeper time falls as |speed| rises and is capped at 3.4 s by the floor of
                    // 30. The other listed kinds scale directly with their speed value, and
                    // unlisted kinds add a flat 1.5 s.
                    case OKind.Sweeper: t += 360f / Mathf.Max(30f, Mathf.Abs(o.speed)) * 0.2f + 1.0f; break;
                    case OKind.Pendulum: t += o.speed * 0.35f + 0.8f; break;
                    case OKind.Piston: t += o.speed * 0.4f + 0.8f; break;
                    case OKind.Roller: t += o.speed * 0.35f + 1.0f; break;
                    case OKind.Dropper: t += o.speed * 0.25f; break;
                    case OKind.Hand: t += o.speed * 0.3f + 0.8f; break;
                    default: t += 1.5f; break;
                }
            return t;
        }

        public static string ValidateCourse(IList<LevelDef> levels)
        {
            var report = new StringBuilder();
            // A wrong level count is only reported; all checks below still run on the list as
            // given.
            if (levels.Count != LevelLibrary.Count) report.AppendLine($"{levels.Count} levels instead of {LevelLibrary.Count}");
            // The route spans every level, so the last route platform of one level is measured
            // against the first route platform of the next.
            var route = Route(levels);

            for (int i = 0; i < route.Count - 1; i++)
            {
                var j = Measure(route[i], route[i + 1]);
                var to = route[i + 1];
                string tag = $"L{to.level} {route[i].kind}->{to.kind} at {to.top:F0}";
                // Zero reach means no sample could land that high. Otherwise a jump is flagged
                // when fewer than a quarter of the sampled moments allow it.
                if (j.reach <= 0f) report.AppendLine($"{tag}: climbs {j.dy:F2} m (higher than a jump)");
                else if (j.okShare < 0.25f)
                    report.AppendLine($"{tag}: gap {j.gap:F2} m vs reach {j.reach:F2} m (ok {j.okShare:P0} of the time)");
                // Near-touching is only flagged when both platforms are static and in the same
                // level; moving pairs and pairs across a level boundary are not checked here.
                if (j.gap < 0.25f && !to.Moves && !route[i].Moves && route[i].level == to.level)
                    report.AppendLine($"{tag}: touches the previous platform (no jump)");
                if (Mathf.Min(to.size.x, to.size.y) < 0.55f) report.AppendLine($"{tag}: narrower than 0.55 m");
                if (j.dy < -3.2f) report.AppendLine($"{tag}: drop {j.dy:F1} m");
            }

            var all = new List<PlatformDef>();
            foreach (LevelDef l in levels) all.AddRange(l.platforms);

            // spatial buckets of 10 m so only neighbouring platforms are compared
            var grid = new Dictionary<Vector2Int, List<int>>();
            for (int i = 0; i < all.Count; i++)
            {
                // The bucket key is the 10 m cell of the platform top in x and z.
                var key = new Vector2Int(Mathf.FloorToInt(all[i].top.x / 10f), Mathf.FloorToInt(all[i].top.z / 10f));
                if (!grid.TryGetValue(key, out var bucket)) grid[key] = bucket = new List<int>();
                bucket.Add(i);
            }
            int overlaps = 0;
            for (int i = 0; i < all.Count; i++)
            {
                var a = all[i];
                var key = new Vector2Int(Mathf.FloorToInt(a.top.x / 10f), Mathf.FloorToInt(a.top.z / 10f));
                // Searching the 3 by 3 block of cells around each platform finds every neighbour
                // whose top lies within one cell of it.
                for (int x = -1; x <= 1; x++)
                for (int z = -1; z <= 1; z++)
                {
                    if (!grid.TryGetValue(new Vector2Int(key.x + x, key.y + z), out var bucket)) continue;
                    foreach (int j in bucket)
                    {
                        // j <= i skips self-pairs and pairs already seen from the other side, so
                        // each pair is tested once.
                        if (j <= i) continue;
                        var b = all[j];
                        // Only static pairs within 2.6 m of height are compared, and at least one
                        // must be on the route. Footprints are taken at rest, and any distance
                        // above 0 means the two are apart.
                        if (a.Moves || b.Moves || a.motion == PMotion.Swing || b.motion == PMotion.Swing || Mathf.Abs(a.top.y - b.top.y) > 2.6f) continue;
                        if (!a.route && !b.route) continue; if (PolyDistance(Footprint(a, Vector3.zero), Footprint(b, Vector3.zero)) > 0f) continue;
                        // The post-increment caps the listing at 20 lines while the loop keeps
                        // counting, e.g. 25 overlaps print only the first 20.
                        if (overlaps++ < 20)
                            report.AppendLine($"L{a.level}/{b.level}: {a.kind} and {b.kind} overlap at {a.top:F0}");
                    }
                }
            }

            // fast obstacles / obstacles reaching a nearby checkpoint
            foreach (LevelDef l in levels)
                foreach (var o in l.obstacles)
                {
                    // For Sweeper, |speed| must stay at or below 120. For the other listed kinds,
                    // a value below the threshold is reported as too fast, and unlisted kinds
                    // always pass.
                    bool fine = o.kind switch
                    { OKind.Sweeper => Mathf.Abs(o.speed) <= 120f, OKind.Pendulum => o.speed >= 2.4f,
                      OKind.Piston => o.speed >= 2.5f, OKind.Roller => o.speed >= 2.8f,
                      OKind.Dropper => o.speed >= 2.5f, OKind.Hand => o.speed >= 3.5f, _ => true };
                    if (!fine) report.AppendLine($"L{l.number}: {o.kind} too fast ({o.speed})");
                    // Wind is exempt. The checkpoint test covers the obstacle's own level and the
                    // levels numbered one below and above, and it reports only Sweepers and
                    // Pendulums whose length plus 2.6 m exceeds the plan distance to that level's
                    // start.
                    if (o.kind != OKind.Wind)
                        foreach (LevelDef other in levels)
                            if (Mathf.Abs(other.number - l.number) <= 1)
                            {
                                var start = other.Start;
                                if (Vector2.Distance(new Vector2(o.pos.x, o.pos.z), new Vector2(start.top.x, start.top.z))
                                    < o.length + 2.6f && (o.kind == OKind.Sweeper || o.kind == OKind.Pendulum))
                                    report.AppendLine($"L{l.number}: {o.kind} reaches the checkpoint of level {other.number}");
                            }
                }

            for (int i = 0; i < levels.Count; i++)
            {
                float est = EstimateSeconds(levels[i], i + 1 < levels.Count ? levels[i + 1].Start : null);
                // Levels with a Finish get a 160 s ceiling and others 95 s; every level is also
                // flagged below 20 s, and the last level gets no next checkpoint.
                float ceiling = levels[i].Finish != null ? 160f : 95f;
                if (est < 20f || est > ceiling) report.AppendLine($"L{levels[i].number}: estimated {est:F0} s (outside 20-{ceiling:F0} s)");
            }
            return report.ToString();
        }
    }
}
