// Stand-in for ConfigEntry (loader): a bound setting of type T; a changed Value is clamped, saved and announced.
using System;
using System.Collections.Generic;

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            value = (T)DefaultValue;
        }

        public T Value
        {
            get => value;
            set
            {
                var v = (T)Clamp(value);
                if (EqualityComparer<T>.Default.Equals(this.value, v)) return;
                this.value = v;
                OnSettingChanged();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }

        internal override void Load(string text) => value = (T)Clamp(TomlTypeConverter.ConvertToValue(text, typeof(T)));
    }
}
