// Stand-in for BepInEx, written for this plug-in: AcceptableValueList.
using System;
using System.Linq;

namespace BepInEx.Configuration
{
    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public virtual T[] AcceptableValues { get; }

        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
        {
            if (acceptableValues == null) throw new ArgumentNullException(nameof(acceptableValues));
            if (acceptableValues.Length == 0) throw new ArgumentException("At least one acceptable value is needed", nameof(acceptableValues));
            AcceptableValues = acceptableValues;
        }

        /// <summary>A value not in the list becomes the first value of the list.</summary>
        public override object Clamp(object value)
        {
            return IsValid(value) ? value : AcceptableValues[0];
        }

        public override bool IsValid(object value)
        {
            return value is T v && AcceptableValues.Any(x => x.Equals(v));
        }

        public override string ToDescriptionString()
        {
            // Values are written here through TomlTypeConverter, so a bool is listed as true;
            // BepInEx lists each value with its ToString, which gives True.
            return "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(x => TomlTypeConverter.ConvertToString(x, typeof(T))));
        }
    }
}
