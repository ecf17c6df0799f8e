using UnityEngine;

namespace BRARIRIO
{
    // Base for everything that moves on an island. Each script can be driven by
    // the clock t directly (so the validator can simulate WITH motion applied)
    // and also carries a live velocity + yaw delta for the player carry.
    public abstract class PlatformMotion : MonoBehaviour
    {
        protected Vector3 basePos;
        protected Quaternion baseRot;
        protected float t;
        public float phase;
        public PlatformDef def;

        public Vector3 Velocity { get; protected set; }
        public float YawDelta { get; private set; }

        protected abstract void Step(float dt);

        // frame-to-frame transform, so a person standing on a spinning or tilting
        // part actually moves with it
        private Matrix4x4 _prev, _cur;

        public virtual void Init()
        {
            basePos = transform.position;
            baseRot = transform.rotation;
            _prev = _cur = transform.localToWorldMatrix;
        }

        public void Tick(float dt, float clock)
        {
            var pPos = transform.position;
            var pYaw = transform.eulerAngles.y;
            _prev = transform.localToWorldMatrix;
            t = clock;
            Step(dt);
            _cur = transform.localToWorldMatrix;
            Velocity = dt > 0 ? (transform.position - pPos) / dt : Vector3.zero;
            // smallest signed change, so a 359 -> 1 wrap isn't read as a spin
            YawDelta = Mathf.DeltaAngle(pYaw, transform.eulerAngles.y);
        }

        // world displacement of an arbitrary world point held still on the
        // object this frame — applied to whatever stands on it
        public Vector3 DeltaAt(Vector3 p) => _cur.MultiplyPoint3x4(_prev.inverse.MultiplyPoint3x4(p)) - p;

        // overridden by things that react to being stepped on (tilt, sink)
        public virtual void OnStepped() { }
        // validator uses this so it can replay sink/tilt state from t=0
        public virtual void ResetState() { }
    }

    public class LinearMotion : PlatformMotion
    {
        public float period = 4f;
        public Vector3 offset;
        protected override void Step(float dt)
        {
            transform.position = basePos + offset * (LevelValidator.LinearAt(t, period, phase) - 0.5f);
        }
    }

    public class CircleMotion : PlatformMotion
    {
        public float radius = 2f, period = 6f;
        protected override void Step(float dt)
        {
            var a = (t / period + phase) * Mathf.PI * 2f;
            transform.position = basePos + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * radius;
        }
    }

    public class BobMotion : PlatformMotion
    {
        public float amp = 0.08f, period = 3.2f, tilt = 2.5f;
        protected override void Step(float dt)
        {
            var a = (t / period + phase) * Mathf.PI * 2f;
            transform.position = basePos + Vector3.up * (Mathf.Sin(a) * amp);
            transform.rotation = baseRot * Quaternion.Euler(Mathf.Sin(a * 0.7f) * tilt, 0f, Mathf.Cos(a * 0.9f) * tilt);
        }
    }

    public class SwingMotion : PlatformMotion
    {
        protected override void Step(float dt)
        {
            var ang = LevelValidator.SwingAngle(def, t);
            transform.position = basePos + LevelValidator.OffsetAt(def, t);
            transform.rotation = baseRot * Quaternion.Euler(-ang * 0.35f, 0f, 0f);
        }
    }

    public class SpinMotion : PlatformMotion
    {
        protected override void Step(float dt)
        {
            // cumulative, not wrapped, so a body on the turntable is carried
            // smoothly from one cycle into the next
            transform.rotation = baseRot * Quaternion.Euler(0f, def.offset.x * t, 0f);
        }
    }

    // pivots under the player by how off-centre they stand
    public class TiltMotion : PlatformMotion
    {
        public float maxTilt = 18f;
        public PlayerMotor player;
        Vector2 _tilt, _vel;
        protected override void Step(float dt)
        {
            var target = Vector2.zero;
            if (player && player.grounded && player.groundCollider
                && player.groundCollider.transform.IsChildOf(transform))
            {
                var local = Quaternion.Inverse(baseRot) * (player.transform.position - basePos);
                // how big this plank is, so tilt reads against the actual extent
                // rather than running to max over a tiny fraction of its width
                float halfX = Mathf.Max(0.5f, def.size.x * 0.5f), halfZ = Mathf.Max(0.5f, def.size.y * 0.5f);
                target = new Vector2(Mathf.Clamp(local.z / halfZ, -1f, 1f) * maxTilt, Mathf.Clamp(-local.x / halfX, -1f, 1f) * maxTilt);
            }
            _tilt = Vector2.SmoothDamp(_tilt, target, ref _vel, 0.45f, 60f, dt);
            transform.rotation = baseRot * Quaternion.Euler(_tilt.x, 0f, _tilt.y);
        }
        public override void OnStepped() => GameAudio.I?.PlayAt("creak_wood", transform.position, 0.5f, 1.3f, 1f);
        public override void ResetState() { _tilt = _vel = Vector2.zero; transform.rotation = baseRot; }
    }

