/*
 * STAND-IN for the Unity engine: colliders and the physics queries, computed against the live
 * colliders of active objects in world space at query time. Unity's rules: rays ignore colliders
 * that contain their origin, sphere casts ignore colliders the start sphere already overlaps, the
 * nearest hit wins, triggers count only with QueryTriggerInteraction.Collide. Rigidbody only stores
 * what is set on it.
 */
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct LayerMask
    {
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;
        public Transform transform => collider != null ? collider.transform : null;
    }

    public class Rigidbody : Component
    {
        private bool _sleeping;
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public Vector3 linearVelocity { get; set; }
        public void WakeUp() => _sleeping = false;
        public void Sleep() => _sleeping = true;
        public bool IsSleeping() => _sleeping;
    }

    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        /// <summary>Closest point of the shape to p (p itself when inside).</summary>
        internal abstract Vector3 Closest(Vector3 p);

        /// <summary>Distance along a unit ray to the shape's surface, or -1.</summary>
        internal abstract float Ray(Vector3 origin, Vector3 dir, float max);

        internal bool Contains(Vector3 p) => (Closest(p) - p).sqrMagnitude < 1e-10f;

        internal Vector3 NormalAt(Vector3 surface, Vector3 outside)
        {
            var n = outside - Closest(outside);
            return n.sqrMagnitude > 1e-12f ? n.normalized : Vector3.up;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        private Vector3 Half => Vector3.Scale(size, Abs(transform.lossyScale)) * 0.5f;
        private static Vector3 Abs(Vector3 v) => new Vector3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));
        private Vector3 WorldCenter => transform.TransformPoint(center);

        private Vector3 ToLocal(Vector3 p) => Quaternion.Inverse(transform.rotation) * (p - WorldCenter);
        private Vector3 ToWorld(Vector3 l) => WorldCenter + transform.rotation * l;

        internal override Vector3 Closest(Vector3 p)
        {
            var l = ToLocal(p);
            var h = Half;
            return ToWorld(new Vector3(Mathf.Clamp(l.x, -h.x, h.x), Mathf.Clamp(l.y, -h.y, h.y), Mathf.Clamp(l.z, -h.z, h.z)));
        }

        internal override float Ray(Vector3 origin, Vector3 dir, float max)
        {
            var o = ToLocal(origin);
            var d = Quaternion.Inverse(transform.rotation) * dir;
            var h = Half;
            float tmin = 0f, tmax = max;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-9f)
                {
                    if (o[i] < -h[i] || o[i] > h[i]) return -1f;
                    continue;
                }
                float t1 = (-h[i] - o[i]) / d[i], t2 = (h[i] - o[i]) / d[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                tmin = Math.Max(tmin, t1);
                tmax = Math.Min(tmax, t2);
                if (tmin > tmax) return -1f;
            }
            return tmin;
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        private float WorldRadius { get { var s = transform.lossyScale; return radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z))); } }

        internal override Vector3 Closest(Vector3 p)
        {
            var c = transform.TransformPoint(center);
            var d = p - c;
            float r = WorldRadius;
            return d.sqrMagnitude <= r * r ? p : c + d.normalized * r;
        }

        internal override float Ray(Vector3 origin, Vector3 dir, float max)
        {
            var c = transform.TransformPoint(center);
            float r = WorldRadius;
            var m = origin - c;
            float b = Vector3.Dot(m, dir), cc = m.sqrMagnitude - r * r;
            if (cc > 0f && b > 0f) return -1f;
            float disc = b * b - cc;
            if (disc < 0f) return -1f;
            float t = Math.Max(0f, -b - (float)Math.Sqrt(disc));
            return t <= max ? t : -1f;
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);

        private static IEnumerable<Collider> Candidates(int mask, QueryTriggerInteraction q)
        {
            foreach (Collider c in Object.Live(typeof(Collider), false))
            {
                if (!c.enabled || (mask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.isTrigger && q == QueryTriggerInteraction.Ignore) continue;
                yield return c;
            }
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
                                   int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            var dir = direction.normalized;
            if (dir.sqrMagnitude == 0f) return false;
            float best = float.PositiveInfinity;
            foreach (var c in Candidates(layerMask, q))
            {
                if (c.Contains(origin)) continue;
                float t = c.Ray(origin, dir, maxDistance);
                if (t < 0f || t >= best) continue;
                best = t;
                var p = origin + dir * t;
                hitInfo = new RaycastHit { point = p, distance = t, collider = c, normal = c.NormalAt(p, p - dir * 0.01f) };
            }
            return hitInfo.collider != null;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
                                   int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Raycast(origin, direction, out _, maxDistance, layerMask, q);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
                                    QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Raycast(start, end - start, out _, (end - start).magnitude, layerMask, q);

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers,
                                       QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            foreach (var c in Candidates(layerMask, q))
                if ((c.Closest(position) - position).sqrMagnitude <= radius * radius) return true;
            return false;
        }

        /// <summary>A ray cast against each shape grown by the radius, advanced on the distance to the shape.</summary>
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
                if ((c.Closest(origin) - origin).sqrMagnitude <= radius * radius) continue;
                float t = 0f;
                for (int i = 0; i < 64 && t <= maxDistance && t < best; i++)
                {
                    var at = origin + dir * t;
                    var cp = c.Closest(at);
                    float d = (cp - at).magnitude;
                    if (d <= radius + 1e-4f)
                    {
                        best = t;
                        hitInfo = new RaycastHit { point = cp, distance = t, collider = c, normal = d > 1e-6f ? (at - cp) / d : -dir };
                        break;
                    }
                    t += Math.Max(d - radius, 1e-3f);
                }
            }
            return hitInfo.collider != null;
        }
    }
}
