/*
 * Builds a JSON snapshot of the scene's lighting and writes it to disk as a studio command. Build
 * fills one StringBuilder section by section: nearby enabled lights, render settings with an
 * ambient-probe sample, enabled reflection probes, quality settings, EnvMan state read partly
 * through reflection, and the main camera's post-processing profile. Cmd cleans a tag, yields one
 * frame and calls Build. It then writes the text under FefDevLoop.PhotoDir, or writes the
 * exception to an .err.txt file and reports failure through res. The N, Q, C and V helpers format
 * the numbers, strings, colours and vectors so the output does not depend on the machine's locale.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace FairyRace
{
    // ===== LightInfo — dump the scene's lighting + post-processing state ====
    // Writes the active lights near the stage/camera (type/color/intensity/
    // angle/shadows), the RenderSettings (ambient mode & colours, fog, skybox,
    // reflections, sun) with an ambient-probe sample, the reflection probes,
    // the quality settings, the EnvMan state and the camera's post-processing
    // profile — effect enabled-states AND settings.
    public static partial class FefPvgLight
    {
        /// <summary>
        /// Invariant culture with at most five decimals and trailing zeros trimmed: 1f gives "1",
        /// 0.5f gives "0.5" and 1.234567f gives "1.23457". The decimal separator stays a dot on
        /// every locale, as JSON requires.
        /// </summary>
        static string N(float f) => f.ToString("0.#####", CultureInfo.InvariantCulture);
        /// <summary>
        /// Wraps a string in double quotes: null becomes empty, backslashes become forward slashes
        /// and inner double quotes become single quotes. Because of this, a name containing a quote
        /// does not end the JSON string early, and Windows paths appear with forward slashes.
        /// </summary>
        static string Q(string s) => "\"" + (s ?? "").Replace("\\", "/").Replace("\"", "'") + "\"";
        /// <summary>
        /// Colours become a four-element array in r,g,b,a order, so opaque white is [1,1,1,1]; V
        /// does the same for x,y,z.
        /// </summary>
        static string C(Color c) => "[" + N(c.r) + "," + N(c.g) + "," + N(c.b) + "," + N(c.a) + "]";
        static string V(Vector3 v) => "[" + N(v.x) + "," + N(v.y) + "," + N(v.z) + "]";

        /// <summary>
        /// Serialises one light as a JSON object and is used both for the lights list and for
        /// EnvMan's directional light. cullingMask is the raw integer layer bitmask, and cookie is
        /// an empty string when none is assigned.
        /// </summary>
        static string LightJson(Light l)
        {
            return "{\"name\":" + Q(l.name) + ",\"path\":" + Q(PathOf(l.transform)) + ",\"type\":" + Q(l.type.ToString())
                + ",\"enabled\":" + (l.enabled ? "true" : "false") + ",\"position\":" + V(l.transform.position)
                + ",\"forward\":" + V(l.transform.forward) + ",\"euler\":" + V(l.transform.rotation.eulerAngles)
                + ",\"color\":" + C(l.color) + ",\"intensity\":" + N(l.intensity) + ",\"bounceIntensity\":" + N(l.bounceIntensity)
                + ",\"range\":" + N(l.range) + ",\"spotAngle\":" + N(l.spotAngle) + ",\"shadows\":" + Q(l.shadows.ToString())
                + ",\"shadowStrength\":" + N(l.shadowStrength) + ",\"shadowBias\":" + N(l.shadowBias) + ",\"shadowNormalBias\":" + N(l.shadowNormalBias)
                + ",\"renderMode\":" + Q(l.renderMode.ToString()) + ",\"cullingMask\":" + l.cullingMask
                + ",\"cookie\":" + Q(l.cookie != null ? l.cookie.name : "") + "}";
        }

        /// <summary>
        /// Runs f and turns any exception into its type name in parentheses, such as
        /// "(NullReferenceException)", so one failing read becomes a value in the output instead of
        /// aborting Build.
        /// </summary>
        static string Safe(Func<string> f) { try { return f(); } catch (Exception e) { return "(" + e.GetType().Name + ")"; } }

        /// <summary>
        /// Walks up the parent chain, prepending each name, so a light named Sun under Root gives
        /// "Root/Sun"; the loop ends at the scene root, which has no parent.
        /// </summary>
        static string PathOf(Transform t)
        {
            string s = t.name;
            for (Transform p = t.parent; p != null; p = p.parent) s = p.name + "/" + s;
            return s;
        }

        /// <summary>
        /// Returns the whole dump as JSON text. Each section ends with a comma and newline, except
        /// post_processing, which comes last and closes the top-level object. Exceptions thrown
        /// outside the Safe and try-guarded reads propagate to the caller.
        /// </summary>
        public static string Build(string tag)
        {
            var sb = new System.Text.StringBuilder("{\n");
            sb.Append("\"tag\":").Append(Q(tag)).Append(",\"unity\":").Append(Q(Application.unityVersion))
              .Append(",\"stage_on\":").Append(FefDevLoop.StageOn ? "true" : "false")
              .Append(",\"stage_pos\":").Append(V(FefDevLoop.StagePos)).Append(",\"utc\":")
              .Append(Q(DateTime.UtcNow.ToString("o"))).Append(",\n");
            // ---- lights: every enabled one within a sanity radius of the stage/camera (directional always kept) ----
            var cam = Camera.main;
            // Distances are measured from the stage position when the stage is on, otherwise from
            // the main camera, and from the world origin when there is no main camera.
            Vector3 probeOrigin = FefDevLoop.StageOn ? FefDevLoop.StagePos : (cam != null ? cam.transform.position : Vector3.zero);
            var lights = new List<string>();
            foreach (var l in UnityEngine.Object.FindObjectsOfType<Light>())
            {
                // Skips destroyed lights, disabled Light components and lights whose GameObject is
                // inactive in the hierarchy.
                if (l == null || !l.enabled || !l.gameObject.activeInHierarchy) continue;
                // Point and spot lights are kept only within 80 units plus their own range of the
                // origin; a light with range 20 is dropped once it is farther than 100 units away.
                // Directional lights are kept regardless of position.
                if (l.type != LightType.Directional && (l.transform.position - probeOrigin).magnitude > 80f + l.range) continue;
                lights.Add(LightJson(l));
            }
            sb.Append("\"lights\":[").Append(string.Join(",\n", lights.ToArray())).Append("],\n");
            // Counts every Light found, with no filtering, so the total can be compared with the
            // filtered list above.
            sb.Append("\"light_count_total\":").Append(UnityEngine.Object.FindObjectsOfType<Light>().Length).Append(",\n");
            // ---- RenderSettings ----
            var rs = new StringBuilder("{");
            rs.Append("\"ambientMode\":").Append(Q(RenderSettings.ambientMode.ToString()))
              .Append(",\"ambientLight\":").Append(C(RenderSettings.ambientLight))
              .Append(",\"ambientSkyColor\":").Append(C(RenderSettings.ambientSkyColor))
              .Append(",\"ambientEquatorColor\":").Append(C(RenderSettings.ambientEquatorColor))
              .Append(",\"ambientGroundColor\":").Append(C(RenderSettings.ambientGroundColor))
              .Append(",\"ambientIntensity\":").Append(N(RenderSettings.ambientIntensity))
              .Append(",\"fog\":").Append(RenderSettings.fog ? "true" : "false")
              .Append(",\"fogMode\":").Append(Q(RenderSettings.fogMode.ToString()))
              .Append(",\"fogColor\":").Append(C(RenderSettings.fogColor))
              .Append(",\"fogDensity\":").Append(N(RenderSettings.fogDensity))
              .Append(",\"fogStart\":").Append(N(RenderSettings.fogStartDistance))
              .Append(",\"fogEnd\":").Append(N(RenderSettings.fogEndDistance))
              .Append(",\"skybox\":").Append(Q(RenderSettings.skybox != null ? RenderSettings.skybox.name : ""))
              .Append(",\"reflectionMode\":").Append(Q(RenderSettings.defaultReflectionMode.ToString()))
              .Append(",\"reflectionIntensity\":").Append(N(RenderSettings.reflectionIntensity))
              .Append(",\"reflectionBounces\":").Append(RenderSettings.reflectionBounces)
              .Append(",\"customReflection\":").Append(Q(Safe(() => RenderSettings.customReflection != null ? RenderSettings.customReflection.name : "")))
              .Append(",\"sun\":").Append(Q(RenderSettings.sun != null ? RenderSettings.sun.name : ""))
              .Append(",\"haloStrength\":").Append(N(RenderSettings.haloStrength))
              .Append(",\"flareStrength\":").Append(N(RenderSettings.flareStrength));
            // ambient probe (SH) sampled along the 6 axes
            try
            {
                // Evaluates the spherical-harmonics ambient probe in the six axis directions.
                // outc[i] holds the colour for dirs[i], which is why the indices below line up,
                // with front and back being +Z and -Z.
                var dirs = new Vector3[] { Vector3.up, Vector3.down, Vector3.right, Vector3.left, Vector3.forward, Vector3.back };
                var outc = new Color[dirs.Length];
                RenderSettings.ambientProbe.Evaluate(dirs, outc);
                rs.Append(",\"ambientProbe\":{\"up\":" + C(outc[0]) + ",\"down\":" + C(outc[1]) + ",\"right\":" + C(outc[2])
                    + ",\"left\":" + C(outc[3]) + ",\"front\":" + C(outc[4]) + ",\"back\":" + C(outc[5]) + "}");
            }
            catch { }
            // The render_settings object is closed whether or not probe sampling threw; if it
            // threw, the ambientProbe key is simply absent.
            rs.Append("}");
            sb.Append("\"render_settings\":").Append(rs).Append(",\n");
            // ---- reflection probes ----
            var probes = new List<string>();
            foreach (var rp in UnityEngine.Object.FindObjectsOfType<ReflectionProbe>())
            {
                // Lists only enabled probes; importance is written as a raw integer.
                if (rp == null || !rp.enabled) continue;
                probes.Add("{\"name\":" + Q(rp.name) + ",\"mode\":" + Q(rp.mode.ToString()) + ",\"intensity\":" + N(rp.intensity)
                    + ",\"size\":" + V(rp.size) + ",\"position\":" + V(rp.transform.position) + ",\"importance\":" + rp.importance + "}");
            }
            sb.Append("\"reflection_probes\":[").Append(string.Join(",", probes.ToArray())).Append("],\n");
            // ---- quality ----
            sb.Append("\"quality\":{\"shadows\":").Append(Q(QualitySettings.shadows.ToString()))
              .Append(",\"shadowDistance\":").Append(N(QualitySettings.shadowDistance))
              .Append(",\"shadowCascades\":").Append(QualitySettings.shadowCascades)
              .Append(",\"skinWeights\":").Append(Q(QualitySettings.skinWeights.ToString()))
              .Append(",\"shadowResolution\":").Append(Q(QualitySettings.shadowResolution.ToString()))
              .Append(",\"pixelLightCount\":").Append(QualitySettings.pixelLightCount)
              .Append(",\"activeColorSpace\":").Append(Q(QualitySettings.activeColorSpace.ToString()))
              .Append("},\n");
            // ---- EnvMan (day/night + weather state) ----
            var env = EnvMan.instance;
            // Without an EnvMan instance the key is still written, with a JSON null value.
            if (env == null) sb.Append("\"envman\":null,\n");
            else
            {
                // m_currentEnv and m_smoothDayFraction are read by reflection with both public and
                // non-public flags; if a field is not found, the null-conditional leaves the value
                // null.
                object curEnv = typeof(EnvMan).GetField("m_currentEnv", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(env);
                object sdf = typeof(EnvMan).GetField("m_smoothDayFraction", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(env);
                // smoothDayFraction is written as null when missing, while currentEnv is passed to
                // Dump even when it is null.
                sb.Append("\"envman\":{\"debugTimeOfDay\":").Append(env.m_debugTimeOfDay ? "true" : "false")
                  .Append(",\"debugTime\":").Append(N(env.m_debugTime))
                  .Append(",\"smoothDayFraction\":").Append(sdf == null ? "null" : Dump(sdf, 1))
                  .Append(",\"dirLight\":").Append(env.m_dirLight != null ? LightJson(env.m_dirLight) : "null")
                  .Append(",\"currentEnv\":").Append(Dump(curEnv, 1)).Append("},\n");
            }
            // ---- camera post-processing: components + profile values/states ----
            var pp = new StringBuilder("{");
            // With no main camera the post_processing object is written empty as {}.
            if (cam != null)
            {
                pp.Append("\"camera\":").Append(Q(cam.name)).Append(",\"fov\":").Append(N(cam.fieldOfView))
                  .Append(",\"hdr\":").Append(cam.allowHDR ? "true" : "false").Append(",\"msaa\":").Append(cam.allowMSAA ? "true" : "false")
                  .Append(",\"clearFlags\":").Append(Q(cam.clearFlags.ToString())).Append(",\"background\":").Append(C(cam.backgroundColor))
                  .Append(",\"renderingPath\":").Append(Q(cam.actualRenderingPath.ToString()))
                  .Append(",\"components\":[").Append(string.Join(",", cam.GetComponents<Component>().Select(c => Q(c.GetType().Name)).ToArray())).Append("]");
                // Finds a component by its type name PostProcessingBehaviour and reads it through
                // reflection. Every path inside the loop ends with break, so only the first match
                // is dumped.
                foreach (var mb in cam.GetComponents<MonoBehaviour>())
                {
                    if (mb == null || mb.GetType().Name != "PostProcessingBehaviour") continue;
                    // profile is read as a public instance field; when it is null, "profile":null
                    // is written.
                    var prof = mb.GetType().GetField("profile", BindingFlags.Public | BindingFlags.Instance)?.GetValue(mb);
                    if (prof == null) { pp.Append(",\"profile\":null"); break; }
                    pp.Append(",\"profile\":{");
                    bool first2 = true;
                    // Each public field of the profile is treated as one effect. Fields that throw
                    // on read or hold null are skipped, and first2 makes sure commas go only
                    // between entries that were actually written.
                    foreach (var fi in prof.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
                    {
                        object effect; try { effect = fi.GetValue(prof); } catch { continue; }
                        if (effect == null) continue;
                        if (!first2) pp.Append(","); first2 = false;
                        string en = "null";
                        // enabled and settings are looked up as properties on each effect; a
                        // missing or throwing property leaves the value as null.
                        try { var ep = effect.GetType().GetProperty("enabled"); if (ep != null) en = Dump(ep.GetValue(effect, null), 0); } catch { }
                        object settings = null;
                        try { var sp = effect.GetType().GetProperty("settings"); if (sp != null) settings = sp.GetValue(effect, null); } catch { }
                        pp.Append(Q(fi.Name)).Append(":{\"enabled\":").Append(en)
                          .Append(",\"settings\":").Append(settings == null ? "null" : Dump(settings, 3)).Append("}");
                    }
                    pp.Append("}");
                    break;
                }
            }
            pp.Append("}");
            // Closes the top-level object with no comma, since this is the last section.
            sb.Append("\"post_processing\":").Append(pp).Append("\n}\n");
            return sb.ToString();
        }

        // ==== studio command ====
        public static IEnumerator Cmd(string[] a, Player p, List<string> res)
        {
            // Keeps only the letters and digits of the second argument, so the tag can go straight
            // into a file name; "dusk-2!" becomes "dusk2". Without an argument the tag is studio
            // or world, depending on whether the stage is on.
            string tag = a.Length > 1 ? new string(a[1].Where(char.IsLetterOrDigit).ToArray()) : (FefDevLoop.StageOn ? "studio" : "world");
            // An argument with no letters or digits, such as "--", leaves an empty tag, which
            // falls back to studio.
            if (tag.Length == 0) tag = "studio";
            // Waits one frame before reading the scene.
            yield return null;
            string json;
            try { json = Build(tag); }
            catch (Exception e)
            {
                // Writes the full exception text beside where the JSON would go, with the same tag
                // and an .err.txt ending. Errors while writing it are swallowed so the FAIL line
                // is still reported.
                try { Directory.CreateDirectory(FefDevLoop.PhotoDir); File.WriteAllText(Path.Combine(FefDevLoop.PhotoDir, "lightdump_creature_" + tag + ".err.txt"), e.ToString()); } catch { }
                // Only the first line of the stack trace goes into the result message.
                res.Add("FAIL lightinfo " + e.GetType().Name + ": " + e.Message + " @ " + (e.StackTrace ?? "").Split('\n').FirstOrDefault());
                yield break;
            }
            Directory.CreateDirectory(FefDevLoop.PhotoDir);
            string path = Path.Combine(FefDevLoop.PhotoDir, "lightdump_creature_" + tag + ".json");
            // UTF8Encoding(false) writes UTF-8 without a byte-order mark.
            File.WriteAllText(path, json, new System.Text.UTF8Encoding(false));
            // The summary repeats the sun's and the ambient settings, with "none" when there is no
            // EnvMan or no directional light.
            var dl = EnvMan.instance != null ? EnvMan.instance.m_dirLight : null;
            res.Add("ok lightinfo " + tag + " -> " + path + " (" + json.Length + " chars; sun " +
                (dl != null ? "intensity " + N(dl.intensity) + " color " + C(dl.color) + " fwd " + V(dl.transform.forward) + " shadows " + dl.shadows.ToString() : "none") +
                "; ambient " + RenderSettings.ambientMode.ToString() + " " + C(RenderSettings.ambientLight) + ")");
        }
    }
}
