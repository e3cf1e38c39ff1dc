// Stand-in for BepInEx.Configuration: a ConfigFile kept in BepInEx's text form (sections, "Key = value"),
// read back on the next start so settings persist; ConfigEntry<T>; KeyboardShortcut read from the stand-in Input.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
        public override bool Equals(object o) => o is ConfigDefinition d && d.Section == Section && d.Key == Key;
        public override int GetHashCode() => (Section + "\u0001" + Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type t) { ValueType = t; }
        public Type ValueType { get; }
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T min, T max) : base(typeof(T)) { MinValue = min; MaxValue = max; }
        public T MinValue { get; }
        public T MaxValue { get; }
        public override object Clamp(object value)
        {
            var v = (T)value;
            return v.CompareTo(MinValue) < 0 ? MinValue : v.CompareTo(MaxValue) > 0 ? MaxValue : v;
        }
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        { Description = description ?? ""; AcceptableValues = acceptableValues; Tags = tags; }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition def, Type type, object defaultValue, ConfigDescription desc)
        { ConfigFile = file; Definition = def; SettingType = type; DefaultValue = defaultValue; Description = desc; }
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }
        public string GetSerializedValue() => TomlTypeConverter.Serialize(BoxedValue, SettingType);
        /// <summary>
        /// A value that cannot be parsed is dropped silently and the entry keeps its old value,
        /// whereas BepInEx also drops it but logs a warning naming the setting.
        /// </summary>
        public void SetSerializedValue(string text)
        {
            try { BoxedValue = TomlTypeConverter.Deserialize(text, SettingType); } catch (Exception) { }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        internal ConfigEntry(ConfigFile file, ConfigDefinition def, T defaultValue, ConfigDescription desc)
            : base(file, def, typeof(T), defaultValue, desc) { value = defaultValue; }
        public event EventHandler SettingChanged;
        public T Value
        {
            get => value;
            set
            {
                if (Description?.AcceptableValues != null) value = (T)Description.AcceptableValues.Clamp(value);
                if (Equals(this.value, value)) return;
                this.value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged();
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public sealed class ConfigFile
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();
        readonly BepInPlugin owner;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }
        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = configPath; owner = ownerMetadata;
            if (File.Exists(configPath)) Reload(); else if (saveOnInit) Save();
        }
        public string ConfigFilePath { get; }
        /// <summary>As BepInEx: every change of a Value writes the file unless switched off.</summary>
        public bool SaveOnConfigSet { get; set; } = true;
        public IEnumerable<ConfigDefinition> Keys => entries.Keys;
        public ConfigEntryBase this[ConfigDefinition key] => entries[key];
        public int Count => entries.Count;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
            => Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
        /// <summary>
        /// Any T is accepted here, whereas BepInEx throws an ArgumentException at Bind when
        /// TomlTypeConverter has no converter for T; in this stub such a type is written with
        /// ToString and read back through Convert.ChangeType, whose failure SetSerializedValue
        /// swallows.
        /// </summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition def, T defaultValue, ConfigDescription desc = null)
        {
            if (entries.TryGetValue(def, out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, def, defaultValue, desc ?? new ConfigDescription(""));
            entries[def] = entry;
            if (orphans.TryGetValue(def, out var text)) { orphans.Remove(def); loading = true; entry.SetSerializedValue(text); loading = false; }
            if (SaveOnConfigSet) Save();
            return entry;
        }


        bool loading;
        internal void OnSettingChanged() { if (SaveOnConfigSet && !loading) Save(); }

        public void Reload()
        {
            loading = true;
            try
            {
                string section = "";
                foreach (var raw in File.ReadAllLines(ConfigFilePath))
                {
                    var line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                    var text = line.Substring(eq + 1).Trim();
                    if (entries.TryGetValue(def, out var e)) e.SetSerializedValue(text); else orphans[def] = text;
                }
            }
            finally { loading = false; }
        }

        public void Save()
        {
            var sb = new StringBuilder();
            if (owner != null) sb.Append("## Settings file was created by plugin ").Append(owner.Name).Append(" v").Append(owner.Version).Append('\n').Append("## Plugin GUID: ").Append(owner.GUID).Append("\n\n");
            var all = entries.Select(p => new { p.Key, Text = p.Value.GetSerializedValue(), Entry = p.Value })
                .Concat(orphans.Select(p => new { p.Key, Text = p.Value, Entry = (ConfigEntryBase)null }));
            foreach (var group in all.GroupBy(x => x.Key.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append('[').Append(group.Key).Append("]\n\n");
                foreach (var x in group.OrderBy(x => x.Key.Key, StringComparer.Ordinal))
                {
                    if (x.Entry != null)
                    {
                        if (!string.IsNullOrEmpty(x.Entry.Description?.Description)) sb.Append("## ").Append(x.Entry.Description.Description.Replace("\n", "\n## ")).Append('\n');
                        // Unlike BepInEx, Save writes no acceptable-values line, so a setting
                        // bound with an AcceptableValueRange shows no allowed range in the file.
                        sb.Append("# Setting type: ").Append(x.Entry.SettingType.Name).Append('\n');
                        sb.Append("# Default value: ").Append(TomlTypeConverter.Serialize(x.Entry.DefaultValue, x.Entry.SettingType)).Append('\n');
                    }
                    sb.Append(x.Key.Key).Append(" = ").Append(x.Text).Append("\n\n");
                }
            }
            var dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
        }
    }

    public static class TomlTypeConverter
    {
        public static string Serialize(object value, Type type)
        {
            if (value == null) return "";
            if (type == typeof(string)) return ((string)value).Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r");
            if (type == typeof(bool)) return (bool)value ? "true" : "false";
            if (value is KeyboardShortcut k) return k.Serialize();
            if (value is IFormattable f && !type.IsEnum) return f.ToString(null, CultureInfo.InvariantCulture);
            return value.ToString();
        }
        public static object Deserialize(string text, Type type)
        {
            if (type == typeof(string))
            {
                var sb = new StringBuilder();
                for (int i = 0; i < text.Length; i++)
                {
                    if (text[i] == '\\' && i + 1 < text.Length) { char c = text[++i]; sb.Append(c == 'n' ? '\n' : c == 'r' ? '\r' : c); }
                    else sb.Append(text[i]);
                }
                return sb.ToString();
            }
            if (type == typeof(bool)) return bool.Parse(text);
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>A main key plus held modifiers, read from the stand-in Input as BepInEx reads Unity's.</summary>
    public struct KeyboardShortcut
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();
        // Holding a modifier that is not part of the shortcut blocks it, so Shift+LMB does not also fire LMB.
        static readonly KeyCode[] ModifierBlockKeyCodes = {
            KeyCode.LeftShift, KeyCode.RightShift, KeyCode.LeftControl, KeyCode.RightControl,
            KeyCode.LeftAlt, KeyCode.RightAlt, KeyCode.LeftCommand, KeyCode.RightCommand };
        readonly KeyCode[] allKeys;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            allKeys = new[] { mainKey }.Concat((modifiers ?? new KeyCode[0]).Where(k => k != KeyCode.None && k != mainKey).Distinct()).ToArray();
        }
        public KeyCode MainKey => allKeys != null && allKeys.Length > 0 ? allKeys[0] : KeyCode.None;
        public IEnumerable<KeyCode> Modifiers => allKeys == null ? Enumerable.Empty<KeyCode>() : allKeys.Skip(1);

        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && ModifierKeyTest();
        public bool IsPressed() => MainKey != KeyCode.None && Input.GetKey(MainKey) && ModifierKeyTest();

        /// <summary>
        /// Here only the eight Shift, Control, Alt and Command keys block a shortcut, whereas
        /// BepInEx blocks on any held key outside the shortcut except the mouse buttons.
        /// </summary>
        bool ModifierKeyTest()
        {
            var keys = allKeys;
            if (!Modifiers.All(Input.GetKey)) return false;
            return ModifierBlockKeyCodes.Where(k => !keys.Contains(k)).All(k => !Input.GetKey(k));
        }

        /// <summary>"LeftShift + Mouse0": modifiers first, main key last.</summary>
        public override string ToString()
        {
            if (MainKey == KeyCode.None) return "Not set";
            return string.Join(" + ", Modifiers.Concat(new[] { MainKey }).Select(k => k.ToString()).ToArray());
        }
        /// <summary>
        /// The text is in ToString's order, modifiers first and main key last, and Deserialize
        /// takes the last part as the main key; BepInEx serializes the main key first, so a line
        /// such as "Mouse0 + LeftShift" written by BepInEx reads back here with LeftShift as the
        /// main key.
        /// </summary>
        public string Serialize() => MainKey == KeyCode.None ? "" : ToString();
        /// <summary>
        /// Only '+' separates parts here, whereas BepInEx also splits on spaces, commas, semicolons
        /// and bars; an unknown key name gives Empty without the error BepInEx logs.
        /// </summary>
        public static KeyboardShortcut Deserialize(string str)
        {
            try
            {
                var parts = (str ?? "").Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).Where(s => s.Length > 0 && s != "Not set").ToArray();
                if (parts.Length == 0) return Empty;
                var keys = parts.Select(p => (KeyCode)Enum.Parse(typeof(KeyCode), p, true)).ToArray();
                return new KeyboardShortcut(keys[keys.Length - 1], keys.Take(keys.Length - 1).ToArray());
            }
            catch (Exception) { return Empty; }
        }
        public override bool Equals(object obj) => obj is KeyboardShortcut k && MainKey == k.MainKey && Modifiers.SequenceEqual(k.Modifiers);
        public override int GetHashCode() => MainKey == KeyCode.None ? 0 : Serialize().GetHashCode();
    }
}
