/*
 * Loads the mod when BepInEx starts it: reads config and, unless disabled, records the game build,
 * creates a persistent runner object, applies the Harmony patches and starts the link thread.
 * Compat keeps the build id, the Unity version and the running list of patch failures that the
 * startup log reports.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using BepInEx.Unity.IL2CPP.Utils;
using HarmonyLib;
using Il2CppInterop.Common;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.UI;
using BallPure = TwoPixels.Ball.Ball;

namespace ValsaTro
{
    [BepInPlugin(Guid, "ValsaTro Interactive", Version)]
    public class Plugin : BasePlugin
    {
        public const string Guid = "com.velrabex.playrooms";
        public const string Version = "1.0.0";

        /// <summary>
        /// Static so the static classes can log; assigned first in Load because everything after
        /// it, Compat included, writes to it.
        /// </summary>
        public static new ManualLogSource Log;
        public static Plugin Instance;
        public static Link Link;
        public static ConfigEntry<bool> DevOps;
        public static ConfigEntry<bool> ModEnabled;
        public static Harmony Harmony;

        public override void Load()
        {
            Instance = this;
            Log = base.Log;
            ModEnabled = Config.Bind("General", "Enabled", true,
                "Set to false to switch the whole mod off (the game then runs unmodded).");
            DevOps = Config.Bind("Dev", "Enabled", false, "Developer inspection commands (leave off).");
            if (!ModEnabled.Value)
            {
                Log.LogWarning("ValsaTro Interactive is disabled in its config file.");
                // Returning here leaves the game without patches, runner or link.
                return;
            }

            Compat.Init();

            // The injected type must be registered with IL2CPP before AddComponent can create it.
            ClassInjector.RegisterTypeInIl2Cpp<Runner>();
            var go = new GameObject("ValsaTroRunner");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideAndDontSave;
            go.AddComponent<Runner>();

            Harmony = new Harmony(Guid);
            Patches.Apply(Harmony);

            Link = new Link(Version);
            Link.Start();
            // Logged after patching, so compatible reflects any failures recorded while applying
            // them.
            Log.LogInfo($"ValsaTro Interactive {Version} loaded (game build {Compat.BuildId}, Unity {Compat.UnityVersion}, compatible={Compat.Ok})");
        }
    }

    /// <summary>
    /// Reads the current game's build id and Unity version at launch and records
    /// every patch target that could not be applied, so an unverified patch
    /// target is loud, not silent.
    /// </summary>
    public static class Compat
    {
        public const string TestedBuild = "26547504";
        public static string BuildId = "?";
        public static string UnityVersion = "?";
        public static bool Ok = true;
        public static string Problem = "";

        public static void Init()
        {
            try
            {
                UnityVersion = UnityEngine.Application.unityVersion;
                // Looks for an app manifest two folders above the game root.
                string acf = Path.Combine(BepInEx.Paths.GameRootPath, "..", "..", "appmanifest_5037510.acf");
                if (File.Exists(acf))
                    foreach (var line in File.ReadAllLines(acf))
                        if (line.Contains("\"buildid\""))
                            BuildId = line.Split('"')[3];
            }
            catch (Exception e) { Plugin.Log.LogWarning("build id: " + e.Message); }
        }

        public static void Fail(string what)
        {
            Ok = false;
            // Failures accumulate joined by "; ", for example "A.x: m1; B.y: m2".
            Problem = Problem.Length == 0 ? what : Problem + "; " + what;
            Plugin.Log.LogError("COMPATIBILITY: " + what);
        }
    }
}
