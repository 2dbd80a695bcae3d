// Stand-in for the BepInEx plug-in loader: config files (.cfg) with typed entries and keyboard shortcuts.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }
        /// <summary>
        /// BepInEx throws ArgumentException for a section or key that holds characters such as '=',
        /// '[', ']' or a newline, but this stub accepts any text.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public override bool Equals(object obj) { return obj is ConfigDefinition d && d.Section == Section && d.Key == Key; }
        public override int GetHashCode() { return (Section + "\n" + Key).GetHashCode(); }
        public override string ToString() { return Section + "." + Key; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public string Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, Type type, object defaultValue, string description)
        {
            ConfigFile = file;
            SettingType = type;
            DefaultValue = defaultValue;
            Description = description;
        }

        public string GetSerializedValue() { return TomlTypeConverter.ConvertToString(BoxedValue, SettingType); }
        public void SetSerializedValue(string value) { BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType); }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile file, T defaultValue, string description)
            : base(file, typeof(T), defaultValue, description)
        {
            value = defaultValue;
        }

        public T Value
        {
            get { return value; }
            // Unlike BepInEx, this setter raises no SettingChanged event and applies no
            // acceptable-value clamp. Each real change saves the whole file at once, which BepInEx
            // does only while SaveOnConfigSet is on.
            set
            {
                if (Equals(this.value, value)) return;
                this.value = value;
                ConfigFile.Save();
            }
        }

        public override object BoxedValue { get { return Value; } set { Value = (T)value; } }
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Values read from the file for settings not bound yet.
        private readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin owner;

        public string ConfigFilePath { get; }

        public ConfigFile(string path, bool saveOnInit, BepInPlugin owner)
        {
            ConfigFilePath = path;
            this.owner = owner;
            if (File.Exists(path)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigDefinition def = new ConfigDefinition(section, key);
            // BepInEx first throws ArgumentException for a type its converter cannot handle, but
            // this stub binds any type.
            if (entries.TryGetValue(def, out ConfigEntryBase existing)) return (ConfigEntry<T>)existing;
            ConfigEntry<T> entry = new ConfigEntry<T>(this, defaultValue, description);
            entries[def] = entry;
            if (orphans.TryGetValue(def, out string saved))
            {
                try { entry.SetSerializedValue(saved); } catch (Exception) { }
                orphans.Remove(def);
            }
            Save();
            return entry;
        }

        public void Reload()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                ConfigDefinition def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                string value = line.Substring(eq + 1).Trim();
                if (entries.TryGetValue(def, out ConfigEntryBase entry))
                {
                    try { entry.SetSerializedValue(value); } catch (Exception) { }
                }
                else orphans[def] = value;
            }
        }

        public void Save()
        {
            StringBuilder sb = new StringBuilder();
            if (owner != null)
            {
                sb.AppendLine("## Settings file was created by plugin " + owner.Name + " v" + owner.Version);
                sb.AppendLine("## Plugin GUID: " + owner.GUID);
                sb.AppendLine();
            }
            var all = entries.Keys.Select(d => d.Section).Concat(orphans.Keys.Select(d => d.Section)).Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (string section in all)
            {
                sb.AppendLine("[" + section + "]");
                sb.AppendLine();
                foreach (var kv in entries.Where(e => e.Key.Section == section).OrderBy(e => e.Key.Key, StringComparer.Ordinal))
                {
                    ConfigEntryBase e = kv.Value;
                    if (!string.IsNullOrEmpty(e.Description)) sb.AppendLine("## " + e.Description.Replace("\n", "\n## "));
                    sb.AppendLine("# Setting type: " + e.SettingType.Name);
                    sb.AppendLine("# Default value: " + TomlTypeConverter.ConvertToString(e.DefaultValue, e.SettingType));
                    sb.AppendLine(kv.Key.Key + " = " + e.GetSerializedValue());
                    sb.AppendLine();
                }
                foreach (var kv in orphans.Where(o => o.Key.Section == section))
                {
                    sb.AppendLine(kv.Key.Key + " = " + kv.Value);
                    sb.AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }

    internal static class TomlTypeConverter
    {
        internal static string ConvertToString(object value, Type type)
        {
            if (type == typeof(bool)) return (bool)value ? "true" : "false";
            if (type == typeof(float)) return ((float)value).ToString("R", CultureInfo.InvariantCulture);
            if (type == typeof(double)) return ((double)value).ToString("R", CultureInfo.InvariantCulture);
            if (type == typeof(KeyboardShortcut)) return ((KeyboardShortcut)value).Serialize();
            if (value is IFormattable f) return f.ToString(null, CultureInfo.InvariantCulture);
            return value == null ? "" : value.ToString();
        }

        internal static object ConvertToValue(string text, Type type)
        {
            // This stub stores strings as written, while BepInEx escapes backslashes, quotes and
            // newlines on save and unescapes them on load.
            if (type == typeof(string)) return text;
            if (type == typeof(bool)) return bool.Parse(text);
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public struct KeyboardShortcut
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);
        private readonly KeyCode[] modifiers;

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers { get { return modifiers ?? new KeyCode[0]; } }

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            this.modifiers = modifiers ?? new KeyCode[0];
        }

        /// <summary>True on the frame the main key goes down while every modifier is held.</summary>
        public bool IsDown()
        {
            if (MainKey == KeyCode.None || !Input.GetKeyDown(MainKey)) return false;
            // Only the listed modifiers are checked here. The BepInEx shortcut also fails while
            // another modifier key that is not part of the shortcut is held.
            return Modifiers.All(Input.GetKey);
        }

        public string Serialize()
        {
            return string.Join(" + ", new[] { MainKey }.Concat(Modifiers).Select(k => k.ToString()));
        }

        public static KeyboardShortcut Deserialize(string text)
        {
            // A name that is not a KeyCode throws here, while BepInEx catches the error, logs it
            // and returns Empty.
            KeyCode[] keys = text.Split(new[] { '+', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k, true)).ToArray();
            return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }

        public override string ToString() { return Serialize(); }
    }
}
