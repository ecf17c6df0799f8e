using System;
using UnityEngine;

namespace BRARIRIO
{
    /// <summary>
    /// The monster's state machine and movement. Only ever repositioned where the
    /// player cannot see it (see <see cref="InView"/> and <see cref="FogHide"/>).
    /// Reaction gap, pursuit speed and chase length all scale with survival time.
    /// </summary>
    public class MonsterAI : MonoBehaviour
    {
        /// <summary>Survival time drives reaction gap and chase length.</summary>
        public Func<float> survivalTime = () => 1f;

        public enum Patrol { Pace, CrossAhead, Watch, Approach, Circle }

        /// <summary>The current patrol mode while lurking.</summary>
        public Patrol patrol { get; private set; } = Patrol.Pace;
        public enum State { Lurk, Surfacing, Investigate, Alert, Charge, Lunge, Catch, Retreat, Hidden }
        public State state { get; private set; } = State.Lurk;
        public float stateTime;

        public CourseRuntime course;
        public Animator anim;
        public Transform model;
        public Transform head, jaw;
        public PlayerMotor player;
        public MonsterVoice voice;

        /// <summary>Raised once when the lunge reaches the player.</summary>
        public event Action OnCatch;

        public const float WadeDepth = 1.1f;
        public const float WalkClipSpeed = 2f, SprintClipSpeed = 6f;
        public const float LungeTime = 0.36f;

        private float _patrolUntil, _pauseUntil, _circleAngle, _unseenFor, _riseY;
        private float _patrolSide = 1f;
        private float _lastRise = -99f;
        private float _visFrames, _allFrames;   // frames on screen / all frames, for VisibleShare
        public bool HasModel => anim != null;
        public float VisibleShare => _visFrames / Mathf.Max(1f, _allFrames);
        /// <summary>Times the monster has been moved to a new spot.</summary>
        public float Repositions { get; private set; }
        private Vector3 _splash;
        private float _deadline, _speed, _lungeDur;
        private Vector3 _lungeFrom;
        private AudioSource _breath, _swim;

        // ---------------- speech phase (peeking / calling) -------------
        private bool _calling, _peek;
        /// <summary>True while the monster is calling from a peek out of the water.</summary>
        public bool Peeking => _calling && _peek;
        /// <summary>True once the monster has turned to the player and is calling aloud.</summary>
        public bool ReadyToSpeak => _calling && _callStep == CallStep.Speak;
        /// <summary>How many peeks have begun.</summary>
        public int Peeks { get; private set; }
        /// <summary>True while a call or peek is underway.</summary>
        public bool Calling => _calling;
        /// <summary>A call may only begin while lurking upright, idle and with a model.</summary>
        public bool CanStartCall => state == State.Lurk && !_quad && !_calling && HasModel;
        private enum CallStep { Turn, Speak, Withdraw }
        private CallStep _callStep;
        private float _callUntil, _callT, _callSweep, _speechJaw, _speechLoud, _callOffset;
        /// <summary>How long the line it is about to voice takes to speak; the phase is
        /// held open for this once speaking starts.</summary>
        private float _pendingDuration;
        private VoiceLines.Style _callStyle;
        private const float PeekDeep = -11.6f;
        private float _peekLean;
        private Vector3 _callLook, _peekSpot;

        private Vector3 _vel;
        private float _headLookWeight, _jawOpen, _stepT;
        private Vector3 _lookAt;
        private float _dropUntil;
        private bool _quad;

        /// <summary>Bones looked up once, in <see cref="SetupRig"/>, instead of by name
        /// every frame: footfalls and limb splashes need the feet and wrists, and the
        /// face light is mounted on the head.</summary>
        private Transform _footL, _footR, _handL, _handR;
        private Light _faceLight;
        private Vector3 _faceOffsetLocal;

        /// <summary>Works out the bits of the rig that do not come off the model itself.</summary>
        public void SetupRig()
        {
            if (head == null || model == null) return;
            // The head's facing in its own space, captured before anything is rotated.
            _headFaceLocal = head.InverseTransformDirection(transform.forward).normalized;

            // The face: a little ahead of and above the head bone, scaled with the model.
            float up = model.lossyScale.y;
            Vector3 want = head.position + transform.forward * 0.2f * up
                                         + Vector3.up * 0.42f * up;
            _faceOffsetLocal = head.InverseTransformPoint(want);

            _footL = GameRoot.FindDeep(model, "toes.L");
            _footR = GameRoot.FindDeep(model, "toes.R");
            _handL = GameRoot.FindDeep(model, "finger2b.L");
            _handR = GameRoot.FindDeep(model, "finger2b.R");

            var go = new GameObject("FaceLight");
            go.transform.SetParent(head, false);
            go.transform.position = want + transform.forward * 0.9f * up;
            _faceLight = go.AddComponent<Light>();
            _faceLight.type = LightType.Point;
            _faceLight.range = 2.2f * up; _faceLight.intensity = 1.1f;
            _faceLight.color = new Color(0.78f, 0.86f, 0.92f);
            _faceLight.shadows = LightShadows.None;
        }

        /// <summary>Where the monster's face is, in world space. Follows the head bone
        /// after <see cref="SetupRig"/>; falls back to a point above the root before then.</summary>
        public Vector3 FacePoint =>
            head != null
                ? head.TransformPoint(_faceOffsetLocal)
                : transform.position + Vector3.up * 7f;
        /// <summary>The head's current aim, in world space.</summary>
        public Vector3 FaceForward =>
            head != null ? head.TransformDirection(_headFaceLocal) : transform.forward;

