using System.IO;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    /// <summary>Dev helper: finds a texture by the game's asset name, or reads it from an image file.</summary>
    public static class VanillaAssets
    {
        public static Texture2D LoadTexture(string path)
        {
            if (File.Exists(path))
            {
                var tex = new Texture2D(2, 2);
                return tex.LoadImage(File.ReadAllBytes(path)) ? tex : null;
            }
            string name = Path.GetFileNameWithoutExtension(path);
            return Resources.FindObjectsOfTypeAll<Texture2D>().FirstOrDefault(t => t != null && t.name == name);
        }
    }
}
