// Stand-in for BepInEx, written for this plug-in: BepInProcess.
using System;

namespace BepInEx
{
    /// <summary>Names the game executable the plug-in is meant for.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        public BepInProcess(string ProcessName)
        {
        }
    }
}
