// Stand-in for BepInEx (not the real library): config entries, their definitions and descriptions.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            // Here the section and key are trimmed, and only '=' is refused in the key; real
            // BepInEx instead throws for names with leading or trailing whitespace and for other
            // characters such as newlines, tabs, quotes and brackets.
            if (string.IsNullOrWhiteSpace(section) || string.IsNullOrWhiteSpace(key) || key.Contains("="))
                throw new ArgumentException("Invalid config section/key: [" + section + "] " + key);
            Section = section.Trim();
            Key = key.Trim();
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => Section.GetHashCode() * 31 + Key.GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
        public ConfigEntryBase ChangedSetting { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public virtual string GetSerializedValue() => ValueText.Write(BoxedValue);

        /// <summary>Parses and sets the value; text that does not parse is ignored.</summary>
        public virtual void SetSerializedValue(string value)
        {
            object parsed;
            // Text that fails to parse is dropped silently here, whereas real BepInEx logs a
            // warning.
            if (ValueText.TryRead(value, SettingType, out parsed)) BoxedValue = parsed;
        }

        internal void WriteTo(StringBuilder sb)
        {
            if (Description.Description.Length > 0)
                sb.AppendLine("## " + Description.Description.Replace("\r\n", "\n").Replace("\n", Environment.NewLine + "## "));
            sb.AppendLine("# Setting type: " + SettingType.Name);
            sb.AppendLine("# Default value: " + ValueText.Write(DefaultValue));
            if (Description.AcceptableValues != null)
                sb.AppendLine(Description.AcceptableValues.ToDescriptionString());
            sb.AppendLine(Definition.Key + " = " + GetSerializedValue()).AppendLine();
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T _value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, T value, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description)
        {
            _value = Clamp(value);
        }

        public T Value
        {
            get => _value;
            set
            {
                value = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        T Clamp(T value) => Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
    }

    /// <summary>Converts setting values to and from the invariant-culture text stored in the file.</summary>
    internal static class ValueText
    {
        internal static string Write(object value)
        {
            switch (value)
            {
                case null: return "";
                case bool b: return b ? "true" : "false";
                case float f: return f.ToString("R", CultureInfo.InvariantCulture);
                case double d: return d.ToString("R", CultureInfo.InvariantCulture);
                case IFormattable x: return x.ToString(null, CultureInfo.InvariantCulture);
                default: return value.ToString();
            }
        }

        internal static bool TryRead(string text, Type type, out object value)
        {
            value = null;
            text = text ?? "";
            string s = text.Trim();
            try
            {
                if (type == typeof(string)) value = text;
                else if (type == typeof(KeyboardShortcut)) value = KeyboardShortcut.Deserialize(s);
                else if (type.IsEnum) value = Enum.Parse(type, s, true);
                else if (type == typeof(bool)) value = bool.Parse(s);
                else if (type == typeof(float)) value = float.Parse(s.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture);
                else if (type == typeof(double)) value = double.Parse(s.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture);
                else value = Convert.ChangeType(s, type, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException || e is InvalidCastException)
            {
                return false;
            }
        }
    }
}
