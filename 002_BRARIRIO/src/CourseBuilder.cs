using System;
using System.Collections.Generic;
using UnityEngine;

namespace BRARIRIO
{
    /// <summary>
    /// Builds a level as a connected sequence of verbs.
    /// </summary>
    /// <remarks>
    /// Chaining through <see cref="Hop"/> is what makes every generated level
    /// playable by construction: each platform begins where the previous one's
    /// footprint ends, so there is only the route. The validator then checks
    /// the result anyway.
    ///
    /// A new level is <c>(number - 1) / 99</c> of the way from easiest to
    /// hardest on every parameter passed through <see cref="G"/>.
    /// </remarks>
    public class CourseBuilder
    {
        public LevelDef L;
        PlatformDef _cur;
        float _heading;
        int _flip = 1;
        System.Random _rng = new System.Random(4242);

        /// <summary>
        /// Difficulty 0..1 for this level. Every parameter passed through
        /// <see cref="G"/> is driven by it; the level number is the only
        /// difficulty input there is.
        /// </summary>
        public float D;
        /// <summary>Lerp across the 100-level curve. Level 1 = easy, 100 = hard.</summary>
        public float G(float easy, float hard) => Mathf.Lerp(easy, hard, D);

        /// <summary>Called at the start of each level function; chains on from the previous level.</summary>
        public CourseBuilder BeginLevel(LevelDef l, float guideHeading)
        {
            L = l;
            D = (l.number - 1) / 99f;

            if (_cur == null)
            {
                _heading = guideHeading;
                _cur = Add(new PlatformDef
                {
                    kind = PKind.Start, top = new Vector3(0, 1, 0),
                    size = new Vector2(5, 5), yaw = _heading
                });
            }
            else
            {
                // CHAIN. The new level's START pad is placed like any other
                // platform after the old finish, and its height is clamped so
                // it still meets the old finish.
                var head = new PlatformDef { kind = PKind.Start, size = new Vector2(5, 5), yaw = _heading };
                Place(head, gap: 2f, dy: 0f, side: 0, turn: 0);
                head.top.y = Mathf.Clamp(Mathf.Max(_cur.top.y, 0.9f), 0.9f, 2.4f);
                _cur = Add(head);
                _heading = guideHeading;
            }

            l.startYaw = _heading;
            return this;
        }

        public CourseBuilder Turn(float deg) { _heading += deg; return this; }

        // Parity flips every call, so a row of alternating-sign patterns
        // (Steps, Zigzag, Tilts…) ALTERNATES by construction.
        int Flip() => _flip = -_flip;

        // ── Placement core ────────────────────────────────────────────────────

        void Place(PlatformDef p, float gap, float dy, float side, float turn)
        {
            _heading += turn;
            Vector3 dir = Fwd;
            Vector3 dirRight = Right;

            float halfNew = HalfAlong(p, -dir);
            float halfCur = HalfAlong(_cur, dir);

            Vector3 posn = _cur.top + dir * (halfCur + gap + halfNew) + dirRight * side;
            posn.y = _cur.top.y + dy;

            // Floating platforms RIDE the water: their surface sits at a fixed
            // absolute height rather than a delta from the previous one.
            if (p.Floats)
                posn.y = p.kind == PKind.Buoy ? 0.55f : p.kind == PKind.Barge ? 0.45f : 0.38f;

            posn.y = Mathf.Clamp(posn.y, 0.3f, 5.5f);
            p.top = posn;
        }

        /// <summary>Walkable extent from a point to the rim along a world direction.</summary>
        public static float HalfAlong(PlatformDef p, Vector3 dir)
        {
            if (p.Round) return p.size.x * 0.5f; // diameter
            Quaternion r = Quaternion.Euler(0, p.yaw, 0);
            Vector3 ax = r * Vector3.right, az = r * Vector3.forward;
            return Mathf.Abs(Vector3.Dot(dir, ax)) * p.size.x * 0.5f
                 + Mathf.Abs(Vector3.Dot(dir, az)) * p.size.y * 0.5f;
        }

        /// <summary>The primary recommended move. Everything is built out of this.</summary>
        public CourseBuilder Hop(float gap, float dy = 0, PKind kind = PKind.Slab, float w = 2.2f, float d = 2.2f,
            float turn = 0, float side = 0, float yawJitter = 5f)
        {
            var p = new PlatformDef { kind = kind, size = new Vector2(w, d) };
            _heading += turn;
            p.yaw = _heading + Jit(yawJitter);
            Place(p, gap, dy, side, 0);
            _cur = Add(p);
            return this;
        }

