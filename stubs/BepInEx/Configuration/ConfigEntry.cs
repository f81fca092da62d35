// Stand-in: a bound setting - a plain stand-in of the BepInEx 5 plug-in loader, not the real one.
using System;
using System.Collections.Generic;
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
        public abstract object BoxedValue { get; set; }

        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            // Null configFile, definition or settingType are accepted here without a check, and so
            // are acceptable values of another type than the setting; BepInEx throws in both
            // cases.
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        public string GetSerializedValue() => ValueText.Write(BoxedValue, SettingType);

        /// <summary>Sets the value from its text in the file; text that does not parse is ignored with a warning.</summary>
        public void SetSerializedValue(string value)
        {
            object v;
            try { v = ValueText.Read(value, SettingType); }
            catch (Exception e)
            {
                ConfigFile.Log.LogWarning("The value '" + value + "' of setting " + Definition + " could not be read and is ignored - " + e.Message);
                return;
            }
            BoxedValue = v;
        }

        internal void WriteDescription(TextWriter w)
        {
            if (Description.Description != "") w.WriteLine("## " + Description.Description.Replace("\n", "\n## "));
            w.WriteLine("# Setting type: " + SettingType.Name);
            w.WriteLine("# Default value: " + ValueText.Write(DefaultValue, SettingType));
            // For an enum marked Flags, BepInEx adds a line saying several values can be set at
            // once, separated by commas; this stub writes only the names.
            if (Description.AcceptableValues != null) w.WriteLine(Description.AcceptableValues.ToDescriptionString());
            else if (SettingType.IsEnum) w.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            _value = Held(defaultValue);
        }

        public T Value
        {
            get => _value;
            set
            {
                value = Held(value);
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

        T Held(T value) => Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
    }
}
