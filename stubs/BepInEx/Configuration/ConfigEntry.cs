// Stand-in for BepInEx: one bound setting of a config file, typed and untyped.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal ConfigFile File;
        internal string Section, Key;
        public ConfigDescription Description { get; internal set; }
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; set; }
        internal abstract object BoxedDefault { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        private readonly T _default;
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
        {
            File = file; Section = section; Key = key;
            Description = description ?? new ConfigDescription("");
            _default = defaultValue;
            _value = Clamp(defaultValue);
        }

        public T Value
        {
            get { return _value; }
            set
            {
                T v = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(v, _value)) return;
                _value = v;
                File.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        internal void Load(T v) { _value = Clamp(v); }

        private T Clamp(T v)
        {
            AcceptableValueBase range = Description.AcceptableValues;
            return range == null ? v : (T)range.Clamp(v);
        }

        public override Type SettingType { get { return typeof(T); } }
        internal override object BoxedDefault { get { return _default; } }

        public override object BoxedValue
        {
            get { return _value; }
            set
            {
                // Strings are parsed and other values converted here, where BepInEx only casts to
                // T. There, a string given for a number setting throws InvalidCastException.
                if (value is T t) Value = t;
                else if (value is string s) Value = (T)ConfigFile.Parse(s, typeof(T));
                else Value = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
            }
        }
    }
}