        public void Init(PlayerMotor p)
        {
            player = p;
            SetupRig();
            _breath = GameAudio.I?.MakeLoop3D(transform, "mon_breath", 6f, 60f);
            _swim = GameAudio.I?.MakeLoop3D(transform, "mon_swim", 6f, 110f);
            Play("Idle", 0.1f);
        }

        float StrikeRange => Mathf.Clamp(survivalTime() * 18f, 10f, 30f);

        string _clip = "";
        public void Play(string clip, float fade = 0.15f, float speed = 1f)
        {
            if (anim == null) return;
            if (_clip != clip) { anim.CrossFadeInFixedTime(clip, fade, 0); _clip = clip; }
            anim.speed = speed;
        }

        /// <summary>
        /// Pose a monster directly, for the intro and for screenshot staging: no
        /// patrol decision, no jaw move, no surfacing FX. The caller decides where
        /// it is and which way it faces.
        /// </summary>
        public void Showcase(Vector3 pos, Quaternion rot, string clip, float jaw = 0f)
        {
            voice?.Interrupt(); FinishCall();
            state = State.Hidden;
            transform.SetPositionAndRotation(pos, rot);
            _jawOpen = jaw; _headLookWeight = 0f;
            Play(clip, 0.02f);
        }

        /// <summary>
        /// Ends a hunt: silences the monster and puts it back to lurking, either where
        /// it already stands (when visible at a fair distance) or somewhere unseen
        /// near <paramref name="near"/>.
        /// </summary>
        public void Calm(Vector3 near)
        {
            voice?.Interrupt();

            // A call that was mid-flight has nobody left to speak to: stop it.
            FinishCall();

            state = State.Lurk; stateTime = 0f; _jawOpen = 0f;
            _vel = Vector3.zero;
            if (model) model.gameObject.SetActive(true);
            float d = Flat(transform.position - near).magnitude;
            if (InView(transform.position) && d < 30f && d > 7f)
            {
                // Already in sight at a fair distance: stand up and watch.
                if (_quad) { Play("Rise", 0.2f); _quad = false; }
                NextPatrol(Patrol.Watch);
                return;
            }
            // Everything else starts again somewhere unseen, walking back in.
            PlaceOutOfView(near, Mathf.Min(18f, StrikeRange));
            _quad = false;
            Play("Walk", 0.05f, 0.8f); NextPatrol(Patrol.Pace);
        }

        public void Hear(Vector3 pos, bool isPlayer)
        {
            voice?.Interrupt(); FinishCall();   // heard something — stop talking
            if (state == State.Catch) return;
            if (state == State.Hidden) state = State.Lurk;
            if (!isPlayer)
            {
                if (state == State.Lurk || state == State.Surfacing)
                {
                    state = State.Investigate; stateTime = 0f; _splash = pos;
                    GameAudio.I?.PlayAt("mon_growl", FacePoint, 0.7f, 0.85f);
                }
                return;
            }
            _splash = pos;
            float survive = survivalTime();

            _deadline = Time.time + survive;
            // Too far away to make the strike: if unseen, move in to strike range
            // along the line from the sound.
            float range = StrikeRange;
            Vector3 dir = Flat(transform.position - pos);
            if (dir.magnitude > range * 1.3f && !InView(transform.position))
            {
                Vector3 at = pos + dir.normalized * range;
                transform.position = new Vector3(at.x, -WadeDepth, at.z);
                Repositions++;
            }
            FaceTowards(pos, 0.35f);
            if (survive <= 0.05f) { _quad = true; StartLunge(0.2f); return; }
            state = State.Alert; stateTime = 0f;
            _vel = Vector3.zero;
            Play("Alert", 0.05f, 1.6f);
            Look(pos, 1f, 1f); _headLookWeight = 1f;
            GameAudio.I?.PlayAt("mon_alert", FacePoint, 1f, UnityEngine.Random.Range(0.82f, 0.9f));
        }

        /// <summary>Player broke line of sight while it was being hunted.</summary>
        public void PlayerEscaped()
        {
            if (state == State.Alert || state == State.Charge || state == State.Lunge)
            {
                state = State.Retreat; stateTime = 0f;
                // Drop to all fours once; if already down, just hiss.
                if (!_quad) { Play("Drop", 0.08f, 1.4f); _quad = true; }
                else Play("Hiss", 0.1f, 1.1f);
                GameAudio.I?.PlayAt("mon_hiss_retreat", FacePoint, 1f, 0.85f);
                GameFX.I?.Splash(new Vector3(transform.position.x, 0, transform.position.z), 2.4f);
            }
        }

        public float TimeLeft => Mathf.Max(0f, _deadline - Time.time);
        public bool Hunting => state == State.Alert || state == State.Charge || state == State.Lunge || state == State.Catch;

        /// <summary>The lunge: closes on the player's face over <paramref name="dur"/> seconds.</summary>
        void StartLunge(float dur)
        {
            state = State.Lunge; stateTime = 0f;
            _lungeDur = Mathf.Max(0.12f, dur);
            _lungeFrom = transform.position;
            Play("Lunge", 0.04f, 0.43f / _lungeDur);
            GameAudio.I?.PlayAt("mon_lunge", transform.position + Vector3.up * 3f, 1f, 0.85f);
            GameFX.I?.Splash(new Vector3(transform.position.x, 0, transform.position.z), 3f);
        }