        // ── Modifiers: make EVERY platform able to do something ──────────────

        public CourseBuilder Move(Vector3 travelLocal, float period, float phase = 0)
        {
            _cur.motion = PMotion.Linear;
            _cur.offset = Quaternion.Euler(0, _heading, 0) * travelLocal; // rides ITS LANE, not world X
            _cur.period = period; _cur.phase = phase;
            return this;
        }
        public CourseBuilder Orbit(float radius, float period, float phase = 0)
        {
            _cur.motion = PMotion.Circle; _cur.offset = new Vector3(radius, 0, 0);
            _cur.period = period; _cur.phase = phase;
            return this;
        }
        public CourseBuilder Bob(float amp = 0.08f, float period = 3.2f)
        {
            _cur.motion = PMotion.Bob; _cur.offset = new Vector3(amp, 0, 0);
            _cur.period = period; _cur.phase = R01();
            return this;
        }
        public CourseBuilder Spin(float degPerSec)
        {
            _cur.motion = PMotion.Spin; _cur.offset = new Vector3(degPerSec, 0, 0);
            return this;
        }
        public CourseBuilder Tilt()
        {
            _cur.motion = PMotion.Tilt;
            return this;
        }
        public CourseBuilder Vanish(float period, float onFraction, float phase)
        {
            _cur.motion = PMotion.Vanish; _cur.period = period; _cur.onFraction = onFraction; _cur.phase = phase;
            return this;
        }
        public CourseBuilder Swing(float ampDeg, float rope, float period, float phase = 0)
        {
            _cur.motion = PMotion.Swing; _cur.offset = new Vector3(ampDeg, rope, 0);
            _cur.period = period; _cur.phase = phase;
            return this;
        }
        public CourseBuilder Belt(float speed) { _cur.conveyor = speed; return this; }
        public CourseBuilder Launch(float v) { _cur.bounce = v; return this; }
        public CourseBuilder Ice() { _cur.friction = 0.12f; return this; }

        // ── Geometry attached to the last platform ───────────────────────────

        public CourseBuilder Deco(PKind kind, float forward, float side, float dy,
            float w = 2, float d = 2, float yaw = 0)
        {
            Vector3 top = _cur.top + Fwd * forward + Right * side + Vector3.up * dy;
            var p = new PlatformDef { kind = kind, top = top, size = new Vector2(w, d), yaw = _heading + yaw,
                route = false, level = L.number };
            if (p.Floats) p.top.y = kind == PKind.Buoy ? 0.55f : 0.38f;
            L.platforms.Add(p);
            return this;
        }

        public ObstacleDef AddObstacle(ObstacleDef o) { o.level = L.number; L.obstacles.Add(o); return o; }

        public CourseBuilder Finale(float gap)
        {
            // A finish has to be reachable too.
            var f = new PlatformDef { kind = PKind.Finish, size = new Vector2(9, 9), yaw = _heading };
            Place(f, gap, dy: 0, side: 0, turn: 0);
            f.top.y = Mathf.Max(1.2f, _cur.top.y); // Never below the deck: a sunken finish
                                                    // is a finish you must jump UP to reach.
            _cur = Add(f);
            return this;
        }
        PlatformDef Add(PlatformDef p) { p.level = L.number; L.platforms.Add(p); return p; }

        // ═══ VERBS ════════════════════════════════════════════════════════════

        public CourseBuilder Steps(int n, float gap, PKind kind = PKind.Slab, float size = 2.2f,
            float turnAmp = 15f, float dyAmp = 0.3f)
        {
            for (int i = 0; i < n; i++)
            {
                // Flip() alternates exactly, so consecutive steps always
                // turn to opposite sides.
                Hop(gap + Jit(0.15f), Mathf.Sin(i * 1.3f + R01()) * dyAmp, kind, size, size,
                    Flip() * turnAmp * (0.4f + 0.6f * R01()), 0, 5f);
            }
            return this;
        }

        public CourseBuilder Stairs(int n, float gap, float step = 0.35f, PKind kind = PKind.Slab, float size = 2.2f)
        {
            for (int i = 0; i < n; i++)
                Hop(gap, i < (n + 1) / 2 ? step : -step * 1.2f, kind, size, size, Jit(12f));
            return this;
        }

