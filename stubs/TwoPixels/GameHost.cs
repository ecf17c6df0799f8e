/*
 * STAND-IN for the TwoPixels game the plug-in runs in: the host. Boot sets up the game folder,
 * the persistent objects and the main menu, then has the BepInEx stand-in load the plug-ins.
 * Do carries out one typed player action and returns the text to print.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using TwoPixels.BackroomCleaner;
using TwoPixels.DayTime;
using TwoPixels.Enemy;
using TwoPixels.Helper;
using TwoPixels.Player;
using TwoPixels.Room;
using TwoPixels.Services.ProgressionReward;
using TwoPixels.UserInterfaces;
using TwoPixels.Utilities;
using UnityEngine;
using BallService = TwoPixels.Ball.BallService;
using BallDepositChannel = TwoPixels.Ball.BallDepositChannel;

namespace TwoPixels.StandIn
{
    public static partial class GameHost
    {
        public const string Help =
            "in the menu:  new <slot 1-3> [monsters|cozy] | continue <slot> | slots | quit\n" +
            "in a game:    menu | save | status | tp <roomId> | sprint | caught [killer]\n" +
            "              vacuum on|off | collect [n] (this room, default 10) | deposit (into the pits)\n" +
            "anywhere:     texts (the words on screen, one text a line)";

        public static void Boot(string gameRoot, IEnumerable<Assembly> plugins)
        {
            Paths.SetGameRoot(gameRoot);
            var data = Path.Combine(Paths.GameRootPath, "userdata");
            Directory.CreateDirectory(data);
            // Unity's Application.persistentDataPath has only a getter and its folder is chosen by
            // the platform, but here it can be set, so the slot files go into the userdata folder
            // under the given game root.
            Application.persistentDataPath = data;

            var gm = new GameObject("GameManager");
            UnityEngine.Object.DontDestroyOnLoad(gm);
            GameManager.Instance = gm.AddComponent<GameManager>();
            var saver = new GameObject("SaveHelper");
            UnityEngine.Object.DontDestroyOnLoad(saver);
            TwoPixelsEasyAutoSaveHelper.Instance = saver.AddComponent<TwoPixelsEasyAutoSaveHelper>();
            WorldBuilder.CreateMenu();
            // The game's font assets: TextMeshPro's default face and the game's own heavy face.
            TMPro.TMP_Settings.defaultFontAsset = new TMPro.TMP_FontAsset("LiberationSans SDF");
            new TMPro.TMP_FontAsset("Rounded-Black SDF");

            IL2CPPChainloader.LoadPlugins(plugins ?? Enumerable.Empty<Assembly>());
        }

        private static T Find<T>() where T : UnityEngine.Object => UnityEngine.Object.FindAnyObjectByType<T>();

        private static PersistentPlayer ThePlayer => PersistentPlayer.Instance != null ? PersistentPlayer.Instance : null;

        private static T PlayerBehaviour<T>() where T : MonoBehaviour
        {
            var c = ThePlayer?.PlayerBehaviourController;
            if (c == null) return null;
            foreach (var b in c.Behaviours) { var t = b.TryCast<T>(); if (t != null) return t; }
            return null;
        }

        private static bool InWorld
        {
            get { var r = Find<RoomService>(); return ThePlayer != null && r != null && r.IsInitialized; }
        }

        private static string Where => Find<MainMenuCanvas>() != null ? "in the main menu" : InWorld ? "in a game" : "loading";

        public static string Do(string line)
        {
            var words = (line ?? "").Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return "";
            string rest = string.Join(" ", words.Skip(1));
            try
            {
                switch (words[0].ToLowerInvariant())
                {
                    case "help": return Help;
                    case "new": return Start(words, true);
                    case "continue": return Start(words, false);
                    case "menu":
                        GameManager.Instance.ReturnToMainMenu();
                        return "main menu";
                    case "save": return Save();
                    case "caught": return Caught(rest.Length > 0 ? rest : "Monster");
                    case "sprint": return Sprint();
                    case "vacuum": return Vacuum(rest);
                    case "collect": return rest.Length == 0 ? Collect(10) : int.TryParse(rest, out int n) ? Collect(n) : "usage: collect [n]";
                    case "deposit": return Deposit();
                    case "tp": return Teleport(rest);
                    case "status": return Status();
                    case "slots": return Slots();
                    case "texts": return Texts();
                    case "quit":
                        Application.Quit();
                        return "bye";
                    default: return $"unknown command '{words[0]}' (type help)";
                }
            }
            catch (Exception e) { return "error: " + e.Message; }
        }

        /// <summary>The active TextMeshPro texts that show (not blank, not faded out), one a line.</summary>
        private static string Texts()
        {
            var lines = new List<string>();
            foreach (var o in UnityEngine.Object.FindObjectsOfType(Il2CppInterop.Runtime.Il2CppType.Of<TMPro.TMP_Text>(), false))
            {
                var t = o.TryCast<TMPro.TMP_Text>();
                if (!string.IsNullOrWhiteSpace(t.text) && t.color.a > 0.01f) lines.Add(t.text.Replace("\n", " / "));
            }
            return lines.Count == 0 ? "(no text on screen)" : string.Join("\n", lines);
        }

        private static string Start(string[] words, bool fresh)
        {
            if (words.Length < 2 || !int.TryParse(words[1], out int n) || n < 1 || n > 3)
                return fresh ? "usage: new <slot 1-3> [monsters|cozy]" : "usage: continue <slot 1-3>";
            var menu = Find<MainMenuCanvas>();
            if (menu == null) return "not in the main menu (" + Where + ")";
            GameModeType mode;
            if (fresh)
            {
                string m = words.Length > 2 ? words[2].ToLowerInvariant() : "monsters";
                if (m != "monsters" && m != "cozy") return "mode is monsters or cozy";
                mode = m == "cozy" ? GameModeType.Cozy : GameModeType.Monsters;
            }
            else
            {
                var file = SlotFile.Read(TwoPixelsEasyAutoSaveHelper.SlotPath(n - 1));
                if (file == null) return $"slot {n} is empty";
                mode = Enum.TryParse(file.Mode, out GameModeType saved) ? saved : GameModeType.Monsters;
            }
            menu.StartGame(n - 1, fresh, mode);
            return $"{(fresh ? "starting a new game" : "continuing")} in slot {n} ({mode.ToString().ToLowerInvariant()})...";
        }

        private static string Save()
        {
            var helper = TwoPixelsEasyAutoSaveHelper.Instance;
            if (!helper.HasActiveSlot || !InWorld) return "nothing to save (" + Where + ")";
            helper.Save();
            return $"saved slot {helper.ActiveSlot + 1}";
        }

        private static string Caught(string killer)
        {
            if (!InWorld) return "not in a game";
            var enemies = Find<EnemyService>();
            var monster = enemies?._activeEnemy;
            if (monster == null) return "no monster around";
            monster.IsCaught = true;
            if (enemies.TriggerDeathFlow(killer))
            {
                GameManager.Instance.ReturnToMainMenu();
                return $"caught by {killer}: you died. Back in the main menu.";
            }
            return $"caught by {killer}, but the death was blocked: still alive";
        }

        private static string Sprint()
        {
            var sprint = PlayerBehaviour<SprintBehaviour>();
            var rewards = Find<ProgressionRewardService>();
            if (sprint == null || rewards == null) return "not in a game";
            return $"sprint granted: {YesNo(sprint.IsSprintGranted())}, reward 'sprint' granted: {YesNo(rewards.IsGranted("sprint"))}";
        }

        private static string YesNo(bool b) => b ? "yes" : "no";

        private static string Vacuum(string arg)
        {
            var vac = PlayerBehaviour<HandVacuumBehaviour>();
            if (vac == null) return "not in a game";
            if (arg == "on") vac.BeginUse();
            else if (arg == "off") vac.EndUse();
            else return "usage: vacuum on|off";
            return $"vacuum {(vac.IsSucking ? "on" : "off")} (owned {YesNo(vac.IsGranted)}, equipped {YesNo(vac.IsEquipped)})";
        }

        private static RoomObject CurrentRoom()
        {
            var rooms = Find<RoomService>();
            return rooms == null ? null : rooms.PlayerRoom ?? rooms.FindPlayerRoom();
        }

        private static string Collect(int n)
        {
            var vac = PlayerBehaviour<HandVacuumBehaviour>();
            var balls = Find<BallService>();
            if (vac == null || balls == null) return "not in a game";
            // Collecting is vacuuming: the vacuum runs for it unless it is already on.
            bool wasOn = vac.IsSucking;
            if (!wasOn) vac.BeginUse();
            var room = CurrentRoom();
            int got = 0;
            bool full = false;
            foreach (var spot in room._ballSpots)
            {
                if (got >= n) break;
                if (spot == null || spot.IsCollected) continue;
                if (spot.Instance == null) balls.PromoteBall(spot);
                if (spot.Instance == null) continue;
                if (!balls.CollectBall(spot.Instance)) { full = true; break; }
                got++;
            }
            if (!wasOn) vac.EndUse();
            return $"collected {got} in {room.roomId} ({room.TotalBallCount - room.CollectedBallCount} left), carrying {balls.CarriedBalls}/{balls.CarryCapacity}" +
                   (full ? ", the vacuum is full" : "");
        }

        private static string Deposit()
        {
            var balls = Find<BallService>();
            if (balls == null || !InWorld) return "not in a game";
            if (balls.CarriedBalls == 0) return "the vacuum is empty";
            int done = 0;
            while (balls.CarriedBalls > 0 && balls.DeliverCountToPit(BallDepositChannel.HandVacuum, 1)) { balls.CarriedBalls--; done++; }
            return $"deposited {done}, carrying {balls.CarriedBalls}" + (balls.CarriedBalls > 0 ? " (every pit is full)" : "");
        }

        private static string Teleport(string roomId)
        {
            var rooms = Find<RoomService>();
            if (rooms == null || !InWorld) return "not in a game";
            var room = rooms.Rooms.FirstOrDefault(r => string.Equals(r.roomId, roomId, StringComparison.OrdinalIgnoreCase));
            if (room == null) return "no room " + roomId + " (rooms: " + string.Join(", ", WorldBuilder.RoomIds) + ")";
            PlayerTeleport.Move(room.transform.position + new Vector3(0f, 0f, -10f));
            return "you are in " + room.roomId;
        }

        private static string Status()
        {
            if (!InWorld) return Where + "; " + Slots();
            var helper = TwoPixelsEasyAutoSaveHelper.Instance;
            var rooms = Find<RoomService>();
            var balls = Find<BallService>();
            var day = Find<DayTimeService>();
            var vac = PlayerBehaviour<HandVacuumBehaviour>();
            var here = rooms.PlayerRoom;
            var sb = new StringBuilder();
            sb.AppendLine($"slot {helper.ActiveSlot + 1} ({GameManager.Instance.CurrentMode.ToString().ToLowerInvariant()}), player in {here?.roomId ?? "no room"} at {RoomService.PlayerPosition()}");
            sb.AppendLine($"day: {day.CurrentDayTime}, phase {day._phase}, {day._timer:0.0} s");
            sb.AppendLine($"vacuum {(vac.IsSucking ? "on" : "off")} (owned {YesNo(vac.IsGranted)}, equipped {YesNo(vac.IsEquipped)}), carrying {balls.CarriedBalls}/{balls.CarryCapacity}, tank {balls.TankBalls}/{balls.TankCapacity}");
            foreach (var r in rooms.Rooms)
            {
                int cur = r.ballPits.Sum(p => p.BallAmount), max = r.ballPits.Sum(p => p.MaximumBallAmount);
                sb.AppendLine($"  {r.roomId,-16} {r.TotalBallCount,4} balls, {r.CollectedBallCount,4} collected, pits {cur}/{max}");
            }
            return sb.ToString().TrimEnd();
        }

        private static string Slots()
        {
            var parts = new List<string>();
            for (int i = 0; i < 3; i++)
            {
                var f = TwoPixelsEasyAutoSaveHelper.SlotExists(i) ? SlotFile.Read(TwoPixelsEasyAutoSaveHelper.SlotPath(i)) : null;
                parts.Add($"slot {i + 1}: " + (f == null ? "empty" : $"{f.Mode.ToLowerInvariant()}, saved {f.SavedAt}"));
            }
            return string.Join("; ", parts);
        }
    }
}
