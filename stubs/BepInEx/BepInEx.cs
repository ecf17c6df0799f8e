/*
 * STAND-IN for BepInEx (the IL2CPP flavour): the plugin attribute and base class, the game paths,
 * a config file kept in BepInEx's .cfg format on disk (a person can edit it between starts), a log
 * source that writes to the console, and the chainloader that finds a [BepInPlugin] class in a
 * plug-in assembly, builds it and calls Load() as BepInEx does.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.Parse(Version);
        }
    }

    public static class Paths
    {
        public static string GameRootPath { get; private set; }
        public static string ConfigPath { get; private set; }

        /// <summary>Points every path into a game folder, as BepInEx's preloader does at start.</summary>
        public static void SetGameRoot(string gameRoot)
        {
            GameRootPath = Path.GetFullPath(gameRoot);
            ConfigPath = Path.Combine(GameRootPath, "BepInEx", "config");
            Directory.CreateDirectory(ConfigPath);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogInfo(object data) => Write("Info   ", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error  ", data);

        /// <summary>
        /// Every log line goes only to the console; unlike BepInEx, there are no log listeners and
        /// no log file.
        /// </summary>
        private void Write(string level, object data)
        {
            var line = $"[{level}:{SourceName}] {data}";
            lock (Console.Out) Console.Out.WriteLine(line);
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public string Section { get; protected set; }
        public string Key { get; protected set; }
        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue)
        {
            _file = file; Section = section; Key = key; _value = defaultValue;
        }

        public T Value
        {
            get => _value;
            // Setting Value always saves the whole file, and there is no SettingChanged event or
            // acceptable-value check as in BepInEx.
            set { _value = value; _file.Save(); }
        }

        /// <summary>
        /// Setting BoxedValue here neither saves nor raises an event, whereas BepInEx sets it
        /// through Value.
        /// </summary>
        public override object BoxedValue { get => _value; set => _value = (T)value; }
    }

    /// <summary>A BepInEx .cfg file: sections and "Key = Value" lines (lines starting with # are skipped).</summary>
    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<(string, string), string> _orphans = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string path, bool saveOnInit)
        {
            _path = path;
            if (File.Exists(path)) Read();
            else if (saveOnInit) Save();
        }

        private void Read()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(_path))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line[1..^1]; continue; }
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                _orphans[(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
            }
        }

        /// <summary>
        /// The description is ignored, so the saved file has no description, type or default-value
        /// comments above each key, unlike BepInEx.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var found = _entries.OfType<ConfigEntry<T>>().FirstOrDefault(e => e.Section == section && e.Key == key);
            if (found != null) return found;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue);
            if (_orphans.TryGetValue((section, key), out var text))
            {
                try { entry.BoxedValue = FromText(text, typeof(T)); } catch { }
            }
            _entries.Add(entry);
            Save();
            return entry;
        }

        private static object FromText(string text, Type t)
        {
            if (t == typeof(string)) return text;
            if (t == typeof(bool)) return bool.Parse(text);
            if (t.IsEnum) return Enum.Parse(t, text, true);
            return Convert.ChangeType(text, t, CultureInfo.InvariantCulture);
        }

        private static string ToText(object v) =>
            v is bool b ? (b ? "true" : "false") : Convert.ToString(v, CultureInfo.InvariantCulture);

        public void Save()
        {
            var sb = new StringBuilder();
            var keys = _entries.Select(e => (e.Section, e.Key)).ToHashSet();
            foreach (var section in _entries.Select(e => e.Section).Concat(_orphans.Keys.Select(k => k.Item1)).Distinct().OrderBy(s => s, StringComparer.Ordinal))
            {
                sb.AppendLine($"[{section}]");
                sb.AppendLine();
                foreach (var e in _entries.Where(e => e.Section == section))
                {
                    sb.AppendLine($"{e.Key} = {ToText(e.BoxedValue)}");
                    sb.AppendLine();
                }
                foreach (var o in _orphans.Where(o => o.Key.Item1 == section && !keys.Contains(o.Key)))
                {
                    sb.AppendLine($"{o.Key.Item2} = {o.Value}");
                    sb.AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
            File.WriteAllText(_path, sb.ToString());
        }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        protected BasePlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Log = new ManualLogSource(info?.Name ?? GetType().Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, (info?.GUID ?? GetType().Name) + ".cfg"), false);
        }

        public abstract void Load();
    }

    /// <summary>Finds the [BepInPlugin] classes of the plug-in assemblies, builds each and calls Load().</summary>
    public static class IL2CPPChainloader
    {
        /// <summary>
        /// Plug-ins load in the order their types are found, with no dependency sorting or process
        /// filters as in BepInEx.
        /// </summary>
        public static void LoadPlugins(IEnumerable<Assembly> assemblies)
        {
            var log = new ManualLogSource("BepInEx");
            foreach (var asm in assemblies)
                foreach (var type in asm.GetTypes().Where(t => typeof(BasePlugin).IsAssignableFrom(t) && !t.IsAbstract))
                {
                    var info = type.GetCustomAttribute<BepInPlugin>();
                    if (info == null) continue;
                    log.LogInfo($"Loading [{info.Name} {info.Version}]");
                    try
                    {
                        ((BasePlugin)Activator.CreateInstance(type)).Load();
                    }
                    catch (Exception e) { log.LogError($"Error loading [{info.Name}]: {(e.InnerException ?? e)}"); }
                }
        }
    }
}

namespace BepInEx.Unity.IL2CPP.Utils
{
    /// <summary>Holds BepInEx's MonoBehaviour helpers; the plug-in imports the namespace and calls none.</summary>
    public static class MonoBehaviourExtensions { }
}
