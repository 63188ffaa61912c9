// Stand-in for BepInEx, written for this plug-in: AcceptableValueBase.
using System;

namespace BepInEx.Configuration
{
    /// <summary>Limits which values a setting may hold; the entry clamps every value it is given.</summary>
    public abstract class AcceptableValueBase
    {
        public Type ValueType { get; }

        protected AcceptableValueBase(Type valueType)
        {
            ValueType = valueType;
        }

        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        /// <summary>The comment line the .cfg file shows above the value.</summary>
        public abstract string ToDescriptionString();
    }
}
