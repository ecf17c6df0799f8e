using System;
using UnityEngine;
using UnityEngine.InputSystem;

namespace BRARIRIO
{
    /// <summary>
    /// First-person character controller with the movement feel from the design doc:
    /// fast-ish ground speed, high jump with a little coyote/jump buffer, full air control
    /// (nudges rather than yanks), mantle onto ledges, swim under water, and the world
    /// loop physics (conveyor, ice, moving platforms carry the player).
    /// </summary>
    [RequireComponent(typeof(CharacterController))]
    public class PlayerMotor : MonoBehaviour
    {
        public const float Gravity = 24f;       // m/s2 — heavier than Roblox for a crisp hop
        public const float JumpHeight = 1.35f;
        public const float WalkSpeed = 6f;
        public const float SprintSpeed = 8.4f;  // only on flat ground, with Shift held
        public const float GroundAccel = 75f;   // snappy direction changes without going around a bend
        public const float GroundDecel = 65f;
        public const float AirAccel = 24f;      // full air control: you can always fix yourself
        public const float CoyoteTime = 0.12f;
        public const float JumpBuffer = 0.13f;
        public const float SwimSpeed = 2.6f;
        public const float EyeHeight = 1.62f;

        public static float JumpVelocity => Mathf.Sqrt(2f * Gravity * JumpHeight);

        public CharacterController cc;
        public Transform head;
        public bool frozen;

        public float yaw;
        public float pitch;
        public Vector3 velocity;

        public float waterLevel;
        public bool grounded { get; private set; }
        public bool inWater { get; private set; }
        public float lastGroundedTime = -10f;
        public Collider groundCollider { get; private set; }
        public Collider lastBounce { get; private set; }
        public int bounces { get; private set; }
        public PlatformTag GroundTag => _tag;
        public float Speed => new Vector3(velocity.x, 0, velocity.z).magnitude;
        public Vector3 Feet => transform.position;
        public bool Busy => _mantling;

        public event Action<Vector3> OnWaterContact;
        public event Action OnLeftWater;
        public event Action<float> OnLanded;    // fall speed
        public event Action OnHazardHit;

        public Vector3 lastSafePosition;        // for respawn off the void

        PlatformTag _tag;
        bool _mantling;
        Vector3 _mantleFrom, _mantleTo;
        float _mantleT;
        PlatformMotion _carry;
        float _airborneTopY;
        bool _wasGrounded;
        float _jumpBufferedUntil = -10f;
        float _knockbackUntil = -10f;
        float _lastJumpTime = -10f;
        Vector3 _groundNormal = Vector3.up;

        void Awake()
        {
            cc = GetComponent<CharacterController>();
            cc.height = 1.8f;
            cc.radius = 0.33f;
            cc.center = new Vector3(0f, 0.9f, 0f);
            cc.stepOffset = 0.32f;
            cc.slopeLimit = 50f;
            cc.skinWidth = 0.03f;
            cc.minMoveDistance = 0f;
        }

        public void Teleport(Vector3 feet, float newYaw)
        {
            cc.enabled = false;
            transform.position = feet;
            cc.enabled = true;
            velocity = Vector3.zero;
            yaw = newYaw;
            pitch = 8f;
            inWater = false;
            _mantling = false;
            _carry = null;
            grounded = false;
            _wasGrounded = true;
            _knockbackUntil = -10f;
            _jumpBufferedUntil = -10f;
            lastSafePosition = feet;
            lastGroundedTime = Time.time;
            _airborneTopY = feet.y;
            ApplyLook();
        }

        public bool Mantling => _mantling;

        /// <summary>Knock the player (crows, tornadoes, rockets). Proper resistance, not ice.</summary>
        public void AddImpulse(Vector3 dv, float noFrictionSeconds = 0.35f)
        {
            if (_mantling) return;
            velocity += dv;
            if (dv.y > 0.5f && grounded) { grounded = false; lastGroundedTime = -10f; }
            _knockbackUntil = Mathf.Max(_knockbackUntil, Time.time + noFrictionSeconds);
        }

