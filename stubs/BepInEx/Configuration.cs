// Stand-in for the BepInEx plugin loader: ConfigFile, its entries and value ranges, kept in a plain .cfg file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string _path;
        private readonly BepInPlugin _owner;
        // Each bound entry with the text it writes to the file.
        private readonly List<(string section, string key, object entry, Func<string> text)> _entries = new List<(string, string, object, Func<string>)>();
        // Values read from the file that no Bind has claimed yet; they are kept and written back.
        private readonly List<(string section, string key, string value)> _orphans = new List<(string, string, string)>();

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            _path = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            string section = "";
            foreach (string raw in File.Exists(_path) ? File.ReadAllLines(_path) : new string[0])
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && eq > 0)
                {
                    string key = line.Substring(0, eq).Trim();
                    _orphans.RemoveAll(o => o.section == section && o.key == key);
                    _orphans.Add((section, key, line.Substring(eq + 1).Trim()));
                }
            }
            if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description ?? ""));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            lock (_entries)
            {
                object old = _entries.FirstOrDefault(e => e.section == section && e.key == key).entry;
                if (old != null) return old as ConfigEntry<T> ?? throw new ArgumentException($"[{section}] {key} is already bound with another type");
                var entry = new ConfigEntry<T>(this, defaultValue, configDescription ?? new ConfigDescription(""));
                int i = _orphans.FindIndex(o => o.section == section && o.key == key);
                if (i >= 0)
                {
                    // A stored value that fails to parse is dropped without a word and the default
                    // is kept; BepInEx instead logs a warning that the setting will be ignored.
                    if (TryParse(_orphans[i].value, typeof(T), out object v)) entry.Set((T)v);
                    _orphans.RemoveAt(i);
                }
                _entries.Add((section, key, entry, () => Text(key, entry)));
                Save();
                return entry;
            }
        }

        internal void Save()
        {
            lock (_entries)
            {
                var sb = new StringBuilder();
                sb.Append($"## Settings file was created by plugin {_owner?.Name} v{_owner?.Version}\n## Plugin GUID: {_owner?.GUID}\n\n");
                foreach (string section in _entries.Select(e => e.section).Concat(_orphans.Select(o => o.section)).Distinct())
                {
                    sb.Append($"[{section}]\n\n");
                    foreach (var e in _entries.Where(e => e.section == section)) sb.Append(e.text());
                    foreach (var o in _orphans.Where(o => o.section == section)) sb.Append($"{o.key} = {o.value}\n\n");
                }
                Directory.CreateDirectory(Path.GetDirectoryName(_path));
                File.WriteAllText(_path, sb.ToString(), new UTF8Encoding(false));
            }
        }

        private static string Text<T>(string key, ConfigEntry<T> e)
        {
            var sb = new StringBuilder();
            if (e.Description.Description.Length > 0)
                foreach (string l in e.Description.Description.Split('\n')) sb.Append($"## {l.TrimEnd('\r')}\n");
            sb.Append($"# Setting type: {typeof(T).Name}\n# Default value: {Format(e.DefaultValue)}\n");
            if (e.Description.AcceptableValues != null) sb.Append(e.Description.AcceptableValues.ToDescriptionString()).Append('\n');
            return sb.Append($"{key} = {Format(e.Value)}\n\n").ToString();
        }

        internal static string Format(object value)
        {
            return value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static bool TryParse(string text, Type type, out object value)
        {
            value = null;
            try
            {
                if (type == typeof(string)) value = text;
                else if (type == typeof(bool)) value = bool.Parse(text);
                else if (type.IsEnum) value = Enum.Parse(type, text, true);
                else if (type == typeof(float)) value = float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
                else if (type == typeof(double)) value = double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
                else value = Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception) { return false; }
        }
    }

    public sealed class ConfigEntry<T>
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file, T defaultValue, ConfigDescription description)
        {
            _file = file; Description = description; DefaultValue = defaultValue;
            Set(defaultValue);
        }

        public T DefaultValue { get; }
        public ConfigDescription Description { get; }

        public T Value
        {
            get { return _value; }
            set
            {
                T old = _value;
                Set(value);
                // A change only rewrites the file here; BepInEx also raises SettingChanged on the
                // entry and on the file, and this stub has neither event.
                if (!EqualityComparer<T>.Default.Equals(old, _value)) _file.Save();
            }
        }

        // Clamps through the acceptable values without writing the file.
        internal void Set(T value)
        {
            _value = Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
        }
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? throw new ArgumentNullException(nameof(description));
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }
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

        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("minValue must be lower than maxValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            return MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        }

        public override string ToDescriptionString() => $"# Acceptable value range: From {ConfigFile.Format(MinValue)} to {ConfigFile.Format(MaxValue)}";
    }
}
