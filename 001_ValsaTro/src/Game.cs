/*
 * Runs a browser-driven ball economy on one dedicated save slot, persisting its own bookkeeping in
 * a JSON run file beside the game's save. Command validates browser requests and only queues work
 * in the pending add, remove and credit counters; Tick runs every frame, tracking the phase,
 * driving a requested run start, applying start conditions and enforcing them periodically, then
 * draining the counters in bounded batches. Added balls are extra BallSpot objects appended to a
 * room's spot array and tracked in _extras. HideExtras and RestoreAfterSave bracket a game save so
 * only the original spots are written, while OnGameSaved records the surviving extra positions in
 * the run file for RestoreExtras to rebuild after a restart. State and Debug build snapshots for
 * reporting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TwoPixels.BackroomCleaner;
using TwoPixels.Ball;
using TwoPixels.DayTime;
using TwoPixels.Interactables;
using TwoPixels.Player;
using TwoPixels.Room;
using TwoPixels.Services.Statistic;
using TwoPixels.Services.Status;
using TwoPixels.UserInterfaces;
using TwoPixels.Utilities;
using UnityEngine;

namespace ValsaTro
{
    /// <summary>One run save slot with a ball economy driven from the browser (up to 100,000 per grant):
    /// added balls become extra ball spots, removed balls are taken off the map and credited to the ball pits.</summary>
    public static partial class Game
    {
        /// <summary>
        /// Zero-based slot index; the start log prints RunSlot + 1, so this slot appears as slot 3
        /// there.
        /// </summary>
        public const int RunSlot = 2;
        /// <summary>
        /// Bounds a single add or remove request; Amount() accepts only whole numbers from 1 to
        /// 100,000.
        /// </summary>
        public const int MaxAmount = 100_000;
        /// <summary>
        /// Limit on queued but not yet placed balls; with 250,000 already pending, a request for
        /// 60,000 gives 310,000 and add_balls answers "busy" without queuing anything.
        /// </summary>
        public const int MaxPendingAdd = 300_000;
        /// <summary>
        /// Value that Enforce raises the flashlight fuel capacity attributes to whenever they are
        /// lower.
        /// </summary>
        public const float BigCapacity = 999_999f;
        // per-frame batch sizes for adding, removing and crediting balls
        private const int AddPerFrame = 250, RemovePerFrame = 400, CreditPerFrame = 25;

        /// <summary>
        /// Prefix for the removal banner text, so it reads as a negative count.
        /// </summary>
        private static string Minus => "−";
        /// <summary>
        /// Banner colour for additions; notify_preview also uses it when its "add" flag is true,
        /// and RemoveColor otherwise.
        /// </summary>
        private static readonly UnityEngine.Color AddColor = new UnityEngine.Color32(255, 92, 84, 255);
        private static readonly UnityEngine.Color RemoveColor = new UnityEngine.Color32(92, 230, 117, 255);
        /// <summary>
        /// A banner is suppressed only when the message carries "show": false. A missing property,
        /// or any other value including null, still shows it.
        /// </summary>
        private static bool Show(System.Text.Json.JsonElement m) => !m.TryGetProperty("show", out var s) || s.ValueKind != System.Text.Json.JsonValueKind.False;
        // --- run file (persisted grant balance + extra-ball positions) ---
        private static string RunFile => System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "valsatro_run.json");

        /// <summary>
        /// Serialized as-is by System.Text.Json, so these lowercase property names are the JSON
        /// keys. The pending fields are copied from the live static counters only inside SaveRun.
        /// </summary>
        public class RunInfo
        {
            public int slot { get; set; } = RunSlot;
            public string mode { get; set; } = "monsters";
            public string created { get; set; } = "";
            public int pendingAdd { get; set; }
            public int pendingRemove { get; set; }
            public int pendingCredit { get; set; }
            /// <summary>
            /// Each entry is an x, y, z triple; RestoreExtras skips null entries and arrays whose
            /// length is not 3.
            /// </summary>
            public Dictionary<string, List<float[]>> extras { get; set; } = new Dictionary<string, List<float[]>>();   // roomId -> positions
        }

        /// <summary>
        /// Null when the file is missing or unreadable. In that case Phase reports "other_save"
        /// inside a world, RunActive stays false, and only start_run creates a new RunInfo.
        /// </summary>
        private static RunInfo _run = LoadRun();

        /// <summary>
        /// A read or parse failure is logged and treated the same as a missing file, returning
        /// null.
        /// </summary>
        private static RunInfo LoadRun()
        {
            try
            {
                if (System.IO.File.Exists(RunFile))
                {
                    var run = System.Text.Json.JsonSerializer.Deserialize<RunInfo>(System.IO.File.ReadAllText(RunFile));
                    // What the file still has pending reaches the live counters before any SaveRun
                    // copies them back, so it survives a restart on every path that continues the run.
                    if (run != null) { _pendingAdd = run.pendingAdd; _pendingRemove = run.pendingRemove; _pendingCredit = run.pendingCredit; }
                    return run;
                }
            }
            catch (Exception ex) { Plugin.Log?.LogWarning("run file: " + ex.Message); }
            return null;
        }
        /// <summary>
        /// Writes to a temporary file, then moves it over the real one with overwrite, so the run
        /// file is only ever replaced by a fully written copy. Does nothing while _run is null.
        /// </summary>
        private static void SaveRun()
        {
            if (_run == null) return;
            try
            {
                // The counters live in static fields during play; copying them here makes the file
                // hold the values current at save time.
                _run.pendingAdd = _pendingAdd; _run.pendingRemove = _pendingRemove; _run.pendingCredit = _pendingCredit;
                var tmp = RunFile + ".tmp";
                System.IO.File.WriteAllText(tmp, System.Text.Json.JsonSerializer.Serialize(_run));
                System.IO.File.Move(tmp, RunFile, true);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("save run file: " + ex.Message); }
        }

        // --- game access ---
        private static TwoPixels.Ball.BallService _balls;
        private static TwoPixels.Room.RoomService _rooms;
        private static TwoPixels.Services.Statistic.StatisticService _stats;
        private static TwoPixels.DayTime.DayTimeService _day;
        private static TwoPixels.Services.Status.StatusService _status;
        /// <summary>
        /// Returns the first loaded object of the Il2Cpp type, cast to its interop wrapper, or null
        /// when there is none.
        /// </summary>
        private static T Find<T>() where T : UnityEngine.Object
        {
            var o = UnityEngine.Object.FindObjectOfType(Il2CppInterop.Runtime.Il2CppType.Of<T>());
            return o == null ? null : o.TryCast<T>();
        }
        /// <summary>
        /// Each cached service is looked up again when the cache is empty, its wrapper was
        /// collected, or the Unity object was destroyed (false when cast to bool). This way a scene
        /// change picks up the new instance instead of a stale one.
        /// </summary>
        private static TwoPixels.Ball.BallService Balls => (_balls != null && !_balls.WasCollected && (bool)_balls) ? _balls : (_balls = Find<TwoPixels.Ball.BallService>());
        private static TwoPixels.Room.RoomService Rooms => (_rooms != null && !_rooms.WasCollected && (bool)_rooms) ? _rooms : (_rooms = Find<TwoPixels.Room.RoomService>());
        private static TwoPixels.Services.Statistic.StatisticService Stats => (_stats != null && !_stats.WasCollected && (bool)_stats) ? _stats : (_stats = Find<TwoPixels.Services.Statistic.StatisticService>());
        private static TwoPixels.DayTime.DayTimeService Day => (_day != null && !_day.WasCollected && (bool)_day) ? _day : (_day = Find<TwoPixels.DayTime.DayTimeService>());
        private static TwoPixels.Services.Status.StatusService Status => (_status != null && !_status.WasCollected && (bool)_status) ? _status : (_status = Find<TwoPixels.Services.Status.StatusService>());
        /// <summary>
        /// Any exception from reaching the player instance is treated as no player.
        /// </summary>
        private static TwoPixels.Player.PersistentPlayer Player { get { try { var p = TwoPixels.Player.PersistentPlayer.Instance; return p != null && (bool)p ? p : null; } catch { return null; } } }
        /// <summary>
        /// Reports -1 when there is no save helper or no active slot, so it never matches RunSlot
        /// outside a loaded save.
        /// </summary>
        private static int ActiveSlot { get { try { var h = TwoPixelsEasyAutoSaveHelper.Instance; return h != null && h.HasActiveSlot ? h.ActiveSlot : -1; } catch { return -1; } } }

        // --- phases ---
        private static string _lastPhase = "";
        /// <summary>
        /// Main menu means the menu canvas exists and no player does. An exception yields false,
        /// and Phase then falls through to "loading".
        /// </summary>
        private static bool InMenu() { try { return UnityEngine.Object.FindObjectOfType(Il2CppInterop.Runtime.Il2CppType.Of<TwoPixels.UserInterfaces.MainMenuCanvas>()) != null && Player == null; } catch { return false; } }
        /// <summary>
        /// Both the room and ball services must report initialized, not just exist, before the
        /// world counts as ready.
        /// </summary>
        public static bool InWorld => Player != null && Rooms != null && Balls != null && Rooms.IsInitialized && Balls.IsInitialized;

        /// <summary>
        /// Order matters: a pending start outranks everything, so the phase reads "loading" while a
        /// start is in progress even if a world or the menu is up. A world counts as "playing" only
        /// in the run slot with a run file loaded; any other world is "other_save".
        /// </summary>
        public static string Phase
        {
            get
            {
                if (_pendingStart != null) return "loading";
                if (InWorld)
                {
                    if (ActiveSlot != RunSlot || _run == null) return "other_save";
                    return "playing";
                }
                if (InMenu()) return "menu";
                return "loading";
            }
        }

        /// <summary>True while the run's save slot is loaded in the world.</summary>
        public static bool RunActive => _run != null && ActiveSlot == RunSlot && InWorld;

        /// <summary>
        /// Unlike RunActive, this ignores InWorld, so it is already true while the run slot is
        /// still loading.
        /// </summary>
        public static bool Immune => _run != null && ActiveSlot == RunSlot;

        /// <summary>
        /// Set whenever the phase, the counters or the start state change, so reported state can be
        /// resent.
        /// </summary>
        public static bool StateDirty = false;
        /// <summary>
        /// Reset to 0 by a fresh run start and reported in State.
        /// </summary>
        public static int Caught;

        // --- starting / resetting ---
        private static int _sessionStamp;
        /// <summary>
        /// Both flags are cleared whenever the phase leaves "playing", so returning to the run
        /// re-applies start conditions and equips the vacuum again.
        /// </summary>
        private static bool _startApplied, _equipped;
        /// <summary>
        /// Deadlines measured in Time.unscaledTime, so pausing or slowing game time does not delay
        /// them.
        /// </summary>
        private static float _nextEnforce, _nextSave;
        /// <summary>
        /// Any non-null value makes Phase report "loading". start_run and reset_run set the plain
        /// value, TickPendingStart moves it to the _done form after calling StartGame, and it
        /// returns to null once the run slot is in the world.
        /// </summary>
        private static string _pendingStart;   // "fresh" | "continue" | "fresh_done" | "continue_done"
        /// <summary>
        /// Earliest time the menu step may run; set 2 s ahead after leaving a world, so the menu
        /// has time to come up.
        /// </summary>
        private static float _pendingStartAt;

        /// <summary>
        /// Per-frame driver. It tracks the phase and refreshes overlays first, then either advances
        /// a pending start or, only while "playing", applies conditions and drains the queues in a
        /// fixed order.
        /// </summary>
        public static void Tick()
        {
            var phase = Phase;
            // Logged once per change; leaving "playing" also clears _upgraded, so vacuum upgrades
            // are attempted again on return.
            if (phase != _lastPhase)
            {
                Plugin.Log.LogInfo($"Playrooms phase {_lastPhase} -> {phase}");
                if (phase != "playing") { _startApplied = false; _equipped = false; _upgraded = false; }
                _lastPhase = phase;
                StateDirty = true;
            }
            Notify.Tick();
            // ball counter overlay, refreshed every 0.2 s
            if (Time.unscaledTime >= _nextCounterUi)
            {
                // After an exception the next refresh is pushed 10 s out instead of 0.2 s, so a
                // failing overlay does not log every frame.
                _nextCounterUi = Time.unscaledTime + 0.2f;
                // The counter is told whether the run is actually playing, with no start pending.
                try { Counter.Tick(phase == "playing" && _pendingStart == null, Rooms); }
                catch (Exception ex) { Plugin.Log.LogWarning("ball counter: " + ex.Message); _nextCounterUi = Time.unscaledTime + 10f; }
            }
            // While a start is pending nothing else runs, so queued grants wait until the new
            // world is playing.
            if (_pendingStart != null) { TickPendingStart(); return; }
            if (phase != "playing") return;

            // ApplyStartConditions returns early until the day service is initialized, so it is
            // retried each tick until it sets _startApplied.
            if (!_startApplied) ApplyStartConditions();
            var t = Time.unscaledTime;
            // Enforcement runs every 0.5 s rather than every frame.
            if (t >= _nextEnforce) { _nextEnforce = t + 0.5f; Enforce(); }
            KeepDaylight();
            // Removal runs before crediting, so balls removed in this tick are credited to the
            // pits in the same tick.
            if (_pendingAdd > 0) DoAdd();
            if (_pendingRemove > 0) DoRemove();
            if (_pendingCredit > 0) DoCredit();
            // A sweep failure pushes the next sweep 10 s out.
            try { SweepExtras(); } catch (Exception ex) { Plugin.Log.LogWarning("sweep: " + ex.Message); _nextSweep = Time.unscaledTime + 10f; }
            // ReleaseAt is an absolute unscaled time, with 0 meaning nothing is scheduled; it is
            // cleared before the release so it fires once.
            if (ReleaseAt > 0f && t >= ReleaseAt) { ReleaseAt = 0f; ReleaseEnemy(); }
            // Run-file writes are debounced to at most one every 2 s. The dirty flag is cleared
            // before writing, so a write that fails inside SaveRun is not attempted again until
            // something marks the run dirty.
            if (_saveDirty && t >= _nextSave) { _nextSave = t + 2f; _saveDirty = false; SaveRun(); }
        }
        /// <summary>
        /// Back-off deadline that KeepCounter sets after an error.
        /// </summary>
        private static float _nextCounter;
        private static float _nextCounterUi;

        // --- timed monster release ---
        public static float ReleaseAt;
        /// <summary>
        /// Looks up the enemy service, clears a catch if the active enemy holds one, and sends the
        /// enemy into retreat. Any failure is only logged.
        /// </summary>
        private static void ReleaseEnemy()
        {
            try
            {
                var svc = UnityEngine.Object.FindObjectOfType(Il2CppInterop.Runtime.Il2CppType.Of<TwoPixels.Enemy.EnemyService>())?.TryCast<TwoPixels.Enemy.EnemyService>();
                var enemy = svc?._activeEnemy;
                // _activeEnemy is a live reference; a destroyed GameObject stays non-null, so check it's actually alive
                if (enemy == null || !(bool)enemy) return;
                // The catch is cleared first, so the retreat starts from a free state.
                if (enemy.IsCaught) enemy.ClearCatch();
                enemy.EnterRetreat();
                Plugin.Log.LogInfo("The monster lets go and retreats");
            }
            catch (Exception ex) { Plugin.Log.LogWarning("release monster: " + ex.Message); }
        }

        /// <summary>
        /// Refreshes the progress HUD for the player's room. It re-announces the room count only
        /// while balls remain, then shows rows for at most two pits that are neither full nor
        /// demo-locked. An error sets _nextCounter 30 s ahead.
        /// </summary>
        private static void KeepCounter()
        {
            try
            {
                var hud = Find<TwoPixels.UserInterfaces.HUD.ProgressHUD>();
                var r = Rooms?.PlayerRoom;
                if (hud == null || r == null || r.TotalBallCount <= 0) return;
                if (r.CollectedBallCount < r.TotalBallCount) hud.OnRoomBallCollected(r);
                int shown = 0;
                foreach (var p in r.ballPits)
                {
                    if (p == null || p.IsFull || p.IsDemoLocked) continue;
                    hud.ShowPitRow(p);
                    if (++shown >= 2) break;
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning("counter: " + ex.Message); _nextCounter = Time.unscaledTime + 30f; }
        }

        /// <summary>
        /// Two-step start machine. From another world it returns to the menu; in the menu, after
        /// _pendingStartAt, it prepares the run file and calls StartGame, marking the request
        /// _done. Once the run slot is in the world, the request is cleared.
        /// </summary>
        private static void TickPendingStart()
        {
            // Local labels only, separate from the Phase strings.
            var phase = InWorld ? "world" : (InMenu() ? "menu" : "loading");
            if (phase == "world")
            {
                // already in a run (post-reload path)
                if (ActiveSlot == RunSlot && _pendingStart == "fresh_done") { _pendingStart = null; return; }
                if (ActiveSlot == RunSlot && _pendingStart == "continue_done") { _pendingStart = null; return; }
                // A _done request in a world that is not yet the run slot is still loading; leave
                // it alone.
                if (_pendingStart.EndsWith("_done")) return;   // we just started one, wait for phase to update
                Plugin.Log.LogInfo("Leaving the current game for the Playrooms Interactive run");
                // Any other world is left for the menu, and the menu step is held back 2 s.
                GameManager.Instance.ReturnToMainMenu();
                _pendingStartAt = Time.unscaledTime + 2f;
                return;
            }
            // Acts only in the menu and only after the delay.
            if (phase != "menu" || Time.unscaledTime < _pendingStartAt) return;
            // StartGame was already called; wait for the world instead of starting twice.
            if (_pendingStart.EndsWith("_done")) return;
            var menu = Find<TwoPixels.UserInterfaces.MainMenuCanvas>();
            if (menu == null) return;
            // A "continue" request with no existing save for the slot still becomes a fresh start.
            // For example, continue with slot 2 empty gives fresh = true.
            bool fresh = _pendingStart == "fresh" || !TwoPixelsEasyAutoSaveHelper.SlotExists(RunSlot);
            // Any mode string other than "cozy" maps to Monsters.
            var mode = _run.mode == "cozy" ? GameModeType.Cozy : GameModeType.Monsters;
            if (fresh)
            {
                // Runs before DeleteSlot. If the backup throws, the exception leaves this method
                // before deletion and _pendingStart is unchanged, so the start is attempted again
                // on a later tick.
                BackupForeignSlot();
                if (TwoPixelsEasyAutoSaveHelper.SlotExists(RunSlot)) GameManager.Instance.DeleteSlot(RunSlot);
                // A fresh run drops persisted ball positions and stamps the creation time as UTC
                // in ISO 8601 round-trip form.
                _run.extras.Clear(); _run.created = DateTime.UtcNow.ToString("o");
                _pendingAdd = _pendingRemove = _pendingCredit = 0;
                _addedTotal = _removedTotal = 0; Caught = 0;
            }
            // Cleared for both fresh and continue runs, because tracked spots belong to the world
            // being left. RestoreExtras refills it from the run file only while it is empty.
            _extras.Clear();
            _sessionStamp++;
            // Persists the zeroed or carried-over counters before the game starts loading.
            SaveRun();
            Plugin.Log.LogInfo($"Starting Playrooms Interactive in slot {RunSlot + 1} ({(fresh ? "new run" : "continue")}, {mode})");
            menu.StartGame(RunSlot, fresh, mode);
            // From here the world branch above finishes the request once the run slot is active.
            _pendingStart = fresh ? "fresh_done" : "continue_done";
            _startApplied = false; _equipped = false;
            StateDirty = true;
        }

        /// <summary>
        /// Copies this slot's save files into a timestamped folder under the BepInEx config path,
        /// unless the ownership marker shows the slot was already used for the run. Afterwards it
        /// writes the marker, so a slot is backed up at most once. Failures are logged and
        /// rethrown.
        /// </summary>
        private static void BackupForeignSlot()
        {
            try
            {
                if (!TwoPixelsEasyAutoSaveHelper.SlotExists(RunSlot)) return;
                var marker = System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "valsatro_slot_owned");
                if (System.IO.File.Exists(marker)) return;   // Velrabex made this slot before
                var persist = Application.persistentDataPath;
                var dir = System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "velrabex_slot3_backup_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"));
                System.IO.Directory.CreateDirectory(dir);
                // Matches every file in the persistent data folder whose name begins with
                // "SaveFile_" followed by the slot index, and overwrites any copy already in the
                // backup folder.
                foreach (var f in System.IO.Directory.GetFiles(persist, "SaveFile_" + RunSlot + "*"))
                    System.IO.File.Copy(f, System.IO.Path.Combine(dir, System.IO.Path.GetFileName(f)), true);
                System.IO.File.WriteAllText(marker, "Slot 3 belongs to ValsaTro Interactive since " + DateTime.Now);
                Plugin.Log.LogWarning("Slot 3 had a save Velrabex did not make; it was copied to " + dir);
            }
            catch (Exception ex) { Plugin.Log.LogError("backup of slot 3 failed: " + ex.Message); throw; }
        }

        /// <summary>
        /// Writes the same ownership marker BackupForeignSlot checks. It is called on every
        /// start-conditions pass, so a slot that has hosted the run is never backed up again; write
        /// errors are ignored.
        /// </summary>
        private static void MarkSlotOwned()
        {
            try { System.IO.File.WriteAllText(System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "valsatro_slot_owned"), "Slot 3 belongs to ValsaTro Interactive since " + DateTime.Now); }
            catch { }
        }

        // --- starting conditions: vacuum owned + equippable, doors unlocked,
        //     and the opening night skipped straight into day 1 ---
        private static void ApplyStartConditions()
        {
            var day = Day;
            if (day == null || !day.IsInitialized) return;
            MarkSlotOwned();
            var stats = Stats;
            // Only the night that belongs to the opening phase is skipped; later nights are not
            // touched here.
            if (day.CurrentDayTime == DayTimeType.Night && day._phase == DayTimeService.CyclePhase.Opening)
            {
                Plugin.Log.LogInfo("Skipping the opening night: waking up into day 1");
                day.WakeUp();
            }
            GrantTools(stats);
            UnlockDoors(stats, log: true);
            RestoreExtras();
            // adds/removes still pending in the run file survive restarts
            _pendingAdd = Math.Max(_pendingAdd, _run.pendingAdd);
            _pendingRemove = Math.Max(_pendingRemove, _run.pendingRemove);
            _pendingCredit = Math.Max(_pendingCredit, _run.pendingCredit);
            _startApplied = true;
            StateDirty = true;
            Plugin.Log.LogInfo("Playrooms Interactive starting conditions applied");
        }

        /// <summary>
        /// Only ever raises a seed-scoped statistic, never lowers it, and ignores empty keys.
        /// </summary>
        private static void SetAtLeast(TwoPixels.Services.Statistic.StatisticService stats, string key, int value)
        {
            if (string.IsNullOrEmpty(key)) return;
            if (stats.GetStatistic(key, TwoPixels.Services.Statistic.StatisticScope.Seed) < value) stats.SetStatistic(key, TwoPixels.Services.Statistic.StatisticScope.Seed, value);
        }

        /// <summary>
        /// Sets the purchase statistics of the hand vacuum and flashlight to at least 1, which the
        /// tool code reads as owned.
        /// </summary>
        private static void GrantTools(TwoPixels.Services.Statistic.StatisticService stats)
        {
            SetAtLeast(stats, TwoPixels.Player.ToolIds.HandVacuumPurchaseStatistic, 1);
            SetAtLeast(stats, TwoPixels.Player.ToolIds.FlashlightPurchaseStatistic, 1);
        }

        /// <summary>Raise every door-unlock statistic to the value its door requires. A key the save
        /// already has at that value or higher is left untouched.</summary>
        private static int UnlockDoors(TwoPixels.Services.Statistic.StatisticService stats, bool log)
        {
            int done = 0;
            // The true argument includes inactive objects, so doors in disabled parts of the scene
            // are unlocked too.
            foreach (var o in UnityEngine.Object.FindObjectsOfType(Il2CppInterop.Runtime.Il2CppType.Of<DoorInteractable>(), true))
            {
                var door = o.TryCast<DoorInteractable>();
                if (door == null || !door.requiresUnlock) continue;
                string key = door.unlockStatisticName;
                // Only keys carrying the DoorKeyIds prefix are touched; other unlock statistics
                // are skipped.
                if (string.IsNullOrEmpty(key) || !key.StartsWith(DoorKeyIds.Prefix)) continue;
                if (stats.GetStatistic(key, TwoPixels.Services.Statistic.StatisticScope.Seed) >= door.requiredValue) continue;
                stats.SetStatistic(key, TwoPixels.Services.Statistic.StatisticScope.Seed, door.requiredValue);
                done++;
                if (log) Plugin.Log.LogInfo($"Unlocked {key} (door to {door.leadsToRoomId})");
            }
            return done;
        }

        /// <summary>
        /// Returns the first ToolBehaviour among the player's behaviours, or null until the
        /// controller reports its behaviours are set up.
        /// </summary>
        private static TwoPixels.Player.ToolBehaviour Tools()
        {
            var controller = Player?.PlayerBehaviourController;
            if (controller == null || !controller.BehavioursSetup) return null;
            foreach (var b in controller.Behaviours) { var t = b.TryCast<TwoPixels.Player.ToolBehaviour>(); if (t != null) return t; }
            return null;
        }
        private static TwoPixels.Player.HandVacuumBehaviour HandVac()
        {
            var controller = Player?.PlayerBehaviourController;
            if (controller == null || !controller.BehavioursSetup) return null;
            foreach (var b in controller.Behaviours) { var t = b.TryCast<TwoPixels.Player.HandVacuumBehaviour>(); if (t != null) return t; }
            return null;
        }

        /// <summary>
        /// True while the hand vacuum is actively sucking. Any exception reads as not busy.
        /// </summary>
        private static bool VacuumBusy { get { try { var h = HandVac(); return h != null && h.IsSucking; } catch { return false; } } }

        /// <summary>
        /// Runs every 0.5 s while playing. It re-grants tools and doors, applies vacuum upgrades
        /// and equips the vacuum once, finishes a stalled prologue, keeps status values pinned, and
        /// refreshes inventory HUDs after a capacity change.
        /// </summary>
        private static void Enforce()
        {
            var stats = Stats;
            if (stats == null) return;
            GrantTools(stats);
            UnlockDoors(stats, log: false);
            // _upgraded becomes true once MaxHandVacuum returns zero or more, or throws. A
            // negative result leaves it false, so the upgrade is attempted again on the next pass.
            if (!_upgraded) { try { if (Upgrades.MaxHandVacuum(Find<TwoPixels.Services.Skill.SkillService>()) >= 0) _upgraded = true; } catch (Exception ex) { Plugin.Log.LogWarning("vacuum upgrades: " + ex.Message); _upgraded = true; } }
            if (!_equipped)
            {
                var tb = Tools();
                if (tb != null)
                {
                    // Available tools are rebuilt first, so the just-granted vacuum can be
                    // equipped through its purchase statistic. _equipped is set only once the
                    // equipped id actually matches; otherwise this retries on the next pass.
                    tb.RebuildAvailableTools();
                    if (tb.EquippedToolId != ToolIds.HandVacuum) tb.EquipToolForStatistic(ToolIds.HandVacuumPurchaseStatistic);
                    if (tb.EquippedToolId == ToolIds.HandVacuum) { _equipped = true; Plugin.Log.LogInfo("Ball Vacuum equipped"); }
                }
            }
            // finish the prologue when its banner is still pending 3 s after the opening phase
            try
            {
                var prologue = Find<TwoPixels.Interactables.StartRoomPrologue>();
                if (prologue != null && prologue._waitingForBanner && Day != null && Day._phase != DayTimeService.CyclePhase.Opening)
                {
                    // _bannerSince holds the first time the banner was seen waiting, with -1
                    // meaning not waiting. It is reset after dismissal or whenever the condition
                    // lapses, so the 3 s count starts over each time.
                    if (_bannerSince < 0f) _bannerSince = Time.unscaledTime;
                    else if (Time.unscaledTime - _bannerSince > 3f) { prologue.OnBannerDismissed(); _bannerSince = -1f; Plugin.Log.LogInfo("Opening finished (HUD shown)"); }
                }
                else _bannerSince = -1f;
            }
            catch (Exception ex) { Plugin.Log.LogWarning("prologue: " + ex.Message); }
            var status = Status?.Status;
            if (status != null)
            {
                foreach (var a in status.Attributes)
                {
                    var at = a.AttributeData?.AttributeType;
                    // Hunger and lighter fuel attributes are clamped down to 0. The two flashlight
                    // fuel attributes are raised to BigCapacity, and raising them schedules a HUD
                    // refresh.
                    if (at == TwoPixels.Services.Status.AttributeType.Hunger || at == TwoPixels.Services.Status.AttributeType.IndividualLighterFuel)
                    { if (a.CurrentAttributeValue > 0f) a.CurrentAttributeValue = 0f; }
                    if (at == TwoPixels.Services.Status.AttributeType.MaximumFlashlightFuel || at == TwoPixels.Services.Status.AttributeType.IndividualFlashlightFuelStorage)
                    { if (a.CurrentAttributeValue < BigCapacity) { a.CurrentAttributeValue = BigCapacity; _hudRefresh = true; } }
                }
            }
            // Stamina is topped up to its current maximum on every pass.
            if (status != null)
                foreach (var res in status.Resources)
                    if (res.ResourceData != null && res.ResourceData.ResourceType == TwoPixels.Services.Status.ResourceType.Stamina && res.CurrentResourceValue < res.CurrentMaximumValue)
                        res.CurrentResourceValue = res.CurrentMaximumValue;
            if (_hudRefresh)
            {
                _hudRefresh = false;
                // Includes inactive inventory HUDs, so hidden ones also show the raised capacity
                // when they reappear.
                foreach (var o in UnityEngine.Object.FindObjectsOfType(Il2CppInterop.Runtime.Il2CppType.Of<TwoPixels.UserInterfaces.HUD.BallInventoryHUD>(), true))
                    o.TryCast<TwoPixels.UserInterfaces.HUD.BallInventoryHUD>()?.RefreshFromService();
            }
        }

        private static bool _hudRefresh;
        private static float _bannerSince = -1f;

        /// <summary>
        /// During the day phase the timer is reset to 0 whenever it passes 1, so the day never
        /// progresses beyond that. An opening-phase night is woken straight into day.
        /// </summary>
        private static void KeepDaylight()
        {
            var day = Day;
            if (day == null || !day.IsInitialized) return;
            if (day._phase == DayTimeService.CyclePhase.Day)
            {
                if (day._timer > 1.0f) day._timer = 0f;
                return;
            }
            if (day._phase == DayTimeService.CyclePhase.Opening && day.CurrentDayTime == DayTimeType.Night) day.WakeUp();
        }

        // --- rooms ---
        private static bool _upgraded;
        /// <summary>
        /// Uses the room service's own answer first. Otherwise it picks the room owning the
        /// isolation volume or ball spot nearest the player, and as a last resort the room with id
        /// "Playroom" or name "PlayRoom". Rooms that throw while being inspected are skipped.
        /// </summary>
        private static TwoPixels.Room.RoomObject PlayerRoom()
        {
            var rs = Rooms;
            var r = rs.PlayerRoom;
            if (r == null) r = rs.FindPlayerRoom();
            if (r != null) return r;
            // fallback: nearest isolation volume or ball spot, then the playroom
            var pos = TwoPixels.Room.RoomService.PlayerPosition();
            TwoPixels.Room.RoomObject best = null; float bd = float.MaxValue;
            foreach (var rm in rs.Rooms)
            {
                try
                {
                    var vols = rm._isolationVolumes;
                    if (vols != null) for (int i = 0; i < vols.Count; i++) { float d = vols[i].SqrDistance(pos); if (d < bd) { bd = d; best = rm; } }
                    var bs = rm._ballSpots;
                    // Ball spots are sampled with a stride of Length / 200 (at least 1), so about
                    // 200 are checked per room. A room with 1,000 spots checks every fifth one.
                    if (bs != null) for (int i = 0; i < bs.Length; i += Math.Max(1, bs.Length / 200)) { float d = (bs[i].Position - pos).sqrMagnitude; if (d < bd) { bd = d; best = rm; } }
                }
                catch { }
            }
            if (best != null) return best;
            foreach (var rm in rs.Rooms) if (rm.roomId == "Playroom" || rm.name == "PlayRoom") return rm;
            return null;
        }

        // --- extra spots in rooms ---
        private sealed class RoomExtras
        {
            public TwoPixels.Room.RoomObject Room;
            public int BakedCount;
            public List<TwoPixels.Ball.BallSpot> Spots = new List<TwoPixels.Ball.BallSpot>();
        }
        /// <summary>
        /// Keyed by the room's native pointer, so every wrapper for the same room reaches one
        /// entry.
        /// </summary>
        private static readonly Dictionary<IntPtr, RoomExtras> _extras = new Dictionary<IntPtr, RoomExtras>();

        /// <summary>
        /// The first call fixes BakedCount from the current array, so it must happen before spots
        /// are appended. AddSpots calls it before reading the array.
        /// </summary>
        private static RoomExtras ExtrasFor(TwoPixels.Room.RoomObject room)
        {
            if (!_extras.TryGetValue(room.Pointer, out var e))
            {
                e = new RoomExtras { Room = room, BakedCount = room._ballSpots?.Length ?? 0 };
                _extras[room.Pointer] = e;
            }
            return e;
        }

        /// <summary>
        /// One shared generator for drop jitter and relocation angles.
        /// </summary>
        private static readonly System.Random Rng = new System.Random();

        /// <summary>Wakes the newest added balls of a room and gives them a small downward push so they fall.</summary>
        private static void DropNow(TwoPixels.Room.RoomObject room, int rain, int added, int tail = 0)
        {
            if (!_extras.TryGetValue(room.Pointer, out var e)) return;
            // first is the index of the first spot in the newest batch. With 50 spots, added 10,
            // rain 4 and tail 2, first is 40, and indices 40–43 and 48–49 are dropped.
            int first = Math.Max(0, e.Spots.Count - added);
            var idx = new List<int>();
            for (int i = first; i < Math.Min(e.Spots.Count, first + rain); i++) idx.Add(i);
            for (int i = Math.Max(first, e.Spots.Count - tail); i < e.Spots.Count; i++) idx.Add(i);
            foreach (int i in idx)
            {
                var s = e.Spots[i];
                try
                {
                    if (s == null || s.IsCollected) continue;
                    var ball = s.Instance;
                    if (ball == null || !(bool)ball || !ball.IsActive)
                    {
                        // A dormant spot has no live ball; promoting it creates one so the ball
                        // can be given physics.
                        Balls.PromoteBall(s);
                    }
                    var ball2 = s.Instance;
                    if (ball2 == null || !(bool)ball2) continue;
                    var rb = ball2.Body;
                    if (rb == null) continue;
                    rb.isKinematic = false;   // the balls are kinematic while stacked; they must fall
                    rb.WakeUp();
                    // A horizontal jitter of up to ±0.3 on x and z spreads the balls while they
                    // fall at 1.5 downward.
                    rb.linearVelocity = new Vector3((float)(Rng.NextDouble() - 0.5) * 0.6f, -1.5f, (float)(Rng.NextDouble() - 0.5) * 0.6f);
                }
                catch (Exception ex) { Plugin.Log.LogWarning("drop: " + ex.Message); break; }
            }
        }

        // --- sweep: added balls that float or sit inside geometry are fixed near the player ---
        private static int _rainBudget;
        /// <summary>
        /// Cursor of the round-robin sweep: which tracked room, and the position in its spot list.
        /// It persists between calls, so each call does a bounded slice of work.
        /// </summary>
        private static int _sweepRoom, _sweepIndex;
        private static float _nextSweep;

        /// <summary>
        /// A spot is reachable only if the view line from the eye to just above the ball is
        /// unobstructed, a slightly smaller sphere at the spot overlaps no collider in the mask,
        /// and the ball service does not report it as wedged.
        /// </summary>
        private static bool Reachable(Vector3 eye, Vector3 at, float r, int mask)
        {
            var top = at + Vector3.up * (r + 0.05f);
            if (Physics.Linecast(eye, top, mask, QueryTriggerInteraction.Ignore)) return false;
            if (Physics.CheckSphere(at + Vector3.up * 0.02f, r * 0.85f, mask, QueryTriggerInteraction.Ignore)) return false;
            try { if (TwoPixels.Ball.BallService.IsWedgedInGeometry(at)) return false; } catch { }
            return true;
        }

        /// <summary>
        /// Every 0.25 s it inspects up to 300 spots of one tracked room, looking only at dormant
        /// spots within 30 units of the player (900 is that distance squared). Stuck spots are
        /// moved to free floor near the player; spots with nothing beneath them are promoted so
        /// physics drops them.
        /// </summary>
        private static void SweepExtras()
        {
            if (Time.unscaledTime < _nextSweep || _extras.Count == 0) return;
            _nextSweep = Time.unscaledTime + 0.25f;
            // A fresh snapshot each call. When the number of tracked rooms shrinks below the
            // cursor, the sweep starts again from the first room.
            var all = _extras.Values.ToList();
            if (_sweepRoom >= all.Count) { _sweepRoom = 0; _sweepIndex = 0; }
            var e = all[_sweepRoom];
            var pp = TwoPixels.Room.RoomService.PlayerPosition();
            float rr = Math.Max(0.03f, Balls.BallRadius);
            // Every layer except the ball layer, so balls neither block placement nor count as
            // geometry.
            int mask = ~Balls.ballLayer.value;
            int looked = 0, fixedCount = 0;
            while (_sweepIndex < e.Spots.Count && looked < 300)
            {
                var s = e.Spots[_sweepIndex++];
                looked++;
                try
                {
                    if (s == null || s.IsCollected) continue;
                    var b = s.Instance;
                    // Live balls are simulated by physics already; only dormant spot positions
                    // need checking.
                    if (b != null && (bool)b && b.IsActive) continue;
                    var pos = s.Position;
                    if ((pos - pp).sqrMagnitude > 900f) continue;
                    if (TwoPixels.Ball.BallService.IsWedgedInGeometry(pos) || Physics.CheckSphere(pos + Vector3.up * 0.02f, rr * 0.6f, mask, QueryTriggerInteraction.Ignore))
                    {
                        // stuck: move it to free floor within reach of the player
                        for (int i = 0; i < 12; i++)
                        {
                            float angle = (float)(Rng.NextDouble() * Math.PI * 2d);
                            // The ray start is 1–3 units out horizontally at a random angle. The
                            // same factor scales the 1.5 height, so it starts 1.5–4.5 units above
                            // the player's position.
                            var from = pp + new Vector3(Mathf.Cos(angle), 1.5f, Mathf.Sin(angle)) * (1f + (float)Rng.NextDouble() * 2f);
                            // A 4-unit ray can find no floor when it starts at the top of that
                            // height range.
                            if (Physics.Raycast(from, Vector3.down, out var hit, 4f, mask, QueryTriggerInteraction.Ignore))
                            {
                                // The ball centre is placed its radius plus 0.01 above the hit, so
                                // it rests on the surface rather than intersecting it.
                                var target = hit.point + Vector3.up * (rr + 0.01f);
                                if (Reachable(pp + Vector3.up * 1.2f, target, rr, mask))
                                {
                                    // At most 12 tries per spot; a spot that finds no reachable
                                    // place stays stuck until a later pass.
                                    Balls.RelocateSpot(s, target, false);
                                    fixedCount++;
                                    break;
                                }
                            }
                        }
                        continue;
                    }
                    // No collider, triggers included, within 1.5 radii below the spot means it is
                    // floating.
                    if (!Physics.SphereCast(pos + Vector3.up * 0.01f, rr * 0.7f, Vector3.down, out _, rr * 1.5f, -1, QueryTriggerInteraction.Collide))
                    {
                        // floating: let physics drop it
                        Balls.PromoteBall(s);
                        var ball = s.Instance;
                        if (ball != null && (bool)ball && ball.Body != null)
                        {
                            ball.Body.isKinematic = false;
                            ball.Body.WakeUp();
                        }
                        fixedCount++;
                    }
                }
                catch { }
            }
            // The room is finished only after all of its spots have been looked at, possibly over
            // several calls.
            if (_sweepIndex >= e.Spots.Count) { _sweepRoom++; _sweepIndex = 0; }
            if (fixedCount > 0) Plugin.Log.LogInfo($"Fixed {fixedCount} added ball(s) (floating or stuck)");
        }

        /// <summary>
        /// Builds a new spot array one batch longer, copies the existing spots in order, and
        /// appends a new spot for each position. Each new spot's index equals its slot in the new
        /// array, and it is also recorded in the room's extras. The array is swapped in only once
        /// it is fully built.
        /// </summary>
        private static int AddSpots(TwoPixels.Room.RoomObject room, List<Vector3> positions)
        {
            if (positions.Count == 0) return 0;
            var e = ExtrasFor(room);
            var old = room._ballSpots;
            int oldLen = old?.Length ?? 0;
            var newArr = new Il2CppReferenceArray<TwoPixels.Ball.BallSpot>(oldLen + positions.Count);
            if (oldLen > 0) Il2CppSystem.Array.Copy(new Il2CppSystem.Array(old.Pointer), new Il2CppSystem.Array(newArr.Pointer), oldLen);
            for (int i = 0; i < positions.Count; i++)
            {
                var spot = new TwoPixels.Ball.BallSpot();
                spot.Setup(positions[i], false, positions[i], room, oldLen + i);
                newArr[oldLen + i] = spot;
                e.Spots.Add(spot);
                // Called for every new position before the array swap.
                Balls.RaiseSurfaceTop(positions[i]);
            }
            room._ballSpots = newArr;
            return positions.Count;
        }

        /// <summary>
        /// Sums uncollected balls over all rooms, clamping each room at 0, and returns 0 when the
        /// room service is unavailable.
        /// </summary>
        public static long Remaining()
        {
            long n = 0;
            var rs = Rooms;
            if (rs == null) return 0;
            foreach (var r in rs.Rooms) n += Math.Max(0, r.TotalBallCount - r.CollectedBallCount);
            return n;
        }

        /// <summary>
        /// Lazy sequence. A room that has an extras entry yields only its extra spots, newest
        /// first, even when that list is empty, so its original spots are never offered. A room
        /// without an entry yields its original spots from the end of the array.
        /// </summary>
        private static IEnumerable<(TwoPixels.Room.RoomObject room, TwoPixels.Ball.BallSpot spot)> RemovalCandidates()
        {
            foreach (var r in Rooms.Rooms)
            {
                RoomExtras ex = null;
                _extras.TryGetValue(r.Pointer, out ex);
                if (ex != null)
                {
                    // newest added balls first
                    for (int i = ex.Spots.Count - 1; i >= 0; i--) yield return (r, ex.Spots[i]);
                }
                else
                {
                    int baked = r._ballSpots?.Length ?? 0;
                    for (int i = baked - 1; i >= 0; i--) yield return (r, r._ballSpots[i]);
                }
            }
        }

        /// <summary>
        /// Removes up to RemovePerFrame uncollected balls. A live ball is removed from the active
        /// set and released before its spot is marked collected, and each removal is counted
        /// against the room. Removed balls then move from the pending-remove counter to the
        /// pending-credit counter.
        /// </summary>
        private static void DoRemove()
        {
            int quota = Math.Min(_pendingRemove, RemovePerFrame);
            int removed = 0;
            bool skipped = false;
            foreach (var (room, s) in RemovalCandidates())
            {
                if (removed >= quota) break;
                if (s == null || s.IsCollected) continue;
                var b = s.Instance;
                if (b != null && (bool)b)
                {
                    // While the vacuum is sucking, live balls are skipped and only dormant spots
                    // are removed; the skipped ones stay pending.
                    if (VacuumBusy) { skipped = true; continue; }
                    Balls.RemoveActive(b);
                    Balls.ReleaseBallInstance(b);
                    s._Instance_k__BackingField = null;
                }
                Balls.RemoveDormant(s);
                s._IsCollected_k__BackingField = true;
                room.NotifyBallCollected();                 // the vanilla counter handles the rest
                removed++;
            }
            // Keeps every Spots list limited to uncollected spots. DropNow, SweepExtras and the
            // counts derived from Spots rely on that.
            foreach (var e in _extras.Values) e.Spots.RemoveAll(x => x == null || x.IsCollected);
            // A pass that finds nothing to remove, not even a live ball the vacuum holds back, drops the
            // whole pending amount. Otherwise, with 1,000 pending and 400 removed, 600 stay pending and
            // 400 are added to credits.
            if (removed == 0 && !skipped)
            {
                Plugin.Log.LogInfo("REMOVE: no uncollected balls left; " + _pendingRemove + " not needed");
                _pendingRemove = 0;
            }
            else { _pendingRemove -= removed; _pendingCredit += removed; _removedTotal += removed; }
            _saveDirty = true;
            StateDirty = true;
        }

        /// <summary>
        /// Delivers up to CreditPerFrame balls to pits through the hand-vacuum channel. When every
        /// pit is full, all pending credits are discarded; when a single delivery fails, the rest
        /// waits for the next tick.
        /// </summary>
        private static void DoCredit()
        {
            var svc = Balls;
            if (svc.AllPitsFull) { _pendingCredit = 0; return; }
            for (int i = 0; i < CreditPerFrame && _pendingCredit > 0; i++)
            {
                if (!svc.DeliverCountToPit(TwoPixels.Ball.BallDepositChannel.HandVacuum, -1)) break;
                _pendingCredit--;
            }
            _saveDirty = true;
        }

        // --- save adapter: the game's own save never holds the added balls; the run file keeps them ---
        /// <summary>Hide the extra balls just before a save; returns the original array to restore right after.</summary>
        public static Il2CppReferenceArray<TwoPixels.Ball.BallSpot> HideExtras(TwoPixels.Room.RoomObject room)
        {
            // Returns null, leaving the room unchanged, when the room has no extras or its array
            // is no longer than BakedCount. Otherwise the save sees only the leading BakedCount
            // spots: 120 original spots plus 30 added are saved as 120.
            if (!_extras.TryGetValue(room.Pointer, out var e)) return null;
            var full = room._ballSpots;
            if (full == null || full.Length <= e.BakedCount) return null;
            var baked = new Il2CppReferenceArray<TwoPixels.Ball.BallSpot>(e.BakedCount);
            if (e.BakedCount > 0) Il2CppSystem.Array.Copy(new Il2CppSystem.Array(full.Pointer), new Il2CppSystem.Array(baked.Pointer), e.BakedCount);
            room._ballSpots = baked;
            return full;
        }
        /// <summary>
        /// Puts the full array back; a null from HideExtras means nothing was hidden.
        /// </summary>
        public static void RestoreAfterSave(TwoPixels.Room.RoomObject room, Il2CppReferenceArray<TwoPixels.Ball.BallSpot> full)
        {
            if (full != null) room._ballSpots = full;
        }

        /// <summary>
        /// Rebuilds the run file's extras from scratch after a game save of the run slot. For each
        /// uncollected spot it stores the live ball's current position when active, or the spot
        /// position otherwise. Rooms with no remaining extras are left out of the file.
        /// </summary>
        public static void OnGameSaved()
        {
            if (!RunActive) return;
            try
            {
                _run.extras.Clear();
                foreach (var e in _extras.Values)
                {
                    var positions = new List<float[]>();
                    foreach (var s in e.Spots)
                    {
                        if (s == null || s.IsCollected) continue;
                        var p = s.Position;
                        try
                        {
                            var b = s.Instance;
                            if (b != null && (bool)b && b.IsActive) p = b.transform.position;
                        }
                        catch { }
                        positions.Add(new[] { p.x, p.y, p.z });
                    }
                    // Keyed by roomId; two tracked rooms with the same id leave only the last
                    // one's positions.
                    if (positions.Count > 0) _run.extras[e.Room.roomId] = positions;
                }
                SaveRun();
            }
            catch (Exception ex) { Plugin.Log.LogError("saving extra balls: " + ex); }
        }

        /// <summary>
        /// Casts down from 0.2 above the point for up to 6 units. If the point sits more than 0.6
        /// above the floor it is snapped to floor plus ball radius; otherwise it is kept. For y =
        /// 3.0 with the floor at 1.0, the gap of 2.0 moves it to 1.0 + r.
        /// </summary>
        private static Vector3 Grounded(Vector3 p)
        {
            try
            {
                float r = Math.Max(0.03f, Balls.BallRadius);
                if (Physics.Raycast(p + Vector3.up * 0.2f, Vector3.down, out var hit, 6f, ~Balls.ballLayer.value, QueryTriggerInteraction.Ignore)
                    && p.y - hit.point.y > 0.6f)
                    return new Vector3(p.x, hit.point.y + r, p.z);
            }
            catch { }
            return p;
        }

        /// <summary>
        /// Restores only when the run file holds positions and no extras exist in memory yet, so
        /// repeated start passes cannot add the same balls twice. Saved positions for room ids
        /// missing from the world are not restored.
        /// </summary>
        private static void RestoreExtras()
        {
            if (_run.extras.Count == 0 || _extras.Count > 0) return;
            int n = 0;
            foreach (var r in Rooms.Rooms)
                if (_run.extras.TryGetValue(r.roomId, out var ps))
                    n += AddSpots(r, ps.Where(a => a != null && a.Length == 3).Select(a => Grounded(new Vector3(a[0], a[1], a[2]))).ToList());
            if (n > 0) Plugin.Log.LogInfo($"Restored {n} added balls from the run file");
        }

        // --- command dispatch (from the browser) ---
        public static (bool ok, string error, object value) Command(string op, System.Text.Json.JsonElement m)
        {
            // Reads "n" as a 32-bit integer from 1 to MaxAmount and throws on anything else. The
            // error therefore leaves Command as an exception, not as an error tuple.
            int Amount()
            {
                if (!m.TryGetProperty("n", out var n) || n.ValueKind != System.Text.Json.JsonValueKind.Number || !n.TryGetInt32(out int v))
                    throw new Exception("bad amount");
                if (v < 1 || v > MaxAmount) throw new Exception("amount out of range");
                return v;
            }
            switch (op)
            {
                case "ping": return (true, "pong", null);

                case "start_run":
                {
                    // Mode defaults to "monsters" and fresh defaults to true. A wrong JSON type
                    // for either makes GetString or GetBoolean throw.
                    string mode = m.TryGetProperty("mode", out var mo) ? mo.GetString() : "monsters";
                    bool fresh = !m.TryGetProperty("fresh", out var f) || f.GetBoolean();
                    if (mode != "monsters" && mode != "cozy") throw new Exception("bad mode");
                    // A new start is refused only while an earlier one has not yet reached
                    // StartGame; a _done request may be replaced.
                    if (_pendingStart != null && !_pendingStart.EndsWith("_done")) return (false, "busy", null);
                    // The only place a RunInfo is created when none was loaded.
                    if (_run == null) _run = new RunInfo();
                    _run.mode = mode;
                    SaveRun();
                    _pendingStart = fresh ? "fresh" : "continue";
                    _pendingStartAt = Time.unscaledTime;
                    StateDirty = true;
                    return (true, fresh ? "starting" : "continuing", null);
                }
                // Needs an existing run and always restarts it fresh, reusing the stored mode.
                case "reset_run":
                    if (_run == null) return (false, "no_run", null);
                    if (_pendingStart != null && !_pendingStart.EndsWith("_done")) return (true, "already_resetting", null);
                    _pendingStart = "fresh";
                    _pendingStartAt = Time.unscaledTime;
                    StateDirty = true;
                    return (true, "resetting", null);

                case "add_balls":
                {
                    // The amount is validated before the run check, so a bad amount throws even
                    // outside a run.
                    int n = Amount();
                    if (!RunActive) return (false, "not_in_run", null);
                    // Summed as long, so the check itself cannot overflow int.
                    if (_pendingAdd + (long)n > MaxPendingAdd) return (false, "busy", null);
                    _pendingAdd += n;
                    _rainBudget = Math.Min(_rainBudget + Math.Min(n, 150), 600);
                    _saveDirty = true; StateDirty = true;
                    if (Show(m)) Notify.Show($"+{n:N0} BALLS", AddColor);
                    // The reported remaining total counts queued additions and subtracts queued
                    // removals.
                    return (true, "added", new { n, remaining = Remaining() + _pendingAdd - _pendingRemove });
                }
                case "remove_balls":
                {
                    int n = Amount();
                    if (!RunActive) return (false, "not_in_run", null);
                    // With 500 balls left on the map, nothing queued to add and 100 queued to
                    // remove, remaining is 400. A request for 1,000 then takes 400 and reports 0
                    // remaining.
                    long remaining = Remaining() + _pendingAdd - _pendingRemove;
                    // A negative estimate clamps to 0, giving "nothing_left" and no banner.
                    int take = (int)Math.Max(0, Math.Min(n, remaining));
                    _pendingRemove += take;
                    _saveDirty = true; StateDirty = true;
                    if (take > 0 && Show(m)) Notify.Show($"{Minus}{take:N0} BALLS", RemoveColor);
                    return (true, take == 0 ? "nothing_left" : "removed", new { n = take, asked = n, remaining = remaining - take });
                }
                case "test_vac":
                    // The test operations answer "unknown op" unless the DevOps setting is
                    // enabled.
                    if (!Plugin.DevOps.Value) return (false, "unknown op", null);
                    var hv = HandVac() ?? throw new Exception("no hand vacuum");
                    if (m.GetProperty("on").GetBoolean()) hv.BeginUse(); else hv.EndUse();
                    return (true, "ok", new { active = hv.IsSucking, granted = hv.IsGranted, equipped = hv.IsEquipped });
                case "test_collect":
                {
                    if (!Plugin.DevOps.Value) return (false, "unknown op", null);
                    // Promotes dormant extra spots and collects their balls until want succeed.
                    // Collected spots are then pruned from the extras lists.
                    int want = m.GetProperty("n").GetInt32(); int hit = 0, tried = 0;
                    foreach (var e in _extras.Values.ToList())
                        foreach (var s in e.Spots.ToList())
                        {
                            if (hit >= want) break;
                            if (s.IsCollected) continue;
                            if (s.Instance == null || !(bool)s.Instance) Balls.PromoteBall(s);
                            var b = s.Instance;
                            if (b == null || !(bool)b) continue;
                            tried++;
                            if (Balls.CollectBall(b)) hit++;
                        }
                    foreach (var e in _extras.Values) e.Spots.RemoveAll(x => x == null || x.IsCollected);
                    return (true, "ok", new { collected = hit, tried, carried = Balls.CarriedBalls, cap = Balls.CarryCapacity });
                }
                case "test_probe":
                {
                    if (!Plugin.DevOps.Value) return (false, "unknown op", null);
                    var r = new List<string>();
                    foreach (var e in _extras.Values)
                        foreach (var s in e.Spots.Skip(Math.Max(0, e.Spots.Count - 300)).Take(6))
                        {
                            var b = s.Instance; string d = "dormant";
                            if (b != null && (bool)b)
                            {
                                var rb = b.Body;
                                d = $"inst y={b.transform.position.y:0.00} kin={rb?.isKinematic} grav={rb?.useGravity} v={rb?.linearVelocity.y:0.00} sleep={rb?.IsSleeping()} active={b.IsActive}";
                            }
                            r.Add($"spot y={s.Position.y:0.00} pinned={s.Pinned} {d}");
                        }
                    r.Add($"player y={TwoPixels.Room.RoomService.PlayerPosition().y:0.00} t={Time.time:0.0}");
                    return (true, "ok", r);
                }
                case "test_stats":
                {
                    if (!Plugin.DevOps.Value) return (false, "unknown op", null);
                    // Counts live extra balls and dormant "lost" ones. Among lost spots within 30
                    // units, wedged ones count as fallen, and ones with nothing below count as
                    // floating.
                    int fallen = 0, floating = 0, lost = 0, live = 0;
                    float rr = Math.Max(0.03f, Balls.BallRadius);
                    var pp = TwoPixels.Room.RoomService.PlayerPosition();
                    foreach (var e in _extras.Values)
                        foreach (var s in e.Spots)
                        {
                            if (s == null || s.IsCollected) continue;
                            var b = s.Instance;
                            if (b != null && (bool)b && b.IsActive) { live++; continue; }
                            lost++;
                            Vector3 pos = s.Position;
                            if ((pos - pp).sqrMagnitude > 900f) continue;
                            if (TwoPixels.Ball.BallService.IsWedgedInGeometry(pos))
                            {
                                fallen++; continue;
                            }
                            if (!UnityEngine.Physics.SphereCast(pos + Vector3.up * 0.01f, rr * 0.7f, Vector3.down, out _, rr * 1.5f, -1, UnityEngine.QueryTriggerInteraction.Collide)) floating++;
                        }
                    // stamina and hunger are reported as gemTime and histTime; -1 means
                    // that entry was not found.
                    float stamina = -1f, hunger = -1f;
                    var statusInfo = Status?.Status;
                    if (statusInfo != null)
                    {
                        foreach (var res in statusInfo.Resources)
                            if (res.ResourceData?.ResourceType == TwoPixels.Services.Status.ResourceType.Stamina) stamina = res.CurrentResourceValue;
                        foreach (var a in statusInfo.Attributes)
                            if (a.AttributeData?.AttributeType == TwoPixels.Services.Status.AttributeType.Hunger) hunger = a.CurrentAttributeValue;
                    }
                    return (true, "ok", new { floating, fallen, lost, live, gemTime = stamina, histTime = hunger });
                }
                case "test_look":
                {
                    if (!Plugin.DevOps.Value) return (false, "unknown op", null);
                    var cam = Player.CameraInteractTransform;
                    var e0 = cam.localEulerAngles;
                    // Only the pitch is replaced; yaw and roll keep their current values.
                    cam.localEulerAngles = new Vector3((float)m.GetProperty("pitch").GetDouble(), e0.y, e0.z);
                    return (true, "ok", null);
                }
                case "notify_style":
                {
                    if (m.TryGetProperty("enabled", out var en)) Notify.Enabled = en.GetBoolean();
                    // Every style value is clamped to a fixed range, so a size of 250 becomes 200.
                    // Options that are absent keep their current setting.
                    if (m.TryGetProperty("size", out var s0)) Notify.FontSize = UnityEngine.Mathf.Clamp((float)s0.GetDouble(), 16f, 200f);
                    if (m.TryGetProperty("y", out var y0)) Notify.AnchorY = UnityEngine.Mathf.Clamp((float)y0.GetDouble(), 0.05f, 0.95f);
                    if (m.TryGetProperty("spacing", out var g0)) Notify.Spacing = UnityEngine.Mathf.Clamp((float)g0.GetDouble(), 0f, 120f);
                    if (m.TryGetProperty("hold", out var h0)) Notify.Hold = UnityEngine.Mathf.Clamp((float)h0.GetDouble(), 0.5f, 30f);
                    if (m.TryGetProperty("lines", out var l0)) Notify.MaxLines = Math.Clamp(l0.GetInt32(), 1, 12);
                    if (m.TryGetProperty("counter", out var c0)) Counter.Enabled = c0.GetBoolean();
                    if (m.TryGetProperty("counter_room", out var cr0)) Counter.RoomOnly = cr0.GetBoolean();
                    if (m.TryGetProperty("counter_scale", out var cs0)) Counter.Scale = UnityEngine.Mathf.Clamp((float)cs0.GetDouble(), 0.5f, 2.5f);
                    if (m.TryGetProperty("counter_y", out var cy0)) Counter.TopY = UnityEngine.Mathf.Clamp((float)cy0.GetDouble(), 0f, 0.8f);
                    // Restyle is applied even when no counter option was given.
                    Counter.Restyle();
                    return (true, "ok", null);
                }
                case "notify_preview":
                {
                    // Not gated by DevOps. A missing "text" or "add" makes GetProperty throw.
                    string t = m.GetProperty("text").GetString();
                    bool add = m.GetProperty("add").GetBoolean();
                    Notify.Show(t, add ? AddColor : RemoveColor);
                    return (true, "ok", null);
                }
                case "test_tp":
                {
                    if (!Plugin.DevOps.Value) return (false, "unknown op", null);
                    string room = m.GetProperty("room").GetString();
                    foreach (var r in Rooms.Rooms)
                        if (r.roomId == room && r._ballSpots != null && r._ballSpots.Length > 0)
                        {
                            // Teleports to 1.2 units above the room's first spot.
                            TwoPixels.Helper.PlayerTeleport.Move(r._ballSpots[0].Position + Vector3.up * 1.2f);
                            return (true, "ok", null);
                        }
                    return (false, "no room", null);
                }
                case "debug":
                    // Available without DevOps.
                    return (true, "debug", Debug());
                default: return (false, "unknown op", null);
            }
        }

        /// <summary>
        /// Reports only doors that require unlocking, along with flashlight and sprint grants, tool
        /// availability, ball capacities and day-cycle values. Null-conditional access keeps
        /// missing services as nulls in the result.
        /// </summary>
        private static object Debug()
        {
            var doors = new List<object>();
            foreach (var o in UnityEngine.Object.FindObjectsOfType(Il2CppInterop.Runtime.Il2CppType.Of<TwoPixels.Interactables.DoorInteractable>(), true))
            {
                var d = o.TryCast<TwoPixels.Interactables.DoorInteractable>();
                if (d == null || !d.requiresUnlock) continue;
                doors.Add(new { name = d.name, key = d.unlockStatisticName, value = d.requiredValue, leadsTo = d.leadsToRoomId, locked = d.IsLocked, sealed_ = d.IsSealed });
            }
            var tb = Tools();
            bool? flashGranted = null, sprintGranted = null;
            var pc = Player?.PlayerBehaviourController;
            if (pc != null)
                foreach (var b in pc.Behaviours)
                {
                    var fl = b.TryCast<TwoPixels.Player.FlashlightBehaviour>(); if (fl != null) flashGranted = fl.IsGranted;
                    var sp = b.TryCast<TwoPixels.Player.SprintBehaviour>(); if (sp != null) sprintGranted = sp.IsSprintGranted();
                }
            return new
            {
                flashGranted, sprintGranted, doors,
                equipped = tb?.EquippedToolId,
                available = tb?.ToolBehaviourState?.AvailableTools?.ToArray()?.Select(x => x).ToArray(),
                handvacLabel = tb?.GetToolDisplayName("handvac"),
                carryCap = Balls?.CarryCapacity,
                tankCap = Balls?.TankCapacity,
                carried = Balls?.CarriedBalls,
                tank = Balls?.TankBalls,
                phase = Day?._phase.ToString(),
                timer = Day?._timer,
            };
        }

        /// <summary>
        /// Room totals and pit fill are gathered only in a world ("playing" or "other_save"). An
        /// exception partway leaves the partial sums that were added before it. compatPins is true
        /// only for one specific build id.
        /// </summary>
        public static object State()
        {
            var phase = Phase;
            var playrooms = new List<object>();
            long total = 0, done = 0; long pitCur = 0, pitMax = 0;
            if (phase == "playing" || phase == "other_save")
            {
                try
                {
                    foreach (var r in Rooms.Rooms)
                    {
                        int t = r.TotalBallCount, c = r.CollectedBallCount;
                        total += t; done += c;
                        if (t > 0) playrooms.Add(new { roomId = r.roomId, total = t, collected = c });
                        foreach (var p in r.ballPits) { pitCur += p.BallAmount; pitMax += p.MaximumBallAmount; }
                    }
                }
                catch { }
            }
            return new
            {
                type = "state", phase, slot = ActiveSlot, mode = _run?.mode,
                compat = Compat.Ok, compatProblem = Compat.Problem, build = Compat.BuildId, compatPins = Compat.BuildId == Compat.TestedBuild,
                remainingOnMap = Math.Max(0L, total - done),
                totalOnMap = total, collected = done,
                pitCurrent = pitCur, pitMax,
                pendingAdd = _pendingAdd, pendingRemove = _pendingRemove, pendingCredit = _pendingCredit,
                added = _addedTotal,
                removed = _removedTotal,
                carried = SafeCarried(),
                caught = Caught,
                playrooms
            };
        }

        /// <summary>
        /// Carried plus tank balls, or 0 outside the run or on any error.
        /// </summary>
        private static int SafeCarried() { try { return RunActive ? Balls.CarriedBalls + Balls.TankBalls : 0; } catch { return 0; } }

        // --- grant state ---
        private static int _pendingAdd, _pendingRemove, _pendingCredit;
        /// <summary>
        /// Running totals for State; reset to 0 only by a fresh start.
        /// </summary>
        private static long _addedTotal, _removedTotal;
        /// <summary>
        /// Set when counters or extras change; Tick writes the run file at most every 2 s while it
        /// is set.
        /// </summary>
        private static bool _saveDirty;
    }
}
