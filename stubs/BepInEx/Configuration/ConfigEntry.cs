// Stand-in for the mod loader's bound settings (not the real loader code): a typed value that clamps, converts to text and reports changes.
using System;
using System.Globalization;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
            object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = configDescription ?? new ConfigDescription(string.Empty);
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }

        public abstract object BoxedValue { get; set; }

        /// <summary>
        /// The value as the settings file writes it.
        /// </summary>
        public string GetSerializedValue()
        {
            return ToText(BoxedValue, SettingType);
        }

        /// <summary>
        /// Parses text as the settings file holds it; text that does not parse throws and leaves the
        /// value unchanged.
        /// </summary>
        public void SetSerializedValue(string value)
        {
            BoxedValue = FromText(value, SettingType);
        }

        protected object ClampValue(object value)
        {
            return Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
        }

        protected void OnSettingChanged(object sender)
        {
            ConfigFile.OnSettingChanged(sender, this);
        }

        internal static string ToText(object value, Type type)
        {
            if (value == null) return string.Empty;
            if (type == typeof(bool)) return (bool)value ? "true" : "false";
            if (type == typeof(KeyboardShortcut)) return ((KeyboardShortcut)value).Serialize();
            if (value is IFormattable formattable) return formattable.ToString(null, CultureInfo.InvariantCulture);
            return value.ToString();
        }

        internal static object FromText(string text, Type type)
        {
            text = (text ?? string.Empty).Trim();
            if (type == typeof(string)) return text;
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _typedValue;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            _typedValue = (T)ClampValue(defaultValue);
        }

        /// <summary>
        /// Raised after Value changes to a different value.
        /// </summary>
        public event EventHandler SettingChanged;

        /// <summary>
        /// Setting clamps to the acceptable values; a change raises SettingChanged here and on the file.
        /// </summary>
        public T Value
        {
            get { return _typedValue; }
            set
            {
                T clamped = (T)ClampValue(value);
                if (Equals(_typedValue, clamped)) return;
                _typedValue = clamped;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get { return Value; }
            set { Value = (T)value; }
        }
    }
}
