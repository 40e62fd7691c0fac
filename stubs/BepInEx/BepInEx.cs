// Working replacement for the part of the BepInEx plug-in loader API that the mod uses: plug-in
// base class and attributes, a ConfigFile that reads and writes its .cfg file, and a console log.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        /// <summary>
        /// Both arguments are dropped here, so nothing is stored or checked. BepInEx itself keeps
        /// the dependency GUID and flags, and its loader holds back a plug-in whose hard dependency
        /// is missing.
        /// </summary>
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            // The file goes under the process's current directory here. BepInEx places plug-in
            // config files in its own config folder under its root path, whatever the working
            // directory is.
            Config = new ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", info.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _name;
        public ManualLogSource(string name) { _name = name; }
        /// <summary>
        /// Lines are written straight to the console here. BepInEx's log source passes each message
        /// to its registered log listeners instead.
        /// </summary>
        private void Log(string level, object data) => Console.WriteLine($"[{level}:{_name}] {data}");
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
    }
}

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut
    {
        private readonly KeyCode[] _keys;
        public static readonly KeyboardShortcut Empty = new(KeyCode.None);
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) { _keys = new[] { mainKey }.Concat(modifiers).ToArray(); }
        public KeyCode MainKey => _keys?[0] ?? KeyCode.None;
        public IEnumerable<KeyCode> Modifiers => _keys?.Skip(1) ?? Enumerable.Empty<KeyCode>();
        /// <summary>"RightArrow + LeftShift": main key first, then the modifiers; "None" or blank is Empty.</summary>
        public static KeyboardShortcut Deserialize(string text)
        {
            var keys = text.Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim(), true)).ToArray();
            return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
        public override string ToString() => MainKey == KeyCode.None ? "None" : string.Join(" + ", _keys);
    }

    public class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public override bool Equals(object o) => o is ConfigDefinition d && d.Section == Section && d.Key == Key;
        public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T min, T max) { MinValue = min; MaxValue = max; }
        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override string ToDescriptionString() => $"# Acceptable value range: From {MinValue} to {MaxValue}";
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description; AcceptableValues = acceptableValues; Tags = tags;
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public abstract Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition def, object defaultValue, ConfigDescription desc)
        {
            ConfigFile = file; Definition = def; DefaultValue = defaultValue; Description = desc;
        }

        public string GetSerializedValue() => Write(BoxedValue);

        /// <summary>A value that does not parse is ignored with a warning and the current one kept.</summary>
        public void SetSerializedValue(string text)
        {
            try { BoxedValue = Read(text.Trim(), SettingType); }
            catch (Exception) { Console.WriteLine($"[Warning:BepInEx] Config value of setting \"{Definition}\" could not be parsed and will be ignored: {text}"); }
        }

        internal static string Write(object v) => v is IFormattable f && !(v is Enum) ? f.ToString(null, CultureInfo.InvariantCulture) : v.ToString();

        private static object Read(string text, Type t) =>
            t == typeof(string) ? text
            : t == typeof(KeyboardShortcut) ? KeyboardShortcut.Deserialize(text)
            : t.IsEnum ? Enum.Parse(t, text, true)
            : Convert.ChangeType(text, t, CultureInfo.InvariantCulture);
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        public event EventHandler SettingChanged;
        internal ConfigEntry(ConfigFile file, ConfigDefinition def, T defaultValue, ConfigDescription desc) : base(file, def, defaultValue, desc)
        {
            _value = defaultValue;
        }
        public override Type SettingType => typeof(T);
        public override object BoxedValue { get => Value; set => Value = (T)value; }

        /// <summary>Values are clamped to the acceptable range; a change raises SettingChanged and saves when SaveOnConfigSet.</summary>
        public T Value
        {
            get => _value;
            set
            {
                var v = Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
                if (Equals(v, _value)) return;
                _value = v;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new();
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        /// <summary>Values read from the file that no Bind has claimed.</summary>
        protected Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new();
        public IEnumerable<ConfigEntryBase> Entries => _entries.Values;

        public ConfigFile(string path)
        {
            ConfigFilePath = path;
            if (File.Exists(path)) Reload();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            var def = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(def, out var found)) return (ConfigEntry<T>)found;
            var entry = new ConfigEntry<T>(this, def, defaultValue, description);
            _entries[def] = entry;
            if (OrphanedEntries.TryGetValue(def, out var text))
            {
                var save = SaveOnConfigSet;
                SaveOnConfigSet = false;
                entry.SetSerializedValue(text);
                SaveOnConfigSet = save;
                OrphanedEntries.Remove(def);
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>Re-reads the file: bound entries take its values (raising SettingChanged), the rest become orphans.</summary>
        public void Reload()
        {
            OrphanedEntries.Clear();
            var section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains("="))
                {
                    var i = line.IndexOf('=');
                    var def = new ConfigDefinition(section, line.Substring(0, i).Trim());
                    var value = line.Substring(i + 1).Trim();
                    if (_entries.TryGetValue(def, out var entry)) entry.SetSerializedValue(value);
                    else OrphanedEntries[def] = value;
                }
            }
        }

        public void Save()
        {
            var sb = new StringBuilder();
            var values = _entries.Values.Select(e => (e.Definition, Text: e.GetSerializedValue(), Entry: e))
                .Concat(OrphanedEntries.Select(o => (Definition: o.Key, Text: o.Value, Entry: (ConfigEntryBase)null)));
            foreach (var group in values.GroupBy(v => v.Definition.Section).OrderBy(g => g.Key))
            {
                sb.Append('[').Append(group.Key).Append("]\n\n");
                foreach (var (def, text, entry) in group)
                {
                    if (entry != null)
                    {
                        sb.Append("## ").Append(entry.Description.Description).Append('\n');
                        sb.Append("# Setting type: ").Append(entry.SettingType.Name).Append('\n');
                        sb.Append("# Default value: ").Append(ConfigEntryBase.Write(entry.DefaultValue)).Append('\n');
                        if (entry.Description.AcceptableValues != null) sb.Append(entry.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    }
                    sb.Append(def.Key).Append(" = ").Append(text).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }
}