        public void Tick(float dt)
        {
            stateTime += dt;
            if (player == null) return;
            Vector3 pp = player.transform.position;
            float sv = survivalTime();

            switch (state)
            {
                case State.Lurk:
                    if (_calling) TickCall(dt, pp);
                    else TickPatrol(dt, pp);
                    break;

                case State.Surfacing:
                    {
                        float k = Mathf.Clamp01(stateTime / 2.6f);
                        float y = Mathf.Lerp(_riseY, -WadeDepth, 1 - (1 - k) * (1 - k));
                        var f = transform.position + transform.forward * 0.6f * dt;
                        transform.position = new Vector3(f.x, y, f.z);
                        FaceTowards(pp, dt * 1.5f);
                        Look(pp, 0.7f, dt);
                        Play("Walk", 0.3f, 0.45f);
                        if (Time.frameCount % 6 == 0) WaterSystem.I?.Ripple(new Vector3(transform.position.x, 0, transform.position.z), 2.2f);
                        if (k >= 1f) { state = State.Lurk; stateTime = 0f; NextPatrol(Patrol.Watch); }
                        Count();
                        break;
                    }

                case State.Investigate:
                    WalkTowards(new Vector3(_splash.x, 0, _splash.z), 2.2f, dt, 6f);
                    Look(_splash, 0.9f, dt);
                    if (stateTime > 4f) { state = State.Lurk; stateTime = 0f; }
                    break;

                case State.Alert:
                    FaceTowards(pp, dt * 10f);
                    Look(pp, 1f, dt);
                    {
                        // Growl window scales with survival, then it drops and starts to run.
                        float growl = Mathf.Clamp(sv * 0.18f, 0.08f, 0.30f);
                        if (stateTime >= growl)
                        {
                            state = State.Charge; stateTime = 0f;
                            _quad = true;
                            float rise = Mathf.Clamp(sv * 0.22f, 0.12f, 0.45f);
                            _dropUntil = Time.time + rise;
                            Play("Drop", 0.05f, 0.47f / rise);
                            GameAudio.I?.PlayAt("mon_growl", FacePoint, 1f, 0.7f);
                        }
                        break;
                    }

                case State.Charge:
                    {
                        float rem = _deadline - Time.time;
                        Vector3 to = Flat(pp - transform.position);
                        float dist = to.magnitude;

                        // Speed is set so the strike range is reached just as the time
                        // left runs down to the lunge; it never closes in further than
                        // a step inside the strike range.
                        const float chaseMax = 4.2f;          // strike range
                        const float step = chaseMax * 0.6f;   // closest approach, inside it
                        float lungeAt = Mathf.Min(LungeTime, Mathf.Max(0.12f, rem));
                        _speed = Mathf.Clamp((dist - chaseMax) / Mathf.Max(0.02f, rem - lungeAt), 7f, 80f);
                        Vector3 move = to.normalized * Mathf.Min(Mathf.Max(0f, dist - step), _speed * dt);
                        Move(transform.position + move);
                        FaceTowards(pp, dt * 14f);
                        Look(pp, 1f, dt);
                        if (Time.time >= _dropUntil)
                            Play("Sprint", 0.07f, Mathf.Clamp(_speed / SprintClipSpeed, 1f, 3.4f));
                        GameFX.I?.Wake(new Vector3(transform.position.x, 0.05f, transform.position.z), to.normalized, _speed);
                        if (Time.frameCount % 2 == 0) LimbSplashes(1.2f);
                        if (UnityEngine.Random.value < dt * 7f)
                            GameAudio.I?.PlayAt(UnityEngine.Random.value < 0.5f ? "mon_claw1" : "mon_claw2",
                                transform.position, 0.9f, UnityEngine.Random.Range(0.7f, 0.85f));
                        if (rem <= lungeAt || dist <= chaseMax)
                            StartLunge(rem);
                        break;
                    }

                case State.Lunge:
                    {
                        float k = Mathf.Clamp01(stateTime / _lungeDur);
                        Vector3 face = (player.head ? player.head.position : pp + Vector3.up * 1.6f);
                        // Drive by the FACE, not the root: the root is offset so that the
                        // monster's face ends up just short of the player's.
                        Vector3 margin = FacePoint - transform.position;
                        Vector3 target = face + Flat(_lungeFrom - face).normalized * 0.9f - margin;
                        Vector3 np = Vector3.Lerp(_lungeFrom, target,
                            Mathf.SmoothStep(0f, 1f, k));
                        transform.position = np;
                        FaceTowards(face, dt * 25f);
                        Look(face, 1f, dt);
                        _jawOpen = Mathf.MoveTowards(_jawOpen, 1f, dt * 5f);
                        if (Time.time >= _deadline || k >= 1f)
                        {
                            state = State.Catch; stateTime = 0f;
                            OnCatch?.Invoke();
                        }
                        break;
                    }

                case State.Retreat:
                    {
                        float back = Mathf.Max(0f, 8f - stateTime * 16f);
                        Move(transform.position - transform.forward * back * dt);   // backs away from the player it faces
                        Look(pp, stateTime < 1.6f ? 1f : 0.4f, dt);
                        if (stateTime > 0.45f && stateTime < 0.5f) Play("Hiss", 0.15f, 1.1f);
                        // It rises once, late in the retreat — do not
                        // flip the clip back and forth over the hiss.
                        if (stateTime > 1.5f && _quad) { Play("Rise", 0.2f); _quad = false; }
                        _jawOpen = Mathf.MoveTowards(_jawOpen, stateTime < 1.2f ? 0.6f : 0f, dt * 2f);
                        if (stateTime > 2.4f) { state = State.Lurk; stateTime = 0f; NextPatrol(Patrol.Pace); }
                        break;
                    }

                case State.Hidden: break;
            }

            if (_breath) _breath.volume = Mathf.Lerp(_breath.volume, 0.8f * GameAudio.Vol(AudioCat.Monster), dt * 3f);
            if (_swim)
            {
                float want = state == State.Charge ? Mathf.Clamp01(_speed / 30f + 0.5f)
                           : state == State.Lunge ? 1f
                           : Mathf.Clamp01(_vel.magnitude / 4f) * 0.35f;
                _swim.volume = Mathf.Lerp(_swim.volume, want * GameAudio.Vol(AudioCat.Monster), dt * 10f);
                _swim.pitch = 0.7f + Mathf.Clamp01(_speed / 50f) * 0.4f;
            }
            // While calling, the speech drives the jaw; otherwise it eases toward
            // its resting opening for the state.
            if (_calling && state == State.Lurk) _jawOpen = _speechJaw;
            else
            {
                _jawOpen = Mathf.MoveTowards(_jawOpen,
                    (state == State.Lunge || state == State.Catch) ? _jawOpen
                    : (state == State.Alert || state == State.Charge) ? 0.45f : 0f, dt * 2f);
            }

            if (_faceLight) _faceLight.enabled = state != State.Catch;
            voice?.Tick(dt);
        }

