/*
 * STAND-IN for the TwoPixels game the plug-in runs in: building a world. The menu's StartGame
 * leaves a loader that counts a few frames and then builds the "World" object (the services, seven
 * rooms with baked ball spots and pits, doors, the monster) and the player, fresh or restored from
 * the slot file. Also the slot file's form.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TwoPixels.BackroomCleaner;
using TwoPixels.DayTime;
using TwoPixels.Enemy;
using TwoPixels.Interactables;
using TwoPixels.Player;
using TwoPixels.Room;
using TwoPixels.Services.ProgressionReward;
using TwoPixels.Services.Skill;
using TwoPixels.Services.Statistic;
using TwoPixels.Services.Status;
using TwoPixels.UserInterfaces;
using TwoPixels.UserInterfaces.HUD;
using TwoPixels.Utilities;
using UnityEngine;
using BallService = TwoPixels.Ball.BallService;
using BallSpot = TwoPixels.Ball.BallSpot;

namespace TwoPixels.StandIn
{
    /// <summary>Waits FramesLeft frames after the menu closed, then builds the world.</summary>
    public class WorldLoader : MonoBehaviour
    {
        public WorldLoader() { }
        public WorldLoader(IntPtr pointer) : base(pointer) { }

        public int Slot { get => Get<int>(); set => Set(value); }
        public bool Fresh { get => Get<bool>(); set => Set(value); }
        public GameModeType Mode { get => Get<GameModeType>(); set => Set(value); }
        public int FramesLeft { get => Get<int>(); set => Set(value); }

        private void Update()
        {
            if (--FramesLeft > 0) return;
            UnityEngine.Object.DestroyImmediate(gameObject);
            WorldBuilder.Build(Slot, Fresh, Mode);
        }
    }

    public static class WorldBuilder
    {
        /// <summary>The rooms in the order the levels are played.</summary>
        public static readonly string[] RoomIds = { "Playroom", "RoomWaitingArea", "Backroom", "Poolroom", "Room_School", "Room_Office", "Room_Hotel" };
        internal const float RoomSpacing = 40f;

        public static void CreateMenu() => new GameObject("MainMenu").AddComponent<MainMenuCanvas>();

        public static void Build(int slot, bool fresh, GameModeType mode)
        {
            var saved = fresh ? null : SlotFile.Read(TwoPixelsEasyAutoSaveHelper.SlotPath(slot));
            fresh = saved == null;
            var world = new GameObject("World");
            GameManager.Instance.World = world;
            GameManager.Instance.CurrentMode = mode;

            var rooms = world.AddComponent<RoomService>();
            var balls = world.AddComponent<BallService>();
            var stats = world.AddComponent<StatisticService>();
            var day = world.AddComponent<DayTimeService>();
            world.AddComponent<StatusService>();
            var skills = world.AddComponent<SkillService>();
            var enemies = world.AddComponent<EnemyService>();
            world.AddComponent<ProgressionRewardService>();
            world.AddComponent<ProgressHUD>();
            world.AddComponent<BallInventoryHUD>();
            world.AddComponent<StartRoomPrologue>()._waitingForBanner = fresh;

            for (int i = 0; i < RoomIds.Length; i++) rooms.Rooms.Add(BuildRoom(world, i, balls.BallRadius));
            for (int i = 1; i < RoomIds.Length; i++)
                Door(world, "Door_" + RoomIds[i], DoorKeyIds.Prefix + RoomIds[i], RoomIds[i], false, (i - 0.5f) * RoomSpacing);
            Door(world, "Door_Cleanroom", "staff_keycard", "Cleanroom", true, -RoomSpacing / 2f);

            var monster = new GameObject("Monster");
            monster.transform.SetParent(world.transform, false);
            monster.transform.position = new Vector3(2 * RoomSpacing, 0f, 10f);
            enemies._activeEnemy = monster.AddComponent<Monster>();

            BuildPlayer(new Vector3(0f, 0f, -10f));

            day.CurrentDayTime = DayTimeType.Night;
            day._phase = DayTimeService.CyclePhase.Opening;
            if (saved != null) Restore(saved, rooms, balls, stats, day);

            rooms.IsInitialized = balls.IsInitialized = day.IsInitialized = skills.IsInitialized = true;
            var helper = TwoPixelsEasyAutoSaveHelper.Instance;
            helper.ActiveSlot = slot;
            helper.HasActiveSlot = true;
            helper.WriteActiveSlot();   // the slot exists from now on
            Debug.Log($"[Game] slot {slot + 1} {(fresh ? "new game" : "continued")} ({mode})");
        }

        private static RoomObject BuildRoom(GameObject world, int i, float radius)
        {
            var go = new GameObject(RoomIds[i]);
            go.transform.SetParent(world.transform, false);
            go.transform.position = new Vector3(i * RoomSpacing, 0f, 0f);
            var room = go.AddComponent<RoomObject>();
            room.roomId = RoomIds[i];
            var center = go.transform.position;

            var floor = new GameObject("Floor");
            floor.transform.SetParent(go.transform, false);
            var box = floor.AddComponent<BoxCollider>();
            box.center = new Vector3(0f, -0.1f, 0f);
            box.size = new Vector3(2 * RoomObject.HalfSize, 0.2f, 2 * RoomObject.HalfSize);

            // Baked spots: a fixed scatter per room, the balls lying on the floor.
            var rng = new System.Random(1000 + i);
            // A long: an int argument would pick the interop (IntPtr) constructor.
            var spots = new Il2CppReferenceArray<BallSpot>((long)(60 + 15 * i));
            for (int k = 0; k < spots.Length; k++)
            {
                var pos = center + new Vector3((float)(rng.NextDouble() * 26 - 13), radius, (float)(rng.NextDouble() * 26 - 13));
                var spot = new BallSpot();
                spot.Setup(pos, false, pos, room, k);
                spots[k] = spot;
            }
            room._ballSpots = spots;

            for (int p = 0; p < 1 + i % 2; p++)
            {
                var pitGo = new GameObject("BallPit" + (p + 1));
                pitGo.transform.SetParent(go.transform, false);
                pitGo.transform.localPosition = new Vector3(p == 0 ? -10f : 10f, 0f, 12f);
                var pit = pitGo.AddComponent<BallPit>();
                pit.MaximumBallAmount = 40 + 10 * i;
                room.ballPits.Add(pit);
            }

            room._isolationVolumes.Add(new IsolationVolume
            {
                Center = center + new Vector3(0f, RoomObject.Height / 2f, 0f),
                Extents = new Vector3(RoomObject.HalfSize, RoomObject.Height / 2f, RoomObject.HalfSize),
            });
            return room;
        }

        private static void Door(GameObject world, string name, string key, string leadsTo, bool isSealed, float x)
        {
            var go = new GameObject(name);
            go.transform.SetParent(world.transform, false);
            go.transform.position = new Vector3(x, 0f, 0f);
            var door = go.AddComponent<DoorInteractable>();
            door.requiresUnlock = true;
            door.unlockStatisticName = key;
            door.requiredValue = 1;
            door.leadsToRoomId = leadsTo;
            door.IsSealed = isSealed;
        }

        private static void BuildPlayer(Vector3 at)
        {
            var go = new GameObject("Player");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.transform.position = at;
            var player = go.AddComponent<PersistentPlayer>();
            var cam = new GameObject("CameraInteract");
            cam.transform.SetParent(go.transform, false);
            cam.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            player.CameraInteractTransform = cam.transform;
            var controller = go.AddComponent<PlayerBehaviourController>();
            controller.Behaviours.Add(go.AddComponent<ToolBehaviour>());
            controller.Behaviours.Add(go.AddComponent<HandVacuumBehaviour>());
            controller.Behaviours.Add(go.AddComponent<FlashlightBehaviour>());
            controller.Behaviours.Add(go.AddComponent<SprintBehaviour>());
            controller.BehavioursSetup = true;
            player.PlayerBehaviourController = controller;
            PersistentPlayer.Instance = player;
        }

        private static void Restore(SlotFile f, RoomService rooms, BallService balls, StatisticService stats, DayTimeService day)
        {
            foreach (var data in f.Rooms)
            {
                var room = rooms.Rooms.Find(r => r.roomId == data.RoomId);
                if (room == null) continue;
                var spots = room._ballSpots;
                foreach (int i in data.Collected)
                    if (i >= 0 && i < spots.Length && spots[i] != null) spots[i]._IsCollected_k__BackingField = true;
                for (int p = 0; p < data.Pits.Count && p < room.ballPits.Count; p++) room.ballPits[p].BallAmount = data.Pits[p];
            }
            foreach (var s in f.Stats) stats.SetStatistic(s.Key, s.Scope, s.Value);
            day.CurrentDayTime = f.DayTime;
            day._phase = f.Phase;
            day._timer = f.Timer;
            balls.CarriedBalls = f.Carried;
        }
    }

    /// <summary>The content of a slot file.</summary>
    public class SlotFile
    {
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = true,
            Converters = { new JsonStringEnumConverter() },
        };

        public int Slot { get; set; }
        public string Mode { get; set; }
        public string SavedAt { get; set; }
        public List<RoomSaveData> Rooms { get; set; } = new List<RoomSaveData>();
        public List<StatEntry> Stats { get; set; } = new List<StatEntry>();
        public DayTimeType DayTime { get; set; }
        public DayTimeService.CyclePhase Phase { get; set; }
        public float Timer { get; set; }
        public int Carried { get; set; }

        /// <summary>The file's content, or null when it is missing or unreadable.</summary>
        public static SlotFile Read(string path)
        {
            try { return File.Exists(path) ? JsonSerializer.Deserialize<SlotFile>(File.ReadAllText(path), Options) : null; }
            catch (Exception e) { Debug.LogWarning($"[Game] unreadable save {path}: {e.Message}"); return null; }
        }

        public static void Write(string path, SlotFile file) => File.WriteAllText(path, JsonSerializer.Serialize(file, Options));
    }

    public class StatEntry
    {
        public string Key { get; set; }
        public StatisticScope Scope { get; set; }
        public int Value { get; set; }
    }
}
