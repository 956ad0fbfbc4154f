// Stand-in for the BepInEx mod loader, which can't be had here: only the members that the
// plug-ins and the start call. Config files are read and written as the loader does.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    /// <summary>
    /// The constructor ignores both arguments, so nothing here turns off a plug-in whose hard
    /// dependency is missing, as the loader does.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1 }

        // The start loads the plug-ins in their dependency order itself.
        public BepInDependency(string guid, DependencyFlags flags) { }
    }

    public static class Paths
    {
        /// <summary>
        /// A settable field here; the loader's Paths.ConfigPath is a read-only property.
        /// </summary>
        public static string ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string _path;

        public ConfigFile(string path) { _path = path; }

        // The value in the file, or the default, which is then written under its section.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            List<string> lines = File.Exists(_path) ? File.ReadAllLines(_path).ToList() : new List<string>();
            int start = lines.IndexOf("[" + section + "]");
            int end = start < 0 ? -1 : lines.FindIndex(start + 1, l => l.StartsWith("["));
            if (end < 0) end = lines.Count;
            for (int i = start + 1; start >= 0 && i < end; i++)
            {
                string[] pair = lines[i].Split('=', 2);
                if (pair.Length == 2 && pair[0].Trim() == key)
                    return new ConfigEntry<T>(typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), pair[1].Trim())
                        : (T)Convert.ChangeType(pair[1].Trim(), typeof(T), CultureInfo.InvariantCulture));
            }

            if (start < 0)
            {
                lines.AddRange(new[] { "[" + section + "]", "" });
                end = lines.Count;
            }
            lines.InsertRange(end, new[] { "## " + description,
                key + " = " + Convert.ToString(defaultValue, CultureInfo.InvariantCulture), "" });
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllLines(_path, lines);
            return new ConfigEntry<T>(defaultValue);
        }
    }

    public class ConfigEntry<T>
    {
        private T _value;

        public ConfigEntry(T value) { _value = value; }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                // Setting Value here only raises SettingChanged, while the loader's entry also
                // saves the file.
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data) => Console.WriteLine("[" + level + ":" + SourceName + "] " + data);
    }
}

namespace HarmonyLib
{
    // The loader's own Harmony build has UnpatchSelf; Lib.Harmony has only UnpatchAll(id).
    public static class HarmonyUnpatchSelf
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
