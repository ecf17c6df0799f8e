/*
 * Keeps settings and progress on disk as JSON. Store loads both once at startup through
 * AtomicFile, migrates older versions and clamps every value into range. After that, callers
 * change Store.Settings or Store.Save in place, call MarkSettings or MarkSave, and rely on Tick to
 * write the changed file. AtomicFile writes through a temporary file and keeps the previous copy
 * as .bak, which ReadJson falls back to when the main file is missing or unreadable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace BRARIRIO {
    /// <summary>Files that survive kills: write to a temp file, flush, then swap it in.
    /// A partial write must never leave the player without a save.</summary>
    public static class AtomicFile {
        public static string Dir {
            get {
                // A -braririo-data argument followed by a folder overrides the default location,
                // and the folder is created on each access if absent.
                var dir = CommandLine.Get("-braririo-data") ?? Application.persistentDataPath;
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        public static void WriteJson(string name, object data) {
            var path = Path.Combine(Dir, name);
            var tmp = path + ".tmp";
            var json = JsonUtility.ToJson(data, true);
            // FileShare.None keeps other handles off the temp file while it is being written.
            using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None)) {
                // Flush(true) pushes the bytes through the OS cache to disk before the swap, so
                // the temp file is complete when it replaces the real one.
                using (var sw = new StreamWriter(fs)) { sw.Write(json); sw.Flush(); fs.Flush(true); }
            }
            // Replace swaps in the new file and keeps the old one as .bak; on the first save there
            // is nothing to replace, so the temp file is simply renamed.
            if (File.Exists(path)) File.Replace(tmp, path, path + ".bak", true);
            else File.Move(tmp, path);
        }

        /// <summary>Never throws on a damaged file: falls back to the .bak, then to a fresh object.</summary>
        public static T ReadJson<T>(string name) where T : new() {
            var path = Path.Combine(Dir, name);
            // The main file is tried first and then the backup; a missing file, a parse exception
            // or a null result moves on to the next candidate.
            foreach (var p in new[] { path, path + ".bak" }) {
                try {
                    if (!File.Exists(p)) continue;
                    var d = JsonUtility.FromJson<T>(File.ReadAllText(p));
                    if (d != null) return d;
                } catch (Exception e) { Debug.LogWarning("[BRARIRIO] " + Path.GetFileName(p) + " unreadable (" + e.Message + "); trying the backup"); }
            }
            // Both candidates failed, so a default-constructed object is returned.
            return new T();
        }
    }

    /// <summary>Everything adjustable.</summary>
    [Serializable] public class GameSettings {
        public const int Version = 2;
        public int version = Version;
        public int quality = 2;          // 0 low 1 normal 2 high
        public int displayMode = 1;      // 0 exclusive fullscreen, 1 borderless, 2 windowed
        public int resWidth, resHeight;  // 0/0 = the display's native size
        /// <summary>
        /// 0 means no cap; Apply turns it into -1.
        /// </summary>
        public int fpsLimit;
        public bool vsync = true;
        public float mouseSensitivity = 1f;
        public bool invertY;
        public float fov = 80f;
        public float masterVolume = 0.9f;
        public float musicVolume = 0.6f;
        public float ambientVolume = 0.85f;
        public float monsterVolume = 1;
        public float sfxVolume = 0.9f;
        public float jumpscareVolume = 0.85f;
        public bool jumpscares = true;
        public bool reducedJumpscare;
        public float jumpscareIntensity = 1;
        public float cameraShake = 1;
        public float waterSurvivalTime = 1f;
        public float monsterVoiceVolume = 1f;
        public bool monsterTaunting;
        // in-game HUD
        public float hudScale = 1f;
        public int hudCorner = 0;        // 0 top-left 1 top-right 2 bottom-left 3 bottom-right
        public float hudMarginX = 36f;   // distance from the chosen edges, in pixels
        public float hudMarginY = 30f;
        // how the world is lit and graded
        public int visualPreset = 0;     // index into VisualPresets.Names
        public int background = 0;       // index into Waterpark.Names
        public float brightness = 0;     // fine adjustments
        public float exposure = 0;
        public float fogDensity = 0;
        public float waterClarity = 0;
        public float saturation = 0;
        public float contrast = 0;

        /// <summary>
        /// Called after every load; each value is forced into the range the rest of the game
        /// expects, so an fov of 130 becomes 110 and a volume of 1.4 becomes 1.
        /// </summary>
        public void Clamp() {
            quality = Mathf.Clamp(quality, 0, 2);
            displayMode = Mathf.Clamp(displayMode, 0, 2);
            fpsLimit = Mathf.Clamp(fpsLimit, 0, 360);
            mouseSensitivity = Mathf.Clamp(mouseSensitivity, 0.05f, 5f);
            fov = Mathf.Clamp(fov, 60f, 110f);
            masterVolume = Mathf.Clamp01(masterVolume); musicVolume = Mathf.Clamp01(musicVolume); ambientVolume = Mathf.Clamp01(ambientVolume);
            monsterVolume = Mathf.Clamp01(monsterVolume); sfxVolume = Mathf.Clamp01(sfxVolume); jumpscareVolume = Mathf.Clamp01(jumpscareVolume);
            monsterVoiceVolume = Mathf.Clamp01(monsterVoiceVolume);
            jumpscareIntensity = Mathf.Clamp01(jumpscareIntensity); cameraShake = Mathf.Clamp01(cameraShake);
            waterSurvivalTime = Mathf.Clamp(waterSurvivalTime, 0f, 10f);
            hudScale = Mathf.Clamp(hudScale, 0.6f, 1.6f); hudCorner = Mathf.Clamp(hudCorner, 0, 3);
            hudMarginX = Mathf.Clamp(hudMarginX, 0f, 400f); hudMarginY = Mathf.Clamp(hudMarginY, 0f, 400f);
            // Preset and background indexes are bounded by the current name tables, so an index
            // past the end falls back to the last entry.
            visualPreset = Mathf.Clamp(visualPreset, 0, VisualPresets.Names.Length - 1);
            background = Mathf.Clamp(background, 0, Waterpark.Names.Length - 1);
            // Fine adjustments are offsets around 0, allowed from -0.5 to 0.5.
            brightness = Mathf.Clamp(brightness, -0.5f, 0.5f);
            exposure = Mathf.Clamp(exposure, -0.5f, 0.5f);
            fogDensity = Mathf.Clamp(fogDensity, -0.5f, 0.5f);
            waterClarity = Mathf.Clamp(waterClarity, -0.5f, 0.5f);
            saturation = Mathf.Clamp(saturation, -0.5f, 0.5f);
            contrast = Mathf.Clamp(contrast, -0.5f, 0.5f);
        }

        /// <summary>Resets the look and the HUD placement of settings older than version 2.</summary>
        public void Migrate() {
            // Current settings are left untouched; otherwise version is raised at the end so the
            // reset happens only once.
            if (version >= 2) return;
            visualPreset = 0; hudCorner = 0;
            hudMarginX = 36f; hudMarginY = 30f;
            version = Version;
        }
    }

    /// <summary>Progress.</summary>
    [Serializable] public class SaveData {
        public const int Version = 2;
        public int version = Version;
        public bool hasRun;
        /// <summary>Final exit finished.</summary>
        public bool runCompleted;
        public int bestLevel;
        public int timesCompleted;
        public int falls, deaths;
        public float runSeconds;
        /// <summary>
        /// Set on each save to a round-trip UTC timestamp string.
        /// </summary>
        public string updatedUtc = "";

        /// <summary>Upgrades an older save, and says whether anything changed.</summary>
        public bool Migrate() {
            // Returns false for current saves so Load does not mark them dirty.
            if (version >= 2) return false;
            // A completed run from a version 1 save is reopened: runCompleted is cleared and
            // currentLevel becomes 51, which Clamp then limits to LevelLibrary.Count.
            if (version <= 1 && hasRun && runCompleted) { runCompleted = false; currentLevel = 51; }
            version = Version;
            return true;
        }

        /// <summary>Never trusted from disk.</summary>
        public void Clamp() {
            // currentLevel is kept between 1 and LevelLibrary.Count, while lowLevel may go as low
            // as GameDirector.MinLevel but never above 1.
            currentLevel = Mathf.Clamp(currentLevel, 1, LevelLibrary.Count);
            lowLevel = Mathf.Clamp(lowLevel, GameDirector.MinLevel, 1);
            // Whenever lowLevel is zero or negative, the current level is reset to 1.
            if (lowLevel <= 0) currentLevel = 1;
            bestLevel = Mathf.Clamp(bestLevel, 0, LevelLibrary.Count);
            completedLevels ??= new List<int>();
            // A null list from disk is replaced, and level numbers outside 1 to Count are dropped;
            // duplicates are kept.
            completedLevels.RemoveAll(l => l < 1 || l > LevelLibrary.Count);
        }

        public int currentLevel = 1;
        public int lowLevel = 1;
        public List<int> completedLevels = new List<int>();
    }

    public static class Store {
        public const string SettingsFile = "settings.json";
        public const string SaveFile = "save.json";
        public static GameSettings Settings { get; private set; }
        public static SaveData Save { get; private set; }

        /// <summary>
        /// Set by the Mark methods and cleared only after the matching write succeeds, so a failed
        /// write is retried on a later Tick.
        /// </summary>
        static bool _settingsDirty, _saveDirty;
        /// <summary>
        /// Starts at 0, so unforced writes wait until 0.5 seconds of unscaled time have passed
        /// since startup.
        /// </summary>
        static float _lastWrite;

        public static void Load() {
            Settings = AtomicFile.ReadJson<GameSettings>(SettingsFile);
            // Migrate checks the version itself; the check here exists so the upgraded settings
            // are also marked for writing.
            if (Settings.version < 2) { Settings.Migrate(); MarkSettings(); }
            Settings.Clamp();
            Save = AtomicFile.ReadJson<SaveData>(SaveFile);
            if (Save.Migrate()) MarkSave();
            Save.Clamp();
        }
        public static void MarkSettings() => _settingsDirty = true;
        public static void MarkSave() => _saveDirty = true;

        /// <summary>Writes what changed, never more than twice a second unless forced.</summary>
        public static void Tick(bool force = false) {
            // Unscaled time keeps the throttle running even when timeScale is 0.
            if (!force && Time.unscaledTime - _lastWrite < 0.5f) return;
            if (!_settingsDirty && !_saveDirty) return;
            // The throttle restarts only when there is something to write, so a Tick with nothing
            // dirty does not delay the next save.
            _lastWrite = Time.unscaledTime;
            try {
                if (_settingsDirty) { AtomicFile.WriteJson(SettingsFile, Settings); _settingsDirty = false; }
                if (_saveDirty) { Save.updatedUtc = DateTime.UtcNow.ToString("o"); AtomicFile.WriteJson(SaveFile, Save); _saveDirty = false; }
            } catch (Exception e) { Debug.LogError("[BRARIRIO] Could not save: " + e.Message); }
        }
    }
}
