// Stand-in for BepInEx, written for this plug-in: BepInDependency.
using System;

namespace BepInEx
{
    /// <summary>Names a plug-in that has to be loaded before this one.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public string DependencyGUID { get; protected set; }

        public BepInDependency(string DependencyGUID)
        {
            this.DependencyGUID = DependencyGUID;
        }
    }
}
