/*
 * Places a large grid mesh with the given material under this object, keeps it snapped under a
 * followed transform, and each LateUpdate pushes a 16-slot ripple ring buffer and the current time
 * to shaders as globals. Ripple writes into the buffer, overwriting the oldest slot once it is
 * full.
 */
using UnityEngine;

namespace BRARIRIO
{
    public class WaterSystem : MonoBehaviour
    {
        public static WaterSystem I;

        public const float Level = 0f;
        public Transform follow;

        // Ripple ring buffer (pos.xz, start time, strength)
        private readonly Vector4[] _ripples = new Vector4[16];
        /// <summary>
        /// Slot Ripple writes next; wraps so the seventeenth ripple replaces the first.
        /// </summary>
        private int _next;
        private MeshRenderer _mr;
        private static readonly int RipplesId = Shader.PropertyToID("_Ripples");
        private static readonly int ClockId = Shader.PropertyToID("_RippleClock");

        public void Init(Material mat)
        {
            I = this;
            var go = new GameObject("Water");
            go.transform.SetParent(transform, false);
            var mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = MeshFactory.Grid(900f, 180);
            _mr = go.AddComponent<MeshRenderer>();
            _mr.sharedMaterial = mat;
            _mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // Uploaded once here so shaders see the array before the first LateUpdate.
            Shader.SetGlobalVectorArray(RipplesId, _ripples);
        }

        public void SetQuality(int q)
        {
            // Returns when Init has not created the renderer yet.
            if (!_mr) return;
            // Changes the shared material, so every renderer using it is affected.
            _mr.sharedMaterial.SetFloat("_NormalScale", q == 0 ? 0.45f : 0.55f);
        }

        public void Ripple(Vector3 p, float strength)
        {
            // Start time lets the shader age each ripple against _RippleClock.
            _ripples[_next] = new Vector4(p.x, p.z, Time.time, strength);
            _next = (_next + 1) % _ripples.Length;
        }

        private void LateUpdate()
        {
            if (follow)
            {
                var f = follow.position;
                // snap to grid so UVs don't swim
                transform.position = new Vector3(Mathf.Round(f.x / 4f) * 4f, Level, Mathf.Round(f.z / 4f) * 4f);
            }
            // Re-sent every frame because Ripple edits the array in place.
            Shader.SetGlobalVectorArray(RipplesId, _ripples);
            Shader.SetGlobalFloat(ClockId, Time.time);
        }
    }
}