        public CourseBuilder Zigzag(int n, float gap, float side = 2.2f, PKind kind = PKind.Slab, float size = 1.8f)
        {
            for (int i = 0; i < n; i++)
                Hop(gap, Jit(0.15f), kind, size, size, 0, Flip() * side, yawJitter: 18);
            return this;
        }

        public CourseBuilder Beams(int n, float gap, float width = 0.8f, float len = 4.2f, float turn = 22f)
        {
            for (int i = 0; i < n; i++)
                Hop(gap, 0, PKind.Beam, width, len, i == 0 ? 0 : Flip() * turn, 0, 0);
            return this;
        }

        public CourseBuilder Spiral(int n, float gap, float turn, float dy, PKind kind = PKind.Pipe, float size = 1.5f)
        {
            for (int i = 0; i < n; i++) Hop(gap, dy, kind, size, size, turn, yawJitter: 5);
            return this;
        }

        public CourseBuilder Floats(int n, float gap, PKind kind = PKind.Raft)
        {
            for (int i = 0; i < n; i++)
            {
                Hop(gap, 0, kind, kind == PKind.Buoy ? 1.7f : 2.4f, kind == PKind.Buoy ? 1.7f : 2f, Jit(18f));
                Bob(kind == PKind.Buoy ? 0.10f : 0.07f, period: 3f + R01());
            }
            return Hop(gap, 0.6f, PKind.Slab, 2.2f, 2.2f); // dry dock to breathe
        }

        public CourseBuilder Movers(int n, float gap, char axis, float travel, float period, PKind kind = PKind.Barge)
        {
            for (int i = 0; i < n; i++)
            {
                float cross = axis == 'y' ? 0.5f : 0f;
                Hop(gap, i == 0 ? cross : 0, axis == 'y' ? PKind.Grate : kind, 2.4f, 2.4f, Jit(10f), 0, 0);
                float ph = i * 0.5f + 0.13f * i;
                switch (axis)
                {
                    case 'x': Move(new Vector3(travel, 0, 0), period, ph); break;
                    case 'z': Move(new Vector3(0, 0, travel), period, ph); break;
                    case 'y': Move(new Vector3(0, travel, 0), period, ph); break;
                    default: Orbit(travel * 0.5f, period, ph); break;
                }
            }
            return Hop(gap, 0.3f, PKind.Slab, 2.6f, 2.6f);
        }

        /// <summary>Plank hung on ropes. Step off it onto the landing platform.</summary>
        public CourseBuilder SwingRide(float gapAfter, float amp = 26f, float rope = 6.5f, float period = 4.6f)
        {
            Hop(1.6f, 0.2f, PKind.Swing, 2.6f, 2.6f, 0, 0, 0);
            Swing(amp, rope, period, R01());
            return Hop(gapAfter, 0, PKind.Slab, 3f, 3f); // landing platform
        }

        public CourseBuilder Turntable(float radius, float degps)
        {
            Hop(2.0f, 0, PKind.Disk, radius * 2, radius * 2, 0, 0, 0);
            Spin(degps * Flip()); // alternate turntables spin AGAINST one another
            return this;
        }

        public CourseBuilder Conveyors(int n, float gap, float speed, int mode)
        {
            // mode: 0 lateral across the lane, 1 same direction as travel, 2 same direction at double speed
            for (int i = 0; i < n; i++)
            {
                // Lateral belts get a wide deck across the lane; along-lane
                // belts a long narrow one.
                Hop(gap, Jit(0.2f), PKind.Conveyor,
                    w: mode == 0 ? 4.8f : 2.4f,
                    d: mode == 0 ? 2.4f : 5.2f,
                    turn: Jit(8f), yawJitter: 0);
                if (mode == 0) { _cur.yaw = _heading; Belt(speed * Flip()); _cur.conveyorSide = true; }
                else Belt(speed * mode);
            }
            return this;
        }

        public CourseBuilder Bounces(int n, float launch, float farGap, float rise)
        {
            for (int i = 0; i < n; i++)
            {
                Hop(1.6f, -0.3f, PKind.Bounce, 2.2f, 2.2f, Jit(8f), 0, 0);
                Launch(launch);
                Hop(farGap * 0.82f, i == 0 ? rise : 0.3f, PKind.Slab, 2.8f, 2.8f, Jit(10f));
            }
            return this;
        }

        public CourseBuilder Tilts(int n, float gap, float size = 2.8f)
        {
            for (int i = 0; i < n; i++) { Hop(gap, Jit(0.2f), PKind.Tilt, size, size, Flip() * 14f, 0, 0); Tilt(); }
            return this;
        }

