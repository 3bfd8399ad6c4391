// Stand-in for BepInEx (BepInEx, BepInEx.Configuration, BepInEx.Logging): plugin attributes, the config file and the logger.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInProcess : Attribute { public string ProcessName { get; } public BepInProcess(string processName) => ProcessName = processName; }

    public static class Paths
    {
        /// <summary>BepInEx/config under the game folder; the host sets it before loading plugins.</summary>
        public static string ConfigPath { get; set; } = "";
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string source;
        public ManualLogSource(string source) => this.source = source;
        private void Log(string level, object data) => Console.WriteLine($"[{level}:{source}] {data}");
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        public void LogDebug(object data) => Log("Debug", data);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T>
    {
        public T Value { get; set; }
    }

    /// <summary>
    /// Reads `[Section]` and `Key = Value` lines; every bound setting is written back with its
    /// description and default, so a missing file is created with all of them.
    /// </summary>
    public sealed class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<(string, string), string> read = new Dictionary<(string, string), string>();
        private readonly List<(string Section, string Key, Func<string> Text, string Description, string Default)> bound = new List<(string, string, Func<string>, string, string)>();
        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    var split = line.IndexOf('=');
                    read[(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
                }
            }
        }
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { Value = defaultValue };
            if (read.TryGetValue((section, key), out var text))
            {
                // A stored value that fails to parse silently keeps the default in this stub,
                // whereas BepInEx logs a warning before ignoring it.
                try { entry.Value = (T)Parse(typeof(T), text); }
                catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is OverflowException) { }
            }
            bound.Add((section, key, () => Format(entry.Value), description, Format(defaultValue)));
            Save();
            return entry;
        }
        private static object Parse(Type type, string text) =>
            type == typeof(KeyboardShortcut) ? KeyboardShortcut.Deserialize(text) :
            type == typeof(string) ? text : Convert.ChangeType(text, type, System.Globalization.CultureInfo.InvariantCulture);
        private static string Format(object value) => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var lines = new List<string>();
            foreach (var group in bound.GroupBy(b => b.Section))
            {
                lines.Add("[" + group.Key + "]");
                foreach (var b in group) { lines.Add(""); lines.Add("## " + b.Description); lines.Add("# Default value: " + b.Default); lines.Add(b.Key + " = " + b.Text()); }
                lines.Add("");
            }
            // Settings that were read but never bound are written back as commented "# Orphaned"
            // lines, so they are lost on the next load. BepInEx writes orphaned entries back as
            // live settings.
            foreach (var orphan in read.Where(r => !bound.Any(b => b.Section == r.Key.Item1 && b.Key == r.Key.Item2)))
                lines.Add("# Orphaned [" + orphan.Key.Item1 + "] " + orphan.Key.Item2 + " = " + orphan.Value);
            File.WriteAllLines(path, lines);
        }
    }

    public struct KeyboardShortcut
    {
        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers { get; }
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) { MainKey = mainKey; Modifiers = modifiers ?? Array.Empty<KeyCode>(); }
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && (Modifiers ?? Enumerable.Empty<KeyCode>()).All(Input.GetKey);
        internal static KeyboardShortcut Deserialize(string text)
        {
            var keys = text.Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim())).ToArray();
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
        public override string ToString() => MainKey == KeyCode.None ? "None" : string.Join(" + ", new[] { MainKey }.Concat(Modifiers));
    }
}
