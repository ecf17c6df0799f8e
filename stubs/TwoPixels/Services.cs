/*
 * STAND-IN for the TwoPixels game the plug-in runs in: the world's services (day cycle,
 * statistics, status, skills, progression rewards, the enemy), the doors and the start prologue,
 * and the two HUDs the plug-in refreshes. Values live in the interop slot store.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TwoPixels.Player;
using TwoPixels.Room;
using TwoPixels.Services.Statistic;
using UnityEngine;

namespace TwoPixels.DayTime
{
    public enum DayTimeType { Day, Evening, Night }

    public class DayTimeService : MonoBehaviour
    {
        public enum CyclePhase { Opening, Day, Evening, Night }

        /// <summary>Seconds each of Day, Evening and Night lasts.</summary>
        internal const float PhaseLength = 120f;

        public DayTimeService() { }
        public DayTimeService(IntPtr pointer) : base(pointer) { }

        public bool IsInitialized { get => Get<bool>(); set => Set(value); }
        public DayTimeType CurrentDayTime { get => Get<DayTimeType>(); set => Set(value); }
        public CyclePhase _phase { get => Get<CyclePhase>(); set => Set(value); }
        public float _timer { get => Get<float>(); set => Set(value); }

        /// <summary>Ends the night (or the opening night): a new day starts.</summary>
        public void WakeUp()
        {
            if (_phase != CyclePhase.Opening && _phase != CyclePhase.Night && CurrentDayTime != DayTimeType.Night) return;
            _phase = CyclePhase.Day;
            CurrentDayTime = DayTimeType.Day;
            _timer = 0f;
        }

        private void Update()
        {
            if (!IsInitialized || _phase == CyclePhase.Opening) return;
            _timer += Time.deltaTime;
            if (_timer < PhaseLength) return;
            _timer = 0f;
            _phase = _phase == CyclePhase.Day ? CyclePhase.Evening : _phase == CyclePhase.Evening ? CyclePhase.Night : CyclePhase.Day;
            CurrentDayTime = _phase == CyclePhase.Day ? DayTimeType.Day : _phase == CyclePhase.Evening ? DayTimeType.Evening : DayTimeType.Night;
        }
    }
}

namespace TwoPixels.Services.Statistic
{
    public enum StatisticScope { Global, Seed }

    public class StatisticService : MonoBehaviour
    {
        public StatisticService() { Values = new Dictionary<(string, StatisticScope), int>(); }
        public StatisticService(IntPtr pointer) : base(pointer) { }

        internal Dictionary<(string, StatisticScope), int> Values { get => Get<Dictionary<(string, StatisticScope), int>>(); set => Set(value); }

        public int GetStatistic(string key, StatisticScope scope) => Values.TryGetValue((key, scope), out var v) ? v : 0;
        public void SetStatistic(string key, StatisticScope scope, int value) => Values[(key, scope)] = value;
    }
}

namespace TwoPixels.Services.Status
{
    public enum AttributeType { Hunger, IndividualLighterFuel, MaximumFlashlightFuel, IndividualFlashlightFuelStorage }
    public enum ResourceType { Stamina }

    public class AttributeData : Il2CppSystem.Object
    {
        public AttributeData() { }
        public AttributeData(IntPtr pointer) : base(pointer) { }
        public AttributeType AttributeType { get => Get<AttributeType>(); set => Set(value); }
    }

    public class AttributeState : Il2CppSystem.Object
    {
        public AttributeState() { }
        public AttributeState(IntPtr pointer) : base(pointer) { }
        public AttributeData AttributeData { get => Get<AttributeData>(); set => Set(value); }
        public float CurrentAttributeValue { get => Get<float>(); set => Set(value); }
    }

    public class ResourceData : Il2CppSystem.Object
    {
        public ResourceData() { }
        public ResourceData(IntPtr pointer) : base(pointer) { }
        public ResourceType ResourceType { get => Get<ResourceType>(); set => Set(value); }
    }

    public class ResourceState : Il2CppSystem.Object
    {
        public ResourceState() { }
        public ResourceState(IntPtr pointer) : base(pointer) { }
        public ResourceData ResourceData { get => Get<ResourceData>(); set => Set(value); }
        public float CurrentResourceValue { get => Get<float>(); set => Set(value); }
        public float CurrentMaximumValue { get => Get<float>(); set => Set(value); }
    }

    /// <summary>The player's attributes and resources.</summary>
    public class PlayerStatus : Il2CppSystem.Object
    {
        public PlayerStatus()
        {
            Attributes = new List<AttributeState>();
            Resources = new List<ResourceState>();
        }

        public PlayerStatus(IntPtr pointer) : base(pointer) { }

        public List<AttributeState> Attributes { get => Get<List<AttributeState>>(); set => Set(value); }
        public List<ResourceState> Resources { get => Get<List<ResourceState>>(); set => Set(value); }
    }

    public class StatusService : MonoBehaviour
    {
        public StatusService()
        {
            var s = new PlayerStatus();
            void Attr(AttributeType t, float v) =>
                s.Attributes.Add(new AttributeState { AttributeData = new AttributeData { AttributeType = t }, CurrentAttributeValue = v });
            Attr(AttributeType.Hunger, 0f);
            Attr(AttributeType.IndividualLighterFuel, 100f);
            Attr(AttributeType.MaximumFlashlightFuel, 100f);
            Attr(AttributeType.IndividualFlashlightFuelStorage, 100f);
            s.Resources.Add(new ResourceState { ResourceData = new ResourceData { ResourceType = ResourceType.Stamina }, CurrentResourceValue = 100f, CurrentMaximumValue = 100f });
            Status = s;
        }

        public StatusService(IntPtr pointer) : base(pointer) { }

        public PlayerStatus Status { get => Get<PlayerStatus>(); set => Set(value); }
    }
}

namespace TwoPixels.Services.Skill
{
    public class SkillData : Il2CppSystem.Object
    {
        public SkillData() { }
        public SkillData(IntPtr pointer) : base(pointer) { }

        public string Id { get => Get<string>(); set => Set(value); }
        public string ToolId { get => Get<string>(); set => Set(value); }
        public int Level { get => Get<int>(); set => Set(value); }
        public int MaxLevel { get => Get<int>(); set => Set(value); }
    }

    public class SkillService : MonoBehaviour
    {
        public SkillService()
        {
            Skills = new List<SkillData>
            {
                new SkillData { Id = "handvac_capacity", ToolId = ToolIds.HandVacuum, MaxLevel = 5 },
                new SkillData { Id = "handvac_power", ToolId = ToolIds.HandVacuum, MaxLevel = 3 },
                new SkillData { Id = "flashlight_battery", ToolId = ToolIds.Flashlight, MaxLevel = 3 },
            };
        }

        public SkillService(IntPtr pointer) : base(pointer) { }

        public bool IsInitialized { get => Get<bool>(); set => Set(value); }
        public List<SkillData> Skills { get => Get<List<SkillData>>(); set => Set(value); }

        public void SetSkillLevel(string id, int level)
        {
            foreach (var s in Skills) if (s.Id == id) s.Level = Math.Clamp(level, 0, s.MaxLevel);
        }

        internal int LevelOf(string id)
        {
            foreach (var s in Skills) if (s.Id == id) return s.Level;
            return 0;
        }
    }
}

namespace TwoPixels.Services.ProgressionReward
{
    public class ProgressionRewardService : MonoBehaviour
    {
        public ProgressionRewardService() { GrantedRewards = new List<string>(); }
        public ProgressionRewardService(IntPtr pointer) : base(pointer) { }

        public List<string> GrantedRewards { get => Get<List<string>>(); set => Set(value); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsGranted(string rewardId) => GrantedRewards.Contains(rewardId);
    }
}

namespace TwoPixels.Enemy
{
    /// <summary>The monster that hunts the player.</summary>
    public class Monster : MonoBehaviour
    {
        public Monster() { }
        public Monster(IntPtr pointer) : base(pointer) { }

        public bool IsCaught { get => Get<bool>(); set => Set(value); }
        public bool IsRetreating { get => Get<bool>(); set => Set(value); }

        public void ClearCatch() => IsCaught = false;
        public void EnterRetreat() => IsRetreating = true;
    }

    public class EnemyService : MonoBehaviour
    {
        public EnemyService() { }
        public EnemyService(IntPtr pointer) : base(pointer) { }

        public Monster _activeEnemy { get => Get<Monster>(); set => Set(value); }

        /// <summary>Starts the death sequence; true means the player dies.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TriggerDeathFlow(string killer) => true;
    }
}

namespace TwoPixels.Interactables
{
    public static class DoorKeyIds
    {
        public static string Prefix { get; } = "door_key_";
    }

    public class DoorInteractable : MonoBehaviour
    {
        public DoorInteractable() { }
        public DoorInteractable(IntPtr pointer) : base(pointer) { }

        public bool requiresUnlock { get => Get<bool>(); set => Set(value); }
        public string unlockStatisticName { get => Get<string>(); set => Set(value); }
        public int requiredValue { get => Get<int>(); set => Set(value); }
        public string leadsToRoomId { get => Get<string>(); set => Set(value); }
        public bool IsSealed { get => Get<bool>(); set => Set(value); }

        public bool IsLocked
        {
            get
            {
                if (!requiresUnlock) return false;
                var stats = UnityEngine.Object.FindAnyObjectByType<StatisticService>();
                return stats == null || stats.GetStatistic(unlockStatisticName, StatisticScope.Seed) < requiredValue;
            }
        }
    }

    /// <summary>The opening of a new game: it waits for its banner to be dismissed.</summary>
    public class StartRoomPrologue : MonoBehaviour
    {
        public StartRoomPrologue() { }
        public StartRoomPrologue(IntPtr pointer) : base(pointer) { }

        public bool _waitingForBanner { get => Get<bool>(); set => Set(value); }

        public void OnBannerDismissed() => _waitingForBanner = false;
    }
}

namespace TwoPixels.UserInterfaces.HUD
{
    public class ProgressHUD : MonoBehaviour
    {
        public ProgressHUD() { }
        public ProgressHUD(IntPtr pointer) : base(pointer) { }

        public int RoomUpdates { get => Get<int>(); set => Set(value); }
        public int PitRowsShown { get => Get<int>(); set => Set(value); }

        public void OnRoomBallCollected(RoomObject room) => RoomUpdates++;

        public void ShowPitRow(BallPit pit) => PitRowsShown++;
    }

    public class BallInventoryHUD : MonoBehaviour
    {
        public BallInventoryHUD() { }
        public BallInventoryHUD(IntPtr pointer) : base(pointer) { }

        public int Refreshes { get => Get<int>(); set => Set(value); }

        public void RefreshFromService() => Refreshes++;
    }
}
