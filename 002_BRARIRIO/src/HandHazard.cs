using UnityEngine;

namespace BRARIRIO
{
    // A skeletal hand that erupts from the water, shoves the player aside,
    // and submerges. It reads as a thing with a palm and five jointed fingers.
    public class HandHazard : Hazard
    {
        // colour lives in the mesh, not a duplicated grey material per segment
        static readonly Color Pale = new Color(0.66f, 0.65f, 0.60f, 1f);
        static readonly Color Nail = new Color(0.06f, 0.05f, 0.05f, 1f);

        // Each bone gets its own instanced mesh with the colour in its vertices.
        private GameObject SkinPart(string name, Mesh shared, Color c, Vector3 pos, Transform parent)
        {
            var m = Object.Instantiate(shared);
            var cols = new Color[m.vertexCount];
            for (int i = 0; i < cols.Length; i++) cols[i] = c;
            m.colors = cols;
            return Part(name, m, Mats.PaleSkin, pos, parent);
        }
        private UnityEngine.Transform _hand, _arm;
        private bool _warned, _rose;
        private float _rippleT;

        public override void Build()
        {
            // forearm stub rising from the water (stretched each frame)
            _arm = SkinPart("Arm", MeshFactory.Cylinder(0.085f, 1f, 12, 1f, 0f), Pale * 0.92f, Vector3.zero, transform).transform;

            _hand = new GameObject("Hand").transform; _hand.SetParent(transform, false);
            // palm — facing up out of the water
            HitBox(SkinPart("Palm", MeshFactory.RoundedBox(new Vector3(0.07f, 0.34f, 0.26f), 0.035f, 1f),
                Pale, new Vector3(0f, 0.02f, 0), _hand), new Vector3(1.0f, 1.6f, 1.6f));
            // five fingers fanning from the wrist end (-Z), thumb shorter and set wide
            for (int i = 0; i < 5; i++)
            {
                bool thumb = i == 4;
                var finger = new GameObject("Finger").transform; finger.SetParent(_hand, false);
                finger.localPosition = thumb ? new Vector3(0.02f, -0.02f, 0.14f) : new Vector3(0.0f, 0.18f, -0.10f + i * 0.068f);
                finger.localRotation = thumb ? Quaternion.Euler(-60f, 0, -20f) : Quaternion.Euler((i - 1.5f) * 11f, 0, -8f);
                float seg1 = thumb ? 0.18f : 0.26f + (i == 1 || i == 2 ? 0.05f : 0f); // index/middle longest
                float seg2 = thumb ? 0.15f : 0.24f;
                SkinPart("Bone1", MeshFactory.Cylinder(0.022f, seg1, 6, 1f, 0.0f), Pale, new Vector3(0, seg1 / 2f, 0), finger);
                // joint knuckle
                var joint = new GameObject("Joint").transform; joint.SetParent(finger, false);
                joint.localPosition = new Vector3(0, seg1, 0); joint.localRotation = Quaternion.Euler(0, 0, -38f);
                SkinPart("Knuckle", MeshFactory.RoundedBox(new Vector3(0.05f, 0.05f, 0.05f), 0.024f, 1f), Pale * 0.95f, Vector3.zero, joint);
                SkinPart("Bone2", MeshFactory.Cylinder(0.018f, seg2, 6, 1f, 0.0f), Pale, new Vector3(0, seg2 / 2f, 0), joint);
                // claw: a dark nail a touch beyond the second bone
                var claw = SkinPart("Claw", MeshFactory.Cylinder(0.011f, 0.09f, 5, 1f, 0), Nail, new Vector3(0.012f, seg2 + 0.035f, 0), joint);
                claw.transform.localRotation = Quaternion.Euler(0, 0, -25f);
            }
            Step(0, 0);
        }

        float K(float c) => Mathf.Repeat(c / def.speed + def.phase, 1f);

