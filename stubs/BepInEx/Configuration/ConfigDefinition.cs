// Stand-in for BepInEx, written for this plug-in: ConfigDefinition.
using System;

namespace BepInEx.Configuration
{
    /// <summary>Section and key of a setting; two definitions with the same names are equal.</summary>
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

        // A name the .cfg file could not read back is refused, as the file format needs.
        private static void Check(string name, string argument)
        {
            if (name == null) throw new ArgumentNullException(argument);
            if (name != name.Trim() || name.IndexOfAny(new[] { '=', '\n', '\t', '\\', '"', '\'', '[', ']' }) >= 0)
                throw new ArgumentException("Cannot use whitespace around the name or any of the characters = \\n \\t \\ \" ' [ ]", argument);
        }

        public bool Equals(ConfigDefinition other)
        {
            return other != null && string.Equals(Section, other.Section) && string.Equals(Key, other.Key);
        }

        public override bool Equals(object obj) { return Equals(obj as ConfigDefinition); }

        public override int GetHashCode() { return HashCode.Combine(Section, Key); }

        public static bool operator ==(ConfigDefinition a, ConfigDefinition b) { return Equals(a, b); }

        public static bool operator !=(ConfigDefinition a, ConfigDefinition b) { return !Equals(a, b); }

        public override string ToString() { return Section + "." + Key; }
    }
}