    // solid on/off pad, with a flicker before it drops
    public class VanishMotion : PlatformMotion
    {
        private bool _solid = true;
        private Collider[] _cols;
        private Renderer[] _rends;
        private MaterialPropertyBlock _mpb;
        static readonly int Em = Shader.PropertyToID("_EmissionColor");

        public override void Init()
        {
            base.Init();
            _cols = GetComponentsInChildren<Collider>();
            _rends = GetComponentsInChildren<Renderer>();
            _mpb = new MaterialPropertyBlock();
        }

        protected override void Step(float dt)
        {
            var ph = Mathf.Repeat(t / def.period + def.phase, 1f);
            bool onNow = ph < def.onFraction;
            // flicker in the last second before it goes
            var before = def.onFraction - ph;
            var left = before * def.period;
            float flick = onNow ? (left < 1f ? (Mathf.Repeat(left * 6f, 1f) < 0.5f ? 0.25f : 1.4f) : 1f) : 0f;
            if (onNow != _solid)
            {
                _solid = onNow;
                foreach (var c in _cols) c.enabled = onNow;
                foreach (var r in _rends) r.enabled = onNow;
                if (onNow) GameAudio.I?.PlayAt("ui_hover", transform.position, 0.6f, 0.6f, 1f);
            }
            if (onNow)
                foreach (var r in _rends)
                {
                    r.GetPropertyBlock(_mpb);
                    _mpb.SetColor(Em, new Color(0.25f, 0.9f, 1f) * flick);
                    r.SetPropertyBlock(_mpb);
                }
        }
    }

    // sinks while a person is on it and floats back when they're not
    public class SinkMotion : PlatformMotion
    {
        public PlayerMotor player;
        public float holdSeconds = 0.7f;
        public float sinkSpeed = 0.45f;       // m/s down
        public float maxSink = 1.6f;
        private float _onFor;
        private float _depth;
        protected override void Step(float dt)
        {
            bool on = player && player.grounded && player.groundCollider
                      && player.groundCollider.transform.IsChildOf(transform);
            _onFor = on ? _onFor + dt : 0f;
            if (on && _onFor > holdSeconds) _depth = Mathf.Min(maxSink, _depth + sinkSpeed * dt);
            else if (!on) _depth = Mathf.Max(0f, _depth - sinkSpeed * 0.6f * dt);
            // a faint breathing bob
            float bob = Mathf.Sin((t / 2.7f + phase) * Mathf.PI * 2f) * 0.05f;
            transform.position = basePos + Vector3.down * _depth + Vector3.up * bob;
            transform.rotation = baseRot * Quaternion.Euler(_depth * 3f, 0f, Mathf.Sin(t * 1.3f) * (1f + _depth * 2f));
        }
        public override void OnStepped() => GameAudio.I?.PlayAt("creak_wood", transform.position, 0.6f, 1f, 1f);
        public override void ResetState() { _depth = 0f; _onFor = 0f; transform.position = basePos; transform.rotation = baseRot; }
    }

    // a delay, then it pops out from under and falls away
    public class CrumbleMotion : PlatformMotion
    {
        public float delay = 0.85f;
        public PlayerMotor player;
        private float _timer = -1f;
        private float _fall, _vy;
        private bool _fallen;
        private Collider[] _cols;
        private Renderer[] _rends;
        private float _last;

        public override void Init()
        {
            base.Init();
            _cols = GetComponentsInChildren<Collider>();
            _rends = GetComponentsInChildren<Renderer>();
        }

        protected override void Step(float dt)
        {
            if (_fallen)
            {
                _vy += 18f * dt; _fall += _vy * dt;
                transform.position = basePos + Vector3.down * _fall;
                transform.rotation = baseRot * Quaternion.Euler(_fall * 6f, 0f, _fall * 4f);
                if (_fall > 12f) foreach (var r in _rends) r.enabled = false;
                return;
            }
            bool on = player && player.grounded && player.groundCollider
                      && player.groundCollider.transform.IsChildOf(transform);
            if (on && _timer < 0) { _timer = 0f; GameAudio.I?.PlayAt("crack", transform.position, 0.9f, 1f, 1f); }
            if (_timer >= 0f)
            {
                _timer += dt;
                // shake as it goes
                float shake = _timer / delay;
                transform.position = basePos
                    + new Vector3(Mathf.Sin(_timer * 70f), 0f, Mathf.Cos(_timer * 63f)) * 0.025f * (0.4f + shake)
                    + Vector3.down * shake * 0.06f;
                if (_timer >= delay)
                {
                    _fallen = true;
                    foreach (var c in _cols) c.enabled = false;
                    GameAudio.I?.PlayAt("crumble", transform.position, 1f, 1f, 1f);
                    GameFX.I?.Debris(transform.position);
                    var p2 = new Vector3(transform.position.x, 0, transform.position.z);
                    GameDirector.I?.monster?.Hear(p2, false);
                    GameFX.I?.Splash(p2, 0.8f);
                }
            }
        }
        public override void ResetState()
        {
            _timer = -1f; _fall = 0f; _vy = 0f; _fallen = false;
            foreach (var c in _cols) c.enabled = true;
            foreach (var r in _rends) r.enabled = true;
            transform.position = basePos; transform.rotation = baseRot;
        }
    }
}
