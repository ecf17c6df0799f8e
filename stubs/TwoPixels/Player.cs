/*
 * STAND-IN for the TwoPixels game the plug-in runs in: the player. PersistentPlayer carries a
 * behaviour controller with the tool, hand vacuum, flashlight and sprint behaviours. A tool is
 * owned when its purchase statistic (seed scope) is at least 1.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TwoPixels.Services.Statistic;
using UnityEngine;

namespace TwoPixels.Player
{
    public static class ToolIds
    {
        public static string HandVacuum { get; } = "handvac";
        public static string Flashlight { get; } = "flashlight";
        public static string HandVacuumPurchaseStatistic { get; } = "tool_purchased_handvac";
        public static string FlashlightPurchaseStatistic { get; } = "tool_purchased_flashlight";

        /// <summary>The tools: id, purchase statistic, display name.</summary>
        internal static readonly (string Id, string Statistic, string Name)[] All =
        {
            (HandVacuum, HandVacuumPurchaseStatistic, "Ball Vacuum"),
            (Flashlight, FlashlightPurchaseStatistic, "Flashlight"),
        };

        internal static bool Owned(string statistic)
        {
            var stats = UnityEngine.Object.FindAnyObjectByType<StatisticService>();
            return stats != null && stats.GetStatistic(statistic, StatisticScope.Seed) >= 1;
        }
    }

    public class PersistentPlayer : MonoBehaviour
    {
        public PersistentPlayer() { }
        public PersistentPlayer(IntPtr pointer) : base(pointer) { }

        public static PersistentPlayer Instance { get; internal set; }

        public PlayerBehaviourController PlayerBehaviourController { get => Get<PlayerBehaviourController>(); set => Set(value); }
        public Transform CameraInteractTransform { get => Get<Transform>(); set => Set(value); }
    }

    public class PlayerBehaviourController : MonoBehaviour
    {
        public PlayerBehaviourController() { Behaviours = new List<MonoBehaviour>(); }
        public PlayerBehaviourController(IntPtr pointer) : base(pointer) { }

        public bool BehavioursSetup { get => Get<bool>(); set => Set(value); }
        public List<MonoBehaviour> Behaviours { get => Get<List<MonoBehaviour>>(); set => Set(value); }
    }

    /// <summary>What the tool behaviour knows: the tools the player may equip.</summary>
    public class ToolState : Il2CppSystem.Object
    {
        public ToolState() { AvailableTools = new List<string>(); }
        public ToolState(IntPtr pointer) : base(pointer) { }

        public List<string> AvailableTools { get => Get<List<string>>(); set => Set(value); }
    }

    public class ToolBehaviour : MonoBehaviour
    {
        public ToolBehaviour() { ToolBehaviourState = new ToolState(); }
        public ToolBehaviour(IntPtr pointer) : base(pointer) { }

        public ToolState ToolBehaviourState { get => Get<ToolState>(); set => Set(value); }
        public string EquippedToolId { get => Get<string>(); set => Set(value); }

        public void RebuildAvailableTools()
        {
            var list = ToolBehaviourState.AvailableTools;
            list.Clear();
            foreach (var t in ToolIds.All) if (ToolIds.Owned(t.Statistic)) list.Add(t.Id);
            if (EquippedToolId != null && !list.Contains(EquippedToolId)) EquippedToolId = null;
        }

        /// <summary>Equips the tool bought through that statistic, if it is owned and available.</summary>
        public void EquipToolForStatistic(string statistic)
        {
            foreach (var t in ToolIds.All)
                if (t.Statistic == statistic && ToolIds.Owned(statistic) && ToolBehaviourState.AvailableTools.Contains(t.Id))
                    EquippedToolId = t.Id;
        }

        public string GetToolDisplayName(string id)
        {
            foreach (var t in ToolIds.All) if (t.Id == id) return t.Name;
            return id;
        }
    }

    public class HandVacuumBehaviour : MonoBehaviour
    {
        public HandVacuumBehaviour() { }
        public HandVacuumBehaviour(IntPtr pointer) : base(pointer) { }

        public bool IsSucking { get => Get<bool>(); set => Set(value); }
        public bool IsGranted => ToolIds.Owned(ToolIds.HandVacuumPurchaseStatistic);
        public bool IsEquipped => GetComponent<ToolBehaviour>()?.EquippedToolId == ToolIds.HandVacuum;

        public void BeginUse() => IsSucking = true;
        public void EndUse() => IsSucking = false;
    }

    public class FlashlightBehaviour : MonoBehaviour
    {
        public FlashlightBehaviour() { }
        public FlashlightBehaviour(IntPtr pointer) : base(pointer) { }

        public bool IsGranted => ToolIds.Owned(ToolIds.FlashlightPurchaseStatistic);
    }

    public class SprintBehaviour : MonoBehaviour
    {
        public SprintBehaviour() { }
        public SprintBehaviour(IntPtr pointer) : base(pointer) { }

        public bool SprintUnlocked { get => Get<bool>(); set => Set(value); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsSprintGranted() => SprintUnlocked;
    }
}