        public void Tick(float dt)
        {
            var i = (inputEnabled && !frozen) ? intent.Read(this, dt) : default;

            if (frozen) { ApplyLook(); return; }

            yaw += i.look.x;
            pitch = Mathf.Clamp(pitch + i.look.y, -85f, 85f);
            ApplyLook();

            if (_mantling) { TickMantle(dt); return; }

            if (i.jumpPressed) _jumpBufferedUntil = Time.time + JumpBuffer;

            // Being carried: inherit the platform's motion before we read input, so a wall
            // that pushes you around or a lift that takes you up feels correct.
            if (grounded && _carry != null && _carry.isActiveAndEnabled)
            {
                var drift = _carry.DeltaAt(transform.position);
                if (drift.sqrMagnitude > 0f) cc.Move(drift);
                yaw += _carry.YawDelta;
            }

            if (grounded && _tag != null && _tag.def != null && _tag.def.conveyor != 0f)
            {
                Vector3 side = _tag.def.conveyorSide ? Vector3.right : Vector3.forward;
                cc.Move(_tag.transform.rotation * side * _tag.def.conveyor * dt);
            }

            Vector3 wish = Quaternion.Euler(0f, yaw, 0f) * new Vector3(i.move.x, 0f, i.move.y);
            if (wish.sqrMagnitude > 1f) wish.Normalize();
            var hv = new Vector3(velocity.x, 0f, velocity.z);

            if (inWater) { TickWater(dt, wish, i); return; }

            float maxSpeed = i.sprint && i.move.y > 0.1f ? SprintSpeed : WalkSpeed;
            bool knockedBack = Time.time < _knockbackUntil;

            if (grounded && !knockedBack)
            {
                Vector3 target = wish * maxSpeed;
                float accel = wish.sqrMagnitude > 0.01f ? GroundAccel : GroundDecel;
                if (_tag != null && _tag.def != null) accel *= _tag.def.friction;
                hv = Vector3.MoveTowards(hv, target, accel * dt);

                // Slopes: lose a little authority so downhill has some say too.
                if (_groundNormal.y < 0.985f)
                {
                    Vector3 horiz = new Vector3(_groundNormal.x, 0f, _groundNormal.z);
                    hv += horiz * Gravity * 1.6f * dt;
                }
            }
            else if (wish.sqrMagnitude > 0.01f)
            {
                // Airborne (or knocked around): nudge, but don't exceed what you set off with.
                Vector3 target = wish * maxSpeed;
                Vector3 nudged = Vector3.MoveTowards(hv, target, AirAccel * dt) - hv;
                var after = hv + nudged;
                float cap = Mathf.Max(maxSpeed, hv.magnitude);
                if (after.magnitude > cap) after = after.normalized * cap;
                hv = after;
            }
            else if (!knockedBack)
            {
                hv = Vector3.MoveTowards(hv, Vector3.zero, 3f * dt); // airborne drift fades out
            }

            bool jumpAvail = (grounded || Time.time - lastGroundedTime <= CoyoteTime)
                             && (Time.time - _lastJumpTime) > 0.2f;
            if (Time.time <= _jumpBufferedUntil && jumpAvail)
            {
                velocity.y = JumpVelocity;
                if (_carry != null) velocity.y += Mathf.Max(0f, _carry.Velocity.y);
                _jumpBufferedUntil = -10f;
                _lastJumpTime = Time.time;
                lastGroundedTime = -10f; // a jump ends this ground contact
                grounded = false;
                GameAudio.I?.PlayAt("jump", transform.position, 0.35f, 0.9f + UnityEngine.Random.value * 0.2f);
            }

            float g = velocity.y < 0f ? Gravity * 1.12f : Gravity;
            if (grounded && velocity.y <= 0f) velocity.y = -2f; // stay glued to slopes and hills
            else velocity.y = Mathf.Max(velocity.y - g * dt, -32f);

            velocity.x = hv.x;
            velocity.z = hv.z;
            var flags = cc.Move(velocity * dt);
            if ((flags & CollisionFlags.Above) != 0 && velocity.y > 0f) velocity.y = 0f;

            UpdateGround();
            if (!grounded) _airborneTopY = Mathf.Max(_airborneTopY, transform.position.y);

            // Water plane: knock-to-swim (Roblox-style entry).
            if (transform.position.y + 0.05f < waterLevel) EnterWater();

            CheckHazards();
        }

        readonly static Collider[] HazardHits = new Collider[8];