        static Vector3 CamPos => Camera.main ? Camera.main.transform.position : Vector3.zero;

        float YawTo(Vector3 p) { Vector3 d = p - transform.position; return Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg; }

        /// <summary>
        /// Begin a call: the monster comes to a standstill, turns toward the
        /// player and calls for a while before giving way. Deliberately does NOT
        /// trigger the hunt.
        /// </summary>
        public void BeginCall(float duration, VoiceLines.Style style)
        {
            _calling = true; _peek = false; _callStep = CallStep.Turn;
            _callT = 0f; _callUntil = Time.time + 4.5f;
            _callStyle = style; _speechJaw = 0f;
            _callOffset = (UnityEngine.Random.value < 0.5f ? -1f : 1f) * UnityEngine.Random.Range(6f, 14f);
            _callSweep = UnityEngine.Random.value < 0.5f ? -1f : 1f;
            _callLook = FacePoint + Flat(FaceForward).normalized * 20f;
            _pendingDuration = duration;
        }

        /// <summary>
        /// Begin a peek: the monster rises from deep water in front of and to one
        /// side of the camera, calls, and sinks again. The time it stays up is owed
        /// (<see cref="StartedSpeaking"/>) only once its line actually starts.
        ///
        /// Returns false if there is nowhere suitable to rise — the caller should
        /// then skip the call and try again later.
        /// </summary>
        public bool TryBeginPeek(float duration, VoiceLines.Style style)
        {
            var cam = Camera.main;
            if (cam == null || !CanStartCall || InView(transform.position) || course == null) return false;
            Vector3 eye = cam.transform.position;
            Vector3 fwd = Flat(cam.transform.forward).normalized;
            if (fwd.sqrMagnitude < 0.5f) return false;

            // A few placements, so the call still gets made when one spot happens
            // to be too close to a platform or behind cover.
            float side = UnityEngine.Random.value < 0.5f ? -1f : 1f;
            for (int i = 0; i < 12; i++)
            {
                if (i == 6) side = -side;
                float yaw = side * (34f + (i % 6) * 3f);
                float dist = 8.2f + (i % 3) * 0.6f;
                Vector3 spot = eye + Quaternion.Euler(0, yaw, 0) * fwd * dist;
                spot.y = 0f;
                if (course.NearestPlatform(spot, out _) < 4.5f) continue;   // too close to a platform
                Vector3 clear = new Vector3(spot.x, eye.y + 0.3f, spot.z);
                clear += (eye - clear).normalized * 2.2f;
                if (Physics.Linecast(eye, clear,
                    ~0, QueryTriggerInteraction.Ignore)) continue;          // behind cover for the player
                _peekSpot = spot;
                _calling = true; _peek = true; _callStep = CallStep.Turn;
                _callT = 0f; _callUntil = Time.time + 7f;
                _callStyle = style; _speechJaw = 0f;
                _pendingDuration = duration;
                _peekLean = 0f;
                _vel = Vector3.zero;
                transform.position = new Vector3(spot.x, PeekDeep, spot.z);
                transform.rotation = Quaternion.LookRotation(Flat(eye - spot));
                _callOffset = side * UnityEngine.Random.Range(0.5f, 1.2f);
                // Start the gaze just above the player's eye.
                _callLook = eye + Vector3.up * 3f;
                _headLookWeight = 0f;
                Play("Idle", 0.1f);
                Repositions++;   // a peek is a deliberate appearance, not a failure
                Peeks++;
                return true;
            }
            return false;
        }

        /// <summary>The phase is over — a peeking monster goes back under first
        /// (<see cref="TickPeek"/>); otherwise the call simply ends.</summary>
        public void EndCall()
        {
            if (!_calling) return;
            if (_peek && _callStep != CallStep.Withdraw && state == State.Lurk)
            {
                _callStep = CallStep.Withdraw; _callT = 0f; _speechJaw = 0f;
                return;
            }
            FinishCall();
        }

