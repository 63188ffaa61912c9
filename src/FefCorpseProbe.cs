/*
 * Gathers every Ragdoll within 12 m of a point and appends one text report per corpse to the
 * caller's list. Each report holds the FefCorpse timing and clip state where there is one, the
 * highest floor under the root, the baked height range of each skinned mesh, every renderer with
 * its materials, and the root's components and children. Renderers seen on corpses go into a set,
 * so a closing pass can list, and optionally disable, the other renderers near the point.
 */
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// The console's `fef corpses`: every corpse near where you are stood, and
    /// what each of its renderers actually is, which shader it holds and on what
    /// queue. "Flat white" is the thing being measured, and the three things it
    /// could be need telling apart.
    /// </summary>
    public static class FefCorpseProbe
    {
        /// <summary>
        /// Three decimals with a dot in any locale, so 1.5f reads "1.500".
        /// </summary>
        private static string F3(float v) { return v.ToString("0.000", ci); }

        /// <summary>
        /// Lines are only appended to res, never cleared; with hideOthers the nearby renderers are
        /// disabled, and Run does not turn them back on.
        /// </summary>
        public static void Run(Vector3 at, System.Collections.Generic.List<string> res, bool hideOthers = false)
        {
            // Distance is taken from each root transform, not from renderer bounds, and vanilla
            // ragdolls without a FefCorpse count too.
            var corpses = Object.FindObjectsByType<Ragdoll>(FindObjectsSortMode.None)
                .Where(r => r != null && (r.transform.position - at).magnitude < 12f)
                .ToList();

            // With no corpse in range, only this one line is added, and the pass over other
            // renderers is skipped as well.
            if(corpses.Count == 0)
            {
                res.Add("probe: no corpse within 12 m of " + at.ToString("0.0"));
                return;
            }

            // Filled from every corpse's renderers, so the later pass can leave out anything
            // already reported.
            var own = new System.Collections.Generic.HashSet<Renderer>();

            foreach(var r in corpses)
            {
                var sb = new System.Text.StringBuilder(
                    "probe " + r.name + "#" + r.GetInstanceID() + ": root y " + F3(r.transform.position.y)
                    + " scale " + F3(r.transform.lossyScale.y));

                // For a vanilla ragdoll this is null, and its report gives only the root's height
                // and scale before the floor line.
                var fc = r.GetComponent<FefCorpse>();
                if(fc != null)
                {
                    var clip = fc.Clip;
                    var model = fc.Model;
                    // "ragdoll" reports whether RagState is set, which is not the same thing as
                    // the Ragdolled flag.
                    sb.Append("; played " + fc.Played.ToString("0.00", ci) + " s, frozen " + fc.Frozen
                              + ", ragdoll " + (fc.RagState != null));
                    sb.Append("; clip " + (clip != null ? clip.name + " " + clip.length.ToString("0.00", ci)
                                           + " s genericRoot " + clip.hasGenericRootTransform
                                           + " motion " + clip.hasMotionCurves
                                           + " rootCurves " + clip.hasRootCurves
                                           + " legacy " + clip.legacy : "none"));
                    if(model != null)
                        sb.Append("; model " + model.name + " localPos " + model.transform.localPosition.ToString("0.000")
                                  + " world y " + F3(model.transform.position.y));
                }

                // nothing of it may pass through the floor
                float floorY = float.NegativeInfinity;
                // Still "none" after the loop means no hit was accepted and floorY is still
                // negative infinity.
                string floorHit = "none";
                // The ray starts 10 m above the root and runs 40 m down, so it covers 10 m above
                // it to 30 m below, on all layers but ignoring triggers.
                foreach(var h in Physics.RaycastAll(r.transform.position + Vector3.up * 10f,
                                                    Vector3.down, 40f, ~0, QueryTriggerInteraction.Ignore))
                {
                    // The corpse's own colliders would otherwise be taken for the floor.
                    if(h.collider == null || h.collider.transform.IsChildOf(r.transform))
                        continue;
                    // Any character's body, the player's included, is skipped, so a creature
                    // standing on the spot is not taken for ground.
                    if(h.collider.GetComponentInParent<Character>() != null)
                        continue;
                    // Nor is anything over half a metre above the root, such as a roof, ledge or canopy.
                    if(h.point.y > r.transform.position.y + 0.5f)
                        continue;
                    // Only the highest accepted hit is kept; with the root at 2.1 and hits at 2.0
                    // and 1.2, the floor is 2.0.
                    if(h.point.y <= floorY)
                        continue;
                    floorY = h.point.y;
                    floorHit = h.collider.transform.root.name + "/" + h.collider.name;
                }
                sb.Append("\n  floor " + (floorHit != "none" ? F3(floorY) + " (" + floorHit + ")" : "none"));

                // the lowest point of the pose itself, which is what has to clear
                // the floor above and never does if the body sticks through it
                foreach(var skin in r.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    if(skin.sharedMesh == null)
                        continue;
                    var baked = new Mesh();
                    // With useScale the baked vertices carry the renderer's scale, so below they
                    // only need rotating and offsetting to reach world space.
                    skin.BakeMesh(baked, true);
                    float lo = float.PositiveInfinity, hi = float.NegativeInfinity;
                    var t = skin.transform;
                    foreach(var v in baked.vertices)
                    {
                        float y = (t.position + t.rotation * v).y;
                        if(y < lo) lo = y;
                        if(y > hi) hi = y;
                    }
                    // A fresh mesh is made for each skin, so each one is destroyed here or it
                    // would pile up.
                    Object.Destroy(baked);
                    sb.Append("\n  skin " + skin.name + ": lowest vertex y " + F3(lo) + " ("
                              + (floorHit != "none" ? F3(lo - floorY) + " m above the floor" : "no floor") + ")"
                              + ", highest " + F3(hi));

                    var rb = skin.rootBone;
                    sb.Append(", rootBone " + (rb != null ? rb.name + " y " + F3(rb.position.y) + " up "
                                               + rb.up.ToString("0.00") : "none"));
                    // Only a skin that has a bone named T_Head_3 reports that bone's height.
                    var head = skin.bones == null ? null : skin.bones.FirstOrDefault(b => b != null && b.name == "T_Head_3");
                    if(head != null)
                        sb.Append(", T_Head_3 y " + F3(head.position.y));
                }

                foreach(var ren in r.GetComponentsInChildren<Renderer>(true))
                {
                    own.Add(ren);
                    // "on" shows the renderer's enabled flag and then whether its object is active
                    // in the hierarchy.
                    sb.Append("\n  renderer " + ren.GetType().Name + " " + Path(ren.transform, r.transform)
                              + " on " + ren.enabled + "/" + ren.gameObject.activeInHierarchy
                              + " layer " + ren.gameObject.layer + ":");
                    foreach(var m in ren.sharedMaterials)
                        sb.Append(" [" + Mat(m) + "]");
                }
                // the anatomy of the corpse, and what is on its root
                sb.Append("\n  components on the root: " + string.Join(", ",
                          r.GetComponents<Component>().Select(c => c.GetType().Name)));
                sb.Append("\n  children: " + string.Join(", ",
                          r.transform.Cast<Transform>().Select(c => c.name + (c.gameObject.activeSelf ? "" : "(off)"))));
                res.Add(sb.ToString());
            }

            // Every other renderer drawn near the spot, so what is not ours can
            // be told apart from the corpses above.
            var drawn = Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None)
                .Where(r => r != null && r.enabled && r.gameObject.activeInHierarchy
                            && !own.Contains(r)
                            && (r.bounds.center - at).magnitude < 8f
                            && r.GetComponentInParent<Player>() == null
                            && !r.transform.root.name.StartsWith("FEF_Stage"))
                .Take(30).ToList();
            // The count is taken after Take(30), so it never shows more than 30.
            var sb2 = new System.Text.StringBuilder("probe: other renderers within 8 m: " + drawn.Count);

            // hide the others while the corpses are being measured
            if(hideOthers)
            {
                // Disabled before listing, so the lines below still describe them.
                foreach(var r in drawn)
                    r.enabled = false;
                sb2.Append(" (all HIDDEN for the proof shot)");
            }

            foreach(var r in drawn)
                sb2.Append("\n  " + r.GetType().Name + " " + r.transform.root.name + "/" + r.name + ":"
                           + string.Join("", r.sharedMaterials.Select(m => " [" + Mat(m) + "]")));
            res.Add(sb2.ToString());
        }

        private static string Mat(Material mt)
        {
            if(mt == null)
                return "null material";
            // Name, shader and render queue come first, with UNSUPPORTED when the shader can't run
            // on this device.
            string s = mt.name + " / " + (mt.shader != null ? mt.shader.name + (mt.shader.isSupported ? "" : " UNSUPPORTED") : "no shader")
                       + " q" + mt.renderQueue;
            // mt.color reads _Color, so it is only asked for when that property exists.
            if(mt.HasProperty("_Color"))
                s += " col " + mt.color.ToString("0.00");
            // A missing saturation or value prints "-" so that the three slots keep their places.
            if(mt.HasProperty("_Hue"))
                s += " hsv " + mt.GetFloat("_Hue").ToString("0.00", ci) + ","
                     + (mt.HasProperty("_Saturation") ? mt.GetFloat("_Saturation").ToString("0.00", ci) : "-") + ","
                     + (mt.HasProperty("_Value") ? mt.GetFloat("_Value").ToString("0.00", ci) : "-");
            if(mt.HasProperty("_Cull"))
                s += " cull " + mt.GetFloat("_Cull").ToString("0", ci);
            var kw = mt.shaderKeywords;
            if(kw != null && kw.Length > 0)
                s += " kw " + string.Join(",", kw);
            return s;
        }

        /// <summary>
        /// Builds the path from the renderer up to the corpse root, leaving out the root's own
        /// name; a renderer on the root itself gives an empty string.
        /// </summary>
        private static string Path(Transform t, Transform root)
        {
            var names = new System.Collections.Generic.List<string>();
            // Walking upward collects the names leaf first, which is why they are reversed before
            // joining.
            for(var c = t; c != null && c != root; c = c.parent)
                names.Add(c.name);
            names.Reverse();
            return string.Join("/", names);
        }

        // this is pure formatting for the probe's log, where a dot is required
        // no matter what locale the game is on, so it stays culture-invariant
        private static readonly System.Globalization.CultureInfo ci = System.Globalization.CultureInfo.InvariantCulture;
    }
}