        void CheckHazards()
        {
            var cap0 = transform.position + Vector3.up * cc.radius;
            var cap1 = transform.position + Vector3.up * (cc.height - cc.radius);
            int n = Physics.OverlapCapsuleNonAlloc(cap0, cap1, cc.radius, HazardHits, 1 << Hazard.Layer,
                                                   QueryTriggerInteraction.Collide);
            for (int i = 0; i < n; i++)
            {
                var h = HazardHits[i].GetComponentInParent<Hazard>();
                if (h == null || Time.time - h.lastHit < 0.45f) continue;
                var dv = h.Push(transform.position);
                if (dv.sqrMagnitude < 0.01f) continue;
                h.lastHit = Time.time;
                velocity = new Vector3(velocity.x * 0.3f, velocity.y, velocity.z * 0.3f);
                AddImpulse(dv, 0.45f);
                GameAudio.I?.PlayAt("crow_impact", transform.position, 0.9f, 0.7f);
                OnHazardHit?.Invoke();
            }
        }

        void UpdateGround()
        {
            bool wasGrounded = grounded;
            grounded = false;
            groundCollider = null;
            _groundNormal = Vector3.up;

            // Sphere-cast down a hair: keeps contact on stair nosings and seam edges.
            Vector3 origin = transform.position + Vector3.up * (cc.radius + 0.05f);
            if (velocity.y <= 0.5f &&
                Physics.SphereCast(origin, cc.radius * 0.92f, Vector3.down, out var hit, 0.16f, ~0, QueryTriggerInteraction.Ignore)
                && hit.normal.y > 0.6f)
            {
                grounded = true;
                groundCollider = hit.collider;
                if (Physics.Raycast(transform.position + Vector3.up * 0.3f, Vector3.down, out var n2, 0.6f, ~0, QueryTriggerInteraction.Ignore))
                    _groundNormal = n2.normal;
            }
            else if (cc.isGrounded && velocity.y <= 0f)
            {
                grounded = true;
            }

            if (grounded)
            {
                lastGroundedTime = Time.time;
                _carry = groundCollider ? groundCollider.GetComponentInParent<PlatformMotion>() : null;
                _tag = groundCollider ? groundCollider.GetComponent<PlatformTag>() : null;

                if (!wasGrounded && _tag != null && _tag.def != null && _tag.def.bounce > 0f)
                {
                    // Chain bounce: repeated pogos on a bouncy pad are free air time.
                    velocity.y = _tag.def.bounce;
                    lastBounce = groundCollider;
                    bounces++;
                    grounded = false;
                    lastGroundedTime = -10f;
                    _lastJumpTime = Time.time;
                    GameAudio.I?.PlayAt("jump", transform.position, 1f, 0.55f);
                    GameAudio.I?.PlayAt("creak_wood", transform.position, 0.5f, 1.8f);
                    return;
                }

                if (!wasGrounded)
                {
                    float fall = _airborneTopY - transform.position.y;
                    OnLanded?.Invoke(Mathf.Max(0f, -velocity.y));

                    // Big drops land louder.
                    if (fall > 0.4f)
                        GameAudio.I?.PlayAt("land", transform.position, Mathf.Clamp01(fall / 3f) * 0.6f + 0.15f, 1f);

                    if (_carry != null) _carry.OnStepped();
                }

                if (groundCollider != null)
                {
                    var tag = groundCollider.GetComponentInParent<PlatformTag>();
                    if (tag != null && tag.safe) lastSafePosition = transform.position;
                }
                _airborneTopY = transform.position.y;
            }
            else
            {
                _carry = null;
                _tag = null;
            }
            _wasGrounded = grounded;
        }

        void EnterWater()
        {
            if (inWater) return;
            inWater = true;
            grounded = false;
            _carry = null;
            OnWaterContact?.Invoke(new Vector3(transform.position.x, waterLevel, transform.position.z));
            velocity = new Vector3(velocity.x * 0.35f, Mathf.Max(velocity.y * 0.25f, -3f), velocity.z * 0.35f);
        }

        void TickWater(float dt, Vector3 wish, PlayerIntent i)
        {
            // Float with the feet a little over a metre under the surface: a damped spring
            // towards a target that follows the water level, so rising floods lift you too.
            float swimY = waterLevel - 1.15f;
            float y = transform.position.y;
            float buoyancy = (swimY - y) * 9f - velocity.y * 3.5f;
            velocity.y += buoyancy * dt;

            Vector3 hv = new Vector3(velocity.x, 0f, velocity.z);
            hv = Vector3.MoveTowards(hv, wish * SwimSpeed, 10f * dt);
            velocity.x = hv.x; velocity.z = hv.z;
            cc.Move(velocity * dt);

            // Pull up onto a ledge / the floating wall: forward + jump, or forward at ledge height.
            if (i.jumpPressed || Time.time <= _jumpBufferedUntil || wish.sqrMagnitude > 0.3f)
            {
                if (TryFindLedge(out var top))
                {
                    if (i.jumpPressed || Time.time <= _jumpBufferedUntil || Vector3.Dot(wish, new Vector3(top.x - transform.position.x, 0f, top.z - transform.position.z).normalized) > 0.5f)
                    {
                        StartMantle(top);
                        return;
                    }
                }
            }
            if (i.jumpPressed)
            {
                _jumpBufferedUntil = Time.time + 0.25f;
            }
        }

