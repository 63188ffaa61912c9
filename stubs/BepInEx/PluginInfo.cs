// Stand-in for BepInEx, written for this plug-in: PluginInfo.
using System;

namespace BepInEx
{
    /// <summary>What the loader knows of a loaded plug-in (Chainloader.PluginInfos).</summary>
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }

        public override string ToString()
        {
            return $"{Metadata?.Name} {Metadata?.Version}";
        }
    }
}
