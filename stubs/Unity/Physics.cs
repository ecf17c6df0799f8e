/*
 * STAND-IN for the Unity engine: colliders (box, sphere, capsule, a mesh collider taken as the
 * vertical cylinder of its mesh's bounds, the CharacterController's upright capsule), the physics
 * queries and CharacterController.Move as collide-and-slide. Everything is computed against the live
 * colliders (enabled, on an active GameObject, not destroyed) in world space at query time, so
 * SyncTransforms has nothing to do. Unity's rules: rays ignore colliders that contain their origin,
 * sphere casts ignore colliders the start sphere already overlaps, the nearest hit wins, triggers
 * count with QueryTriggerInteraction.Collide and UseGlobal (queriesHitTriggers is on), overlap
 * queries report every collider they touch. Rigidbody only stores what is set on it.
 */
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    [Flags]
    public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

    public struct LayerMask
    {
        public int value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;
    }

    public class Rigidbody : Component
    {
        private bool _sleeping;
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public Vector3 linearVelocity { get; set; }
        public void WakeUp() => _sleeping = false;
        public bool IsSleeping() => _sleeping;
    }

    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        /// <summary>The collider's shape in world space, from its transform now (false: it has none).</summary>
        internal abstract bool WorldShape(out Shape shape);

        internal static Vector3 Abs(Vector3 v) => new Vector3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));

        /// <summary>
        /// One walk up the hierarchy: the world position of a local point, the world rotation and the
        /// absolute lossy scale (what TransformPoint, rotation and lossyScale give one by one).
        /// </summary>
        internal void Pose(Vector3 local, out Vector3 point, out Quaternion rot, out Vector3 scale)
        {
            point = local;
            rot = Quaternion.identity;
            scale = Vector3.one;
            for (var t = transform; t != null; t = t.parent)
            {
                var ls = t.localScale;
                var lr = t.localRotation;
                point = t.localPosition + lr * Vector3.Scale(ls, point);
                rot = lr * rot;
                scale = Vector3.Scale(ls, scale);
            }
            scale = Abs(scale);
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override bool WorldShape(out Shape shape)
        {
            Pose(center, out var c, out var rot, out var sc);
            shape = Shape.Box(c, rot, Vector3.Scale(size, sc) * 0.5f);
            return true;
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        internal override bool WorldShape(out Shape shape)
        {
            Pose(center, out var c, out _, out var s);
            shape = Shape.Capsule(c, c, radius * Math.Max(s.x, Math.Max(s.y, s.z)));
            return true;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>The axis the capsule lies along: 0 = X, 1 = Y, 2 = Z.</summary>
        public int direction { get; set; } = 1;

        internal override bool WorldShape(out Shape shape)
        {
            Pose(center, out var c, out var rot, out var s);
            int d = Math.Clamp(direction, 0, 2);
            var axis = rot * (d == 0 ? Vector3.right : d == 2 ? Vector3.forward : Vector3.up);
            float across = d == 0 ? Math.Max(s.y, s.z) : d == 2 ? Math.Max(s.x, s.y) : Math.Max(s.x, s.z);
            float r = radius * across;
            float h = Math.Max(height * s[d], 2f * r);
            shape = Shape.Capsule(c - axis * (h * 0.5f - r), c + axis * (h * 0.5f - r), r);
            return true;
        }
    }

    /// <summary>Taken as the upright cylinder of its mesh's bounds (a convex turntable disc in the game).</summary>
    public class MeshCollider : Collider
    {
        public bool convex { get; set; }
        public Mesh sharedMesh { get; set; }

        internal override bool WorldShape(out Shape shape)
        {
            shape = default;
            var m = sharedMesh;
            if (m == null) return false;
            Pose(m.bounds.center, out var c, out var rot, out var s);
            var e = m.bounds.extents;
            shape = Shape.Cylinder(c, rot,
                                   Math.Max(e.x * s.x, e.z * s.z), e.y * s.y);
            return true;
        }
    }

    /// <summary>
    /// An upright capsule moved only by Move: collide-and-slide against the solid colliders, in
    /// sub-steps of at most radius/2, keeping skinWidth between itself and what it touches.
    /// </summary>
    public class CharacterController : Collider
    {
        public float height { get; set; } = 2f;
        public float radius { get; set; } = 0.5f;
        public Vector3 center { get; set; }
        public float stepOffset { get; set; } = 0.3f;
        public float slopeLimit { get; set; } = 45f;
        public float skinWidth { get; set; } = 0.08f;
        public float minMoveDistance { get; set; } = 0.001f;
        public bool isGrounded { get; private set; }

        private const float Touch = 1e-3f;

        /// <summary>The capsule's segment with its feet (the transform's position) at pos.</summary>
        private void Segment(Vector3 pos, out Vector3 a, out Vector3 b)
        {
            var c = pos + center;
            float half = Math.Max(height, 2f * radius) * 0.5f - radius;
            a = c - Vector3.up * half;
            b = c + Vector3.up * half;
        }

        internal override bool WorldShape(out Shape shape)
        {
            Segment(transform.position, out var a, out var b);
            shape = Shape.Capsule(a, b, radius);
            return true;
        }

        public CollisionFlags Move(Vector3 motion)
        {
            if (!enabled || gameObject == null || !gameObject.activeInHierarchy) return CollisionFlags.None;
            if (motion.magnitude < minMoveDistance) return CollisionFlags.None;

            var pos = transform.position;
            var shapes = Nearby(pos, motion);
            var flags = CollisionFlags.None;

            // (a) out of anything that moved into the capsule since the last move
            var still = Vector3.zero;
            Resolve(shapes, ref pos, ref still, ref flags, false);

            // (b) sub-steps of at most radius/2, each followed by contact resolution and slide
            int n = Math.Max(1, (int)Math.Ceiling(motion.magnitude / (radius * 0.5f)));
            var step = motion / n;
            for (int i = 0; i < n; i++)
            {
                pos += step;
                Resolve(shapes, ref pos, ref step, ref flags, true);
            }

            // (d) grounded when something walkable was touched, or lies within skinWidth below
            bool grounded = (flags & CollisionFlags.Below) != 0;
            if (!grounded && motion.y <= 0f) grounded = GroundWithinSkin(shapes, pos);
            isGrounded = grounded;

            transform.position = pos;
            return flags;
        }

        /// <summary>Solid colliders (other than this one) whose boxes reach the swept capsule.</summary>
        private List<Shape> Nearby(Vector3 pos, Vector3 motion)
        {
            Segment(pos, out var a0, out var b0);
            float grow = radius + skinWidth + stepOffset + 0.25f;
            var min = Vector3.Min(Vector3.Min(a0, b0), Vector3.Min(a0 + motion, b0 + motion)) - Vector3.one * grow;
            var max = Vector3.Max(Vector3.Max(a0, b0), Vector3.Max(a0 + motion, b0 + motion)) + Vector3.one * grow;
            var list = new List<Shape>();
            foreach (var c in Physics.Candidates(~0, QueryTriggerInteraction.Ignore))
            {
                if (ReferenceEquals(c, Self) || !c.WorldShape(out var s)) continue;
                s.Aabb(out var smin, out var smax);
                if (smin.x > max.x || smin.y > max.y || smin.z > max.z || smax.x < min.x || smax.y < min.y || smax.z < min.z) continue;
                list.Add(s);
            }
            return list;
        }

        private CollisionFlags Classify(Vector3 n) =>
            n.y >= Mathf.Cos(slopeLimit * Mathf.Deg2Rad) ? CollisionFlags.Below
            : n.y <= -0.5f ? CollisionFlags.Above : CollisionFlags.Sides;

        /// <summary>
        /// Pushes the capsule out of every shape closer than radius + skinWidth (up to 4 passes):
        /// walkable ground lifts it straight up (no sliding on slopes it may stand on), steep ground
        /// pushes it sideways (no climbing), ceilings and walls along their normal; a low edge within
        /// stepOffset of the feet is stepped onto. The part of step that goes into a contact is removed.
        /// </summary>
        private void Resolve(List<Shape> shapes, ref Vector3 pos, ref Vector3 step, ref CollisionFlags flags, bool moving)
        {
            float reach = radius + skinWidth;
            for (int pass = 0; pass < 4; pass++)
            {
                bool pushed = false;
                foreach (var s in shapes)
                {
                    Segment(pos, out var a, out var b);
                    float d = s.SegmentDistance(a, b, out var x, out var nrm);
                    if (d >= reach + Touch) continue;
                    var kind = Classify(nrm);
                    if (moving) flags |= kind;
                    float depth = reach - d;
                    if (depth <= 0f) continue;

                    Vector3 dir;
                    float amount;
                    if (kind == CollisionFlags.Below)
                    {
                        dir = Vector3.up;
                        amount = depth / nrm.y;
                    }
                    else if (kind == CollisionFlags.Sides && nrm.y > 0f)
                    {
                        if (moving && StepUp(shapes, ref pos, step, a, x, nrm, d)) { pushed = true; continue; }
                        var h = new Vector3(nrm.x, 0f, nrm.z);
                        float hm = h.magnitude;
                        dir = h / hm;
                        amount = depth / hm;
                    }
                    else
                    {
                        dir = nrm;
                        amount = depth;
                    }
                    pos += dir * amount;
                    pushed = true;
                    float into = Vector3.Dot(step, dir);
                    if (into < 0f) step -= dir * into;
                }
                if (!pushed) break;
            }
        }

        /// <summary>
        /// Steps onto an edge the moving capsule runs into when the edge is at most stepOffset above the
        /// feet and there is room above it: lifts the capsule just clear of the edge, keeping the step.
        /// </summary>
        private bool StepUp(List<Shape> shapes, ref Vector3 pos, Vector3 step, Vector3 bottom, Vector3 x, Vector3 nrm, float d)
        {
            if (stepOffset <= 0f || d <= 0f) return false;
            var hstep = new Vector3(step.x, 0f, step.z);
            var nh = new Vector3(nrm.x, 0f, nrm.z).normalized;
            if (hstep.sqrMagnitude < 1e-12f || Vector3.Dot(hstep, nh) >= 0f) return false;

            var p = x - nrm * d;                       // the touched point of the shape
            float feet = bottom.y - radius;
            float above = p.y - feet;
            if (above <= 0f || above > stepOffset) return false;

            float reach = radius + skinWidth;
            var flat = new Vector3(x.x - p.x, 0f, x.z - p.z);
            float lift = p.y + (float)Math.Sqrt(Math.Max(0f, reach * reach - flat.sqrMagnitude)) - x.y;
            if (lift <= 0f) return false;

            // Room on top: lifted clear of the edge and moved a radius further in, nothing is touched.
            var test = pos + Vector3.up * (p.y + reach - x.y) - nh * radius;
            Segment(test, out var ta, out var tb);
            foreach (var s in shapes)
                if (s.SegmentDistance(ta, tb, out _, out _) < reach - Touch) return false;

            pos += Vector3.up * lift;
            return true;
        }

        private bool GroundWithinSkin(List<Shape> shapes, Vector3 pos)
        {
            Segment(pos, out var a, out var b);
            float reach = radius + 2f * skinWidth + Touch;
            foreach (var s in shapes)
                if (s.SegmentDistance(a, b, out _, out var nrm) < reach && Classify(nrm) == CollisionFlags.Below) return true;
            return false;
        }
    }

    internal enum ShapeKind { Box, Capsule, Cylinder }

    /// <summary>
    /// A collider's shape in world space: an oriented box (centre, rotation, half sizes), a capsule
    /// (segment A–B and radius; a sphere when A = B) or an upright cylinder in its own frame (centre,
    /// rotation, radius, half height in H.y).
    /// </summary>
    internal struct Shape
    {
        public ShapeKind Kind;
        public Vector3 C, H, A, B;
        public Quaternion Rot, InvRot;
        public float R;

        public static Shape Box(Vector3 c, Quaternion rot, Vector3 half) =>
            new Shape { Kind = ShapeKind.Box, C = c, Rot = rot, InvRot = Quaternion.Inverse(rot), H = half };

        public static Shape Capsule(Vector3 a, Vector3 b, float r) =>
            new Shape { Kind = ShapeKind.Capsule, A = a, B = b, R = r, C = (a + b) * 0.5f };

        public static Shape Cylinder(Vector3 c, Quaternion rot, float r, float halfHeight) =>
            new Shape { Kind = ShapeKind.Cylinder, C = c, Rot = rot, InvRot = Quaternion.Inverse(rot), R = r, H = new Vector3(r, halfHeight, r) };

        /// <summary>Radius of a sphere about C holding the whole shape (the cheap pre-test).</summary>
        public float Bound => Kind == ShapeKind.Capsule ? R + (B - A).magnitude * 0.5f : H.magnitude;

        /// <summary>False when the segment a–b stays farther than r from the bounding sphere.</summary>
        public bool Near(Vector3 a, Vector3 b, float r)
        {
            float reach = Bound + r;
            return (ClosestOnSegment(a, b, C) - C).sqrMagnitude <= reach * reach;
        }

        /// <summary>False when the ray (unit d, up to max) passes farther than r from the bounding sphere.</summary>
        public bool NearRay(Vector3 o, Vector3 d, float max, float r)
        {
            float t = Mathf.Clamp(Vector3.Dot(C - o, d), 0f, max), reach = Bound + r;
            return (o + d * t - C).sqrMagnitude <= reach * reach;
        }

        public void Aabb(out Vector3 min, out Vector3 max)
        {
            if (Kind == ShapeKind.Capsule)
            {
                min = Vector3.Min(A, B) - Vector3.one * R;
                max = Vector3.Max(A, B) + Vector3.one * R;
                return;
            }
            Vector3 ax = Rot * Vector3.right, ay = Rot * Vector3.up, az = Rot * Vector3.forward;
            var e = new Vector3(
                Math.Abs(ax.x) * H.x + Math.Abs(ay.x) * H.y + Math.Abs(az.x) * H.z,
                Math.Abs(ax.y) * H.x + Math.Abs(ay.y) * H.y + Math.Abs(az.y) * H.z,
                Math.Abs(ax.z) * H.x + Math.Abs(ay.z) * H.y + Math.Abs(az.z) * H.z);
            min = C - e;
            max = C + e;
        }

        // ---- signed distance (negative inside) and the outward normal at the nearest surface point ----

        public float Distance(Vector3 p, out Vector3 n)
        {
            if (Kind == ShapeKind.Capsule) return Radial(p - ClosestOnSegment(A, B, p), out n);
            float d = Local(InvRot * (p - C), out var nl);
            n = Rot * nl;
            return d;
        }

        private float Radial(Vector3 v, out Vector3 n)
        {
            float m = v.magnitude;
            n = m > 1e-6f ? v / m : Vector3.up;
            return m - R;
        }

        private float Local(Vector3 l, out Vector3 n) => Kind == ShapeKind.Box ? BoxLocal(l, out n) : CylinderLocal(l, out n);

        private float BoxLocal(Vector3 l, out Vector3 n)
        {
            var q = new Vector3(Math.Abs(l.x) - H.x, Math.Abs(l.y) - H.y, Math.Abs(l.z) - H.z);
            if (q.x > 0f || q.y > 0f || q.z > 0f)
            {
                var o = new Vector3(Math.Max(q.x, 0f) * Mathf.Sign(l.x), Math.Max(q.y, 0f) * Mathf.Sign(l.y), Math.Max(q.z, 0f) * Mathf.Sign(l.z));
                float m = o.magnitude;
                n = o / m;
                return m;
            }
            int i = q.x >= q.y && q.x >= q.z ? 0 : q.y >= q.z ? 1 : 2;
            n = Vector3.zero;
            n[i] = Mathf.Sign(l[i]);
            return q[i];
        }

        private float CylinderLocal(Vector3 l, out Vector3 n)
        {
            float rho = (float)Math.Sqrt(l.x * l.x + l.z * l.z);
            var u = rho > 1e-6f ? new Vector3(l.x / rho, 0f, l.z / rho) : Vector3.right;
            float dr = rho - R, dy = Math.Abs(l.y) - H.y;
            if (dr > 0f || dy > 0f)
            {
                var o = u * Math.Max(dr, 0f) + new Vector3(0f, Mathf.Sign(l.y) * Math.Max(dy, 0f), 0f);
                float m = o.magnitude;
                n = o / m;
                return m;
            }
            if (dr > dy) { n = u; return dr; }
            n = new Vector3(0f, Mathf.Sign(l.y), 0f);
            return dy;
        }

        // ---- segment a–b against the shape: least signed distance, where on the segment, the normal ----

        public float SegmentDistance(Vector3 a, Vector3 b, out Vector3 x, out Vector3 n)
        {
            if (Kind == ShapeKind.Capsule)
            {
                ClosestSegments(a, b, A, B, out float s, out float t);
                x = a + (b - a) * s;
                return Radial(x - (A + (B - A) * t), out n);
            }
            // The signed distance to a convex shape is convex along a line: golden-section search.
            Vector3 la = InvRot * (a - C), lb = InvRot * (b - C);
            float best;
            if ((lb - la).sqrMagnitude < 1e-12f) best = 0f;
            else
            {
                const float g = 0.618034f;
                float lo = 0f, hi = 1f;
                float x1 = hi - g * (hi - lo), x2 = lo + g * (hi - lo);
                float f1 = Local(la + (lb - la) * x1, out _), f2 = Local(la + (lb - la) * x2, out _);
                for (int i = 0; i < 32; i++)
                {
                    if (f1 <= f2) { hi = x2; x2 = x1; f2 = f1; x1 = hi - g * (hi - lo); f1 = Local(la + (lb - la) * x1, out _); }
                    else { lo = x1; x1 = x2; f1 = f2; x2 = lo + g * (hi - lo); f2 = Local(la + (lb - la) * x2, out _); }
                }
                best = (lo + hi) * 0.5f;
                float fb = Local(la + (lb - la) * best, out _);
                if (Local(la, out _) <= fb) { best = 0f; fb = Local(la, out _); }
                if (Local(lb, out _) < fb) best = 1f;
            }
            float d = Local(la + (lb - la) * best, out var nl);
            n = Rot * nl;
            x = a + (b - a) * best;
            return d;
        }

        private static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            var ab = b - a;
            float l2 = Vector3.Dot(ab, ab);
            if (l2 < 1e-12f) return a;
            return a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l2);
        }

        /// <summary>Parameters s (on p1–q1) and t (on p2–q2) of the closest points between two segments.</summary>
        private static void ClosestSegments(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2, out float s, out float t)
        {
            Vector3 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
            float a = Vector3.Dot(d1, d1), e = Vector3.Dot(d2, d2), f = Vector3.Dot(d2, r);
            const float eps = 1e-12f;
            if (a <= eps && e <= eps) { s = t = 0f; return; }
            if (a <= eps) { s = 0f; t = Mathf.Clamp01(f / e); return; }
            float c = Vector3.Dot(d1, r);
            if (e <= eps) { t = 0f; s = Mathf.Clamp01(-c / a); return; }
            float b = Vector3.Dot(d1, d2), denom = a * e - b * b;
            s = denom > 1e-7f * a * e ? Mathf.Clamp01((b * f - c * e) / denom) : 0f;
            t = (b * s + f) / e;
            if (t < 0f) { t = 0f; s = Mathf.Clamp01(-c / a); }
            else if (t > 1f) { t = 1f; s = Mathf.Clamp01((b - c) / a); }
        }

        // ---- rays (unit direction): entry distance in [0, max] with the surface normal, or -1 ----

        public float Ray(Vector3 o, Vector3 d, float max, out Vector3 n)
        {
            n = -d;
            float t;
            if (Distance(o, out _) <= 0f) t = 0f;
            else if (Kind == ShapeKind.Capsule)
            {
                t = RayCapsule(o, d, A, B, R);
                if (t >= 0f) Distance(o + d * t, out n);
            }
            else
            {
                Vector3 lo = InvRot * (o - C), ld = InvRot * d;
                t = Kind == ShapeKind.Box ? RayBox(lo, ld, out var nl) : RayCylinder(lo, ld, out nl);
                if (t >= 0f) n = Rot * nl;
            }
            return t >= 0f && t <= max ? t : -1f;
        }

        private float RayBox(Vector3 o, Vector3 d, out Vector3 n)
        {
            n = Vector3.zero;
            float tmin = 0f, tmax = float.PositiveInfinity;
            int axis = -1;
            float side = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-9f)
                {
                    if (o[i] < -H[i] || o[i] > H[i]) return -1f;
                    continue;
                }
                float t1 = (-H[i] - o[i]) / d[i], t2 = (H[i] - o[i]) / d[i];
                float s1 = -1f;
                if (t1 > t2) { (t1, t2) = (t2, t1); s1 = 1f; }
                if (t1 > tmin) { tmin = t1; axis = i; side = s1; }
                tmax = Math.Min(tmax, t2);
                if (tmin > tmax) return -1f;
            }
            if (axis < 0) return -1f;
            n[axis] = side;
            return tmin;
        }

        private float RayCylinder(Vector3 o, Vector3 d, out Vector3 n)
        {
            n = Vector3.zero;
            float best = float.PositiveInfinity;
            float a = d.x * d.x + d.z * d.z;
            if (a > 1e-12f)
            {
                float b = o.x * d.x + o.z * d.z, c = o.x * o.x + o.z * o.z - R * R;
                float disc = b * b - a * c;
                if (disc >= 0f)
                {
                    float t = (-b - (float)Math.Sqrt(disc)) / a;
                    float y = o.y + d.y * t;
                    if (t >= 0f && Math.Abs(y) <= H.y)
                    {
                        best = t;
                        n = new Vector3((o.x + d.x * t) / R, 0f, (o.z + d.z * t) / R);
                    }
                }
            }
            if (Math.Abs(d.y) > 1e-12f)
                for (int k = -1; k <= 1; k += 2)
                {
                    float t = (k * H.y - o.y) / d.y;
                    if (t < 0f || t >= best) continue;
                    float px = o.x + d.x * t, pz = o.z + d.z * t;
                    if (px * px + pz * pz > R * R) continue;
                    best = t;
                    n = new Vector3(0f, k, 0f);
                }
            return float.IsPositiveInfinity(best) ? -1f : best;
        }

        private static float RayCapsule(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float r)
        {
            float best = float.PositiveInfinity;
            var ba = b - a;
            float l2 = Vector3.Dot(ba, ba);
            if (l2 > 1e-12f)
            {
                var oa = o - a;
                float bard = Vector3.Dot(ba, d), baoa = Vector3.Dot(ba, oa), rdoa = Vector3.Dot(d, oa), oaoa = Vector3.Dot(oa, oa);
                float k2 = l2 - bard * bard, k1 = l2 * rdoa - baoa * bard, k0 = l2 * oaoa - baoa * baoa - r * r * l2;
                if (k2 > 1e-12f)
                {
                    float h = k1 * k1 - k2 * k0;
                    if (h >= 0f)
                    {
                        float t = (-k1 - (float)Math.Sqrt(h)) / k2, y = baoa + t * bard;
                        if (t >= 0f && y > 0f && y < l2) best = t;
                    }
                }
            }
            float ta = RaySphere(o, d, a, r), tb = RaySphere(o, d, b, r);
            if (ta >= 0f && ta < best) best = ta;
            if (tb >= 0f && tb < best) best = tb;
            return float.IsPositiveInfinity(best) ? -1f : best;
        }

        private static float RaySphere(Vector3 o, Vector3 d, Vector3 c, float r)
        {
            var m = o - c;
            float b = Vector3.Dot(m, d), cc = m.sqrMagnitude - r * r;
            if (cc > 0f && b > 0f) return -1f;
            float disc = b * b - cc;
            if (disc < 0f) return -1f;
            return Math.Max(0f, -b - (float)Math.Sqrt(disc));
        }

        /// <summary>
        /// A sphere of radius r swept from o along unit d: distance to first contact within max, the
        /// contact point and normal, or -1. Exact for capsules and spheres (a ray against the shape grown
        /// by r); conservative advancement on the distance for boxes and cylinders.
        /// </summary>
        public float SphereCast(Vector3 o, float r, Vector3 d, float max, out Vector3 point, out Vector3 n)
        {
            point = n = Vector3.zero;
            float t;
            if (Kind == ShapeKind.Capsule)
            {
                t = RayCapsule(o, d, A, B, R + r);
                if (t < 0f || t > max) return -1f;
            }
            else
            {
                t = 0f;
                bool hit = false;
                for (int i = 0; i < 64 && t <= max; i++)
                {
                    float s = Distance(o + d * t, out _);
                    if (s <= r + 1e-4f) { hit = true; break; }
                    t += Math.Max(s - r, 1e-3f);
                }
                if (!hit || t > max) return -1f;
            }
            var at = o + d * t;
            float dist = Distance(at, out n);
            point = at - n * dist;
            return t;
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);
        public const int AllLayers = ~0;

        /// <summary>Live colliders: enabled, on an active GameObject, in the mask, triggers as asked.</summary>
        internal static IEnumerable<Collider> Candidates(int mask, QueryTriggerInteraction q)
        {
            foreach (Collider c in Object.Live(typeof(Collider), false))
            {
                var go = c.gameObject;
                if (!c.enabled || go == null || (mask & (1 << go.layer)) == 0) continue;
                if (c.isTrigger && q == QueryTriggerInteraction.Ignore) continue;
                yield return c;
            }
        }

        /// <summary>Queries read transforms live, so there is nothing to push.</summary>
        public static void SyncTransforms() { }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
                                   int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            var dir = direction.normalized;
            if (dir.sqrMagnitude == 0f) return false;
            float best = float.PositiveInfinity;
            foreach (var c in Candidates(layerMask, q))
            {
                if (!c.WorldShape(out var s) || !s.NearRay(origin, dir, maxDistance, 0f)) continue;
                if (s.Distance(origin, out _) <= 1e-5f) continue;   // a collider holding the origin is not hit
                float t = s.Ray(origin, dir, maxDistance, out var n);
                if (t < 0f || t >= best) continue;
                best = t;
                hitInfo = new RaycastHit { point = origin + dir * t, distance = t, collider = c, normal = n };
            }
            return hitInfo.collider != null;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
                                   int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Raycast(origin, direction, out _, maxDistance, layerMask, q);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
                                    QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Raycast(start, end - start, out _, (end - start).magnitude, layerMask, q);

        /// <summary>The sphere is swept from origin; colliders it already overlaps there are skipped.</summary>
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo,
                                      float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
                                      QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            var dir = direction.normalized;
            if (dir.sqrMagnitude == 0f) return false;
            float best = float.PositiveInfinity;
            foreach (var c in Candidates(layerMask, q))
            {
                if (!c.WorldShape(out var s) || !s.NearRay(origin, dir, maxDistance, radius)) continue;
                if (s.Distance(origin, out _) <= radius) continue;
                float t = s.SphereCast(origin, radius, dir, Math.Min(maxDistance, best), out var p, out var n);
                if (t < 0f || t >= best) continue;
                best = t;
                hitInfo = new RaycastHit { point = p, distance = t, collider = c, normal = n };
            }
            return hitInfo.collider != null;
        }

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers,
                                       QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            foreach (var c in Candidates(layerMask, q))
                if (c.WorldShape(out var s) && s.Near(position, position, radius) && s.Distance(position, out _) <= radius) return true;
            return false;
        }

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers,
                                        QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            foreach (var c in Candidates(layerMask, q))
                if (c.WorldShape(out var s) && s.Near(start, end, radius) && s.SegmentDistance(start, end, out _, out _) <= radius) return true;
            return false;
        }

        /// <summary>Fills results with the colliders the capsule touches (as many as fit) and returns how many.</summary>
        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results,
                                                 int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            int n = 0;
            foreach (var c in Candidates(layerMask, q))
            {
                if (n >= results.Length) break;
                if (c.WorldShape(out var s) && s.Near(point0, point1, radius) && s.SegmentDistance(point0, point1, out _, out _) <= radius) results[n++] = c;
            }
            return n;
        }
    }
}
