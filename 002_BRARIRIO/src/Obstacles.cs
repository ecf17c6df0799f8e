/*
 * Defines moving hazards whose child meshes come from MeshFactory and whose hit volumes are
 * trigger boxes. Each one expects def to be set, then Build to create its parts, then Step to pose
 * them for a clock value. Motion is a pure function of that clock and of def.phase and def.speed,
 * not of accumulated dt, so Threatens can test any time, including a future one, without touching
 * the scene pose. Push returns the knockback to apply, and the pendulum derives it from the clock
 * saved by its last Step.
 */
using UnityEngine;

namespace BRARIRIO
{
    /// <summary>Common base of every moving hazard.</summary>
    public abstract class Hazard : MonoBehaviour
    {
        public const int Layer = 9;
        public ObstacleDef def;
        /// <summary>
        /// Last clock given to Step; the pendulum's Push reads it.
        /// </summary>
        protected float clock;
        public float lastHit = -10f;

        /// <summary>Builds all child geometry. Hit boxes live on the hazard layer.</summary>
        public abstract void Build();
        /// <summary>Repositions parts for the given clock.</summary>
        public abstract void Step(float clock, float dt);
        /// <summary>World-space push onto a player at this point.</summary>
        public abstract Vector3 Push(Vector3 playerPos);
        /// <summary>Would this hazard hit a standing player at that world point at that time?</summary>
        public abstract bool Threatens(Vector3 p, float atClock);