        public CourseBuilder IceRun(int n, float gap, float len = 3.6f)
        {
            for (int i = 0; i < n; i++) { Hop(gap, Jit(0.2f), PKind.Slick, 2.4f, len, Flip() * 12f, yawJitter: 4); Ice(); }
            return this;
        }

        public CourseBuilder Collapse(int n, float gap, float size = 2f)
        {
            for (int i = 0; i < n; i++) Hop(gap, Jit(0.25f), PKind.Crumble, size, size, Flip() * 14f);
            // The run ends on a plain Slab.
            return Hop(gap, 0, PKind.Slab, 2.4f, 2.4f);
        }

        public CourseBuilder Sinks(int n, float gap)
        {
            for (int i = 0; i < n; i++) Hop(gap, 0, PKind.Sink, 2.2f, 2f, Flip() * 16f);
            return Hop(gap, 0.6f, PKind.Slab, 2.2f, 2.2f); // back onto real ground
        }

        /// <summary>Wide deck with a sweeper turning over it.</summary>
        public CourseBuilder SweepDeck(float len, float armLen, float degps, int arms = 1, float gap = 2.2f)
        {
            Hop(gap, 0, PKind.Slab, 7f, len, Jit(8f), 0, 0);
            AddObstacle(new ObstacleDef { kind = OKind.Sweeper,
                pos = _cur.top, length = armLen, speed = degps * Flip(),
                height = 0.55f, arms = arms, phase = R01() });
            return this;
        }

        public CourseBuilder BladeStones(int n, float gap, float degps)
        {
            for (int i = 0; i < n; i++)
            {
                Hop(gap, Jit(0.2f), PKind.Round, 3.2f, 3.2f, Flip() * 16f);
                AddObstacle(new ObstacleDef
                {
                    kind = OKind.Sweeper, pos = _cur.top, length = 1.75f, speed = degps * _flip,
                    height = 0.5f, arms = 1, phase = i * 0.3f
                });
            }
            return this;
        }

        /// <summary>Pendulums swinging ACROSS a grating lane.</summary>
        /// <remarks>
        /// The pendulum yaw is the heading plus 90° so each one swings across
        /// the lane rather than along it.
        /// </remarks>
        public CourseBuilder PendulumWalk(float len, int k, float period, float width = 2.2f)
        {
            Hop(2.2f, 0, PKind.Grate, width, len, Jit(6f), 0, 0);
            for (int i = 1; i <= k; i++)
            {
                Vector3 at = _cur.top + Fwd * (-len / 2f + len * i / (k + 1f)) + Vector3.up * 5.6f;
                AddObstacle(new ObstacleDef
                {
                    kind = OKind.Pendulum, pos = at, yaw = _heading + 90, length = 5,
                    speed = period, height = 0, phase = i * 0.37f
                });
            }
            return this;
        }

        public CourseBuilder PistonWalk(float len, int k, float period, float width = 2.4f)
        {
            Hop(2.2f, 0, PKind.Slab, width, len, Jit(6f), 0, 0);
            for (int i = 1; i <= k; i++)
            {
                int s = Flip();
                Vector3 at = _cur.top + Fwd * (-len / 2f + len * i / (k + 1f))
                           + Right * s * (width / 2f + 0.35f);
                AddObstacle(new ObstacleDef
                {
                    kind = OKind.Piston, pos = at, yaw = _heading + (s > 0 ? 180 : 0),
                    length = width + 0.6f, speed = period, height = 0.6f, phase = i * 0.31f
                });
            }
            return this;
        }

        public CourseBuilder HandWalk(float len, int k, float period, float width = 2.6f)
        {
            Hop(2.2f, 0, PKind.Slab, width, len, Jit(6f), 0, 0);
            for (int i = 1; i <= k; i++)
            {
                int s = Flip();
                Vector3 at = _cur.top + Fwd * (-len / 2f + len * i / (k + 1f))
                           + Right * s * (width / 2f + 0.45f);
                AddObstacle(new ObstacleDef
                {
                    kind = OKind.Hand, pos = at, yaw = _heading + (s > 0 ? 180 : 0),
                    length = width + 0.6f, speed = period, height = 0.9f, phase = i * 0.43f
                });
            }
            return this;
        }