        /// <summary>Clears every trace of the phase: the speech jaw, a damped head
        /// look, and — for a peek — the lean. <see cref="Calling"/> is false afterwards.</summary>
        void FinishCall()
        {
            // Damp the head look so the gaze does not swing back at full weight.
            if (_calling) _headLookWeight = Mathf.Min(_headLookWeight, 0.25f);
            _calling = false; _speechJaw = 0f;
            if (_peek)
            {
                _peek = false; _peekLean = 0f;
                var settle = Flat(transform.forward);
                transform.rotation = Quaternion.LookRotation(
                    settle.sqrMagnitude > 0.01f ? settle : Vector3.forward);
            }
        }

        /// <summary>Current speech aperture and its loudness, 0..1. Written by the
        /// speech runtime and read by <see cref="TickCall"/>.</summary>
        public void SpeechJaw(float open, float loud)
        {
            _speechJaw = open; _speechLoud = loud;
        }

        /// <summary>The line has started, so the time the phase stays open is
        /// counted from NOW, not from when the phase was asked for.</summary>
        public void StartedSpeaking()
        {
            _callUntil = Time.time + _pendingDuration;
        }

        void TickCall(float dt, Vector3 pp)
        {
            _callT += dt;
            _patrolUntil += dt;
            if (_pauseUntil > 0) _pauseUntil += dt;
            if (_peek) { TickPeek(dt); Count(); return; }
            if (Time.time > _callUntil)
            {
                voice?.Interrupt();
                FinishCall();
                return;
            }
            Vector3 cam = CamPos;
            _vel = Vector3.MoveTowards(_vel, Vector3.zero, dt * 2.2f);
            Move(transform.position + _vel * dt);

            // Turn toward the camera, offset to one side and with a slow sway.
            float yaw = YawTo(cam) + _callOffset
                + Mathf.Sin(_callT * 0.45f) * 5f * _callSweep;
            float yd = Mathf.Abs(Mathf.DeltaAngle(transform.eulerAngles.y, yaw));
            transform.rotation = Quaternion.RotateTowards(
                transform.rotation, Quaternion.Euler(0, yaw, 0),
                dt * Mathf.Lerp(28f, 75f, Mathf.Clamp01(yd / 90f)));

            // Walk on the spot while turning far, idle once nearly facing.
            if (yd > 20f) Play("Walk", 0.4f, 0.4f);
            else Play("Idle", 0.6f);

            // The gaze wanders around the camera, higher when louder.
            float dist = 1.2f + _speechLoud * 1.5f + Mathf.Sin(_callT * 1.7f) * 0.8f
                + (_callStyle == VoiceLines.Style.Whisper ? -0.6f : 0.4f);
            Vector3 aside = Vector3.Cross(Vector3.up, Flat(cam - transform.position).normalized);
            Vector3 look = cam
                + aside * (Mathf.Sin(_callT * 0.6f) * 2.5f * _callSweep + _callOffset * 0.25f)
                + Vector3.up * dist;
            _callLook = Vector3.Lerp(_callLook, look, Mathf.Clamp01(dt * 2f));
            Look(_callLook, 0.9f, dt);

            if (_callStep == CallStep.Turn && yd < 22f && _headLookWeight > 0.6f)
                _callStep = CallStep.Speak;
            Count();
        }

        /// <summary>The version of the call that is SEEN: the body rises from deep
        /// water until the face is at about the camera's height, leans forward and
        /// calls, then sinks back and is placed out of view again.</summary>
        void TickPeek(float dt)
        {
            Vector3 cam = CamPos;
            Vector3 p = transform.position;
            // Height of the face above the root.
            float ho = FacePoint.y - p.y;
            if (_callStep != CallStep.Withdraw)
            {
                // Rise so the face ends just above the camera's height, never above
                // the normal wading height.
                float budget = cam.y + 0.1f - ho;
                float k = Mathf.Clamp01(_callT / 3.6f);
                float y = Mathf.Lerp(PeekDeep, budget, 1 - (1 - k) * (1 - k) * (1 - k));
                transform.position = new Vector3(_peekSpot.x, Mathf.Min(y, -WadeDepth), _peekSpot.z);
                // Lean forward toward the player while up.
                _peekLean = Mathf.MoveTowards(_peekLean, 14f, dt * 6f);
                if (_callStep == CallStep.Turn && k >= 0.9f) _callStep = CallStep.Speak;
                if (Time.time > _callUntil) { voice?.Interrupt(); EndCall(); }
                if (Time.frameCount % 5 == 0)
                    WaterSystem.I?.Ripple(new Vector3(_peekSpot.x, 0, _peekSpot.z), 1.6f);
            }
            else
            {
                _peekLean = Mathf.MoveTowards(_peekLean, 0f, dt * 8f);
                // Sink, faster the longer it has been withdrawing.
                float y = Mathf.MoveTowards(p.y, PeekDeep, dt * (1f + _callT * 1.6f));
                transform.position = new Vector3(p.x, y, p.z);
                if (Time.frameCount % 6 == 0)
                    WaterSystem.I?.Ripple(new Vector3(p.x, 0, p.z), 1.4f);
                // '_calling' stays true until it is back under.
                if (y <= PeekDeep + 0.05f)
                {
                    FinishCall();
                    _headLookWeight = 0f;
                    if (player != null) PlaceOutOfView(player.transform.position, 18f);
                    NextPatrol(Patrol.Pace);
                    return;
                }
            }
            Play("Idle", 0.4f, 0.8f);

            // The body turns slowly toward the camera, with the lean applied.
            Vector3 d = Flat(cam - transform.position);
            if (d.sqrMagnitude > 0.01f)
                transform.rotation = Quaternion.Slerp(transform.rotation,
                    Quaternion.LookRotation(d) * Quaternion.Euler(_peekLean, 0f, 0f),
                    Mathf.Clamp01(dt * 2f));
            // Two-frequency head aim around the camera.
            Vector3 aside = Vector3.Cross(Vector3.up, d.normalized);
            Vector3 look = cam
                + aside * (_callOffset + Mathf.Sin(_callT * 0.7f) * 0.6f)
                + Vector3.up * (0.4f + Mathf.Sin(_callT * 1.3f) * 0.3f);
            _callLook = Vector3.Lerp(_callLook, look, Mathf.Clamp01(dt * 1.5f));
            Look(_callLook, _callStep == CallStep.Withdraw ? 0.3f : 1f, dt);
        }