        /// <summary>
        /// Both submesh slots get the same material because the factory meshes always have two.
        /// Parent defaults to the hazard, and localPos is taken in the parent's space.
        /// </summary>
        protected GameObject Part(string name, Mesh mesh, Material mat, Vector3 localPos, Transform parent = null)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent != null ? parent : transform, false);
            go.transform.localPosition = localPos;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterials = new[] { mat, mat };
            return go;
        }

        /// <summary>
        /// Trigger colliders report overlaps but do not physically block.
        /// </summary>
        protected static BoxCollider HitBox(GameObject go, Vector3 size)
        {
            go.layer = Layer;
            var c = go.AddComponent<BoxCollider>();
            c.size = size;
            c.isTrigger = true;
            return c;
        }

        /// <summary>XZ components of a vector.</summary>
        protected static Vector2 Flat(Vector3 v) { return new Vector2(v.x, v.z); }

        public virtual void ResetState() { }
    }

    /// <summary>
    /// Post with a rotor of striped arms that spins about the vertical axis.
    /// </summary>
    public class SweeperHazard : Hazard
    {
        Transform _rotor;

        public override void Build()
        {
            Part("Post", MeshFactory.Cylinder(0.2f, def.height + 0.5f, 12, 1f, 0.02f), Mats.MetalSide,
                new Vector3(0f, (def.height + 0.5f) * 0.5f, 0f));
            _rotor = new GameObject("Rotor").transform;
            _rotor.SetParent(transform, false);
            _rotor.localPosition = new Vector3(0f, def.height, 0f);
            Part("Hub", MeshFactory.Cylinder(0.32f, 0.35f, 14, 1f, 0.04f), Mats.HazardRed, Vector3.zero, _rotor);

            for (int a = 0; a < def.arms; a++)
            {
                var arm = new GameObject("Arm" + a).transform;
                arm.SetParent(_rotor, false);
                // Arms are spread evenly: three arms sit at 0, 120 and 240 degrees.
                arm.localRotation = Quaternion.Euler(0f, 360f / def.arms * a, 0f);

                var bar = Part("Bar", MeshFactory.RoundedBox(new Vector3(0.28f, 0.32f, def.length), 0.06f, 1f),
                    Mats.HazardRed, new Vector3(0f, 0f, def.length * 0.5f), arm);
                // The hit box is wider and taller than the visible bar (0.45 by 0.6 against 0.28
                // by 0.32).
                HitBox(bar, new Vector3(0.45f, 0.6f, def.length));
                // Decorative stripes every 0.8 units from 0.6 out, stopping before the tip.
                for (float z = 0.6f; z < def.length; z += 0.8f)
                    Part("Stripe", MeshFactory.RoundedBox(new Vector3(0.3f, 0.34f, 0.25f), 0.03f, 1f), Mats.Stripe,
                        new Vector3(0f, 0f, z), arm);
            }
        }

        /// <summary>
        /// Rotor yaw in degrees: phase is in whole turns and speed in degrees per clock unit; phase
        /// 0.25, speed 90 and clock 2 give 270.
        /// </summary>
        float Angle(float c) { return def.phase * 360f + def.speed * c; }

        public override void Step(float c, float dt)
        {
            clock = c;
            _rotor.localRotation = Quaternion.Euler(0f, Angle(c), 0f);
        }

        public override Vector3 Push(Vector3 p)
        {
            // Pushes tangent to the spin, with the sign following the rotation direction.
            // Magnitude is 7 plus 0.6 times the tip speed at the player's radius (at least 1),
            // clamped to 7..13; speed 120 at radius 3 gives about 10.8, plus 3.5 upward.
            Vector3 d = p - transform.position; d.y = 0f;
            Vector3 tangent = Vector3.Cross(Vector3.up, d.normalized) * Mathf.Sign(def.speed);
            float tipSpeed = Mathf.Abs(def.speed) * Mathf.Deg2Rad * Mathf.Max(1f, d.magnitude);
            return tangent * Mathf.Clamp(7f + tipSpeed * 0.6f, 7f, 13f) + Vector3.up * 3.5f;
        }

        public override bool Threatens(Vector3 p, float atClock)
        {
            Vector3 d = p - transform.position;
            // Points more than 0.9 above the rotor height are out of reach.
            if (d.y > def.height + 0.9f) return false;
            float r = Flat(d).magnitude;
            if (r > def.length + 0.6f) return false;
            // Atan2(x, z) measures yaw from +Z toward +X, the same convention as the arms' Euler Y
            // rotation.
            float pa = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
            for (int a = 0; a < def.arms; a++)
            {
                float arm = Angle(atClock) + 360f / def.arms * a;
                // Converts the angular gap to an arc length at the player's radius (at least 0.5);
                // at radius 4, a 10 degree gap is about 0.70 and counts as a hit.
                float gap = Mathf.Abs(Mathf.DeltaAngle(arm, pa)) * Mathf.Deg2Rad * Mathf.Max(r, 0.5f);
                if (gap < 1.1f) return true;
            }
            return false;
        }
    }

    /// <summary>Heavy ball swinging on a chain under a gantry.</summary>
    public class PendulumHazard : Hazard
    {
        Transform _arm;
        /// <summary>
        /// Peak swing in degrees either side of vertical.
        /// </summary>
        const float Amp = 55f;

        public override void Build()
        {
            // gantry
            float spread = 3.6f;
            // The transform sits at the pivot: posts stand at z = ±3.6, reach 0.2 above the beam
            // and extend def.length + 2.4 below it.
            for (int s = -1; s <= 1; s += 2)
                Part("Post", MeshFactory.RoundedBox(new Vector3(0.3f, def.length + 2.6f, 0.3f), 0.04f, 1f), Mats.MetalSide,
                    new Vector3(0f, -(def.length + 2.6f) * 0.5f + 0.2f, s * spread), null).transform.localRotation = Quaternion.identity;
            Part("Beam", MeshFactory.RoundedBox(new Vector3(0.35f, 0.35f, spread * 2f + 0.4f), 0.04f, 1f), Mats.MetalSide, Vector3.zero);

            _arm = new GameObject("Arm").transform;
            _arm.SetParent(transform, false);
            Part("Chain", MeshFactory.Cylinder(0.05f, def.length, 6, 4f, 0f), Mats.Rebar,
                new Vector3(0f, -def.length * 0.5f, 0f), _arm);
            var ball = Part("Ball", MeshFactory.RoundedBox(new Vector3(1.1f, 1.1f, 1.1f), 0.5f, 1f), Mats.HazardRed,
                new Vector3(0f, -def.length, 0f), _arm);
            HitBox(ball, Vector3.one * 1.3f);
        }

        /// <summary>
        /// Here def.speed is the swing period in clock units and phase a fraction of a period;
        /// speed 4, phase 0 and clock 1 give the full 55 degrees.
        /// </summary>
        float Angle(float c) { return Amp * Mathf.Sin((c / def.speed + def.phase) * Mathf.PI * 2f); }

        public override void Step(float c, float dt)
        {
            clock = c;
            _arm.localRotation = Quaternion.Euler(0f, 0f, Angle(c));
        }

        Vector3 BallAt(float c)
        {
            // Computes the ball centre from the angle instead of reading the scene, so it works
            // for any clock.
            return transform.TransformPoint(Quaternion.Euler(0f, 0f, Angle(c)) * new Vector3(0f, -def.length, 0f));
        }

        public override Vector3 Push(Vector3 p)
        {
            // throw in the ball's direction of travel
            Vector3 v = BallAt(clock + 0.02f) - BallAt(clock); v.y = 0f;
            Vector3 dir = v.sqrMagnitude > 1e-6f ? v.normalized : transform.right;
            return dir * 10f + Vector3.up * 3f;
        }

        public override bool Threatens(Vector3 p, float atClock)
        {
            Vector3 b = BallAt(atClock);
            // Compares the ball with a point 0.9 above the given position, allowing 1.4
            // horizontally and 1.6 vertically.
            return Flat(b - p).magnitude < 1.4f && Mathf.Abs(b.y - (p.y + 0.9f)) < 1.6f;
        }
    }

    /// <summary>
    /// Plate that pushes out of its housing, with a lamp that blinks as a
    /// warning before it moves.
    /// </summary>
    public class PistonHazard : Hazard
    {
        Transform _head;
        Renderer _lamp;
        MaterialPropertyBlock _mpb;
        bool _warned;
        static readonly int Em = Shader.PropertyToID("_EmissionColor");

        public override void Build()
        {
            Part("Housing", MeshFactory.RoundedBox(new Vector3(0.7f, 1.4f, 1.6f), 0.06f, 1f),
                Mats.MetalSide, new Vector3(-0.35f, 0.1f, 0f));
            _head = new GameObject("Head").transform;
            _head.SetParent(transform, false);
            var plate = Part("Plate", MeshFactory.RoundedBox(new Vector3(0.3f, 1.1f, 1.4f), 0.05f, 1f), Mats.HazardRed,
                new Vector3(0.15f, def.height - 0.05f, 0f), _head);
            HitBox(plate, new Vector3(0.6f, 1.3f, 1.5f));
            // Turned 90 degrees about Z so the cylinder lies along X, running from -length to 0
            // behind the plate and filling the gap when the head slides out.
            Part("Rod", MeshFactory.Cylinder(0.09f, def.length, 8, 1f, 0f), Mats.Rebar,
                new Vector3(-def.length * 0.5f, def.height, 0f), _head).transform.localRotation = Quaternion.Euler(0, 0, 90);

            var lamp = Part("Lamp", MeshFactory.RoundedBox(new Vector3(0.2f, 0.2f, 0.2f), 0.06f, 1f), Mats.Warning,
                new Vector3(-0.35f, 0.95f, 0f));
            _lamp = lamp.GetComponent<Renderer>();
            // The property block changes this lamp's emission without creating a per-instance
            // material.
            _mpb = new MaterialPropertyBlock();
        }

        float Extension(float c, out bool warning)
        {
            // Over one cycle the plate stays retracted until 0.6 (warning from 0.42), eases out by
            // 0.68, holds until 0.84, then eases back by 1. With speed 5 and phase 0, clock 3.2 is
            // cycle 0.64 and half extended.
            float cycle = Mathf.Repeat(c / def.speed + def.phase, 1f);
            warning = cycle > 0.42f && cycle < 0.6f;
            if (cycle < 0.6f) return 0f;
            if (cycle < 0.68f) return Mathf.SmoothStep(0f, 1f, (cycle - 0.6f) / 0.08f);
            if (cycle < 0.84f) return 1f;
            return 1f - Mathf.SmoothStep(0f, 1f, (cycle - 0.84f) / 0.16f);
        }

        public override void Step(float c, float dt)
        {
            clock = c;
            float e = Extension(c, out bool warning);
            _head.localPosition = new Vector3(e * def.length, 0f, 0f);
            _lamp.GetPropertyBlock(_mpb);
            // Blinks six times per clock unit while warning and otherwise shows a dim glow.
            _mpb.SetColor(Em, warning && Mathf.Repeat(c * 6f, 1f) < 0.5f ? new Color(4f, 0.3f, 0.2f) : new Color(0.4f, 0.03f, 0.02f));
            _lamp.SetPropertyBlock(_mpb);
            // _warned is still false on the first warning step, so the tick plays once per cycle.
            if (warning && !_warned) GameAudio.I?.PlayAt("countdown_tick", transform.position, 0.7f, 0.7f);
            // Fires on the first step the plate is past 0.05 while still armed; the next line then
            // disarms, so it plays once.
            if (e > 0.05f && _warned) GameAudio.I?.PlayAt("crow_impact", transform.position, 0.6f, 0.6f);
            _warned = warning || (_warned && e <= 0.05f);   // armed from the warning until the plate is out
        }

        public override Vector3 Push(Vector3 p)
        {
            // Always throws along the hazard's local +X, the plate's travel axis, whatever the
            // player's position.
            return transform.right * 11f + Vector3.up * 3f;
        }

        public override bool Threatens(Vector3 p, float atClock)
        {
            float e = Extension(atClock, out bool warning);
            // during the warning, treat the plate as already partly out
            if (warning) e = Mathf.Max(e, 0.6f);
            Vector3 local = transform.InverseTransformPoint(p);
            // A box in the piston's frame from just behind the plate to 0.7 past its tip and 1.3
            // to either side, live only while the plate is out or warning. Height is not checked.
            return local.x > -0.5f && local.x < e * def.length + 0.7f && Mathf.Abs(local.z) < 1.3f && (e > 0.02f || warning);
        }
    }
}
