// Stand-in for Jotunn, written for this plug-in: AssetUtils.
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Jotunn.Utils
{
    public static class AssetUtils
    {
        /// <summary>
        /// Loads the asset bundle embedded in the calling mod whose resource name ends with
        /// bundleName; null (and an error in the log) when there is none.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AssetBundle LoadAssetBundleFromResources(string bundleName)
        {
            return LoadAssetBundleFromResources(bundleName, Assembly.GetCallingAssembly());
        }

        public static AssetBundle LoadAssetBundleFromResources(string bundleName, Assembly resourceAssembly)
        {
            string resourceName = resourceAssembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith(bundleName));
            if (resourceName == null)
            {
                Logger.LogError("AssetBundle " + bundleName + " not found in assembly manifest");
                return null;
            }
            using (Stream stream = resourceAssembly.GetManifestResourceStream(resourceName))
            {
                return AssetBundle.LoadFromStream(stream);
            }
        }
    }
}
