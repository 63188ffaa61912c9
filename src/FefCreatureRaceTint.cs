/*
 * Recolours a race model's skinned renderers from the soul's FefFolkBody.Look, polling every half
 * second. Each renderer has its shared materials replaced by tinted copies once. The body, the
 * wing piece and the folded wing are tracked separately, so a renderer swapped in later gets its
 * own pass. Body copies may move to the game's glowing creature shader, take a greyed texture, and
 * get an emission map; those textures are built on the CPU through a render texture and cached per
 * source texture for all instances. When the look asks for nothing, the component disables itself.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Creature analogue of FefRaceMaterials: tints the imported race model's
    /// own materials and makes its writable emissive map glow.
    /// </summary>
    public class FefCreatureRaceTint : MonoBehaviour
    {
        private FefRaceModelBody m_body;
        /// <summary>
        /// The body renderer that already has tinted copies. It is compared by instance, so the
        /// same renderer is never copied twice, while a replacement renderer is done again.
        /// </summary>
        private SkinnedMeshRenderer m_done;

        /// <summary>
        /// True when the look changes anything: a non-white body or wing tint, a positive grey
        /// amount, or a non-black glow. A null look gives false.
        /// </summary>
        public static bool Wants(FefFolkBody.Look l)
        {
            return l != null && (l.BodyTint != Vector3.one || l.BodyGrey > 0
                || l.BodyGlow != Vector3.zero || l.WingTint != Vector3.one);
        }

        private SkinnedMeshRenderer m_doneWing;
        private SkinnedMeshRenderer m_doneFold;
        /// <summary>
        /// Static and shared by all instances, so it holds only the latest body tint report.
        /// </summary>
        public static string LastReport = "";

        private void Update()
        {
            // Runs at most every half second; m_next starts at zero, so the first frame runs.
            if (Time.time < m_next)
            {
                return;
            }
            m_next = Time.time + 0.5f;
            if (m_body == null)
            {
                m_body = GetComponent<FefRaceModelBody>();
            }
            FefFolkLook soul = GetComponent<FefFolkLook>();
            FefFolkBody.Look l = soul != null ? FefFolkBody.Get(soul.Id) : null;
            // This also covers a missing FefFolkLook, since a null look is not wanted; past this
            // line soul is never null.
            if (!Wants(l))
            {
                enabled = false;
                return;
            }
            // Wings: their own tint, and no gloss — they read flat, like a
            // membrane.
            if (l.WingTint != Vector3.one && m_body != null)
            {
                // Each wing renderer is tinted once. A different renderer returned later by the
                // body gets its own pass.
                SkinnedMeshRenderer wr0 = m_body.WingPieceRenderer;
                if (wr0 != null && wr0 != m_doneWing)
                {
                    m_doneWing = wr0;
                    TintWing(wr0, l.WingTint, soul != null ? soul.Id : "?");
                }
                SkinnedMeshRenderer wrf = m_body.WingFoldRenderer;
                if (wrf != null && wrf != m_doneFold)
                {
                    m_doneFold = wrf;
                    TintWing(wrf, l.WingTint, soul != null ? soul.Id : "?");
                }
            }

            // A look that only changes the wings stops here.
            if (l.BodyTint == Vector3.one && l.BodyGrey <= 0 && l.BodyGlow == Vector3.zero)
            {
                return;
            }
            SkinnedMeshRenderer smr = m_body != null ? m_body.RaceRenderer() : null;
            if (smr == null || smr == m_done)
            {
                return;
            }

            // The copies keep the slot order of the source array; a null slot stays null in the
            // copy.
            Material[] src = smr.sharedMaterials;
            Material[] copy = new Material[src.Length];
            StringBuilder report = new StringBuilder();
            for (int i = 0; i < src.Length; ++i)
            {
                if (src[i] == null)
                {
                    continue;
                }
                // Only the copy is changed, so the shared source material keeps its look for
                // anything else that uses it.
                Material m = new Material(src[i]) { name = src[i].name + " (FEF tint)" };
                Texture tex = m.mainTexture;
                if (l.BodyGlow != Vector3.zero)
                {
                    // The shader is switched before any colour is set, so the HasProperty checks
                    // below test the glowing shader's properties whenever it was found.
                    Shader glow = GlowShader();
                    if (glow != null && m.shader != glow)
                    {
                        m.shader = glow;
                    }
                }
                // Because greying runs first, the emission step below can reuse the greyed texture
                // as its map.
                if (l.BodyGrey > 0 && tex != null)
                {
                    Texture2D g = Grey(tex);
                    if (g != null)
                    {
                        m.mainTexture = g;
                    }
                }
                // Existing colours are multiplied, not replaced: a _Color of (1, 0.5, 0.5) tinted
                // by (0.5, 1, 1) becomes (0.5, 0.5, 0.5).
                Color tint = new Color(l.BodyTint.x, l.BodyTint.y, l.BodyTint.z, 1.0f);
                if (m.HasProperty("_Color"))
                {
                    m.SetColor("_Color", m.GetColor("_Color") * tint);
                }
                if (m.HasProperty("_SkinColor"))
                {
                    m.SetColor("_SkinColor", m.GetColor("_SkinColor") * tint);
                }
                if (l.BodyGlow != Vector3.zero && m.HasProperty("_EmissionColor"))
                {
                    // A greyed or all-glowing body uses its own texture as the
                    // emission map; otherwise only its bright parts glow.
                    m.EnableKeyword("_EMISSION");
                    if (m.HasProperty("_EmissionMap"))
                    {
                        // If greying gave no texture, mainTexture is still the original and is
                        // used as it is; if it is null, the emission map is left as the shader had
                        // it.
                        if (l.BodyGrey > 0 || l.BodyGlowAll)
                        {
                            if (m.mainTexture != null)
                            {
                                m.SetTexture("_EmissionMap", m.mainTexture);
                            }
                        }
                        else if (tex != null)
                        {
                            Texture2D em = Emissive(tex);
                            if (em != null)
                            {
                                m.SetTexture("_EmissionMap", em);
                            }
                        }
                    }
                    // The emission is kept out of global illumination, so only the surface itself
                    // glows, in the BodyGlow colour.
                    m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
                    m.SetColor("_EmissionColor", new Color(l.BodyGlow.x, l.BodyGlow.y, l.BodyGlow.z, 1.0f));
                }
                copy[i] = m;
                report.Append(src[i].shader.name + " color=" + m.HasProperty("_Color") + " skin=" + m.HasProperty("_SkinColor") + " emis=" + m.HasProperty("_EmissionColor") + "; ");
            }
            // Assigning the array swaps in all copies at once; m_done then blocks another pass on
            // this renderer.
            smr.sharedMaterials = copy;
            m_done = smr;
            LastReport = soul.Id + ": " + report;
            Jotunn.Logger.LogInfo("RaceTint " + LastReport);
        }

        /// <summary>
        /// The wing: copies of its materials tinted like the body, with all
        /// gloss and specular highlights turned off.
        /// </summary>
        private static void TintWing(SkinnedMeshRenderer wr, Vector3 tint, string id)
        {
            // Uses the same copy-and-multiply as the body. It also zeroes each gloss, smoothness,
            // specular and reflection property the shader has, enabling the matching off keywords,
            // and logs every material.
            Material[] src = wr.sharedMaterials;
            Material[] keep = new Material[src.Length];
            string report = "";
            Color colour = new Color(tint.x, tint.y, tint.z, 1.0f);
            for (int i = 0; i < src.Length; ++i)
            {
                if (src[i] == null)
                {
                    continue;
                }
                Material m = new Material(src[i]) { name = src[i].name + " (FEF wing tint)" };
                if (m.HasProperty("_Color"))
                {
                    m.SetColor("_Color", m.GetColor("_Color") * colour);
                }
                if (m.HasProperty("_SkinColor"))
                {
                    m.SetColor("_SkinColor", m.GetColor("_SkinColor") * colour);
                }
                if (m.HasProperty("_Glossiness"))
                {
                    m.SetFloat("_Glossiness", 0.0f);
                }
                if (m.HasProperty("_Smoothness"))
                {
                    m.SetFloat("_Smoothness", 0.0f);
                }
                if (m.HasProperty("_SpecularHighlights"))
                {
                    m.SetFloat("_SpecularHighlights", 0.0f);
                    m.EnableKeyword("_SPECULARHIGHLIGHTS_OFF");
                }
                if (m.HasProperty("_GlossyReflections"))
                {
                    m.SetFloat("_GlossyReflections", 0.0f);
                    m.EnableKeyword("_GLOSSYREFLECTIONS_OFF");
                }
                report += m.shader.name + " color=" + m.HasProperty("_Color") + " skin=" + m.HasProperty("_SkinColor") + " gloss=" + m.HasProperty("_Glossiness") + " spec=" + m.HasProperty("_SpecularHighlights") + " tex=" + (m.mainTexture != null ? m.mainTexture.name : "none") + "; ";
                keep[i] = m;
            }
            wr.sharedMaterials = keep;
            Jotunn.Logger.LogInfo("RaceTint wing " + id + " " + wr.name + ": " + keep.Length + " materials, tint " + colour + ": " + report);
        }

        /// <summary>
        /// The game's creature shader, which can glow: found by name, among
        /// the loaded shaders or on a creature prefab; cached once found.
        /// </summary>
        public static Shader GlowShader()
        {
            // Searches by name with Shader.Find, then among all loaded shader objects, then on the
            // materials of three game prefabs. Only a found shader is cached, so a failed search
            // is repeated on the next call and returns null.
            if (s_glowShader != null)
            {
                return s_glowShader;
            }
            Shader s = Shader.Find("Custom/Creature");
            if (s == null)
            {
                foreach (Shader cand in Resources.FindObjectsOfTypeAll<Shader>())
                {
                    if (cand != null && cand.name == "Custom/Creature")
                    {
                        s = cand;
                        break;
                    }
                }
            }
            if (s == null && ZNetScene.instance != null)
            {
                // This fallback needs ZNetScene; it reads the shader off a material of one of
                // these creatures' prefabs.
                string[] probes = new string[] { "Surtling", "Greydwarf", "Boar" };
                foreach (string p in probes)
                {
                    GameObject pref = ZNetScene.instance.GetPrefab(p);
                    if (pref == null)
                    {
                        continue;
                    }
                    foreach (Renderer r in pref.GetComponentsInChildren<Renderer>(true))
                    {
                        foreach (Material m in r.sharedMaterials)
                        {
                            if (m != null && m.shader != null && m.shader.name == "Custom/Creature")
                            {
                                s = m.shader;
                                break;
                            }
                        }
                    }
                    // Stops at the first prefab that yields the shader.
                    if (s != null)
                    {
                        break;
                    }
                }
            }
            if (s != null)
            {
                s_glowShader = s;
            }
            return s_glowShader;
        }

        /// <summary>
        /// The source itself turned into an emissive map: only the bright
        /// parts glow. Cached per texture.
        /// </summary>
        private static Texture2D Emissive(Texture src)
        {
            Texture2D hit;
            // A cached entry is used only while its texture still exists; otherwise it is rebuilt
            // and overwritten.
            if (s_emis.TryGetValue(src, out hit) && hit != null)
            {
                return hit;
            }
            // The source is blitted to a temporary ARGB32 render texture and read back, which
            // gives readable pixels from a GPU texture. The active render texture is restored and
            // the temporary released before the pixels are changed.
            RenderTexture rt = RenderTexture.GetTemporary(src.width, src.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            Graphics.Blit(src, rt);
            RenderTexture prev = RenderTexture.active;
            RenderTexture.active = rt;
            Texture2D cap = new Texture2D(src.width, src.height, TextureFormat.RGBA32, true);
            cap.ReadPixels(new Rect(0.0f, 0.0f, src.width, src.height), 0, 0);
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
            Color32[] px = cap.GetPixels32();
            // Bright pixels fade in from 0.6 to full at 0.85; all else black.
            for (int i = 0; i < px.Length; ++i)
            {
                // Example: a pixel whose brightest channel is 204 has v 0.8 and k 0.8, so each
                // channel keeps 80%. At 153 or below, k is 0. Alpha is always made opaque.
                float v = Mathf.Max(px[i].r, Mathf.Max(px[i].g, px[i].b)) / 255.0f;
                float k = Mathf.Clamp01((v - 0.6f) / 0.25f);
                px[i] = new Color32((byte)(px[i].r * k), (byte)(px[i].g * k), (byte)(px[i].b * k), 255);
            }
            cap.SetPixels32(px);
            // Apply(true) recomputes the mipmaps the texture was created with and uploads the
            // result.
            cap.Apply(true);
            cap.name = src.name + "_emis";
            s_emis[src] = cap;
            return cap;
        }

        /// <summary>
        /// The source greyed: lifted so the unlit side is legible, kept
        /// luminous so the colour left is the tint. Cached per texture.
        /// </summary>
        private static Texture2D Grey(Texture src)
        {
            Texture2D hit;
            if (s_grey.TryGetValue(src, out hit) && hit != null)
            {
                return hit;
            }
            RenderTexture rt = RenderTexture.GetTemporary(src.width, src.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            Graphics.Blit(src, rt);
            RenderTexture prev = RenderTexture.active;
            RenderTexture.active = rt;
            Texture2D cap = new Texture2D(src.width, src.height, TextureFormat.RGBA32, true);
            cap.ReadPixels(new Rect(0.0f, 0.0f, src.width, src.height), 0, 0);
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
            Color32[] px = cap.GetPixels32();
            for (int i = 0; i < px.Length; ++i)
            {
                // Luma with weights 0.30, 0.59 and 0.11 is scaled by 1.7, lifted by 45 and
                // clamped. Black becomes 45, a grey of 100 becomes 215, and any luma above about
                // 123 turns white. Alpha is kept.
                float y = (0.30f * px[i].r + 0.59f * px[i].g + 0.11f * px[i].b) * 1.7f + 45.0f;
                byte g = (byte)Mathf.Clamp(y, 0.0f, 255.0f);
                px[i] = new Color32(g, g, g, px[i].a);
            }
            cap.SetPixels32(px);
            cap.Apply(true);
            cap.name = src.name + "_grey";
            s_grey[src] = cap;
            return cap;
        }

        private float m_next;
        /// <summary>
        /// Static caches keyed by source texture and shared by every instance; entries are only
        /// ever added here.
        /// </summary>
        private static readonly Dictionary<Texture, Texture2D> s_emis = new Dictionary<Texture, Texture2D>();
        private static readonly Dictionary<Texture, Texture2D> s_grey = new Dictionary<Texture, Texture2D>();
        private static Shader s_glowShader;
    }
}
