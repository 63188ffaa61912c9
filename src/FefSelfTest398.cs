/*
 * Runs a staged self-test of the Orc body swap as a coroutine that hands each check to the Step
 * function as a delegate, together with a float. It first fails if the embedded Orc look text
 * still has any uncommented shape or part line. It then checks that both Orc source prefabs hold a
 * skinned Orc_Body mesh of at least 15000 triangles whose bone list begins with the player's body
 * bones, in order. For each chosen gender it switches the model, wears the Orc, checks that the
 * generated body replaced the vanilla one and takes photos, and at the end it restores the saved
 * model and race.
 */
namespace FairyRace
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using BepInEx;
    using HarmonyLib;
    using Jotunn.Utils;
    using UnityEngine;

    /// <summary>
    /// v398 - the generated Orc body.
    ///
    /// The Orc look file carries no active shape or part lines, both Orc prefabs carry an Orc_Body
    /// of at least 15000 triangles on the player's own bones in the player's order, and wearing the
    /// Orc shows the FEF_OrcBody child while the vanilla body is hidden.
    /// </summary>
    public static class FefSelfTest398
    {
        /// <summary>
        /// Throws with the message when the condition is false, so the first failing check ends its
        /// step with that text.
        /// </summary>
        private static void E(bool ok, string what)
        {
            if (!ok)
            {
                throw new Exception(what);
            }
        }

        /// <summary>
        /// Photos creates this folder before any shot, so it need not exist beforehand.
        /// </summary>
        private static string Dir
        {
            get { return Path.Combine(Path.Combine(Paths.BepInExRootPath, "fef-photos"), "orcbody"); }
        }

        /// <summary>
        /// Proof pictures from six angles. The grass and every renderer standing between a camera
        /// position and the body are hidden for the set and restored afterwards.
        /// </summary>
        private static void Photos(Player player, int model)
        {
            // The head bone is looked up through the gear body so the close shots aim at the real
            // head position of the current model.
            GearBody g = GearBody.Of(player.m_visEquipment);
            Transform t = player.transform;
            Vector3 fwd = t.forward;
            Vector3 right = t.right;
            Vector3 up = Vector3.up;

            // The visual's scale sizes every camera distance
            float s = t.Find("Visual") != null ? t.Find("Visual").localScale.x : 1f;
            // Without a head bone the point falls back to 1.6 units above the feet, unscaled; in
            // both cases it is raised by 0.1·s, so a head at height 1.7 with s = 1.2 gives hp at
            // 1.82.
            Transform head = g.Bone("Head");
            Vector3 hp = (head != null ? head.position : t.position + up * 1.6f) + up * (0.1f * s);
            Directory.CreateDirectory(Dir);
            // Only model 1 is named female; any other index is named male.
            string pre = model == 1 ? "female" : "male";

            // Grass hidden for the set.
            List<Renderer> hidden = new List<Renderer>();
            // The grass root's own active state is saved so the finally block puts it back as it
            // was, and a root that was already off stays off.
            GameObject grassRoot = ClutterSystem.instance != null ? ClutterSystem.instance.m_grassRoot : null;
            bool grassWasOn = grassRoot != null && grassRoot.activeSelf;
            if (grassRoot != null)
            {
                grassRoot.SetActive(false);
            }

            // Hide whatever lies between a camera position and the body's middle, head or feet.
            Vector3 ground = t.position + up * (0.95f * s);
            // These are the front, back, face and profile camera positions, the same ones the
            // matching Shot calls below use.
            Vector3[] eyes =
            {
                ground + fwd * (3.6f * s) + up * (0.2f * s),
                ground - fwd * (3.2f * s) + right * (1.2f * s) + up * (0.4f * s),
                hp + fwd * (0.8f * s),
                hp + right * (0.9f * s)
            };
            // Each ray aims at the body's middle (0.95·s up), the head point and the feet (0.3·s
            // up).
            Vector3[] goals = { ground, hp, t.position + up * (0.3f * s) };
            foreach (Vector3 eye in eyes)
            {
                foreach (Vector3 goal in goals)
                {
                    // Unity normalizes a ray's direction, so the hit distance from IntersectRay is
                    // in world units and can be compared with reach.
                    Ray seen = new Ray(eye, goal - eye);
                    float reach = Vector3.Distance(eye, goal);
                    // Every renderer in the scene is tested once for each of the 12 eye and goal
                    // pairs.
                    foreach (Renderer r in UnityEngine.Object.FindObjectsOfType<Renderer>())
                    {
                        // Renderers that are already off, or that belong to the player, are
                        // skipped, so the body and its gear stay visible and nothing that was off
                        // gets switched on afterwards.
                        if (!r.enabled || r.transform.IsChildOf(t))
                        {
                            continue;
                        }

                        float d;
                        // A hit counts only if it is at least 0.2·s short of the goal, which keeps
                        // boxes that merely touch the target. With s = 1 and a goal 3.6 away, a
                        // hit at 3.5 is kept and a hit at 3.0 is hidden. The Contains check stops
                        // a renderer from being listed twice.
                        if (r.bounds.IntersectRay(seen, out d) && d < reach - 0.2f * s && !hidden.Contains(r))
                        {
                            r.enabled = false;
                            hidden.Add(r);
                        }
                    }
                }
            }

            // The finally block restores the renderers and grass even when a shot throws.
            try
            {
                // Each shot gets a file name, a camera position and an aim point, both scaled by
                // s, followed by fixed numbers and the output folder.
                FefSelfTest180.Shot(pre + "_face.jpg", hp + (fwd * 0.8f + up * 0.03f) * s, hp - up * (0.02f * s), 30f, 900, Dir);
                FefSelfTest180.Shot(pre + "_profile.jpg", hp + (right * 0.9f + fwd * 0.08f) * s, hp + (fwd * 0.08f - up * 0.02f) * s, 32f, 900, Dir);
                FefSelfTest180.Shot(pre + "_front.jpg", ground + fwd * (3.6f * s) + up * (0.2f * s), ground, 40f, 900, Dir);
                FefSelfTest180.Shot(pre + "_side.jpg", ground + right * (3.6f * s) + up * (0.2f * s), ground, 40f, 900, Dir);
                FefSelfTest180.Shot(pre + "_back.jpg", ground - fwd * (3.2f * s) + right * (1.2f * s) + up * (0.4f * s), ground, 40f, 900, Dir);
                FefSelfTest180.Shot(pre + "_feet.jpg", t.position + (fwd * 1.5f + up * 0.35f) * s, t.position + up * (0.1f * s), 35f, 900, Dir);
            }
            finally
            {
                // The null check skips renderers destroyed during the shots, since Unity's
                // destroyed objects compare equal to null.
                foreach (Renderer r in hidden)
                {
                    if (r != null)
                    {
                        r.enabled = true;
                    }
                }

                if (grassRoot != null)
                {
                    // The root gets back its saved state, not simply switched on.
                    grassRoot.SetActive(grassWasOn);
                }
            }
        }

        /// <summary>
        /// The steps run in this order: look file, both prefabs, then model, wear, check and photos
        /// for each chosen gender, then restore.
        /// </summary>
        [FefScopeAttribute("orcbody", "v398", new string[] { }, Doc = "Orc generated body: both prefabs in fefraces with a 15k+ tri Orc_Body on the player's bones; Orc.txt sculpt lines off; the worn body shows and hides the vanilla one; no filter")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            yield return Step("orcbody: racelook sculpt off",
                delegate
                {
                    Assembly asm = typeof(RaceModel).Assembly;
                    // The resource is matched by its name ending, ignoring case; when none
                    // matches, name is null and the next check fails.
                    string name = asm.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("racelooks.Orc.txt", StringComparison.OrdinalIgnoreCase));
                    E(name != null, "no embedded racelooks/Orc.txt");
                    string text;
                    using (StreamReader sr = new StreamReader(asm.GetManifestResourceStream(name)))
                    {
                        text = sr.ReadToEnd();
                    }

                    // Comment lines are skipped; any shape or part line left is active.
                    List<string> active = text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0
                        && !l.StartsWith("#") && !l.StartsWith("//") && !l.StartsWith(";"))
                        .Where(l => l.StartsWith("shape", StringComparison.OrdinalIgnoreCase) || l.StartsWith("part", StringComparison.OrdinalIgnoreCase)).ToList();
                    // Lines starting with #, // or ; are skipped, and only lines that begin with
                    // shape or part in any case are counted. For example, "# shape jaw" is ignored
                    // and "Shape jaw 0.2" fails the step.
                    E(active.Count == 0, "Orc.txt still has " + active.Count + " active shape/part line(s), e.g. " + (active.Count > 0 ? active[0] : ""));
                }, 0.5f);

            // Both Orc prefabs must be there with a real skin.
            foreach (int model in new[] { 0, 1 })
            {
                // Each delegate gets its own copy of the gender, used whenever Step invokes it.
                int m = model;
                yield return Step("orcbody: " + (m == 1 ? "female" : "male") + " prefab",
                    delegate
                    {
                        // A null source means the attach_skin transform was not found, and
                        // RaceModel.Problem supplies the reason in the message.
                        Transform t = RaceModel.Source("Orc", m);
                        E(t != null, RaceModel.PrefabFor("Orc", m) + " attach_skin missing: " + RaceModel.Problem);
                        // Inactive children are searched too, and the first renderer whose mesh
                        // name contains Orc_Body is taken.
                        SkinnedMeshRenderer body = t.GetComponentsInChildren<SkinnedMeshRenderer>(true).FirstOrDefault(s => s.sharedMesh != null && s.sharedMesh.name.Contains("Orc_Body"));
                        E(body != null, "no Orc_Body SkinnedMeshRenderer under attach_skin");
                        // The triangle index array holds three indices per triangle, so 45000
                        // indices give exactly 15000 and pass.
                        int tris = body.sharedMesh.triangles.Length / 3;
                        E(tris >= 15000, "Orc_Body has only " + tris + " triangles");

                        // The body's bones must match the player's body bone for bone.
                        Transform[] bones = player.m_visEquipment.m_bodyModel.bones;
                        // The Orc skin may have extra bones after the player's; only the first
                        // bones.Length entries are compared by name and position.
                        E(body.bones.Length >= bones.Length, "bone count " + body.bones.Length + " < body " + bones.Length);
                        for (int i = 0; i < bones.Length; i++)
                        {
                            E(body.bones[i] != null && body.bones[i].name == bones[i].name, "bone " + i + " is " + (body.bones[i] != null ? body.bones[i].name : "-") + ", body " + bones[i].name);
                        }
                    }, 1f);
            }

            // The model index and race are read before anything changes, so the last step can put
            // them back.
            VisEquipment vis = player.GetComponent<VisEquipment>();
            int model0 = vis.m_modelIndex;
            string before = Race.Get(player);

            // Per gender worn proof and photograph set; filter "m" or "f" picks one gender.
            List<int> genders = new List<int> { 0, 1 };
            // The filter is case-insensitive; "m" keeps only the male, "f" only the female, and
            // anything else, including null, keeps both.
            if (string.Equals(filter, "m", StringComparison.OrdinalIgnoreCase))
            {
                genders = new List<int> { 0 };
            }

            if (string.Equals(filter, "f", StringComparison.OrdinalIgnoreCase))
            {
                genders = new List<int> { 1 };
            }

            // Only the first wear passes the larger float, 4 instead of 2.
            bool first = true;
            foreach (int g in genders)
            {
                int model = g;
                string pre = model == 1 ? "female" : "male";
                yield return Step("orcbody: body " + pre,
                    delegate
                    {
                        // The model is set before the race so the race is applied to that gender's
                        // body.
                        vis.SetModel(model);
                    }, 1.2f);

                yield return Step("orcbody: wear the Orc (" + pre + ")",
                    delegate
                    {
                        Race.Set(player, "Orc");
                    }, first ? 4f : 2f);
                first = false;

                yield return Step("orcbody: " + pre + " worn: FEF_OrcBody child, vanilla body hidden, no build problem",
                    delegate
                    {
                        FefRaceModelBody b = player.GetComponent<FefRaceModelBody>();
                        E(b != null && b.Shown, "the Orc body is not swapped in: " + RaceModel.Problem);
                        // Inactive transforms are included, so a hidden FEF_OrcBody is found here
                        // and then fails the renderer check instead.
                        Transform child = player.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "FEF_OrcBody");
                        E(child != null, "no FEF_OrcBody child");
                        SkinnedMeshRenderer r = child.GetComponentsInChildren<SkinnedMeshRenderer>(true).FirstOrDefault();
                        // The renderer must be enabled, active in the hierarchy and taller than
                        // 1.2 units.
                        E(r != null && r.enabled && r.gameObject.activeInHierarchy && r.bounds.size.y > 1.2f, "Orc_Body renderer missing, off or too small: " + (r != null ? r.bounds.size.ToString("0.00") : "-"));

                        SkinnedMeshRenderer body = vis.m_bodyModel;
                        // The vanilla body must exist and be disabled; a missing body also fails.
                        E(body != null && !body.enabled, "the vanilla body is still drawn");
                        E(string.IsNullOrEmpty(RaceModel.Problem), "RaceModel.Problem: " + RaceModel.Problem);

                        // Race-look parts must not be drawn over the generated body.
                        Transform parts = player.transform.Find("RaceLookParts");
                        // A player without a RaceLookParts child passes this check.
                        if (parts != null)
                        {
                            foreach (Renderer pr in parts.GetComponentsInChildren<Renderer>(true))
                            {
                                E(!pr.enabled, "race-look part still drawn on the Orc: " + pr.name);
                            }
                        }

                        Log("  race-look parts hidden: [" + RaceModel.HiddenParts + "]");
                        Log("  Orc_Body bounds " + r.bounds.size.ToString("0.00") + " centre " + r.bounds.center.ToString("0.00"));
                    }, 0.3f);

                yield return Step("orcbody: " + pre + " photos",
                    delegate
                    {
                        Photos(player, model);
                    }, 0.5f);
            }

            // Model and race return to the values saved before the gender loop.
            yield return Step("orcbody: restore",
                delegate
                {
                    vis.SetModel(model0);
                    Race.Set(player, before);
                }, 1f);
        }
    }
}
