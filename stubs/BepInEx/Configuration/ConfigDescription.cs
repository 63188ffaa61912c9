// Stand-in for BepInEx, written for this plug-in: ConfigDescription.
using System;

namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        /// <summary>Get-only: the plug-in rewrites it through its backing field by reflection.</summary>
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }

        public static ConfigDescription Empty { get; } = new ConfigDescription("", null);

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? throw new ArgumentNullException(nameof(description));
            AcceptableValues = acceptableValues;
            Tags = tags;
        }
    }
}