        /// <summary>Scan for dry, upward-facing ground right in front of the player (in water).</summary>
        public bool TryFindLedge(out Vector3 top)
        {
            top = default;
            var origin = transform.position;
            float best = float.MaxValue;
            bool found = false;

            var fwd = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            for (int k = 0; k < 12; k++)
            {
                // Rings at several distances along the facing direction (a ledge is usually
                // dead in front, but walls/undercuts like the floating wall are worth a reach).
                Vector3 d = Quaternion.Euler(0f, k * 30f, 0f) * fwd;
                for (float dist = 0.45f; dist <= 1.05f; dist += 0.3f)
                {
                    // Probe comfortably above wherever the water can be (incl. floods).
                    var probeOrigin = new Vector3(origin.x, waterLevel + 1.9f, origin.z) + d * dist;
                    if (!Physics.Raycast(probeOrigin, Vector3.down, out var hit, 2.2f, ~0, QueryTriggerInteraction.Ignore))
                        continue;
                    if (hit.normal.y < 0.7f) continue;              // not walkable ground
                    if (hit.point.y < waterLevel + 0.05f) continue; // still in the water
                    if (hit.point.y > waterLevel + 1.55f) continue; // too high to pull up onto
                    // Is there headroom above the hit point to stand?
                    Vector3 checkPos = hit.point + Vector3.up * (cc.radius + 0.06f);
                    if (Physics.CheckCapsule(checkPos, checkPos + Vector3.up * (cc.height - 2f * cc.radius),
                                             cc.radius * 0.9f, ~0, QueryTriggerInteraction.Ignore))
                        continue;
                    float score = dist + (k == 0 ? 0f : 0.15f * Mathf.Min(k, 12 - k));
                    if (score < best) { best = score; top = hit.point; found = true; }
                }
            }
            return found;
        }

        void StartMantle(Vector3 top)
        {
            _mantling = true;
            _mantleFrom = transform.position;
            _mantleTo = top + Vector3.up * 0.02f;
            _mantleT = 0f;
            velocity = Vector3.zero;
            GameAudio.I?.PlayAt("climb", transform.position, 0.8f, 1f);
        }

        void TickMantle(float dt)
        {
            _mantleT += dt / 0.32f;
            float t = Mathf.Clamp01(_mantleT);
            // Up first, then over the lip: a little hop-and-pull, not a teleport.
            var mid = Vector3.Lerp(_mantleFrom, new Vector3(_mantleFrom.x, _mantleTo.y + 0.25f, _mantleFrom.z),
                                   Mathf.SmoothStep(0f, 1f, Mathf.Min(1f, t * 1.6f)));
            var pos = Vector3.Lerp(mid, _mantleTo, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t * 1.6f - 0.6f)));
            cc.enabled = false;
            transform.position = pos;
            cc.enabled = true;
            if (t >= 1f)
            {
                _mantling = false;
                inWater = false;
                velocity = Vector3.zero;
                UpdateGround();
                OnLeftWater?.Invoke();
            }
        }

        public void CheckLeftWater()
        {
            if (inWater && cc.isGrounded && transform.position.y > waterLevel + 0.05f)   // grounded is not updated while swimming
            {
                inWater = false;
                OnLeftWater?.Invoke();
            }
        }

        public void ApplyLook()
        {
            transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            if (head) head.localRotation = Quaternion.Euler(pitch, 0f, 0f);
        }

        public IIntentSource intent = new KeyboardMouseIntent();
        public bool inputEnabled = true;
    }

    /// <summary>Attach to every obstacle/pad part: what it does to the run.</summary>
    public class PlatformTag : MonoBehaviour
    {
        public bool finish;
        public int checkpoint;
        public PlatformDef def;
        public bool safe = true; // landing here sets the respawn point
    }
}