        // local position of the hand at clock c
        Vector3 HandAt(float c, out float up)
        {
            var k = K(c);
            // below = the top of the deep water, in THIS transform's local space
            var below = -transform.position.y;
            var dip = new Vector3(-0.35f, below - 1.2f, 0f);
            var clear = new Vector3(-0.35f, def.height + 0.7f, 0f);
            var over = new Vector3(def.length, def.height, 0f);
            up = 0f;
            if (k < 0.62f) return dip;                 // under the water
            if (k < 0.74f) { up = 0.1f; return Vector3.Lerp(dip, new Vector3(-0.35f, below - 0.25f, 0f), (k - 0.62f) / 0.12f); }
            if (k < 0.79f) { up = 1f; return Vector3.Lerp(new Vector3(-0.35f, below - 0.25f, 0f), clear, Mathf.SmoothStep(0f, 1f, (k - 0.74f) / 0.05f)); }
            if (k < 0.87f) { up = 1f; return Vector3.Lerp(clear, over, Mathf.SmoothStep(0f, 1f, (k - 0.79f) / 0.08f)); }
            if (k < 0.97f) { up = 1f - (k - 0.87f) / 0.1f; return Vector3.Lerp(over, dip, Mathf.SmoothStep(0f, 1f, (k - 0.87f) / 0.1f)); }
            return dip;
        }

        public override void Step(float c, float dt)
        {
            clock = c;
            var hp = HandAt(c, out float up);
            _hand.localPosition = hp;
            _hand.localRotation = Quaternion.Euler(0, 0, Mathf.Lerp(10f, -30f, Mathf.Clamp01((hp.x + 0.35f) / Mathf.Max(0.1f, def.length))));
            // the arm stub: from a shoulder deep under the water up to the wrist
            var below = -transform.position.y;
            var shoulder = new Vector3(-0.9f, below - 2.5f, 0);
            var d = hp - shoulder;
            _arm.localPosition = shoulder + d * 0.5f;
            _arm.localRotation = Quaternion.FromToRotation(Vector3.up, d.normalized);
            _arm.localScale = new Vector3(1f, d.magnitude, 1f);
            bool vis = hp.y > below - 0.6f;
            _hand.gameObject.SetActive(vis);
            _arm.gameObject.SetActive(vis);
            var v = K(c);
            bool disturbing = v > 0.60f && v < 0.79f;
            // ripples under the dip
            if (disturbing && dt > 0f)
            {
                _rippleT -= dt;
                if (_rippleT <= 0f)
                {
                    _rippleT = 0.12f;
                    var wp = transform.TransformPoint(new Vector3(-0.35f + Random.Range(-0.3f, 0.3f), below, Random.Range(-0.4f, 0.4f)));
                    WaterSystem.I?.Ripple(new Vector3(wp.x, 0, wp.z), 0.7f);
                }
            }
            if (disturbing && !_warned) GameAudio.I?.PlayAt("mon_swim", transform.position, 0.6f, 1.4f, 1f);
            if (up >= 1f && !_rose)
            {
                GameFX.I?.Splash(new Vector3(transform.position.x, 0, transform.position.z), 1.1f);
                GameAudio.I?.PlayAt("mon_growl", transform.position, 0.5f, 1.5f, 1f);
            }
            _warned = disturbing; _rose = up >= 1f;
        }

        public override Vector3 Push(Vector3 p)
        {
            if (!IsUp(clock)) return Vector3.zero;
            return transform.right * 7.5f + Vector3.up * 2.5f;
        }

        bool IsUp(float c) { HandAt(c, out var u); return u >= 1f; }
        public bool Up => IsUp(clock);

        public string Debug() => $"hand={_hand.position} active={_hand.gameObject.activeInHierarchy} arm={_arm.position} armScale={_arm.localScale.y:F2} k={K(clock):F2}";

        public override bool Threatens(Vector3 p, float atClock)
        {
            var k = K(atClock);
            if (k < 0.6f || k > 0.9f) return false;
            var lp = transform.InverseTransformPoint(p);
            return lp.x > -0.6f && lp.x < def.length + 0.6f && Mathf.Abs(lp.z) < 1.2f;
        }
    }
}
