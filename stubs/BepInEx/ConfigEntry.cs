// Stand-in for BepInEx's ConfigEntryBase and ConfigEntry<T> (BepInEx.Configuration): one bound setting.
using System;
using System.IO;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }

        /// <summary>The value as object; setting it goes through the typed Value.</summary>
        public abstract object BoxedValue { get; set; }

        public ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
            object defaultValue, ConfigDescription configDescription)
        {
            if (!TomlTypeConverter.CanConvert(settingType))
            {
                throw new ArgumentException("Type " + settingType + " can't be stored in a config file");
            }
            if (configDescription?.AcceptableValues != null &&
                !settingType.IsAssignableFrom(configDescription.AcceptableValues.ValueType))
            {
                throw new ArgumentException("The acceptable values are of type " + configDescription.AcceptableValues.ValueType
                    + ", the setting of type " + settingType);
            }
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = configDescription ?? ConfigDescription.Empty;
        }

        public string GetSerializedValue()
        {
            return TomlTypeConverter.ConvertToString(BoxedValue, SettingType);
        }

        /// <summary>Reads the value from .cfg text; text that doesn't fit keeps the current value.</summary>
        public void SetSerializedValue(string value)
        {
            try
            {
                BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType);
            }
            catch (Exception e)
            {
                Logging.Logger.CreateLogSource("BepInEx").LogWarning(
                    "Config value of setting \"" + Definition + "\" could not be parsed and will be ignored. Reason: "
                    + e.Message + "; Value: " + value);
            }
        }

        public T ClampValue<T>(T value)
        {
            if (Description.AcceptableValues != null)
            {
                return (T)Description.AcceptableValues.Clamp(value);
            }
            return value;
        }

        /// <summary>Saves the file (when it saves on every change) and raises SettingChanged.</summary>
        public virtual void OnSettingChanged(object sender)
        {
            ConfigFile.OnSettingChanged(sender, this);
        }

        public void WriteDescription(TextWriter writer)
        {
            if (!string.IsNullOrEmpty(Description.Description))
            {
                writer.WriteLine("## " + Description.Description.Replace("\n", "\n## "));
            }
            writer.WriteLine("# Setting type: " + SettingType.Name);
            writer.WriteLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
            if (Description.AcceptableValues != null)
            {
                writer.WriteLine(Description.AcceptableValues.ToDescriptionString());
            }
            else if (SettingType.IsEnum)
            {
                writer.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T typedValue;

        /// <summary>Raised after Value changed (and the file was saved).</summary>
        public event EventHandler SettingChanged;

        public ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            typedValue = ClampValue(defaultValue);
        }

        /// <summary>Set values are clamped into the acceptable values; a change is saved and
        /// raises SettingChanged.</summary>
        public T Value
        {
            get { return typedValue; }
            set
            {
                value = ClampValue(value);
                if (Equals(typedValue, value))
                {
                    return;
                }
                typedValue = value;
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get { return Value; }
            set { Value = (T)value; }
        }

        public override void OnSettingChanged(object sender)
        {
            base.OnSettingChanged(sender);
            SettingChanged?.Invoke(sender, EventArgs.Empty);
        }
    }
}