        public CourseBuilder RollerLane(float len, float period, int lanes = 2)
        {
            Hop(2.2f, 0, PKind.Slab, 6.5f, len, Jit(6f), 0, 0);
            for (int i = 1; i <= lanes; i++)
            {
                int s = Flip();
                Vector3 at = _cur.top + Fwd * (-len / 2f + len * i / (lanes + 1f)) + Right * s * 3.25f;
                AddObstacle(new ObstacleDef
                {
                    kind = OKind.Roller, pos = at, yaw = _heading + (s > 0 ? -90 : 90),
                    length = 6.5f, speed = period, height = 0.55f, phase = i * 0.45f
                });
            }
            return this;
        }

        public CourseBuilder Droppers(int n, float gap, float period)
        {
            for (int i = 0; i < n; i++)
            {
                Hop(gap, Jit(0.2f), PKind.Grate, 2.8f, 2.8f, Flip() * 12f, 0, 0);
                AddObstacle(new ObstacleDef
                {
                    kind = OKind.Dropper, pos = _cur.top, length = 1.4f, speed = period,
                    height = 6.5f, phase = i * 0.35f, size = new Vector3(1.3f, 1.3f, 1.3f)
                });
            }
            return this;
        }

        public CourseBuilder WindRun(int n, float gap, float strength, float interval)
        {
            // One wind volume spans the whole run of grates.
            Vector3 from = _cur.top;
            int dir = Flip(); // wind side alternates from run to run
            Steps(n, gap, PKind.Grate, 2.2f, 8f, 0.2f);

            Vector3 to = _cur.top;
            Vector3 mid = (from + to) * 0.5f;
            Vector3 flat = to - from; flat.y = 0;
            AddObstacle(new ObstacleDef
            {
                kind = OKind.Wind, pos = mid,
                yaw = Quaternion.LookRotation(flat.sqrMagnitude > 0.1f ? flat : Fwd).eulerAngles.y,
                size = new Vector3(14, 9, flat.magnitude + 6), strength = strength * dir,
                speed = interval, phase = R01()
            });
            return this;
        }

        // ── Utilities ─────────────────────────────────────────────────────────

        public float Jit(float a) => ((float)_rng.NextDouble() * 2 - 1) * a;
        public float R01() => (float)_rng.NextDouble();

        public PlatformDef Current => _cur;
        public float Heading => _heading;
        public Vector3 Fwd => Quaternion.Euler(0, _heading, 0) * Vector3.forward;
        public Vector3 Right => Quaternion.Euler(0, _heading, 0) * Vector3.right;

        // ═══ RESCUE RAFTS ══════════════════════════════════════════════════════
        // Post-pass: every third route platform standing above 1.4 m gets a
        // small raft beside it, on alternating sides. Only added if the space
        // is clear of platforms and obstacles.
        public void RescueRafts(List<PlatformDef> all)
        {
            var route = L.platforms.FindAll(p => p.route);
            int side = 1;
            for (int i = 2; i < route.Count - 1; i += 3)
            {
                var a = route[i];
                if (a.top.y <= 1.4f) continue; // only raised platforms get a raft beside them
                Vector3 spine = route[i + 1].top - route[i - 1].top;
                spine.y = 0; spine = Vector3.Cross(Vector3.up, spine.normalized);
                for (int attempt = 0; attempt < 2; attempt++)
                {
                    var r = new PlatformDef
                    {
                        kind = PKind.Raft, size = new Vector2(2.2f, 1.8f),
                        yaw = a.yaw + 20, route = false, level = L.number,
                        top = a.top + spine * side * (Mathf.Max(a.size.x, a.size.y) * 0.5f + 2.8f)
                    };
                    r.top.y = 0.38f;
                    // Clear of every platform a landing could touch…
                    bool free = true;
                    foreach (var p in all) if ((p.top - r.top).sqrMagnitude < 400 &&
                        LevelValidator.PolyDistance(LevelValidator.Footprint(r, Vector3.zero),
                                                    LevelValidator.Footprint(p, Vector3.zero)) < 1.0f) { free = false; break; }
                    // …and of every obstacle's reach.
                    if (free) foreach (var o in L.obstacles)
                    {
                        if ((new Vector2(o.pos.x, o.pos.z) - new Vector2(r.top.x, r.top.z)).magnitude < o.length + 1.5f)
                        { free = false; break; }
                    }
                    if (free) { L.platforms.Add(r); all.Add(r); side = -side; break; }
                    side = -side;
                }
            }
        }
    }
}
