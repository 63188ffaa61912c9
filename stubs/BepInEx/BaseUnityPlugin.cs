// Stand-in for BepInEx, written for this plug-in: BaseUnityPlugin.
using System;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>
    /// The base of a plug-in component. It is made before Awake runs, so Config (the file
    /// Paths.ConfigPath/GUID.cfg) is there for Awake.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = Chainloader.GetMetadata(GetType())
                ?? throw new InvalidOperationException("Can't create an instance of " + GetType().FullName + " because it has no [BepInPlugin] attribute");
            if (!Chainloader.PluginInfos.TryGetValue(metadata.GUID, out PluginInfo info))
            {
                info = new PluginInfo { Metadata = metadata };
                Chainloader.PluginInfos[metadata.GUID] = info;
            }
            info.Instance = this;
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }
    }
}