        void NextPatrol(Patrol p)
        {
            patrol = p;
            _patrolUntil = Time.time + UnityEngine.Random.Range(7f, 12f);
            _patrolSide = UnityEngine.Random.value < 0.5f ? -1f : 1f;
            _pauseUntil = 0f;
            if (player) _circleAngle = Mathf.Atan2(transform.position.x - player.transform.position.x,
                transform.position.z - player.transform.position.z);
        }

        Patrol PickPatrol()
        {
            float r = UnityEngine.Random.value;
            if (r < 0.30f) return Patrol.Pace;
            if (r < 0.52f) return Patrol.CrossAhead;
            if (r < 0.74f) return Patrol.Watch;
            if (r < 0.90f) return Patrol.Approach;
            return Patrol.Circle;
        }

        void TickPatrol(float dt, Vector3 pp)
        {
            if (Time.time > _patrolUntil) NextPatrol(PickPatrol());

            float heldDist = 10f;
            float standoff = Mathf.Clamp(StrikeRange * 0.9f, 15f, 22f);

            // Target: somewhere on the player's route, not their current position.
            Vector3 routeFwd = Quaternion.Euler(0, player.yaw, 0) * Vector3.forward;
            Vector3 ahead = pp + routeFwd * 18f;
            if (course != null && course.AlongRoute(pp, 18f, out var rp, out var rf)) { ahead = rp; routeFwd = rf; }
            Vector3 across = Vector3.Cross(Vector3.up, routeFwd).normalized;
            Vector3 target;
            float speed = 2f;      // default gentle, overridden per mode below
            bool pause = false;

            switch (patrol)
            {
                case Patrol.CrossAhead:
                    // Cross from one side of where they are going to the other.
                    float age = Mathf.Clamp01(1f - (_patrolUntil - Time.time) / 9f);
                    target = ahead + across * (_patrolSide * Mathf.Lerp(standoff * 0.8f, -standoff * 0.8f, age));
                    speed = 2.4f;
                    break;

                case Patrol.Watch:
                    // Stand beside the route ahead and wait there.
                    target = ahead + across * (_patrolSide * 8f);
                    {
                        var toT = Flat(transform.position - target);
                        if (toT.magnitude < 2.5f) pause = true;
                    }
                    break;

                case Patrol.Approach:
                    // Walk toward a point held at a distance from the player, pause
                    // there to be seen, then walk away.
                    Vector3 dir = routeFwd * 0.85f + across * _patrolSide * 0.5f;
                    target = pp + dir.normalized * heldDist;
                    speed = 1.5f;
                    if (Flat(transform.position - pp).magnitude < heldDist + 1.5f)
                    {
                        if (_pauseUntil <= 0f) _pauseUntil = Time.time + UnityEngine.Random.Range(3f, 5f);
                        if (Time.time < _pauseUntil) pause = true;        // let them see it
                        else NextPatrol(Patrol.Pace);                     // and walk away
                    }
                    break;

                case Patrol.Circle:
                    // Orbit the player at a fixed standoff, kept within 45° either
                    // side of their heading.
                    _circleAngle += _patrolSide * 1.6f / standoff * dt;
                    float heading = Mathf.Atan2(routeFwd.x, routeFwd.z);
                    float rel = Mathf.DeltaAngle(heading * Mathf.Rad2Deg, _circleAngle * Mathf.Rad2Deg);
                    if (Mathf.Abs(rel) > 45f) { _patrolSide = -Mathf.Sign(rel); _circleAngle = heading + Mathf.Sign(rel) * 45f * Mathf.Deg2Rad; }
                    target = pp + new Vector3(Mathf.Sin(_circleAngle), 0, Mathf.Cos(_circleAngle)) * standoff;
                    break;

                default:
                    // ---- Pace: keep abreast of the player, off to one side ------
                    target = pp + across * (_patrolSide * 8f) + routeFwd * 15f;
                    speed = Mathf.Clamp(player.Speed * 0.9f + 0.8f, 1.6f, 4.4f);
                    break;
            }

            // Never close enough to actually be walked into.
            var away = Flat(transform.position - pp);
            if (away.magnitude < 8f) target = pp + away.normalized * heldDist;

            // ---- Off-screen-only movement ------------------------------------
            bool seen = InView(transform.position);
            _unseenFor = seen ? 0f : _unseenFor + dt;
            // When unseen and either far from the player, or unseen for a while with
            // the target still far off, jump somewhere useful instead of walking.
            if (!seen && (away.magnitude > 34f || (_unseenFor > 2.5f && Flat(target - transform.position).magnitude > 10f)))
            {
                // Now and then, while the player is moving, surface beside the route ahead.
                if (Time.time - _lastRise > 9f && player.Speed > 2.5f
                    && course != null && course.AlongRoute(pp, 32f, out var drift, out var dfwd))
                {
                    Vector3 dd = drift + Vector3.Cross(Vector3.up, dfwd).normalized * (_patrolSide * 10f);
                    if (course.NearestPlatform(dd, out _) > 3.5f)
                    {
                        _lastRise = Time.time;
                        _riseY = -10.6f;
                        transform.position = new Vector3(dd.x, _riseY, dd.z);
                        FaceTowards(pp, 1f);
                        state = State.Surfacing; stateTime = 0f;
                        _vel = Vector3.zero;
                        Repositions++;
                        _unseenFor = 0f;
                        GameFX.I?.Splash(new Vector3(dd.x, 0, dd.z), 2.6f);
                        GameAudio.I?.PlayAt("mon_submerge", new Vector3(dd.x, 0, dd.z), 1f, 0.6f);
                        GameAudio.I?.PlayAt("mon_growl", new Vector3(dd.x, 2f, dd.z), 0.8f, 0.7f);
                        return;
                    }
                }
                float fog = FogHide + 4f;
                if (fog < 48f && course != null && course.AlongRoute(pp, fog, out var rp2, out var fwd2))
                {
                    // Just beyond the fog, beside the route.
                    Vector3 spot = rp2 + Vector3.Cross(Vector3.up, fwd2).normalized * (_patrolSide * 9f);
                    if (course.NearestPlatform(spot, out _) > 3.5f && !InView(spot))
                    {
                        transform.position = new Vector3(spot.x, -WadeDepth, spot.z);
                        FaceTowards(pp, 1f);
                        Repositions++;
                        _unseenFor = 0f;
                        return;
                    }
                }
                PlaceOutOfView(pp, Mathf.Clamp(Flat(target - pp).magnitude, 12f, standoff),
                    Mathf.Sign(Vector3.Dot(target - pp, across)));
                _unseenFor = 0f;
                return;
            }
            if (!seen) speed = Mathf.Max(speed, 6f);   // closing in on them, not on show

            if (pause)
            {
                _vel = Vector3.MoveTowards(_vel, Vector3.zero, dt * 2f);
                Move(transform.position + _vel * dt);
                FaceTowards(pp, dt * 0.8f);
                Look(pp, 0.85f, dt);
                Play(patrol == Patrol.Approach ? "LookAround" : "Idle", 0.5f);
            }
            else
            {
                WalkTowards(target, speed, dt, 3.5f);
                Look(pp, (patrol == Patrol.Pace || patrol == Patrol.Watch) ? 0.6f : 0.3f, dt);
            }
            Count();
        }

