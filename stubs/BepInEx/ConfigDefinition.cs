// Stand-in for BepInEx's ConfigDefinition (BepInEx.Configuration): a setting's section and key.
using System;

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key)
        {
            Check(section, nameof(section));
            Check(key, nameof(key));
            Section = section;
            Key = key;
        }

        // Names end up in the .cfg file as "[Section]" and "Key = value", so they can't hold
        // what that format uses.
        private static void Check(string name, string what)
        {
            if (name == null) throw new ArgumentNullException(what);
            if (name.Trim() != name || name.Length == 0 || name.IndexOfAny(new[] { '=', '\n', '\r', '[', ']', '"', '\'', '\t' }) >= 0)
            {
                throw new ArgumentException("Invalid config " + what + ": \"" + name + "\"", what);
            }
        }

        public bool Equals(ConfigDefinition other)
        {
            return other != null && Section == other.Section && Key == other.Key;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ConfigDefinition);
        }

        public override int GetHashCode()
        {
            return (Section.GetHashCode() * 397) ^ Key.GetHashCode();
        }

        public static bool operator ==(ConfigDefinition a, ConfigDefinition b)
        {
            return ReferenceEquals(a, b) || (!ReferenceEquals(a, null) && a.Equals(b));
        }

        public static bool operator !=(ConfigDefinition a, ConfigDefinition b)
        {
            return !(a == b);
        }

        public override string ToString()
        {
            return Section + "." + Key;
        }
    }
}
