// Stand-in for the BepInEx mod loader: plug-in attributes, BaseUnityPlugin, Paths, a logger that
// prints to the console, and a working ConfigFile that reads and writes BepInEx-style .cfg text.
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
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// Version stays a string here, whereas the real BepInPlugin parses it into a
        /// System.Version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInIncompatibility : Attribute
    {
        public BepInIncompatibility(string IncompatibilityGUID) { this.IncompatibilityGUID = IncompatibilityGUID; }
        public string IncompatibilityGUID { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID) { this.DependencyGUID = DependencyGUID; }
        public string DependencyGUID { get; }
    }

    public static class Paths
    {
        /// <summary>The folder that holds every plug-in's .cfg file; the host sets it.</summary>
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>() ?? throw new InvalidOperationException(GetType() + " has no BepInPlugin attribute");
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), false);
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
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        public void LogInfo(object data) => Write("Info", data);
        public void LogError(object data) => Write("Error", data);
        /// <summary>
        /// Writes straight to the console, whereas the real ManualLogSource hands messages to the
        /// registered log listeners.
        /// </summary>
        void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// This stub does not check the bounds, whereas the real AcceptableValueRange throws when
        /// minValue is not below maxValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public T MinValue { get; }
        public T MaxValue { get; }
        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
        public override string ToDescriptionString() => $"# Acceptable value range: From {ConfigFile.ToText(MinValue)} to {ConfigFile.ToText(MaxValue)}";
    }

    public sealed class ConfigDescription
    {
        /// <summary>
        /// A null description becomes empty here, whereas the real ConfigDescription throws
        /// ArgumentNullException.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description ?? ""; AcceptableValues = acceptableValues; }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(ConfigFile file, string section, string key, object defaultValue, ConfigDescription description)
        { ConfigFile = file; Section = section; Key = key; DefaultValue = defaultValue; Description = description; }
        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, defaultValue, description) { value = Clamp(defaultValue); }
        public event EventHandler SettingChanged;
        public T Value
        {
            get => value;
            set
            {
                var clamped = Clamp(value);
                if (Equals(this.value, clamped)) return;
                this.value = clamped;
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
                // Raised with EventArgs.Empty here, whereas the real entry passes
                // SettingChangedEventArgs naming the changed entry.
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
        internal void Load(T stored) => value = Clamp(stored);
        T Clamp(T candidate) => Description.AcceptableValues == null ? candidate : (T)Description.AcceptableValues.Clamp(candidate);
    }

    public sealed class ConfigFile
    {
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        /// <summary>Values read from the file whose keys are not bound yet, by section and key.</summary>
        readonly Dictionary<(string, string), string> stored = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Read(File.ReadAllLines(configPath));
            if (saveOnInit) Save();
        }
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            // Any type is accepted here, whereas the real Bind throws ArgumentException for a type
            // its TOML converter cannot handle.
            if (entries.FirstOrDefault(e => e.Section == section && e.Key == key) is ConfigEntryBase existing) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription ?? new ConfigDescription(""));
            // A stored value that cannot be parsed is dropped silently here, whereas the real
            // ConfigFile logs a warning and keeps the default.
            if (stored.TryGetValue((section, key), out var text) && TryParse(text, typeof(T), out var parsed)) entry.Load((T)parsed);
            stored.Remove((section, key));
            entries.Add(entry);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Save()
        {
            var sections = entries.Select(e => e.Section).Concat(stored.Keys.Select(k => k.Item1)).Distinct();
            var text = new StringBuilder();
            foreach (var section in sections)
            {
                text.Append('[').Append(section).AppendLine("]").AppendLine();
                foreach (var entry in entries.Where(e => e.Section == section))
                {
                    foreach (var line in entry.Description.Description.Split('\n').Where(l => l.Length > 0)) text.Append("## ").AppendLine(line);
                    text.Append("# Setting type: ").AppendLine(entry.DefaultValue.GetType().Name);
                    text.Append("# Default value: ").AppendLine(ToText(entry.DefaultValue));
                    if (entry.DefaultValue is Enum) text.Append("# Acceptable values: ").AppendLine(string.Join(", ", Enum.GetNames(entry.DefaultValue.GetType())));
                    if (entry.Description.AcceptableValues != null) text.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
                    text.Append(entry.Key).Append(" = ").AppendLine(ToText(entry.BoxedValue)).AppendLine();
                }
                foreach (var orphan in stored.Where(s => s.Key.Item1 == section)) text.Append(orphan.Key.Item2).Append(" = ").AppendLine(orphan.Value).AppendLine();
            }
            var folder = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        void Read(string[] lines)
        {
            string section = "";
            foreach (var raw in lines)
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int split = line.IndexOf('=');
                if (split > 0) stored[(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
            }
        }

        internal static string ToText(object value) => value is IFormattable formattable && !(value is Enum) ? formattable.ToString(null, CultureInfo.InvariantCulture) : value?.ToString() ?? "";

        static bool TryParse(string text, Type type, out object value)
        {
            try { value = type.IsEnum ? Enum.Parse(type, text, true) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture); return true; }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException) { value = null; return false; }
        }
    }
}
