/*
 * Recolours a material's main texture toward a monster definition's colour. Apply looks up or
 * builds the recoloured copy and sets it on the material. Make scales the source down, reads its
 * pixels and blends each pixel toward the target colour, scaled by the pixel's brightness.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    /// Recolours a monster's main texture toward its definition's colour. The
    /// light and dark of the source are kept, so the texture's detail stays.
    public static class FefRecolor
    {
        /// <summary>
        /// Keyed by source texture instance id and definition id. A failed build stores null, so it
        /// is not tried again.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> s_cache = new Dictionary<string, Texture2D>();
        public static readonly List<string> Log = new List<string>();

        /// Textures are cached per source texture and monster definition, so
        /// a second monster of the same definition costs nothing.
        public static void Apply(Material m, FefMonsterDef d)
        {
            // The colour's alpha is the blend strength, so 0 or less turns recolouring off.
            if (m == null || d == null || d.Recolor.a <= 0f || !m.HasProperty("_MainTex")) { return; }
            Texture src = m.mainTexture;
            if (src == null) { return; }
            string key = src.GetInstanceID() + "|" + d.Id;
            Texture2D tex;
            if (!s_cache.TryGetValue(key, out tex))
            {
                try { tex = Make(src, d.Recolor, d.Id); }
                catch (Exception e) { Log.Add(d.Id + ": " + src.name + ": " + e.Message); tex = null; }
                s_cache[key] = tex;
            }
            if (tex != null) { m.mainTexture = tex; }
        }

        private static Texture2D Make(Texture src, Color target, string id)
        {
            int w = src.width, h = src.height;
            // Halves both sides until each is at most 1024, so 4096x2048 becomes 1024x512.
            while (w > 1024 || h > 1024) { w /= 2; h /= 2; }
            RenderTexture rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            RenderTexture prev = RenderTexture.active;
            // The source is drawn into a temporary render texture and read back from there. The
            // previous active target is put back afterwards.
            Graphics.Blit(src, rt);
            RenderTexture.active = rt;
            var copy = new Texture2D(w, h, TextureFormat.RGBA32, true, false) { name = src.name + "_FEFrc_" + id };
            copy.wrapMode = src.wrapMode;
            copy.filterMode = src.filterMode;
            copy.ReadPixels(new Rect(0, 0, w, h), 0, 0);
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
            Color32[] px = copy.GetPixels32();
            double sum = 0d;
            for (int i = 0; i < px.Length; i++) { sum += (px[i].r * 0.3 + px[i].g * 0.59 + px[i].b * 0.11) / 255d; }
            // Mean brightness uses 0.3/0.59/0.11 weights, with a floor of 0.02 so that the
            // division below stays bounded.
            float mean = Mathf.Max(0.02f, (float)(sum / Mathf.Max(1, px.Length)));
            float amount = Mathf.Clamp01(target.a);
            for (int i = 0; i < px.Length; i++)
            {
                Color32 c = px[i];
                float r = c.r / 255f, g = c.g / 255f, b = c.b / 255f;
                float lum = (r * 0.3f + g * 0.59f + b * 0.11f) / mean;
                // Brightness relative to the mean is pulled halfway toward 1. A pixel at the mean
                // gives 1, a black pixel gives 0.5, and one at twice the mean gives 1.5, which the
                // next line eases to 1.33.
                lum = 1f + 0.5f * (lum - 1f);
                lum /= 1f + 0.25f * Mathf.Max(0f, lum - 1f);              // soft top end: no clipping
                // Each channel is blended from the original toward target times brightness by the
                // alpha amount. The pixel's own alpha is kept.
                px[i] = new Color32(
                    (byte)(255f * Mathf.Clamp01(Mathf.Lerp(r, target.r * lum, amount))),
                    (byte)(255f * Mathf.Clamp01(Mathf.Lerp(g, target.g * lum, amount))),
                    (byte)(255f * Mathf.Clamp01(Mathf.Lerp(b, target.b * lum, amount))), c.a);
            }
            copy.SetPixels32(px);
            // Apply(true) uploads the pixels and rebuilds the mipmaps.
            copy.Apply(true);
            Log.Add(id + ": " + src.name + " " + w + "x" + h + " mean " + mean.ToString("0.00") + " -> " + target);
            return copy;
        }
    }
}
