/*
 * Turns a GearMat description into a Unity Material and keeps it cached per template, gear key and
 * alpha. A translucent colour is first offered to the Translucent hook. Otherwise a copy of the
 * template, or a Standard-shader material, gets the gear texture and has its inherited detail maps
 * cleared. It may then gain a FefSurface normal map. Colour, metal, smoothness, emission and
 * cutout values are written only where the shader has the matching property.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Gear materials: built from a template (or the Standard shader), with
    /// FefSurface normal maps where available, translucent colours routed
    /// through Translucent(), and every result cached.
    /// </summary>
    public static class GearMaterials
    {
        /// <summary>
        /// Fallback template used when Make is passed null.
        /// </summary>
        public static Material Template;
        /// <summary>
        /// Hook for colours with alpha below 0.99; if the delegate or its result is null, the
        /// normal build path runs instead.
        /// </summary>
        public static System.Func<GearMat, Material> Translucent;
        static readonly Dictionary<string, Material> s_cache = new Dictionary<string, Material>();
        public static Material Make(Material template, GearMat g)
        {
            template = template ?? Template;
            // With no template and alpha 0.5 the key is "std|<Key>|0.50"; alpha is rounded to two
            // decimals, so 0.994 and 0.996 fall under different keys ("0.99" and "1.00").
            string k = (template != null ? template.GetInstanceID().ToString() : "std") + "|" + g.Key + "|" + g.C.a.ToString("F2");
            // The null check lets a cached material that Unity has since destroyed be rebuilt
            // rather than returned.
            if (s_cache.TryGetValue(k, out var hit) && hit != null) return hit;
            if (g.C.a < 0.99f && Translucent != null)
            {
                var tr = Translucent(g);
                if (tr != null) { s_cache[k] = tr; return tr; }
            }
            Material m = template != null ? new Material(template) : new Material(Shader.Find("Standard"));
            m.name = "fef_gear_" + s_cache.Count;
            // tiling gear texture into the main texture slot
            var tx = g.Tex != null ? GearTex.Get(g.Tex) : Texture2D.whiteTexture;
            if (m.HasProperty("_MainTex")) { m.SetTexture("_MainTex", tx); m.SetTextureScale("_MainTex", Vector2.one); m.SetTextureOffset("_MainTex", Vector2.zero); }
            // Off-theme textures must not inherit unrelated template maps.  Keep the selected
            // colour/weave but reset surface detail; only FefSurface normal maps add relief.
            foreach (var slot in new[] { "_BumpMap", "_MetallicGlossMap", "_EmissionMap", "_OcclusionMap", "_DetailAlbedoMap", "_DetailNormalMap", "_ParallaxMap" })
                if (m.HasProperty(slot)) m.SetTexture(slot, null);
            if (g.Tex != null && !g.Plain && m.HasProperty("_BumpMap") && FefSurface.HasBump(g.Tex))
            {
                var nrm = FefSurface.Normal(g.Tex);
                if (nrm != null) { m.SetTexture("_BumpMap", nrm); m.EnableKeyword("_NORMALMAP"); if (m.HasProperty("_BumpScale")) m.SetFloat("_BumpScale", 1f); }
            }
            // Smoothness is written under three property names because different shaders expose it
            // under different ones.
            if (m.HasProperty("_Color")) m.SetColor("_Color", g.C);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", g.Metal);
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", g.Smooth);
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", g.Smooth);
            if (m.HasProperty("_GlossMapScale")) m.SetFloat("_GlossMapScale", g.Smooth);
            if (m.HasProperty("_EmissionColor"))
            {
                // Emission is the base colour scaled by Glow, so Glow 2 doubles it; zero or
                // negative Glow turns emission off and blackens the colour.
                if (g.Glow > 0f) { m.EnableKeyword("_EMISSION"); m.SetColor("_EmissionColor", g.C * g.Glow); m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive; }
                else { m.SetColor("_EmissionColor", Color.black); m.DisableKeyword("_EMISSION"); }
            }
            if (g.Cutout && m.HasProperty("_Cutoff")) { m.SetFloat("_Cutoff", 0.5f); m.EnableKeyword("_ALPHATEST_ON"); }
            s_cache[k] = m;
            return m;
        }
    }
}
