/*
 * Draws moving visuals over built platforms and lights. ConveyorVisual does nothing until Build is
 * called with the belt's PlatformDef; Build adds chevron children along the belt axis, and each
 * Update slides them along by the platform's conveyor speed, wrapping back at the end. Flicker
 * keeps a light near its starting intensity.
 */
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace BRARIRIO
{
    /// <summary>Conveyor belt visual: chevrons scrolling along the belt.</summary>
    public class ConveyorVisual : MonoBehaviour
    {
        Transform[] _chev;
        PlatformDef _p; float _len; Vector3 _axis;

        public void Build(PlatformDef p)
        {
            _p = p;
            // _p.conveyorSide: true=lateral (along X), false=along-haul (along Z).
            _axis = p.conveyorSide ? Vector3.right : Vector3.forward;
            _len = p.conveyorSide ? p.size.x : p.size.y;
            // About one chevron per 1.1 units, at least three: a 5.2-long belt gets round(4.73) =
            // 5.
            int n = Mathf.Max(3, Mathf.RoundToInt(_len / 1.1f));
            _chev = new Transform[n];
            for (int i = 0; i < n; i++)
            {
                var c = new GameObject("Chevron");
                c.transform.SetParent(transform, false);
                c.AddComponent<MeshFilter>().sharedMesh = MeshFactory.RoundedBox(new Vector3(0.7f, 0.02f, 0.14f), 0.01f, 1);
                c.AddComponent<MeshRenderer>().sharedMaterials = new[] { Mats.Chevron, Mats.Chevron };
                _chev[i] = c.transform;
            }
        }

        void Update()
        {
            if (_chev == null) return;
            // Mathf.Sign gives 1 for zero, so a stopped belt keeps its chevrons still and facing
            // the positive axis.
            float dir = Mathf.Sign(_p.conveyor);
            for (int i = 0; i < _chev.Length; i++)
            {
                // The evenly spaced slot i/n plus time × speed ÷ length is wrapped to 0..1,
                // centred and scaled to length − 0.4, so chevrons stay 0.2 inside each end.
                float t = (Mathf.Repeat(i / (float)_chev.Length + Time.time * Mathf.Abs(_p.conveyor) / _len * dir, 1f) - 0.5f) * (_len - 0.4f);
                _chev[i].localPosition = _axis * t + Vector3.up * 0.01f;
                _chev[i].localRotation = Quaternion.LookRotation(_axis * dir);
                _chev[i].localScale = Vector3.one;
            }
        }
    }

    /// <summary>Torch flicker: noise on the light's intensity with rare short dips.</summary>
    public class Flicker : MonoBehaviour
    {
        Light _l; float _base; float _seed;
        void Awake() { _l = GetComponent<Light>(); _base = _l.intensity; _seed = Random.value * 100; }
        void Update()
        {
            // Intensity stays between 85% and 100% of the base, dropping to 30% on about 0.4% of
            // frames.
            _l.intensity = _base * (0.85f + 0.15f * Mathf.PerlinNoise(_seed, Time.time * 3f))
                         * (Random.value < 0.004f ? 0.3f : 1f);
        }
    }
}
