// Stand-in for BepInEx, written for this plug-in: ConfigEntry.
using System;
using System.Collections.Generic;

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        /// <summary>Raised after Value changed (the file is saved first when SaveOnConfigSet is on).</summary>
        public event EventHandler SettingChanged;

        private T m_typedValue;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            configFile.SettingChanged += (sender, args) =>
            {
                if (args.ChangedSetting == this) SettingChanged?.Invoke(sender, args);
            };
            // The default goes through the acceptable values like any other value.
            m_typedValue = ClampValue(defaultValue);
        }

        public T Value
        {
            get { return m_typedValue; }
            set
            {
                value = ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(m_typedValue, value)) return;
                m_typedValue = value;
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
