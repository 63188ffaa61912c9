// Stand-in for UnityEngine, written for this plug-in: AssetBundle.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine
{
    /// <summary>
    /// Opens an engine archive (it must start with the "UnityFS" signature, or null comes back with an error, as
    /// in the engine). The stand-in cannot decode the serialized objects inside, so an opened bundle lists no
    /// assets and LoadAsset finds nothing; callers take their "asset missing" paths.
    /// </summary>
    public class AssetBundle : Object
    {
        private AssetBundle()
        {
        }

        private static AssetBundle Open(byte[] header, string what)
        {
            if (header == null || header.Length < 7 || Encoding.ASCII.GetString(header, 0, 7) != "UnityFS")
            {
                Debug.LogError("Unable to read header from archive file: " + what);
                return null;
            }
            AssetBundle b = new AssetBundle();
            b.name = what;
            return b;
        }

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path))
            {
                Debug.LogError("Unable to open archive file: " + path);
                return null;
            }
            byte[] header = new byte[8];
            int n;
            using (FileStream fs = File.OpenRead(path)) n = fs.Read(header, 0, header.Length);
            return Open(n >= 7 ? header : null, Path.GetFileName(path));
        }

        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            return Open(binary, "memory");
        }

        public static AssetBundle LoadFromStream(Stream stream)
        {
            byte[] header = new byte[8];
            int n = stream.Read(header, 0, header.Length);
            return Open(n >= 7 ? header : null, "stream");
        }

        public string[] GetAllAssetNames() { return new string[0]; }
        public T LoadAsset<T>(string name) where T : Object { return null; }
        public T[] LoadAllAssets<T>() where T : Object { return new T[0]; }
        public void Unload(bool unloadAllLoadedObjects)
        {
            DestroyImmediate(this);
        }
    }
}