        /// <summary>Move toward a point, steering away from platforms closer than
        /// <paramref name="clearance"/>.</summary>
        void WalkTowards(Vector3 target, float speed, float dt, float clearance)
        {
            Vector3 to = Flat(target - transform.position);
            Vector3 v = to.magnitude > 0.8f ? to.normalized * speed : Vector3.zero;
            // Keep to the water: steer off any platform it is about to walk across.
            if (course != null && course.NearestPlatform(transform.position + _vel * 0.8f, out var away) < clearance)
                v += away * speed * 1.4f;
            if (v.magnitude > speed) v = v.normalized * speed;
            _vel = Vector3.MoveTowards(_vel, v, dt * 1.6f);
            if (_vel.sqrMagnitude > 0.05f) FaceTowards(transform.position + _vel, dt * 1.2f);
            Move(transform.position + _vel * dt);
            // Stand back up on two legs once it is lurking again.
            float curSpeed = _vel.magnitude;
            if (_quad && state == State.Lurk) { Play("Rise", 0.2f); _quad = false; }
            if (curSpeed > 0.25f)
                Play("Walk", 0.35f, Mathf.Clamp(curSpeed / WalkClipSpeed, 0.5f, 1.8f));
            else Play("Idle", 0.5f);
            // Footfalls: a ripple and a wade sound at a foot on each stride.
            if (curSpeed > 0.25f)
            {
                _stepT += dt * curSpeed / WalkClipSpeed * 2f / 2.6f;
                if (_stepT >= 1f)
                {
                    _stepT -= 1f;
                    var foot = _footL && _footR ? ((Time.frameCount % 2 == 0) ? _footL : _footR).position : transform.position;
                    WaterSystem.I?.Ripple(new Vector3(foot.x, 0, foot.z), 1.4f);
                    GameAudio.I?.PlayAt("mon_swim", new Vector3(foot.x, 0, foot.z), 0.35f, UnityEngine.Random.Range(0.55f, 0.7f));
                }
            }
        }

        /// <summary>Ripples at hands and feet that are low enough to be in the water.</summary>
        void LimbSplashes(float size)
        {
            foreach (Transform t in new[] { _footL, _footR, _handL, _handR })
                if (t && t.position.y < 0.4f && UnityEngine.Random.value < 0.5f)
                    WaterSystem.I?.Ripple(new Vector3(t.position.x, 0, t.position.z), size);
        }

