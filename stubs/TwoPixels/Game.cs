/*
 * STAND-IN for the TwoPixels game the plug-in runs in: the game manager and modes, the main menu,
 * the save helper with its slot files (SaveFile_<n>.json in Application.persistentDataPath), the
 * player teleport and the localisation table.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using TwoPixels.BackroomCleaner;
using TwoPixels.Player;
using TwoPixels.StandIn;
using UnityEngine;

namespace TwoPixels.BackroomCleaner
{
    public enum GameModeType { Monsters, Cozy }

    public class GameManager : MonoBehaviour
    {
        public GameManager() { }
        public GameManager(IntPtr pointer) : base(pointer) { }

        public static GameManager Instance { get; internal set; }

        public GameModeType CurrentMode { get => Get<GameModeType>(); set => Set(value); }
        public GameObject World { get => Get<GameObject>(); set => Set(value); }

        /// <summary>Leaves the game for the main menu; calling it in the menu changes nothing.</summary>
        public void ReturnToMainMenu()
        {
            foreach (var loader in UnityEngine.Object.FindObjectsOfType(Il2CppInterop.Runtime.Il2CppType.Of<WorldLoader>(), true))
                UnityEngine.Object.DestroyImmediate(((WorldLoader)loader).gameObject);
            if (World != null) UnityEngine.Object.DestroyImmediate(World);
            World = null;
            var player = PersistentPlayer.Instance;
            if (player != null) UnityEngine.Object.DestroyImmediate(player.gameObject);
            PersistentPlayer.Instance = null;
            var helper = Utilities.TwoPixelsEasyAutoSaveHelper.Instance;
            if (helper != null) { helper.HasActiveSlot = false; helper.ActiveSlot = -1; }
            if (UnityEngine.Object.FindAnyObjectByType<UserInterfaces.MainMenuCanvas>() == null) WorldBuilder.CreateMenu();
        }

        public void DeleteSlot(int slot)
        {
            var path = Utilities.TwoPixelsEasyAutoSaveHelper.SlotPath(slot);
            if (File.Exists(path)) File.Delete(path);
        }
    }
}

namespace TwoPixels.UserInterfaces
{
    public class MainMenuCanvas : MonoBehaviour
    {
        public MainMenuCanvas() { }
        public MainMenuCanvas(IntPtr pointer) : base(pointer) { }

        /// <summary>Closes the menu; the world is built a few frames later by a loader.</summary>
        public void StartGame(int slot, bool fresh, GameModeType mode)
        {
            var loader = new GameObject("Loading").AddComponent<WorldLoader>();
            loader.Slot = slot;
            loader.Fresh = fresh;
            loader.Mode = mode;
            loader.FramesLeft = 3;
            UnityEngine.Object.DestroyImmediate(gameObject);
        }
    }
}

namespace TwoPixels.Utilities
{
    public class TwoPixelsEasyAutoSaveHelper : MonoBehaviour
    {
        public TwoPixelsEasyAutoSaveHelper() { ActiveSlot = -1; }
        public TwoPixelsEasyAutoSaveHelper(IntPtr pointer) : base(pointer) { }

        public static TwoPixelsEasyAutoSaveHelper Instance { get; internal set; }

        public bool HasActiveSlot { get => Get<bool>(); set => Set(value); }
        public int ActiveSlot { get => Get<int>(); set => Set(value); }

        internal static string SlotPath(int slot) => Path.Combine(Application.persistentDataPath, $"SaveFile_{slot}.json");

        /// <summary>A slot exists while its file does.</summary>
        public static bool SlotExists(int slot) => File.Exists(SlotPath(slot));

        /// <summary>Writes the active slot's file (nothing without an active slot).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Save() => WriteActiveSlot();

        /// <summary>The save itself: each room's GetSaveData, the statistics, the day, the carried balls.</summary>
        internal bool WriteActiveSlot()
        {
            var rooms = UnityEngine.Object.FindAnyObjectByType<Room.RoomService>();
            if (!HasActiveSlot || rooms == null || !rooms.IsInitialized) return false;
            var file = new SlotFile
            {
                Slot = ActiveSlot,
                Mode = GameManager.Instance.CurrentMode.ToString(),
                SavedAt = DateTime.Now.ToString("s"),
            };
            foreach (var r in rooms.Rooms) file.Rooms.Add(r.GetSaveData());
            var stats = UnityEngine.Object.FindAnyObjectByType<Services.Statistic.StatisticService>();
            if (stats != null)
                foreach (var kv in stats.Values) file.Stats.Add(new StatEntry { Key = kv.Key.Item1, Scope = kv.Key.Item2, Value = kv.Value });
            var day = UnityEngine.Object.FindAnyObjectByType<DayTime.DayTimeService>();
            if (day != null) { file.DayTime = day.CurrentDayTime; file.Phase = day._phase; file.Timer = day._timer; }
            file.Carried = UnityEngine.Object.FindAnyObjectByType<Ball.BallService>()?.CarriedBalls ?? 0;
            SlotFile.Write(SlotPath(ActiveSlot), file);
            return true;
        }
    }
}

namespace TwoPixels.Helper
{
    public static class PlayerTeleport
    {
        public static void Move(Vector3 position)
        {
            var p = PersistentPlayer.Instance;
            if (p != null) p.transform.position = position;
        }
    }
}

namespace TwoPixels.Services.Localization
{
    public static class Loca
    {
        private static readonly Dictionary<(string, string), string> Table = new Dictionary<(string, string), string>
        {
            [("Rooms", "room_playroom")] = "Playroom",
            [("Rooms", "room_roomwaitingarea")] = "Waiting Area",
            [("Rooms", "room_backroom")] = "The Backroom",
            [("Rooms", "room_poolroom")] = "Pool Room",
            [("Rooms", "room_room_school")] = "School",
            [("Rooms", "room_room_office")] = "Office",
            [("Rooms", "room_room_hotel")] = "Hotel",
        };

        /// <summary>The text for a key; an unknown key comes back as it is.</summary>
        public static string Get(string table, string key) => Table.TryGetValue((table, key), out var s) ? s : key;
    }
}
