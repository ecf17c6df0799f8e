/*
 * Rolls a barrel along a rail during the first half of each clock cycle, drops it off the far end,
 * then raises it from below before the next pass. X is the one timing function, shared by Step for
 * placement and by Threatens for any clock. Push always returns the same shove along the hazard's
 * right axis, whatever the position or time.
 */
using UnityEngine;

namespace BRARIRIO
{
    // A rusty barrel rolling across a walk.
    public class RollerHazard : Hazard
    {
        private UnityEngine.Transform _drum;
        private bool _rumbled;

        public override void Build()
        {
            _drum = new GameObject("Drum").transform; _drum.SetParent(transform, false);
            var barrel = Part("Barrel", MeshFactory.Cylinder(0.55f, 1.7f, 18, 1f, 0.05f), Mats.Buoy, Vector3.zero, _drum);
            barrel.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            HitBox(barrel, new Vector3(1.2f, 1.9f, 1.2f));
            Part("Rail", MeshFactory.RoundedBox(new Vector3(def.length, 0.08f, 0.12f), 0.02f, 1f),
                Mats.Rebar, new Vector3(def.length / 2f, 0.02f - def.height + 0.55f, 0.9f), null);
        }

        /// <summary>
        /// Returns -1 for the second half of the cycle. With length 6 at k = 0.25, x = 0.5 × 7.2 =
        /// 3.6.
        /// </summary>
        float X(float c, out float k) { k = Mathf.Repeat(c / def.speed + def.phase, 1f); return k < 0.5f ? k / 0.5f * (def.length + 1.2f) : -1f; }

        public override void Step(float c, float dt)
        {
            clock = c;
            var x0 = X(c, out var k);
            if (x0 >= 0)
            {
                // past the end of the rail the barrel drops away into the water
                var sy = x0 > def.length ? (x0 - def.length) * 2f : 0f;
                _drum.localPosition = new Vector3(x0, def.height - 0.55f + 0.55f - sy, 0f);
                // The rotation angle is the distance divided by the 0.55 radius, converted to
                // degrees, so the roll matches the travel.
                _drum.localRotation = Quaternion.Euler(0, 0, -x0 / 0.55f * Mathf.Rad2Deg);
                _drum.gameObject.SetActive(true);
                _rumbled = false; return;
            }
            // out of sight - rise out of the water just before the next pass
            var up = Mathf.Clamp01((k - 0.82f) / 0.18f);
            _drum.localPosition = new Vector3(-0.2f, Mathf.Lerp(-2.5f, def.height - 0.55f + 0.55f, up), 0f);
            _drum.gameObject.SetActive(up > 0);
            if (up > 0 && !_rumbled)
            {
                _rumbled = true;
                GameAudio.I?.PlayAt("ev_metal_groan1", transform.position, 0.6f, 1.4f, 1f);
            }
        }

        public override Vector3 Push(Vector3 p) => transform.right * 10f + Vector3.up * 3f;

        public override bool Threatens(Vector3 p, float atClock)
        {
            var lp = transform.InverseTransformPoint(p);
            if (Mathf.Abs(lp.z) > 1.5f || lp.y > def.height + 0.6f) return false;
            var x = X(atClock, out var k);
            // A rising barrel (k above 0.9) counts as sitting at the rail start. Otherwise it is
            // placed at -10, well outside the rail.
            if (x < 0) x = k > 0.9f ? 0 : -10;
            return Mathf.Abs(lp.x - x) < 1.4f;
        }
    }
}