        /// <summary>
        /// Re-place the monster at <paramref name="dist"/> from <paramref name="near"/>, to
        /// one side of the player's heading, at the first spot that is clear of platforms
        /// and not in view.
        /// </summary>
        void PlaceOutOfView(Vector3 near, float dist, float side = 0f)
        {
            var cam = Camera.main;
            float yaw = player ? player.yaw : 0f;
            for (int i = 0; i < 24; i++)
            {
                float s = side != 0f ? (i < 12 ? side : -side) : (i % 2 == 0 ? 1f : -1f);
                float a = yaw + s * (58f + (i % 12) * 9f);
                Vector3 p = near + Quaternion.Euler(0, a, 0) * Vector3.forward * dist;
                if (course != null && course.NearestPlatform(p, out _) < 3.5f) continue;   // platform under it
                if (cam == null || !InView(p))
                {
                    transform.position = new Vector3(p.x, -WadeDepth, p.z);
                    FaceTowards(near, 1f);
                    Repositions++;
                    return;
                }
            }
            // Fallback: straight behind the player.
            Vector3 ap = near + Quaternion.Euler(0, yaw + 180, 0) * Vector3.forward * dist;
            transform.position = new Vector3(ap.x, -WadeDepth, ap.z);
            Repositions++;
        }

        /// <summary>Distance beyond which the world fog hides the monster.</summary>
        static float FogHide
        {
            get
            {
                if (!RenderSettings.fog || RenderSettings.fogDensity <= 0.0001f) return 999f;
                return 1.5f / RenderSettings.fogDensity;
            }
        }

        /// <summary>True if any sample of the monster's silhouette (ground, waist and
        /// head height) is within fog reach and inside the viewport.</summary>
        static bool InView(Vector3 p)
        {
            var cam = Camera.main;
            if (cam == null) return false;
            if (Vector3.Distance(cam.transform.position, new Vector3(p.x, 3f, p.z)) > FogHide) return false;
            for (float h = 0f; h <= 7f; h += 3.5f)
            {
                var v = cam.WorldToViewportPoint(new Vector3(p.x, h, p.z));
                if (v.z > 0f && v.z < 70f && v.x > -0.1f && v.x < 1.1f && v.y > -0.1f && v.y < 1.1f)
                    return true;
            }
            return false;
        }

        void Count()
        {
            _allFrames++;
            // Two samples, not one: the face and the middle of the character.
            bool on(Vector3 v) =>
                v.z > 0f && v.z < 45f && v.x > 0f && v.x < 1f && v.y > 0f && v.y < 1f;
            var cam = Camera.main;
            if (cam == null) return;
            var a = cam.WorldToViewportPoint(FacePoint);
            var b = cam.WorldToViewportPoint(transform.position + Vector3.up * 4.1f);
            if (on(a) || on(b)) _visFrames++;
        }

        public void ResetVisibility() { _visFrames = 0; _allFrames = 0; }

        void Move(Vector3 p)
        {
            // Below wading height it rises back up quickly; otherwise it stays at it.
            float sy = transform.position.y < -1.11f
                ? Mathf.MoveTowards(transform.position.y, -WadeDepth, 30f * Time.deltaTime)
                : -WadeDepth;
            transform.position = new Vector3(p.x, sy, p.z);
        }

        void FaceTowards(Vector3 p, float rate)
        {
            var d = Flat(p - transform.position);
            if (d.sqrMagnitude < 0.01f) return;
            transform.rotation = Quaternion.Slerp(transform.rotation,
                Quaternion.LookRotation(d), Mathf.Clamp01(rate));
        }

        void Look(Vector3 at, float weight, float dt)
        {
            _lookAt = at;
            _headLookWeight = Mathf.MoveTowards(_headLookWeight, weight, dt * 3f);
        }

        /// <summary>
        /// Applied after animation: turns the head toward the look target and opens the jaw.
        /// </summary>
        void LateUpdate()
        {
            if (state == State.Catch || state == State.Hidden) _headLookWeight = 0f;

            if (head && _headLookWeight > 0.01f)
            {
                // Aim the face at the target from where the rig says the face
                // currently points; large errors are covered a part at a time.
                Vector3 want = (_lookAt - head.position).normalized;
                Quaternion gaze = head.rotation;
                Vector3 facing = gaze * _headFaceLocal;
                float err = Vector3.Angle(facing, want);
                float frac = _headLookWeight * Mathf.Clamp01(80f / Mathf.Max(80f, err));
                head.rotation = Quaternion.Slerp(gaze,
                    Quaternion.FromToRotation(facing, want) * gaze, frac);
            }
            // The jaw opens on top of the animated pose.
            if (jaw && _jawOpen > 0.01f)
            {
                jaw.rotation = Quaternion.AngleAxis(_jawOpen * 30f, transform.right) * jaw.rotation;
            }
        }

        public void ForceJaw(float open)
        {
            _jawOpen = open;
        }

        /// <summary>Puts the monster into its catch state.</summary>
        public void SetCatchPose(bool active)
        {
            if (active) state = State.Catch;
        }

        // ---------------- helpers ----------------
        static Vector3 Flat(Vector3 v) { return new Vector3(v.x, 0, v.z); }

        /// <summary>Head forward in the head's local space, captured in <see cref="SetupRig"/>.</summary>
        Vector3 _headFaceLocal = Vector3.forward;
    }
}
