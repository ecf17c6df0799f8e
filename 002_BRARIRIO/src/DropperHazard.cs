/*
 * Animates a crate that hangs, warns, drops in free fall, rests and is hauled back up, all from a
 * repeating clock cycle. Height is the one timing function: Step uses it to place the crate, size
 * the shadow and fire sounds once per cycle, and Threatens calls it for any clock. Step must run
 * before Push, because Push reads the _falling flag that Step sets.
 */
using UnityEngine;

namespace BRARIRIO
{
    // A crate on a chain overhead. A warning shadow grows under it, it falls,
    // lands with a thud, then hauls back up. Shove the player off their line.
    public class DropperHazard : Hazard
    {
        private UnityEngine.Transform _crate;
        private UnityEngine.Transform _shadow;
        private UnityEngine.Renderer _shadowR;
        private bool _creaked, _thudded, _falling;

        public override void Build()
        {
            var h = def.height;
            Part("Mast", MeshFactory.RoundedBox(new Vector3(0.3f, h + 4.5f, 0.3f), 0.04f, 1f), Mats.MetalSide, new Vector3(2.4f, (h + 4.5f) / 2f - 4f, 0f), null);
            Part("Jib", MeshFactory.RoundedBox(new Vector3(3.2f, 0.3f, 0.3f), 0.04f, 1f), Mats.MetalSide, new Vector3(0.9f, h + 0.6f, 0f), null);
            // The cable is parented to the crate root, so it moves with the crate; the mast and
            // jib stay fixed.
            _crate = new GameObject("Crate").transform; _crate.SetParent(transform, false);
            HitBox(Part("Box", MeshFactory.RoundedBox(def.size, 0.06f, 1f), Mats.WoodSide, Vector3.zero, _crate), def.size + Vector3.one * 0.3f);
            Part("Cable", MeshFactory.Cylinder(0.03f, 8f, 5, 4f, 0f), Mats.Rebar, new Vector3(0, def.size.y / 2f + 4f, 0), _crate);
            // shadow quad flat on the ground
            _shadow = Part("Shadow", MeshFactory.Quad(), Mats.Shadow, new Vector3(0f, 0.02f, 0f), null).transform;
            // Turned 90 degrees about X so the quad lies flat.
            _shadow.localRotation = Quaternion.Euler(90f, 0f, 0f);
            _shadowR = _shadow.GetComponent<Renderer>();
        }

        /// <summary>
        /// Phase k runs over [0,1); warn ramps 0 to 1 over k 0.45 to 0.65. With height 6 and g 24,
        /// the fall lasts sqrt(0.5), about 0.71 s. With speed 4 the crate hangs until 2.6 s and
        /// lands near 3.3 s, rests until k 0.85 (3.4 s), then rises back to the top by 4 s.
        /// </summary>
        float Height(float c, out float warn)
        {
            var k = Mathf.Repeat(c / def.speed + def.phase, 1f);
            var sec = k * def.speed;
            var hangTime = 0.65f * def.speed;
            warn = (k > 0.45f && k < 0.65f) ? (k - 0.45f) / 0.2f : 0f;
            if (sec < hangTime) return def.height;                                    // hung high
            var t = sec - hangTime;
            float g = 24f, fall = Mathf.Sqrt(2f * def.height / g);
            // Free fall goes down to zero, below the crate's resting half-height, so Step clamps
            // the crate's position.
            if (t < fall) return def.height - 0.5f * g * t * t;                    // accelerating
            var s = Mathf.Clamp01((k - 0.85f) / 0.15f);                            // hauled back up
            return Mathf.Lerp(def.size.y / 2f, def.height, s);
        }

        public override void Step(float c, float dt)
        {
            clock = c;
            var h = Height(c, out var warn);
            // Counts as falling only when the crate is clear of both the top and the ground and is
            // still lower 0.02 s later, so the ride back up does not push.
            _falling = h < def.height - 0.05f && h > def.size.y / 2f + 0.05f && Height(c + 0.02f, out _) < h;
            // sway
            var sway = Mathf.Sin(c * 1.7f) * 0.08f + (warn > 0 ? Mathf.Sin(c * 50f) * 0.05f * warn : 0f);
            _crate.localPosition = new Vector3(sway, Mathf.Max(def.size.y / 2f, h), 0f);
            // The shadow scale is about 0.6 at the top and 2.2 on the ground, plus up to 0.6 while
            // warning.
            var sh = Mathf.Lerp(0.6f, 2.2f, Mathf.Clamp01(1f - (h - def.size.y / 2f) / def.height)) + warn * 0.6f;
            _shadow.localScale = new Vector3(sh, sh, 1f);
            _shadowR.enabled = h > def.size.y / 2f + 0.05f || warn > 0;
            if (warn > 0 && !_creaked)
            {
                _creaked = true;
                GameAudio.I?.PlayAt("ev_chain", transform.position + Vector3.up * def.height, 0.8f, 1.2f, 1f);
            }
            // Both sound latches re-arm only at the top with no warning, so each cycle creaks once
            // and thuds once.
            if (warn <= 0 && h >= def.height - 0.01f) { _creaked = false; _thudded = false; }
            if (h <= def.size.y / 2f + 0.01f && !_thudded)
            {
                _thudded = true;
                GameAudio.I?.PlayAt("land", transform.position, 1f, 0.6f, 1f);
            }
        }

        public override Vector3 Push(Vector3 p)
        {
            // Shoves the player horizontally away from the hazard origin; within 0.1 of the centre
            // it uses the hazard's forward axis instead.
            if (!_falling) return Vector3.zero;
            var d = p - transform.position; d.y = 0f;
            return (d.sqrMagnitude > 0.01f ? d.normalized : transform.forward) * 8f + Vector3.up * 2f;
        }

        public override bool Threatens(Vector3 p, float atClock)
        {
            // Checks a horizontal radius first, then threatens once the warning passes 0.3 or the
            // crate sits more than 0.5 below the top.
            if (Flat(p - transform.position).magnitude > def.size.x * 0.75f + 0.6f) return false;
            var h = Height(atClock, out var warn);
            return warn > 0.3f || h < def.height - 0.5f;
        }
    }
}
