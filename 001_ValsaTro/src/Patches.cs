/*
 * Installs Harmony hooks on game methods looked up by name, and records any hook that cannot be
 * applied through Compat.Fail instead of stopping. While Game.Immune is set, the hooks cancel the
 * monster death flow and report sprint as granted. Around room save-data creation they have Game
 * hide and then restore extra ball spots, and after each save they notify Game.
 */
using System;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using BallPure = TwoPixels.Ball.Ball;
using TP = TwoPixels.Services;

namespace ValsaTro
{
    public static class Patches
    {
        public static void Apply(Harmony h)
        {
            // Prefix and postfix are method names in this class, so renaming one becomes a
            // recorded compatibility failure at startup.
            Try(h, typeof(TwoPixels.Enemy.EnemyService), "TriggerDeathFlow", "DeathFlowPrefix");
            Try(h, typeof(TP.ProgressionReward.ProgressionRewardService), "IsGranted", null, "IsGrantedPostfix");
            Try(h, typeof(TwoPixels.Player.SprintBehaviour), "IsSprintGranted", null, "SprintPostfix");
            Try(h, typeof(TwoPixels.Room.RoomObject), "GetSaveData", "SaveDataPrefix", "SaveDataPostfix");
            Try(h, typeof(TwoPixels.Utilities.TwoPixelsEasyAutoSaveHelper), "Save", null, "SavedPostfix");
        }

        private static void Try(Harmony h, Type t, string method, string prefix = null, string postfix = null)
        {
            try
            {
                // A missing target is turned into an exception so it is reported like a patch
                // error; one failed target never stops the rest.
                var m = AccessTools.Method(t, method) ?? throw new Exception("method not found");
                h.Patch(m,
                    prefix == null ? null : new HarmonyMethod(typeof(Patches), prefix),
                    postfix == null ? null : new HarmonyMethod(typeof(Patches), postfix));
            }
            catch (Exception e)
            {
                Compat.Fail($"{t.Name}.{method}: {e.Message}");
            }
        }

        // --- Immunity: death by monster paths. ------------------------------------

        public static bool DeathFlowPrefix(string killer, ref bool __result)
        {
            if (!Game.Immune) return true;
            Plugin.Log.LogWarning($"Death by '{killer}' blocked (Playrooms Interactive: monsters can't end the run)");
            Game.StateDirty = true;
            Game.Caught++;
            Game.ReleaseAt = UnityEngine.Time.unscaledTime + 1.5f;
            // Returning false skips the original, so the caller receives false; ReleaseAt is set
            // 1.5 s ahead in unscaled time.
            __result = false;
            return false;
        }

        // --- Sprint while immune. -------------------------------------------------

        public static void IsGrantedPostfix(string rewardId, ref bool __result)
        {
            // Only turns a denial into a grant, never the reverse, and only for the reward id
            // "sprint".
            if (!__result && rewardId == "sprint" && Game.Immune)
                __result = true;
        }

        public static void SprintPostfix(ref bool __result)
        {
            if (!__result && Game.Immune) __result = true;
        }

        // --- Saves: hide extras while the room snapshot is taken. ----------------

        public static void SaveDataPrefix(TwoPixels.Room.RoomObject __instance, out Il2CppReferenceArray<TwoPixels.Ball.BallSpot> __state)
        {
            // Harmony passes __state on to the postfix; it stays null if hiding fails, and errors
            // are logged, not rethrown, so the save still proceeds.
            __state = null;
            try { __state = Game.HideExtras(__instance); }
            catch (Exception e) { Plugin.Log.LogError("hide extras: " + e); }
        }

        public static void SaveDataPostfix(TwoPixels.Room.RoomObject __instance,
                                           Il2CppReferenceArray<TwoPixels.Ball.BallSpot> __state)
        {
            try { Game.RestoreAfterSave(__instance, __state); }
            catch (Exception e) { Plugin.Log.LogError("restore extras: " + e); }
        }

        public static void SavedPostfix()
        {
            Game.OnGameSaved();
        }

    }
}
