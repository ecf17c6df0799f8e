/*
 * Runs the game's phase machine (menu, playing, dying, paused, transition, victory) from one
 * per-frame Update, which ticks the level, player, monster, jumpscare and crows only in the phases
 * that use them. Progress is held in two numbers: a positive course level, and a "low" value that
 * is 1 in normal play and zero or negative for the hub and the penalty levels below it. Both are
 * written to Store.Save and combined into ShownLevel. Command messages from the bridge inbox are
 * checked for duplicates and validated. They are then applied at once or queued until the phase
 * allows them, and the game answers with an ack. Boot must run before Update, because it sets the
 * singleton, wires the events and loads the starting level.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace BRARIRIO
{
    // ============================================================
    //  GameDirector: mode, level progression, save, bridge, UI.
    // ============================================================
    public class GameDirector : MonoBehaviour
    {
        /// <summary>
        /// Static instance assigned in Boot, so other code can reach the director without a
        /// reference.
        /// </summary>
        public static GameDirector I;

        /// <summary>
        /// Floor for the low value; Boot, SetLevel and GiftTarget all clamp to it.
        /// </summary>
        public const int MinLevel = -999;

        [Header("Refs")]
        public GameAssets assets;
        public PlayerMotor player;
        public CameraRig rig;
        public Camera cam;
        public CourseRuntime level;
        public WorldEnvironment env;
        public MonsterAI monster;
        public Jumpscare jumpscare;
        public CrowStrike crows;
        public GameUI ui;
        public KaiserBridge bridge;
        public Autopilot autopilot;

        /// <summary>
        /// Set in Boot from a command-line switch or the editor; while false, Validate rejects
        /// every op that starts with "dev_".
        /// </summary>
        public bool devMode;

        /// <summary>
        /// Whitelist for non-dev ops in Validate; any other op that does not start with "dev_" is
        /// acked as unknown.
        /// </summary>
        static readonly HashSet<string> Ops = new HashSet<string>
        {
            "up", "down", "goto", "punch", "saveme_start", "saveme_sync", "saveme_end",
            "reset_level1", "new_run", "settings", "ping"
        };

        /// <summary>
        /// Only SetPhase writes this, so cursor lock, input and HUD visibility change together with
        /// the phase.
        /// </summary>
        public Phase phase { get; private set; } = Phase.Menu;
        /// <summary>
        /// Positive course level, kept within 1..LevelLibrary.Count and forced to 1 whenever the
        /// low value is zero or negative.
        /// </summary>
        int _levelNum = 1;
        /// <summary>
        /// 1 means normal course play, 0 the hub, and negative values the penalty levels down to
        /// MinLevel; a positive value is never stored as anything but 1.
        /// </summary>
        int _low = 1;                 // counts negative going down
        /// <summary>
        /// -1 means no load is waiting; TickTransition loads this level once the fade is fully
        /// black.
        /// </summary>
        int _pendingLevel = -1;       // loaded behind the 12 s transition fade
        int _pendingLow = 1;
        string _pendingReason;
        float _transT;
        /// <summary>
        /// Set by a water contact during play, and cleared on leaving the water, respawning or any
        /// phase reset; it blocks CheckFinish and drives the PostFX danger value.
        /// </summary>
        bool _inWaterAlert;
        float _waterContactAt;
        /// <summary>
        /// Unscaled time of the last state message sent, used by SendState for its throttle.
        /// </summary>
        float _stateSent;
        /// <summary>
        /// JSON of the last state message; a new connection clears it so the next state is not
        /// skipped as unchanged.
        /// </summary>
        string _lastStateJson;

        /// <summary>
        /// Validated commands waiting for CanApplyNow; ProcessQueue takes them strictly from the
        /// front.
        /// </summary>
        readonly List<BridgeMsg> _queue = new List<BridgeMsg>();
        /// <summary>
        /// The queue keeps the order in which successful ids were acked, so the set can be trimmed
        /// to the newest ones; the set gives a fast duplicate lookup in DrainBridge.
        /// </summary>
        readonly Queue<long> _doneIds = new Queue<long>();
        readonly HashSet<long> _doneSet = new HashSet<long>();

        /// <summary>
        /// Time.time when the player first stood on the final finish platform, or -1 when not
        /// standing there.
        /// </summary>
        float _completeAt = -1f;
        float _victoryT;
        float _menuT;
        Vector3 _victoryCamFrom;
        /// <summary>
        /// Set once, seven seconds into victory, so the buttons and the free cursor are applied
        /// only one time.
        /// </summary>
        bool _victoryButtons;

        /// <summary>
        /// Session counters; the persistent totals live in Store.Save and are cleared by a new run.
        /// </summary>
        public int Falls;
        public int Deaths;
        public float RunTime => Store.Save.runSeconds;
        public int Level => _levelNum;
        /// <summary>
        /// A pending load wins over the current level. Example: pending 5 with pending low 1 gives
        /// 5, and pending low -3 gives -3. With nothing pending, _low 1 and level 7 give 7, and
        /// _low 0 gives 0.
        /// </summary>
        public int ShownLevel => _pendingLevel > 0 ? (_pendingLow > 0 ? _pendingLevel : _pendingLow) :
            (_low > 0 ? _levelNum : _low);
        float _punchForceScale = 1f;   // reset via bridge settings op; scales punch crow flight

        // ---------- boot ----------
        public void Boot()
        {
            // The singleton and devMode are set first, because the handlers wired below and the
            // bridge validation read them.
            I = this;
            devMode = CommandLine.Has("-braririo-dev") || Application.isEditor;

            // Restores progress. A saved lowLevel of -4 gives _low -4 and forces course level 1. A
            // lowLevel of 3 gives _low 1. A lowLevel of -2000 is clamped to -999.
            var s = Store.Save;
            _levelNum = Mathf.Clamp(s.currentLevel, 1, LevelLibrary.Count);
            _low = s.lowLevel <= 0 ? Mathf.Max(MinLevel, s.lowLevel) : 1;
            if (_low <= 0) _levelNum = 1;

            player.OnWaterContact += OnWaterContact;
            player.OnLeftWater += OnLeftWater;
            // A landing faster than 6 dips the camera by 1% of the speed, capped at 0.12: a speed
            // of 10 dips 0.1, and 20 dips 0.12.
            player.OnLanded += v => { if (v > 6f) rig.Dip(Mathf.Min(0.12f, v * 0.01f)); };
            monster.OnCatch += OnCaught;
            // The monster reads the survival window through a delegate, so a settings change takes
            // effect without rewiring.
            monster.survivalTime = () => Store.Settings.waterSurvivalTime;
            jumpscare.OnBlack += OnJumpscareBlack;
            // Returns to play only if the scare ends while still Dying; a transition that began
            // during the scare keeps its phase.
            jumpscare.OnDone += () => { if (phase == Phase.Dying) SetPhase(Phase.Playing); };

            // Continues the saved level while a run is in progress and unfinished; otherwise it
            // starts a new run at level 1.
            ui.onPlay = () => StartPlaying(Store.Save.hasRun && !Store.Save.runCompleted ? Store.Save.currentLevel : 1, !Store.Save.hasRun || Store.Save.runCompleted);
            ui.onContinue = () => StartPlaying(Store.Save.currentLevel, false);
            ui.onNewRun = () => StartPlaying(1, true);
            ui.onQuit = Quit;
            ui.onResume = Resume;
            ui.onRestart = () => { Resume(); RestartLevel(); };
            ui.onQuitToMenu = () => { ui.ShowPause(false); GoToMenu(); };
            ui.onVictoryNewRun = () => { ui.ShowVictory(false, "", false); StartPlaying(1, true); };
            ui.onVictoryMenu = () => { ui.ShowVictory(false, "", false); GoToMenu(); };
            ui.onSettingsChanged = () => SettingsApplier.Apply(Store.Settings, cam);

            // The level is loaded before the menu opens, so the world is already live behind the
            // title screen; the autostart switch skips straight into play.
            LoadLevel(_levelNum);
            GoToMenu();
            if (CommandLine.Has("-braririo-autostart")) StartPlaying(_levelNum, false);
        }

        /// <summary>
        /// Every phase change goes through here. The cursor is locked and hidden in Playing, Dying
        /// and Transition, and input is enabled only in Playing. The HUD shows in every phase but
        /// Menu and Paused, and a forced state message tells the bridge about each change.
        /// </summary>
        void SetPhase(Phase p)
        {
            phase = p;
            bool play = p == Phase.Playing;
            Cursor.lockState = play || p == Phase.Dying || p == Phase.Transition ? CursorLockMode.Locked : CursorLockMode.None;
            Cursor.visible = !play && p != Phase.Dying && p != Phase.Transition;
            player.inputEnabled = play;
            ui.ShowHud(p == Phase.Playing || p == Phase.Dying || p == Phase.Transition || p == Phase.Victory);
            SendState(true);
        }

        /// <summary>
        /// Calms the monster, clears crows and ends the water alert before freezing the player,
        /// then forces a save so the menu reflects stored progress.
        /// </summary>
        void GoToMenu()
        {
            monster.Calm(player.transform.position);
            crows.ClearAll();
            EndWaterAlert();
            _menuT = 0;
            SetPhase(Phase.Menu);
            player.frozen = true;
            ui.ShowMenu(true, Store.Save, bridge.Status);
            ui.FadeTo(0f, 1.5f);
            Store.Tick(true);
        }

        /// <summary>
        /// A new run clears stats and completed levels, and forces level 1 with low 1 whatever lvl
        /// was passed. A continue resumes at the saved low value. Either way the level loads
        /// instantly, victory lighting and effects are reset, and the phase becomes Playing.
        /// </summary>
        void StartPlaying(int lvl, bool newRun)
        {
            var s = Store.Save;
            if (newRun)
            {
                s.hasRun = true; s.runCompleted = false; s.completedLevels.Clear();
                s.falls = 0; s.deaths = 0; s.runSeconds = 0; lvl = 1;
                _low = 1; s.lowLevel = 1;
            }
            // Set on both paths so that Play from the menu later continues this run instead of
            // restarting it.
            s.hasRun = true;
            ui.ShowMenu(false, s, "");
            ui.ShowVictory(false, "", false);
            GameAudio.I?.StopVictory(); env.lightBoost = 1f;
            if (PostFX.I) PostFX.I.victory = 0;
            player.frozen = false;
            // Clears the camera offset and tilt that the victory rise or the jumpscare may have
            // left.
            cam.transform.localRotation = Quaternion.identity;
            cam.transform.localPosition = Vector3.zero;
            SetLevel(lvl, newRun ? "new run" : "continue", instant: true, low: newRun ? 1 : s.lowLevel);
            SetPhase(Phase.Playing);
        }

        /// <summary>
        /// Pause works only from Playing and Resume only from Paused, so the escape key toggles
        /// between them without stacking states.
        /// </summary>
        void Pause()
        {
            if (phase != Phase.Playing) return;
            SetPhase(Phase.Paused); player.frozen = true;
            ui.ShowPause(true);
        }

        void Resume()
        {
            if (phase != Phase.Paused) return;
            ui.ShowPause(false); player.frozen = false; SetPhase(Phase.Playing);
        }

        /// <summary>
        /// Flushes the save before stopping the bridge and quitting.
        /// </summary>
        void Quit()
        {
            Store.Tick(true);
            bridge?.Stop();
            Application.Quit();
        }

        // ---------- level transitions ----------
        void LoadLevel(int n)
        {
            // Clamps the number, focuses the course, applies the zone environment at the bounds
            // centre and updates the HUD. The HUD shows _low at or below the hub. The method then
            // respawns, so callers must set _low first, as SetLevel and TickTransition do.
            _levelNum = Mathf.Clamp(n, 1, LevelLibrary.Count);
            var def = LevelLibrary.Get(_levelNum);
            level.Focus(_levelNum, true);
            env.Apply(def, def.bounds.center);
            ui.SetLevel(_low <= 0 ? _low : _levelNum, def.name, LevelLibrary.ZoneName(def.zone));
            Respawn();
        }

        void Respawn()
        {
            // Restarts the attempt on the current course and puts the player at its spawn and
            // starting yaw. It also calms the monster, ends the water alert and cancels the finish
            // timer. No fall or death is counted here.
            var def = level.def;
            level.ResetAttempt(_levelNum);
            player.Teleport(def.SpawnPoint, def.startYaw);
            cam.transform.localRotation = Quaternion.identity;
            monster.Calm(player.transform.position);
            EndWaterAlert();
            _completeAt = -1f;
        }

        /// <summary>Request a level change, behind the 12 s transition fade unless instant.</summary>
        void SetLevel(int n, string reason, bool instant = false, int low = 1)
        {
            // Example: SetLevel(9, "down", low: -3) stores level 1 with low -3, and low 5 becomes
            // low 1.
            n = Mathf.Clamp(n, 1, LevelLibrary.Count);
            low = low <= 0 ? Mathf.Max(MinLevel, low) : 1;   // hub = 0 or any negative level
            if (low <= 0) n = 1;                             // negatives still number from 1 upward
            // The save is updated at once even on the faded path, so quitting mid-fade resumes at
            // the target.
            var s = Store.Save; s.currentLevel = n; s.lowLevel = low;
            s.bestLevel = Mathf.Max(s.bestLevel, n);
            Store.MarkSave();
            if (instant) { _low = low; _pendingLevel = -1; ui.FadeTo(0f, 1.5f); LoadLevel(n); return; }   // also drops a pending transition
            // Overwrites any earlier target, so several requests during one fade collapse into the
            // last one.
            _pendingLevel = n; _pendingLow = low; _pendingReason = reason;
            // Only the first request starts the fade and the Transition phase; later requests just
            // retarget the pending load.
            if (phase != Phase.Transition)
            {
                // A running scare is cut short because the fade replaces it; OnJumpscareBlack also
                // skips its respawn while a load is pending.
                if (jumpscare.active) jumpscare.Abort();
                EndWaterAlert();
                _transT = 0f;
                SetPhase(Phase.Transition);
                player.frozen = true;
                ui.FadeTo(1f, 12f);     // long controlled ease
            }
        }

        void TickTransition(float dt)
        {
            _transT += dt;
            // Re-issued every frame while a load is pending, so a target that arrives after the
            // fade-out has begun turns it back toward black.
            if (_pendingLevel > 0) ui.FadeTo(1f, 12f);
            // Loads only when the screen is fully black, and sets the pending low first so
            // LoadLevel shows the right HUD number.
            if (_pendingLevel > 0 && ui.FadeAlpha >= 0.999f)
            {
                _low = _pendingLow;
                LoadLevel(_pendingLevel);
                _pendingLevel = -1;
                ui.FadeTo(0f, 6f);
            }
            // Hands control back once the fade drops below 0.35 with nothing pending, without
            // waiting for it to clear fully.
            if (_pendingLevel < 0 && ui.FadeAlpha < 0.35f)
            {
                player.frozen = false;
                SetPhase(Phase.Playing);
            }
        }

        /// <summary>
        /// Works only in Playing and respawns without counting a fall or a death.
        /// </summary>
        public void RestartLevel()
        {
            if (phase != Phase.Playing) return;
            Respawn();
        }

        // ---------- events ----------
        void OnWaterContact(Vector3 p)
        {
            // Splash scale is |vy|/8 + 0.6, clamped to 0.6..1.6: 4 m/s gives 1.1, and 12 m/s gives
            // 2.1, clamped to 1.6. The big sound plays above 3 m/s.
            GameFX.I?.Splash(p, Mathf.Clamp(Mathf.Abs(player.velocity.y) / 8f + 0.6f, 0.6f, 1.6f));
            GameAudio.I?.PlayAt(Mathf.Abs(player.velocity.y) > 3f ? "splash_big" : "splash_small", p);
            // The effects play in any phase, but the fall count, the alert and the monster hearing
            // the splash apply only during play.
            if (phase != Phase.Playing) return;
            Store.Save.falls++; Falls++; Store.MarkSave();
            _inWaterAlert = true;
            _waterContactAt = Time.time;
            rig.Shake(0.15f);
            monster.Hear(p, true);
        }

        void OnLeftWater()
        {
            // escaping onto any land tile ends the chase / death path
            if (player.intent is EscapeIntent) player.intent = new KeyboardMouseIntent();
            // Without an active alert there is no chase to end.
            if (!_inWaterAlert) return;
            if (monster.state == MonsterAI.State.Catch) return;   // already caught - don't un-kill
            monster.PlayerEscaped();
            EndWaterAlert();
        }

        /// <summary>
        /// Also zeroes the danger distortion that Update raises while the alert is on.
        /// </summary>
        void EndWaterAlert()
        {
            _inWaterAlert = false;
            if (PostFX.I) PostFX.I.danger = 0f;
        }

        void OnCaught()
        {
            // A catch outside play is undone by calming the monster, and no death is counted.
            if (phase != Phase.Playing) { monster.Calm(player.transform.position); return; }
            Store.Save.deaths++; Deaths++; Store.MarkSave();
            SetPhase(Phase.Dying);
            // The jumpscare's black frame triggers the respawn, and its end returns the phase to
            // Playing.
            jumpscare.Begin();
        }

        void OnJumpscareBlack()
        {
            cam.transform.localRotation = Quaternion.identity;      // restore look after his head-shake
            if (_pendingLevel > 0) return;                          // a level transition won the fade: don't reset under the new level
            Respawn();
        }

        // ---------- platform checkpoints & gifts ----------
        void CheckFinish()
        {
            // Checks only during play, while not fleeing water, and while grounded on a collider.
            if (phase != Phase.Playing || _inWaterAlert || !player.grounded || player.groundCollider == null) return;
            var tag = player.groundCollider.GetComponent<PlatformTag>();
            // Standing on anything that is not a tagged platform cancels the finish dwell.
            if (tag == null) { _completeAt = -1f; return; }
            var s = Store.Save;
            // Below the hub, reaching the next checkpoint climbs one penalty level back up.
            if (tag.checkpoint == _levelNum + 1 && _low < 0 && _pendingLevel < 0)
            {
                // Example: _low -3 becomes -2, and the event reports -3, the level just cleared.
                // The course level stays 1, so the player respawns at the same spawn. From -1 the
                // value becomes 0 and the note reads "PENALTY CLEARED".
                _low++; s.lowLevel = _low; Store.MarkSave();
                Bridge(new BridgeMsg { t = "event", msg = "level_complete", level = _low - 1 });
                Respawn();
                ui.SetLevel(_low, level.def.name, LevelLibrary.ZoneName(level.def.zone));
                ui.NotifyGift(_low < 0 ? $"LEVEL {_low}" : "PENALTY CLEARED", true);
                GameAudio.I?.Play2D("level_complete", 0.55f, 1f); SendState(true);
                return;
            }
            // Normal progress: the next checkpoint advances the level in place with no fade or
            // respawn, and a checkpoint reached from the hub also moves low back to 1.
            if (tag.checkpoint == _levelNum + 1)
            {
                if (_low <= 0) { _low = 1; s.lowLevel = 1; }
                if (!s.completedLevels.Contains(_levelNum)) s.completedLevels.Add(_levelNum);
                Bridge(new BridgeMsg { t = "event", msg = "level_complete", level = _levelNum });
                _levelNum++;
                s.currentLevel = _levelNum;
                s.bestLevel = Mathf.Max(s.bestLevel, _levelNum);
                Store.MarkSave();
                // The focus flag is false here, unlike in LoadLevel, and there is no Respawn, so
                // the player keeps moving on into the next section.
                level.Focus(_levelNum, false);
                var def = LevelLibrary.Get(_levelNum);
                env.Apply(def, def.bounds.center);
                ui.SetLevel(_levelNum, def.name, LevelLibrary.ZoneName(def.zone));
                GameAudio.I?.Play2D("level_complete", 0.55f, 1f);
                SendState(true);
                return;
            }
            // Only the finish platform of the last level counts; anything else resets the dwell.
            if (!tag.finish || _levelNum < LevelLibrary.Count) { _completeAt = -1f; return; }
            // The player must stand there for 0.25 s: first touched at t = 10.0, victory starts on
            // the first frame at or after t = 10.25.
            if (_completeAt < 0) _completeAt = Time.time;
            if (Time.time - _completeAt < 0.25f) return;
            _completeAt = -1f;

            if (!s.completedLevels.Contains(_levelNum)) s.completedLevels.Add(_levelNum);
            BeginVictory();
        }

        /// <summary>
        /// Marks the run completed, saves and flushes, then freezes the player for the victory
        /// phase, keeping the camera start position.
        /// </summary>
        void BeginVictory()
        {
            var s = Store.Save;
            s.runCompleted = true;
            s.timesCompleted += 1;
            s.bestLevel = LevelLibrary.Count;
            Store.MarkSave();
            Store.Tick(true);
            SetPhase(Phase.Victory);
            player.frozen = true;
            _victoryT = 0;
            _victoryButtons = false;
            _victoryCamFrom = cam.transform.position;
            EndWaterAlert();
            GameAudio.I?.PlayVictory();
            GameAudio.I?.Play2D("level_complete", 1f, 1f);
            Bridge(new BridgeMsg { t = "event", msg = "victory", level = _levelNum });

            // The monster is calmed at a point 40 m ahead of where the player is facing.
            var fwd = Quaternion.Euler(0, player.yaw, 0) * Vector3.forward;
            monster.Calm(player.transform.position + fwd * 40f);
        }

        void TickVictory(float dt)
        {
            // Over time the light boost goes 1 → 1.7 across 6 s, the PostFX victory value goes 0 →
            // 1 across 4 s, the camera rises 3.5 m across 10 s, and the view turns 4° per second.
            _victoryT += dt;
            env.lightBoost = Mathf.Lerp(1f, 1.7f, Mathf.Clamp01(_victoryT / 6f));
            if (PostFX.I) PostFX.I.victory = Mathf.Clamp01(_victoryT / 4f);
            player.pitch = Mathf.Lerp(player.pitch, -6f, dt * 0.5f);
            player.yaw += dt * 4f;
            player.ApplyLook();
            cam.transform.localPosition = Vector3.up * Mathf.SmoothStep(0, 3.5f, Mathf.Clamp01(_victoryT / 10f));
            if (Time.frameCount % 2 == 0) GameFX.I?.Embers(player.transform.position, 2);

            // "After the mark now, not before it last frame" fires exactly once: with dt 0.02,
            // 1.01 passes because 0.99 ≤ 1. The stats appear at 1 s, the distant call plays at 3.5
            // s, and the buttons with a free cursor arrive at 7 s.
            if (_victoryT > 1.0f && _victoryT - dt <= 1.0f) { ui.ShowVictory(true, Stats(), false); rig.Shake(0.2f); }
            if (_victoryT > 3.5f && _victoryT - dt <= 3.5f) GameAudio.I?.PlayAt("ev_distant_call3", player.transform.position + Quaternion.Euler(0, player.yaw, 0) * Vector3.forward * 50f, 1f, 0.8f);
            if (_victoryT > 7f && !_victoryButtons)
            {
                _victoryButtons = true;
                ui.ShowVictory(true, Stats(), true);
                Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
            }
        }

        /// <summary>
        /// Hours come from TotalHours, so long runs are not wrapped at a day: 3725 s reads
        /// "1:02:05".
        /// </summary>
        string Stats()
        {
            var s = Store.Save;
            var ts = System.TimeSpan.FromSeconds(s.runSeconds);
            return $"TIME {(int)ts.TotalHours}:{ts.Minutes:00}:{ts.Seconds:00}    FALLS {s.falls}    CAUGHT {s.deaths}    RUNS COMPLETED {s.timesCompleted}";
        }

        // ---------- per-frame ----------
        void Update()
        {
            // Capping the step at 0.05 means a 0.2 s hitch advances the game by only 0.05.
            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            // The inbox is drained before input and phase logic, and the queue is processed after
            // the ticks, so a command received this frame can apply this frame.
            DrainBridge();
            HandleKeys();

            switch (phase)
            {
                case Phase.Menu:
                    _menuT += dt;
                    // The menu camera sways slowly, ±35° around the start yaw and 4 ± 3° in pitch.
                    player.yaw = level.def.startYaw + Mathf.Sin(_menuT * 0.07f) * 35f;
                    player.pitch = 4f + Mathf.Sin(_menuT * 0.11f) * 3f;
                    player.ApplyLook();
                    level.Tick(dt);                  // keep the world hazards moving behind the title screen
                    monster.Tick(dt);
                    break;

                case Phase.Playing:
                // Dying ticks the same systems as Playing, so the scare and the world keep
                // running, but the finish checks and run time advance only in Playing.
                case Phase.Dying:
                    level.Tick(dt);
                    player.Tick(dt);
                    player.CheckLeftWater();
                    monster.Tick(dt);
                    jumpscare.Tick(dt);
                    crows.Tick(dt);
                    if (phase == Phase.Playing) { CheckFinish(); Store.Save.runSeconds += dt; }
                    // distortion while retreating from the water
                    if (_inWaterAlert && PostFX.I)
                    {
                        // Example: with a 2 s window, 1 s after contact the value is 1/2 × 1.2 +
                        // 0.3 = 0.9, and it reaches 1 at about 1.17 s. The window never drops
                        // below 0.3 s.
                        float window = Mathf.Max(0.3f, Store.Settings.waterSurvivalTime);
                        PostFX.I.danger = Mathf.Clamp01((Time.time - _waterContactAt) / window * 1.2f + 0.3f);
                    }
                    // Tension moves toward 1 at 4 per second while the monster hunts, and
                    // otherwise toward the proximity value at 0.5 per second.
                    GameAudio.I.tension = Mathf.MoveTowards(GameAudio.I.tension, monster.Hunting ? 1f : NearTension(), dt * (monster.Hunting ? 4f : 0.5f));
                    // Falling below -12 or drifting more than 400 m from the level centre respawns
                    // the player without counting a fall.
                    if (phase == Phase.Playing && (player.transform.position.y < -12f ||
                        (player.transform.position - level.bounds.center).magnitude > 400f)) Respawn();
                    break;

                case Phase.Transition:
                    TickTransition(dt);
                    level.Tick(dt);
                    monster.Tick(dt);
                    crows.Tick(dt);
                    jumpscare.Tick(dt);
                    break;

                case Phase.Victory:
                    TickVictory(dt);
                    level.Tick(dt);
                    monster.Tick(dt);
                    break;
            }

            // The queue runs after this frame's ticks, while the state send and save tick are
            // non-forced and throttle themselves.
            ProcessQueue();
            SendState(false);
            Store.Tick(false);
        }

        float NearTension()
        {
            // Tension is 0 at 25 m or more and 0.4 at contact: at 10 m it is 0.6 × 0.4 = 0.24.
            float d = Vector3.Distance(monster.transform.position, player.transform.position);
            return Mathf.Clamp01(1f - d / 25f) * 0.4f;
        }

        void HandleKeys()
        {
            var kb = Keyboard.current;
            if (kb == null) return;
            // Escape closes the settings panel first; only when settings are closed does it pause
            // or resume.
            if (kb.escapeKey.wasPressedThisFrame)
            {
                if (ui.SettingsOpen) ui.CloseSettings();
                else if (phase == Phase.Playing) Pause();
                else if (phase == Phase.Paused) Resume();
            }
            // The restart chord needs the left Ctrl key held while R is pressed, and only works in
            // Playing.
            if (phase == Phase.Playing && kb.rKey.wasPressedThisFrame && kb.leftCtrlKey.isPressed) RestartLevel();
        }

        // ---------- bridge ----------
        void DrainBridge()
        {
            if (bridge == null) return;
            while (bridge.Inbox.TryDequeue(out var msg))
            {
                switch (msg.t)
                {
                    // Clearing the last JSON and forcing a send gives a fresh connection the full
                    // state right away.
                    case "_connected":
                        ui.Toast("Kaiser Interactive connected", 3f);
                        ui.SetMenuStatus(bridge.Status);
                        _lastStateJson = null;
                        SendState(true);
                        break;
                    case "_disconnected":
                        ui.Toast("Kaiser Interactive disconnected - reconnecting...", 4f);
                        ui.SetMenuStatus(bridge.Status);
                        break;
                    case "cmd":
                        // Both finished and still-queued ids count as duplicates; the duplicate is
                        // acked as success so the sender stops resending it.
                        if (_doneSet.Contains(msg.id) || _queue.Exists(q => q.id == msg.id)) { Ack(msg, true, "duplicate"); break; }
                        string why;
                        if (!Validate(msg, out why)) { Ack(msg, false, why); break; }
                        // These ops skip the queue and apply in any phase, including Menu and
                        // Paused; all others wait in _queue for CanApplyNow.
                        if (msg.op == "saveme_start" || msg.op == "saveme_sync" || msg.op == "saveme_end" ||
                            msg.op == "settings" || msg.op == "ping" || msg.op.StartsWith("dev_"))
                            Apply(msg);
                        else
                            _queue.Add(msg);
                        break;
                    // Messages marked invalid, and any unlisted type, are dropped without an ack.
                    case "_invalid":
                        break;
                }
            }
            // While the menu is open, the connection status is refreshed every 30 frames.
            if (phase == Phase.Menu && Time.frameCount % 30 == 0) ui.SetMenuStatus(bridge.Status);
        }

        bool Validate(BridgeMsg m, out string why)
        {
            // Dev ops pass with no argument checks once devMode is on. Other ops must be
            // whitelisted and pass their range checks. An op with no case below, such as ping or
            // new_run, passes as is.
            why = "";
            if (string.IsNullOrEmpty(m.op)) { why = "no op"; return false; }
            if (m.op.StartsWith("dev_"))
            {
                if (!devMode) { why = "dev commands are off"; return false; }
                return true;
            }
            if (!Ops.Contains(m.op)) { why = "unknown op"; return false; }
            switch (m.op)
            {
                case "up": case "down":
                    if (m.n < 1 || m.n > 100) { why = "n out of range"; return false; }
                    break;
                case "goto":
                    if (m.n < 1 || m.n > LevelLibrary.Count) { why = "level out of range"; return false; }
                    break;
                case "punch":
                    if (m.force < 0f || m.force > 3f) { why = "force out of range"; return false; }
                    break;
                case "saveme_start":
                    if (m.total < 1f || m.total > 600f || m.remaining < 0f || m.remaining > 600f) { why = "time out of range"; return false; }
                    if (m.image != null && m.image.Length > 400000) { why = "image too large"; return false; }
                    break;
                case "saveme_end":
                    if (m.result != "saved" && m.result != "reset" && m.result != "cancel") { why = "bad result"; return false; }
                    break;
            }
            return true;
        }

        void Ack(BridgeMsg m, bool ok, string msg = "")
        {
            // Only successes are remembered, so a rejected command can be resent with the same id.
            // Past 600 entries the oldest id leaves both collections, and the 601st success pushes
            // out the first.
            if (ok) { _doneIds.Enqueue(m.id); _doneSet.Add(m.id); while (_doneIds.Count > 600) _doneSet.Remove(_doneIds.Dequeue()); }
            // Each ack carries the shown level and the completion flag, so the sender can update
            // before the next state message.
            Bridge(new BridgeMsg { t = "ack", id = m.id, ok = ok, msg = msg, level = ShownLevel, completed = Store.Save.runCompleted });
        }

        void Bridge(BridgeMsg m) { bridge?.Send(m); }

        void ProcessQueue()
        {
            // Applies at most 8 commands per frame and stops at the first one that cannot run yet,
            // so later commands never jump ahead of it.
            int guard = 8;
            while (_queue.Count > 0 && guard-- > 0)
            {
                var m = _queue[0];
                if (!CanApplyNow(m)) return;
                _queue.RemoveAt(0);
                Apply(m);
            }
        }

        bool CanApplyNow(BridgeMsg m)
        {
            // Menu and Paused hold every queued command. Dying and Transition hold only punch, and
            // that also blocks whatever is queued behind it.
            switch (phase)
            {
                case Phase.Playing: return true;
                case Phase.Dying:
                case Phase.Transition: return m.op != "punch";     // don't stack a body on a scare
                case Phase.Victory: return true;
                default: return false;
            }
        }

        /// <summary>Pure gift maths: the level that n steps up or down from the shown level land on.
        /// Going up from below the hub climbs one step at a time, from the hub jumps to 2, and stops
        /// at 100. Going down from 1 or the hub drops to -1, and stops at MinLevel.</summary>
        public static int GiftTarget(int shown, bool up, int n)
        {
            // Examples: shown 3, down 4 steps 2, 1, -1, -2. Shown -2, up 3 steps -1, 0, 2. With n
            // 0 the shown level is returned unchanged.
            int target = shown;
            for (int i = 0; i < n; i++)
            {
                if (up)
                    target = target < 0 ? target + 1 : (target == 0 ? 2 : Mathf.Min(LevelLibrary.Count, target + 1));
                else
                    target = target > 1 ? target - 1 : (target >= 0 ? -1 : Mathf.Max(MinLevel, target - 1));
            }
            return target;
        }

        void Apply(BridgeMsg m)
        {
            var s = Store.Save;
            // True only on the victory screen of a completed run. Up, down and reset refuse
            // whenever the run is completed, but goto refuses only here.
            bool completed = s.runCompleted && phase == Phase.Victory;

            switch (m.op)
            {
                case "ping":
                    Ack(m, true, "pong");
                    break;

                // ---- one notch per tap, every tap counts ----
                case "down": case "up":
                {
                    if (completed || s.runCompleted) { Ack(m, true, "run_complete"); break; }
                    int shownBefore = ShownLevel;
                    int tgt = GiftTarget(shownBefore, m.op == "up", m.n);
                    ui.NotifyGift(m.op == "up" ? $"UP {m.n}" : $"DOWN {m.n}", m.op == "up");
                    // The second argument is 0.6 when the tap changes nothing and 0.9 otherwise.
                    GameAudio.I?.Play2D(m.op == "up" ? "note_up" : "note_down", tgt == shownBefore ? 0.6f : 0.9f);
                    if (tgt == shownBefore) { Ack(m, true, "at_limit"); break; }   // -999 floor, or 100
                    // Going up while still at or below the hub changes only the low value in
                    // place, with no fade: shown -3, up 2 becomes -1. Every other move, and every
                    // move while a load is pending, goes through SetLevel behind the fade.
                    if (m.op == "up" && tgt <= 0 && _pendingLevel < 0)    // back toward the hub: stay standing there
                    {
                        _low = tgt; s.lowLevel = tgt; Store.MarkSave();
                        ui.SetLevel(_low, level.def.name, LevelLibrary.ZoneName(level.def.zone));
                        SendState(true);
                    }
                    else SetLevel(Mathf.Max(1, tgt), m.op, low: tgt);
                    Ack(m, true, $"level {tgt}");
                    break;
                }

                case "goto":
                {
                    if (completed) { Ack(m, true, "run_complete"); break; }
                    // A goto outside the victory screen reopens a completed run, so up, down and
                    // reset work again.
                    s.runCompleted = false;
                    SetLevel(m.n, "goto", low: 1);
                    Ack(m, true, $"level {m.n}");
                    break;
                }

                case "reset_level1":
                {
                    if (completed || s.runCompleted) { Ack(m, true, "run_complete"); break; }
                    s.completedLevels.Clear();
                    // At or below the hub, a reset lands on the hub with low 0. A pending load is
                    // retargeted so the fade resolves there instead.
                    if (ShownLevel <= 0)    // below or at the hub: stand on the hub
                    {
                        if (_pendingLevel > 0) SetLevel(1, "reset", low: 0);   // waiting behind a load: resolve there
                        else { _low = 0; s.lowLevel = 0; Store.MarkSave(); ui.SetLevel(0, level.def.name, LevelLibrary.ZoneName(level.def.zone)); SendState(true); }
                        Ack(m, true, "level 0");
                        break;
                    }
                    // A transition starts only if the player is off level 1 or a load above level
                    // 1 is waiting; otherwise the ack alone is sent.
                    if (_levelNum != 1 || _pendingLevel > 1) SetLevel(1, "reset");
                    Ack(m, true, "level 1");
                    break;
                }

                case "new_run":
                    // Because new_run waits in the queue, it runs only from Playing, Dying,
                    // Transition or Victory, and it reloads instantly rather than fading.
                    StartPlaying(1, true);
                    Ack(m, true, "level 1");
                    break;

                case "punch":
                    if (phase == Phase.Victory) { Ack(m, true, "victory"); break; }
                    // A force of 0 counts as 1, and the minimum is 0.1: 0 gives 1, 0.05 gives 0.1,
                    // and 2 gives 2. The result is then scaled by _punchForceScale.
                    crows.Strike(Mathf.Max(0.1f, m.force > 0 ? m.force : 1f) * _punchForceScale);
                    GameAudio.I?.Play2D("note_punch", 0.7f);
                    Ack(m, true, "crow");
                    break;

                // Acknowledged only: no HUD alarm or jumpscare is started.
                case "saveme_start":
                case "saveme_sync":
                case "saveme_end":
                    Ack(m, true, "kaiser window");
                    break;

                case "settings":
                    if (m.force > 0f) _punchForceScale = 1f;    // force>0 = reset; value is irrelevant
                    Ack(m, true, "");
                    break;

                default:
                    // Dev ops reach here straight from DrainBridge, having passed the devMode
                    // check in Validate.
                    if (m.op.StartsWith("dev_")) { DevCommand(m); break; }
                    Ack(m, false, "unhandled");
                    break;
            }
        }

        // ---------- outbound state ----------
        void SendState(bool force)
        {
            // Nothing is sent while the bridge is missing or disconnected. Forced sends skip both
            // throttles below.
            if (bridge == null || !bridge.Connected) return;
            // Non-forced sends go out at most every 0.5 s of unscaled time, so the dev time scale
            // does not change the rate.
            if (!force && Time.unscaledTime - _stateSent < 0.5f) return;
            var s = Store.Save;
            var m = new BridgeMsg
            {
                t = "state", level = ShownLevel, levelName = LevelLibrary.Get(_levelNum).name, best = s.bestLevel,
                completed = s.runCompleted, falls = s.falls, deaths = s.deaths,
                phase = phase.ToString().ToLowerInvariant(), version = "2.1.0",
                value = Store.Settings.waterSurvivalTime
            };
            string json = JsonUtility.ToJson(m);
            // An unchanged state is re-sent only after 5 s, acting as a heartbeat: same JSON at 2
            // s is skipped, and at 5 s it goes out.
            if (!force && json == _lastStateJson && Time.unscaledTime - _stateSent < 5f) return;
            _lastStateJson = json;
            _stateSent = Time.unscaledTime;
            bridge.Send(m);
        }

        // ---------- dev ops (devMode only) ----------
        void DevCommand(BridgeMsg m)
        {
            switch (m.op)
            {
                case "dev_fall":
                {
                    var p = player.transform.position;
                    // Searches to the player's right from 1.5 m to 7.5 m in 0.5 m steps. The first
                    // spot with no ground within 12 m below a point 5 m up, or with ground under
                    // 0.05 m high, receives the player at height 1.2. If no spot qualifies the
                    // player stays put.
                    var d = Quaternion.Euler(0, player.yaw + 90f, 0) * Vector3.forward;   // outside the platform
                    for (float dist = 1.5f; dist < 8f; dist += 0.5f)
                    {
                        var c = p + d * dist;
                        if (Physics.Raycast(c + Vector3.up * 5f, Vector3.down, 12f, ~0, QueryTriggerInteraction.Ignore) == false ||
                            (Physics.Raycast(c + Vector3.up * 5f, Vector3.down, out var h, 12f) && h.point.y < 0.05f))
                        {
                            player.Teleport(new Vector3(c.x, 1.2f, c.z), player.yaw);
                            break;
                        }
                    }
                    Ack(m, true, "falling");
                    break;
                }
                case "dev_screenshot":
                    // The text field is used as the screenshot file name, and the same text is
                    // echoed in the ack.
                    ScreenCapture.CaptureScreenshot(m.text);
                    Ack(m, true, m.text);
                    break;
                case "dev_timescale":
                    // Time scale is clamped to 0.1..8, and the bridge state throttle runs on
                    // unscaled time regardless.
                    Time.timeScale = Mathf.Clamp(m.value, 0.1f, 8f);
                    Ack(m, true);
                    break;
                case "dev_finish":
                    // On the last level this targets its finish platform, otherwise the next
                    // level's start platform, 0.3 m above the top.
                    var fd = _levelNum >= LevelLibrary.Count ? LevelLibrary.Get(_levelNum).Finish : LevelLibrary.Get(_levelNum + 1).Start;
                    player.Teleport(fd.top + Vector3.up * 0.3f, player.yaw);
                    Ack(m, true, "on finish");
                    break;
                case "dev_teleport":
                    // Any index is clamped into the platform list, so -5 picks the first platform
                    // and a value past the end picks the last.
                    var tp = level.def.platforms[Mathf.Clamp(m.n, 0, level.def.platforms.Count - 1)];
                    player.Teleport(tp.top + Vector3.up * 0.2f, tp.yaw);
                    Ack(m, true, $"on platform {m.n}");
                    break;
                case "dev_autopilot":
                    autopilot.enabledRun = m.value > 0;
                    // Switches the player's intent source between the autopilot and the keyboard
                    // and mouse.
                    player.intent = autopilot.enabledRun ? autopilot : new KeyboardMouseIntent();
                    Ack(m, true, autopilot.enabledRun ? "on" : "off");
                    break;
                case "dev_menu":
                    // Drives the same callbacks as the UI buttons; unknown text does nothing, and
                    // the ack reports the resulting phase.
                    switch (m.text)
                    {
                        case "play": ui.onPlay(); break;
                        case "continue": ui.onContinue(); break;
                        case "newrun": ui.onNewRun(); break;
                        case "pause": Pause(); break;
                        case "resume": Resume(); break;
                        case "menu": GoToMenu(); break;
                        case "restart": RestartLevel(); break;
                        case "victory_newrun": ui.onVictoryNewRun(); break;
                    }
                    Ack(m, true, phase.ToString());
                    break;
                case "dev_setting":   // "path=value", e.g. "fov=90"
                    // Serialises the settings to JSON, finds the quoted key, and replaces the text
                    // after its colon up to the next comma, newline or brace with the given value.
                    // The JSON is then read back over the object, clamped, saved and applied. A
                    // string value therefore needs its own quotes to parse.
                    var parts = (m.text ?? "").Split('=');
                    var gs = Store.Settings;
                    if (parts.Length == 2)
                    {
                        string j = JsonUtility.ToJson(gs);
                        string key = "\"" + parts[0] + "\":";
                        int i = j.IndexOf(key, System.StringComparison.Ordinal);
                        if (i >= 0)
                        {
                            int start = i + key.Length;
                            int stop = j.IndexOfAny(new[] { ',', '\n', '}' }, start);
                            j = j.Substring(0, start) + parts[1] + j.Substring(stop);
                            JsonUtility.FromJsonOverwrite(j, gs);
                            gs.Clamp(); Store.MarkSettings(); SettingsApplier.Apply(gs, cam); ui.ApplyScale();
                            Ack(m, true, JsonUtility.ToJson(gs));
                            break;
                        }
                    }
                    Ack(m, false, "bad setting");
                    break;
                case "dev_state":
                    // Returns a single line of diagnostics covering phase, levels, queue size,
                    // monster, player, crows, frame rate and autopilot.
                    Ack(m, true, $"phase={phase} level={_levelNum} shown={ShownLevel} low={_low} pending={_pendingLevel} monster={monster.state} inWater={player.inWater} grounded={player.grounded} pos={player.transform.position} queue={_queue.Count} falls={Falls} deaths={Deaths} crows={crows.InFlight} strikes={crows.Strikes} fps={1f/Mathf.Max(1e-4f,Time.smoothDeltaTime):0} vel={player.velocity} sections={level.SectionsBuilt} notes={ui.VisibleNotes} hudsaveme=False completed={Store.Save.runCompleted} mdist={Vector3.Distance(monster.transform.position,player.transform.position):F1} mangle={Vector3.Angle(new Vector3(cam.transform.forward.x,0,cam.transform.forward.z),new Vector3(monster.transform.position.x-cam.transform.position.x,0,monster.transform.position.z-cam.transform.position.z)):F0} my={monster.transform.position.y:F2} patrol={monster.patrol} mvis={monster.VisibleShare:F2} mrep={monster.Repositions} autopilot={autopilot.Describe()}");
                    break;
                case "dev_monster":
                {
                    // Cinematic forward spot, camera side vectors: text=clipToPlay, value=distance ahead,
                    // n=yaw degrees from camera forward, total=extra yaw toward camera,
                    // force=jaw opening.
                    var fwd = cam.transform.forward;
                    // Flattens the camera forward, turns it by n degrees and faces the monster
                    // back along it, with total degrees of extra yaw added.
                    var look = Quaternion.Euler(0f, m.n, 0f) * new Vector3(fwd.x, 0f, fwd.z).normalized;
                    var dir = Quaternion.LookRotation(-look, Vector3.up) * Quaternion.Euler(0f, m.total, 0f);
                    monster.Showcase(monster.transform.position, dir, string.IsNullOrEmpty(m.text) ? "Idle" : m.text, m.force);
                    var target = cam.transform.position + look * Mathf.Max(0.3f, m.value);
                    // Showcase runs first, then the root shifts by the gap between the face point
                    // and the target, so the face ends up value metres ahead (at least 0.3).
                    monster.transform.position += target - monster.FacePoint;   // measured, never hardcoded
                    Ack(m, true, $"face at {monster.FacePoint} root {monster.transform.position}");
                    break;
                }
                case "dev_voice":
                    // "soon" and "peek" call the same method with false and true; the ack fails
                    // when the monster has no voice.
                    if (m.text == "soon") monster.voice?.Soon(false);
                    if (m.text == "peek") monster.voice?.Soon(true);
                    if (m.text == "stop") monster.voice?.Interrupt();
                    Ack(m, monster.voice != null, monster.voice ? monster.voice.Describe() : "no voice");
                    break;
                case "dev_monster_off":
                    monster.Calm(player.transform.position);
                    Ack(m, true);
                    break;
                case "dev_look":
                    // The value field sets the yaw and the force field sets the pitch.
                    player.yaw = m.value; player.pitch = m.force; player.ApplyLook();
                    Ack(m, true);
                    break;
                case "dev_escape_test":
                {
                    PlatformDef raft = null;
                    float best = float.MaxValue;
                    foreach (var pd in level.def.platforms)
                    {
                        // Picks the nearest floating platform whose motion is neither Linear nor
                        // Circle.
                        if (!pd.Floats || pd.motion == PMotion.Linear || pd.motion == PMotion.Circle) continue;
                        float d = Vector3.Distance(pd.top, player.transform.position);
                        if (d < best) { best = d; raft = pd; }
                    }
                    if (raft == null) { Ack(m, false, "no raft on this level"); break; }
                    // throw the player overboard ~1.3 m off the edge, facing the raft
                    var side = Quaternion.Euler(0, raft.yaw + 90f, 0) * Vector3.forward;
                    // Distance from the raft centre is half its larger size plus 1.3. A 4 × 2 raft
                    // puts the player 3.3 m out along its right side, at height 0.6, facing back
                    // toward it.
                    var impact = raft.top + side * (Mathf.Max(raft.size.x, raft.size.y) * 0.5f + 1.3f);
                    player.Teleport(new Vector3(impact.x, 0.6f, impact.z), Quaternion.LookRotation(-side).eulerAngles.y);
                    // The escape intent steers toward the raft, and OnLeftWater swaps back to
                    // keyboard and mouse once the player reaches land.
                    player.intent = new EscapeIntent { target = raft.top };
                    Ack(m, true, $"in the water next to the raft at {raft.top}");
                    break;
                }
                case "dev_bones":   // local euler of the visible jaw/head
                {
                    var jaw = monster.jaw;
                    var head = monster.head;
                    if (!jaw || !head) { Ack(m, false, "no bones"); break; }
                    // Lists every skinned mesh under the model with its bone count, alongside the
                    // jaw and head angles.
                    string all = "";
                    foreach (var sm in monster.model.GetComponentsInChildren<SkinnedMeshRenderer>())
                        all += $"{sm.name}:{sm.bones.Length}b ";
                    Ack(m, true, $"jawLocal={jaw.localEulerAngles} headLocal={head.localEulerAngles} jawVsHead={Vector3.Angle(jaw.forward, head.forward):F1} jawUpVsHeadUp={Vector3.Angle(jaw.up, head.up):F1} clip={monster.anim.GetCurrentAnimatorStateInfo(0).shortNameHash} renderers={all}");
                    break;
                }
                case "dev_fx":   // spawn a one-off gameplay particle effect at <value> m ahead of the camera
                {
                    // Projects the camera forward onto the ground plane; the effect point sits at
                    // y 0, at least 1 m ahead.
                    var fwd = cam.transform.forward; fwd.y = 0f; fwd = fwd.normalized;
                    var pt = cam.transform.position + fwd * Mathf.Max(1f, m.value); pt.y = 0f;
                    if (m.text == "wake")
                    {
                        // "wake" spawns 30 wakes at the same point; "feathers" and any other text
                        // each spawn a single effect.
                        for (int i = 0; i < 30; i++) GameFX.I.Wake(pt, cam.transform.right, 30f);
                    }
                    else if (m.text == "feathers")
                    {
                        GameFX.I.Feathers(pt + Vector3.up * 1.5f, cam.transform.forward);
                    }
                    else
                    {
                        GameFX.I.Splash(pt, 1.4f);
                    }
                    Ack(m, true, $"{m.text} at {pt}");
                    break;
                }
                case "dev_quit":
                    // The ack is sent before Quit stops the bridge, so the sender still receives
                    // it.
                    Ack(m, true);
                    Quit();
                    break;
                case "dev_hud":
                    Ack(m, true, ui.DescribeHud());
                    break;
                case "dev_hands":
                {
                    if (m.text == "waterpark")
                    {
                        // Reports the waterpark skyline children and the position of the first
                        // one, and fails when that child object is absent.
                        var parent = Object.FindAnyObjectByType<WorldEnvironment>().transform.Find("Skyline_Waterpark");
                        var first = parent && parent.childCount > 0 ? parent.GetChild(0).position : Vector3.zero;
                        Ack(m, parent != null, $"count={Waterpark.Count} clearance={Waterpark.MinClearance:F1} root={(parent ? parent.position : Vector3.zero)} first={first}");
                        break;
                    }
                    if (m.text == "skyline")
                    {
                        // Passes only when the skyline sits within 0.01 m of the camera's
                        // horizontal position.
                        var offset = Object.FindAnyObjectByType<WorldEnvironment>().SkylinePosition - new Vector3(cam.transform.position.x, 0f, cam.transform.position.z);
                        Ack(m, offset.magnitude < 0.01f, $"skyline-camera offset {offset.magnitude:F3} m");
                        break;
                    }
                    if (m.text == "victory")
                    {
                        // Collects the visible UI texts that contain "LEVELS" into one reply.
                        var sb = new System.Text.StringBuilder();
                        foreach (var t in ui.GetComponentsInChildren<UnityEngine.UI.Text>(false))
                            if (t.text.Contains("LEVELS")) sb.Append(t.text).Append(" | ");
                        Ack(m, true, sb.ToString());
                        break;
                    }
                    HandHazard hand = null;
                    int count = 0;
                    // Counts the hand hazards belonging to the current level and keeps the first
                    // one found.
                    foreach (var h in level.ActiveHazards())
                    {
                        if (h is HandHazard hh && hh.def.level == _levelNum)
                        {
                            count++;
                            if (!hand) hand = hh;
                        }
                    }
                    // Piston mode does not need a hand, so only the other modes fail here.
                    if (!hand && m.text != "piston") { Ack(m, false, "no hands on this level"); break; }
                    if (m.text == "piston")
                    {
                        foreach (var h in level.ActiveHazards())
                            if (h is PistonHazard hp && hp.def.level == _levelNum)
                            {
                                // Places the player on the first piston of this level, halfway
                                // along its length, turned 90° from it; the return leaves the
                                // method as soon as the ack is sent.
                                var stand = hp.transform.TransformPoint(new Vector3(hp.def.length * 0.5f, 0.1f, 0f));
                                player.Teleport(stand, hp.transform.eulerAngles.y + 90f);
                                Ack(m, true, $"standing in a piston's path at {stand}");
                                return;
                            }
                        Ack(m, false, "no piston on this level");
                        break;
                    }
                    if (m.text == "stand")
                    {
                        // Puts the player 45% along the hand's length, inside its path.
                        var stand = hand.transform.TransformPoint(new Vector3(hand.def.length * 0.45f, 0.1f, 0f));
                        player.Teleport(stand, hand.transform.eulerAngles.y + 90f);
                        Ack(m, true, $"standing in the path at {stand}");
                        break;
                    }
                    if (m.text == "view")
                    {
                        // The viewer stands 75% along and turns horizontally toward a point near
                        // the hand's base.
                        var viewer = hand.transform.TransformPoint(new Vector3(hand.def.length * 0.75f, 0.1f, 0f));
                        var lookAt = hand.transform.TransformPoint(new Vector3(-0.3f, 0.6f, 0f));
                        var side = lookAt - viewer;
                        player.Teleport(viewer, Quaternion.LookRotation(new Vector3(side.x, 0f, side.z)).eulerAngles.y);
                        Ack(m, true, "viewing");
                        break;
                    }
                    // With no recognised mode, the hand count, its up state and its own debug text
                    // are reported.
                    Ack(m, true, $"count={count} up={(hand.Up ? 1 : 0)} {hand.Debug()} cam={cam.transform.position}");
                    break;
                }
                default:
                    Ack(m, false, "unknown dev op");
                    break;
            }
        }

        void OnApplicationQuit()
        {
            // Runs the same flush and bridge stop as Quit, for exits that do not go through Quit.
            Store.Tick(true);
            bridge?.Stop();
        }
    }
}
