using UnityEngine;

namespace BRARIRIO
{
    /// <summary>FPS camera that owns no rotation — the player applies pitch/yaw.
    /// Adds shake on a SEPARATE pivot so it never fights the real look angles.</summary>
    public class CameraRig : MonoBehaviour
    {
        public Camera cam;
        public Transform shakeT; // child camera pivot we offset
        float _trauma, _dip, _dipV, _fovKick, _seed;
        public float extraFov;

        public void Shake(float amount) => _trauma = Mathf.Clamp01(_trauma + amount * (Store.Settings?.cameraShake ?? 1f));
        public void Dip(float amount) => _dipV -= amount;
        public void FovKick(float deg) => _fovKick += deg;

        private void Awake() { _seed = Random.value * 100f; }

        void LateUpdate()
        {
            float dt = Time.unscaledDeltaTime;
            _trauma = Mathf.Max(0, _trauma - dt * 1.4f);
            float shake = _trauma * _trauma; // trauma^2 reads as "impact", not Perlin storm
            // Perlin noise scrolling over time = handheld wobble, smooth and continuous
            float t = Time.unscaledTime * 24f;
            var angles = new Vector3(
                (Mathf.PerlinNoise(_seed, t) - 0.5f) * 9f,
                (Mathf.PerlinNoise(_seed + 1f, t) - 0.5f) * 9f,
                (Mathf.PerlinNoise(_seed + 2f, t) - 0.5f) * 7f) * shake;
            var offset = new Vector3(
                (Mathf.PerlinNoise(_seed + 3f, t) - 0.5f),
                (Mathf.PerlinNoise(_seed + 4f, t) - 0.5f), 0f) * 0.18f * shake;
            // the jump "dip" is a damped spring
            _dipV += (-_dip * 90f - _dipV * 14f) * dt;
            _dip += _dipV * dt;
            shakeT.localRotation = Quaternion.Euler(angles);
            shakeT.localPosition = offset + Vector3.up * _dip;
            _fovKick = Mathf.Lerp(_fovKick, 0f, dt * 6f);
            if (cam) cam.fieldOfView = (Store.Settings?.fov ?? 80f) + _fovKick + extraFov;
        }
    }
}
