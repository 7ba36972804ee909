// Stand-in for the mod loader's settings files (BepInEx.Configuration): a .cfg file of [Section]
// headers, commented descriptions and "key = value" lines, bound to typed entries with clamping,
// change events and save-on-set.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    /// <summary>Section and key of one setting; equal when both match exactly.</summary>
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        private static readonly char[] InvalidChars = { '=', '\n', '\t', '\\', '"', '\'', '[', ']' };

        public ConfigDefinition(string section, string key)
        {
            Check(section, nameof(section));
            Check(key, nameof(key));
            Section = section;
            Key = key;
        }

        public string Section { get; }

        public string Key { get; }

        private static void Check(string name, string what)
        {
            if (name == null)
            {
                throw new ArgumentNullException(what);
            }
            if (name.Length == 0 || name.Trim().Length != name.Length)
            {
                throw new ArgumentException("Config " + what + " must not be empty nor start or end with whitespace: '" + name + "'", what);
            }
            if (name.IndexOfAny(InvalidChars) >= 0)
            {
                throw new ArgumentException("Config " + what + " contains a character that cannot be stored (= \\n \\t \\ \" ' [ ]): '" + name + "'", what);
            }
        }

        public bool Equals(ConfigDefinition other)
        {
            if (ReferenceEquals(other, null))
            {
                return false;
            }
            return string.Equals(Section, other.Section, StringComparison.Ordinal)
                && string.Equals(Key, other.Key, StringComparison.Ordinal);
        }

        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);

        public override int GetHashCode()
        {
            unchecked
            {
                return (StringComparer.Ordinal.GetHashCode(Section) * 397) ^ StringComparer.Ordinal.GetHashCode(Key);
            }
        }

        public static bool operator ==(ConfigDefinition a, ConfigDefinition b)
        {
            return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
        }

        public static bool operator !=(ConfigDefinition a, ConfigDefinition b) => !(a == b);

        public override string ToString() => Section + "." + Key;
    }

    /// <summary>Description text, acceptable values and free-form tags of one setting.</summary>
    public class ConfigDescription
    {
        /// <summary>
        /// This stub turns a null description into an empty string and a null tags array into an
        /// empty one. BepInEx instead throws ArgumentNullException for a null description.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }

        public string Description { get; }

        public AcceptableValueBase AcceptableValues { get; }

        public object[] Tags { get; }

        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    /// <summary>Restricts the values a setting accepts.</summary>
    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType)
        {
            ValueType = valueType;
        }

        public Type ValueType { get; }

        /// <summary>Returns the value brought into the acceptable set.</summary>
        public abstract object Clamp(object value);

        /// <summary>A "# ..." comment line describing the acceptable values.</summary>
        public abstract string ToDescriptionString();
    }

    /// <summary>Accepts values from MinValue to MaxValue inclusive; others are clamped to the nearer end.</summary>
    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (minValue == null)
            {
                throw new ArgumentNullException(nameof(minValue));
            }
            if (maxValue == null)
            {
                throw new ArgumentNullException(nameof(maxValue));
            }
            // This stub accepts equal bounds, such as a range from 5 to 5. BepInEx throws unless
            // minValue is strictly lower than maxValue.
            if (minValue.CompareTo(maxValue) > 0)
            {
                throw new ArgumentException("minValue must not be greater than maxValue", nameof(minValue));
            }
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public virtual T MinValue { get; }

        public virtual T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0)
            {
                return MinValue;
            }
            if (MaxValue.CompareTo(value) < 0)
            {
                return MaxValue;
            }
            return value;
        }

        public override string ToDescriptionString()
        {
            return "# Acceptable value range: From " + TomlTypeConverter.ConvertToString(MinValue, typeof(T))
                + " to " + TomlTypeConverter.ConvertToString(MaxValue, typeof(T));
        }
    }

    /// <summary>Accepts only the listed values; anything else becomes the first one.</summary>
    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
        {
            if (acceptableValues == null)
            {
                throw new ArgumentNullException(nameof(acceptableValues));
            }
            if (acceptableValues.Length == 0)
            {
                throw new ArgumentException("At least one acceptable value is needed", nameof(acceptableValues));
            }
            AcceptableValues = acceptableValues;
        }

        public virtual T[] AcceptableValues { get; }

        public override object Clamp(object value)
        {
            return IsValid(value) ? value : AcceptableValues[0];
        }

        public bool IsValid(object value)
        {
            return value is T v && AcceptableValues.Any(x => x.Equals(v));
        }

        public override string ToDescriptionString()
        {
            return "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(x => TomlTypeConverter.ConvertToString(x, typeof(T))));
        }
    }

    /// <summary>One bound setting, untyped view.</summary>
    public abstract class ConfigEntryBase
    {
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile ?? throw new ArgumentNullException(nameof(configFile));
            Definition = definition ?? throw new ArgumentNullException(nameof(definition));
            SettingType = settingType ?? throw new ArgumentNullException(nameof(settingType));
            Description = configDescription ?? ConfigDescription.Empty;
            if (Description.AcceptableValues != null && !SettingType.IsAssignableFrom(Description.AcceptableValues.ValueType))
            {
                throw new ArgumentException("The acceptable values of " + definition + " are for " + Description.AcceptableValues.ValueType.Name
                    + ", but the setting is " + settingType.Name, nameof(configDescription));
            }
            DefaultValue = defaultValue;
        }

        public ConfigFile ConfigFile { get; }

        // Auto-properties on purpose: callers rewrite <Definition>k__BackingField and
        // <Description>k__BackingField by reflection to rename a setting at run time.
        public ConfigDefinition Definition { get; }

        public ConfigDescription Description { get; }

        public Type SettingType { get; }

        public object DefaultValue { get; }

        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue()
        {
            return TomlTypeConverter.ConvertToString(BoxedValue, SettingType);
        }

        /// <summary>Parses the text for SettingType and sets it; text that does not parse is ignored with a warning.</summary>
        public void SetSerializedValue(string value)
        {
            object parsed;
            try
            {
                parsed = TomlTypeConverter.ConvertToValue(value, SettingType);
            }
            catch (Exception e)
            {
                ConfigFile.Log.LogWarning("Config value of setting \"" + Definition + "\" could not be parsed and will be ignored. Reason: "
                    + e.Message + "; Value: " + value);
                return;
            }
            BoxedValue = parsed;
        }

        protected T ClampValue<T>(T value)
        {
            var acceptable = Description != null ? Description.AcceptableValues : null;
            if (acceptable != null)
            {
                return (T)acceptable.Clamp(value);
            }
            return value;
        }

        /// <summary>Raised after the value changed.</summary>
        public event EventHandler SettingChanged;

        protected void OnSettingChanged(object sender)
        {
            var handler = SettingChanged;
            if (handler != null)
            {
                handler(sender, EventArgs.Empty);
            }
            ConfigFile.OnSettingChanged(sender, this);
        }

        /// <summary>Writes the comment block above the "key = value" line.</summary>
        public void WriteDescription(TextWriter writer)
        {
            var d = Description;
            if (d != null && !string.IsNullOrEmpty(d.Description))
            {
                foreach (var line in d.Description.Replace("\r\n", "\n").Split('\n'))
                {
                    writer.WriteLine("## " + line);
                }
            }
            writer.WriteLine("# Setting type: " + SettingType.Name);
            writer.WriteLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
            if (d != null && d.AcceptableValues != null)
            {
                writer.WriteLine(d.AcceptableValues.ToDescriptionString());
            }
            else if (SettingType.IsEnum)
            {
                string names = string.Join(", ", Enum.GetNames(SettingType));
                bool flags = SettingType.IsDefined(typeof(FlagsAttribute), false);
                writer.WriteLine("# Acceptable values: " + names);
                if (flags)
                {
                    writer.WriteLine("# Multiple values can be set at the same time by separating them with , (e.g. Debug, Warning)");
                }
            }
        }
    }

    /// <summary>One bound setting of type T.</summary>
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _typedValue;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            _typedValue = ClampValue(defaultValue);
        }

        /// <summary>Setting clamps through the acceptable values, raises SettingChanged when it differs and saves if the file's SaveOnConfigSet.</summary>
        public T Value
        {
            get => _typedValue;
            set
            {
                value = ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(_typedValue, value))
                {
                    return;
                }
                _typedValue = value;
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        public override string ToString() => Definition + " = " + GetSerializedValue();
    }

    /// <summary>One settings file on disk.</summary>
    public class ConfigFile
    {
        internal static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        private readonly object _ioLock = new object();

        // Private fields with these exact names: LangHost reaches both by reflection.
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> Entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();

        private readonly Dictionary<ConfigDefinition, string> OrphanedEntries = new Dictionary<ConfigDefinition, string>();

        private readonly BepInPlugin _owner;

        private bool _reloading;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null)
        {
        }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            if (configPath == null)
            {
                throw new ArgumentNullException(nameof(configPath));
            }
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath))
            {
                Reload();
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        public string ConfigFilePath { get; }

        /// <summary>When true (the default), every value change and every new binding writes the file.</summary>
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (configDefinition == null)
            {
                throw new ArgumentNullException(nameof(configDefinition));
            }
            if (!TomlTypeConverter.CanConvert(typeof(T)))
            {
                throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system.");
            }
            ConfigEntry<T> entry;
            lock (_ioLock)
            {
                ConfigEntryBase existing;
                if (Entries.TryGetValue(configDefinition, out existing))
                {
                    if (existing is ConfigEntry<T> same)
                    {
                        return same;
                    }
                    throw new ArgumentException("Setting " + configDefinition + " is already bound with type " + existing.SettingType.Name);
                }
                entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                Entries[configDefinition] = entry;
                string saved;
                if (OrphanedEntries.TryGetValue(configDefinition, out saved))
                {
                    // Not a user change: keep the file untouched while the stored value is applied.
                    bool was = _reloading;
                    _reloading = true;
                    try
                    {
                        entry.SetSerializedValue(saved);
                    }
                    finally
                    {
                        _reloading = was;
                    }
                    OrphanedEntries.Remove(configDefinition);
                }
                if (SaveOnConfigSet)
                {
                    Save();
                }
            }
            return entry;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        }

        /// <summary>Reads the file again: bound entries take the stored values, unknown keys are kept as orphans.</summary>
        public void Reload()
        {
            // Unlike BepInEx, this stub raises no ConfigReloaded event after the file has been
            // read.
            lock (_ioLock)
            {
                OrphanedEntries.Clear();
                _reloading = true;
                try
                {
                    string section = "";
                    foreach (var raw in File.ReadAllLines(ConfigFilePath, Encoding.UTF8))
                    {
                        string line = raw.Trim();
                        if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                        {
                            continue;
                        }
                        if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                        {
                            section = line.Substring(1, line.Length - 2).Trim();
                            continue;
                        }
                        int eq = line.IndexOf('=');
                        if (eq < 0)
                        {
                            continue;
                        }
                        string key = line.Substring(0, eq).Trim();
                        string value = line.Substring(eq + 1).Trim();
                        ConfigDefinition def;
                        try
                        {
                            def = new ConfigDefinition(section, key);
                        }
                        catch (ArgumentException)
                        {
                            continue;
                        }
                        ConfigEntryBase entry;
                        if (Entries.TryGetValue(def, out entry))
                        {
                            entry.SetSerializedValue(value);
                        }
                        else
                        {
                            OrphanedEntries[def] = value;
                        }
                    }
                }
                finally
                {
                    _reloading = false;
                }
            }
        }

        /// <summary>Writes every bound entry and every orphan, sorted by section then key, as UTF-8.</summary>
        public void Save()
        {
            lock (_ioLock)
            {
                string dir = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                var rows = new List<KeyValuePair<ConfigDefinition, ConfigEntryBase>>();
                foreach (var kv in Entries)
                {
                    rows.Add(new KeyValuePair<ConfigDefinition, ConfigEntryBase>(kv.Value.Definition, kv.Value));
                }
                var orphans = new List<KeyValuePair<ConfigDefinition, string>>(OrphanedEntries);
                var sections = rows.Select(r => r.Key.Section).Concat(orphans.Select(o => o.Key.Section))
                    .Distinct(StringComparer.Ordinal).OrderBy(s => s, StringComparer.Ordinal).ToList();

                var sb = new StringWriter(CultureInfo.InvariantCulture);
                sb.NewLine = "\n";
                if (_owner != null)
                {
                    sb.WriteLine("## Settings file was created by plugin " + _owner.Name + " v" + _owner.Version);
                    sb.WriteLine("## Plugin GUID: " + _owner.GUID);
                    sb.WriteLine();
                }
                foreach (var section in sections)
                {
                    sb.WriteLine("[" + section + "]");
                    var lines = new List<KeyValuePair<string, Action>>();
                    foreach (var r in rows.Where(r => r.Key.Section == section))
                    {
                        var entry = r.Value;
                        lines.Add(new KeyValuePair<string, Action>(r.Key.Key, () =>
                        {
                            sb.WriteLine();
                            entry.WriteDescription(sb);
                            sb.WriteLine(entry.Definition.Key + " = " + entry.GetSerializedValue());
                        }));
                    }
                    foreach (var o in orphans.Where(o => o.Key.Section == section))
                    {
                        var orphan = o;
                        if (rows.Any(r => r.Key.Equals(orphan.Key)))
                        {
                            continue;
                        }
                        lines.Add(new KeyValuePair<string, Action>(orphan.Key.Key, () =>
                        {
                            sb.WriteLine();
                            sb.WriteLine(orphan.Key.Key + " = " + orphan.Value);
                        }));
                    }
                    foreach (var l in lines.OrderBy(l => l.Key, StringComparer.Ordinal))
                    {
                        l.Value();
                    }
                    sb.WriteLine();
                }
                File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
            }
        }

        /// <summary>
        /// This stub has no file-level SettingChanged event, so the only work it does here is
        /// saving. BepInEx's ConfigFile also raises its own SettingChanged event for every changed
        /// entry.
        /// </summary>
        internal void OnSettingChanged(object sender, ConfigEntryBase changed)
        {
            bool save;
            lock (_ioLock)
            {
                save = SaveOnConfigSet && !_reloading;
            }
            if (save)
            {
                Save();
            }
        }
    }

    /// <summary>Text form of one value type in a settings file.</summary>
    public class TypeConverter
    {
        public Func<object, Type, string> ConvertToString { get; set; }

        public Func<string, Type, object> ConvertToObject { get; set; }
    }

    /// <summary>Converts setting values to and from their text in the file (invariant culture).</summary>
    public static class TomlTypeConverter
    {
        private static readonly Dictionary<Type, TypeConverter> Converters = new Dictionary<Type, TypeConverter>();

        static TomlTypeConverter()
        {
            AddConverter(typeof(string), new TypeConverter
            {
                ConvertToString = (o, t) => Escape((string)o),
                ConvertToObject = (s, t) => Unescape(s)
            });
            AddConverter(typeof(bool), new TypeConverter
            {
                ConvertToString = (o, t) => ((bool)o) ? "true" : "false",
                ConvertToObject = (s, t) => bool.Parse(s.Trim())
            });
            AddNumber(typeof(byte), s => byte.Parse(s, NumberStyles.Integer, CultureInfo.InvariantCulture));
            AddNumber(typeof(sbyte), s => sbyte.Parse(s, NumberStyles.Integer, CultureInfo.InvariantCulture));
            AddNumber(typeof(short), s => short.Parse(s, NumberStyles.Integer, CultureInfo.InvariantCulture));
            AddNumber(typeof(ushort), s => ushort.Parse(s, NumberStyles.Integer, CultureInfo.InvariantCulture));
            AddNumber(typeof(int), s => int.Parse(s, NumberStyles.Integer, CultureInfo.InvariantCulture));
            AddNumber(typeof(uint), s => uint.Parse(s, NumberStyles.Integer, CultureInfo.InvariantCulture));
            AddNumber(typeof(long), s => long.Parse(s, NumberStyles.Integer, CultureInfo.InvariantCulture));
            AddNumber(typeof(ulong), s => ulong.Parse(s, NumberStyles.Integer, CultureInfo.InvariantCulture));
            AddNumber(typeof(float), s => float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture));
            AddNumber(typeof(double), s => double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture));
            AddNumber(typeof(decimal), s => decimal.Parse(s, NumberStyles.Number, CultureInfo.InvariantCulture));
            AddConverter(typeof(Enum), new TypeConverter
            {
                ConvertToString = (o, t) => o.ToString(),
                ConvertToObject = (s, t) => Enum.Parse(t, s.Trim(), true)
            });
        }

        private static void AddNumber(Type type, Func<string, object> parse)
        {
            AddConverter(type, new TypeConverter
            {
                ConvertToString = (o, t) => ((IFormattable)o).ToString(null, CultureInfo.InvariantCulture),
                ConvertToObject = (s, t) => parse(s.Trim())
            });
        }

        public static void AddConverter(Type type, TypeConverter converter)
        {
            if (type == null)
            {
                throw new ArgumentNullException(nameof(type));
            }
            lock (Converters)
            {
                Converters[type] = converter ?? throw new ArgumentNullException(nameof(converter));
            }
        }

        public static TypeConverter GetConverter(Type type)
        {
            if (type == null)
            {
                throw new ArgumentNullException(nameof(type));
            }
            lock (Converters)
            {
                TypeConverter c;
                if (type.IsEnum && !Converters.ContainsKey(type))
                {
                    return Converters[typeof(Enum)];
                }
                return Converters.TryGetValue(type, out c) ? c : null;
            }
        }

        public static bool CanConvert(Type type) => GetConverter(type) != null;

        public static string ConvertToString(object value, Type valueType)
        {
            var c = GetConverter(valueType) ?? throw new InvalidOperationException("Cannot convert from type " + valueType);
            if (value == null)
            {
                return "";
            }
            return c.ConvertToString(value, valueType);
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            var c = GetConverter(valueType) ?? throw new InvalidOperationException("Cannot convert to type " + valueType.Name);
            return c.ConvertToObject(value ?? "", valueType);
        }

        /// <summary>Backslash, line breaks and tabs become escape sequences so the value stays on one line.</summary>
        public static string Escape(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return "";
            }
            var sb = new StringBuilder(s.Length + 8);
            foreach (char c in s)
            {
                switch (c)
                {
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\0': sb.Append("\\0"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        /// <summary>Reverses Escape; an unknown escape keeps its backslash (hand-written paths survive).</summary>
        public static string Unescape(string s)
        {
            if (string.IsNullOrEmpty(s) || s.IndexOf('\\') < 0)
            {
                return s ?? "";
            }
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c != '\\' || i + 1 >= s.Length)
                {
                    sb.Append(c);
                    continue;
                }
                char n = s[i + 1];
                switch (n)
                {
                    case '\\': sb.Append('\\'); i++; break;
                    case 'n': sb.Append('\n'); i++; break;
                    case 'r': sb.Append('\r'); i++; break;
                    case 't': sb.Append('\t'); i++; break;
                    case '0': sb.Append('\0'); i++; break;
                    case '"': sb.Append('"'); i++; break;
                    case '\'': sb.Append('\''); i++; break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }
    }
}
