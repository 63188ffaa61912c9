/*
 * For Water Elemental and then Treant, spawns the bestiary prefab 6 m ahead with its AI turned
 * off. It checks that a race body is shown and that the root scale equals the folk row height /
 * 1.85. The skinned extent must lie within 0.85-1.30 of the row height, CreatureHeightTrue must
 * agree with it within 5 cm, and the lowest skinned point must sit within 0.35 m of the root. Each
 * spawn is removed before the next creature. A last step checks that the player has no race
 * override and logs the player's skinned height.
 */
using System;
using System.Collections;
using UnityEngine;

namespace FairyRace
{
    // Folk-line heights on race-body creatures: Water Elemental and Treant stand at their
    // library row height, measured by their skinned meshes.
    public static class FefSelfTest428
    {
        /// <summary>
        /// Throws with the given message when the check fails.
        /// </summary>
        private static void E(bool ok, string what)
        {
            if (!ok) throw new Exception(what);
        }

        [FefScope("bodyheight", "v428", Doc = "race-body creatures (Water Elemental, Treant) stand at their folk row height: skinned extent within 0.85..1.30 of the row, root scale = row scale, feet on the ground; the player is not touched")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            string[] races = { "WaterElemental", "Treant" };
            foreach (string r in races)
            {
                GameObject sp = null;
                // sp and cid are declared inside the loop body, so each creature's three step
                // lambdas share only their own spawn.
                string cid = r;
                yield return Step("bodyheight " + cid + ": spawned wearing its race body", () =>
                {
                    FefMonsterDef def = FefBestiary.ById(cid);
                    E(def != null, cid + " is not in the bestiary");
                    GameObject pf = ZNetScene.instance.GetPrefab(def.PrefabName);
                    E(pf != null, def.PrefabName + " is not a registered prefab");
                    Vector3 p = player.transform.position + player.transform.forward * 6f + Vector3.up * 0.3f;
                    sp = UnityEngine.Object.Instantiate(pf, p, Quaternion.LookRotation(-player.transform.forward));
                    BaseAI baiItem = sp.GetComponent<BaseAI>();
                    if (baiItem != null)
                    {
                        // With BaseAI disabled, the AI does not drive the creature while it is
                        // measured.
                        baiItem.enabled = false;
                    }
                }, 4f);

                yield return Step("bodyheight " + cid + ": skinned height matches the folk row", () =>
                {
                    E(sp != null, "the spawn is gone");
                    FefRaceModelBody rb = sp.GetComponent<FefRaceModelBody>();
                    E(rb != null && rb.RaceOverride != null && rb.Shown, "no race body shown (" + (rb == null ? "no component" : rb.RaceOverride) + ")");
                    FefFolkBody.Look look = FefFolkBody.Get(cid);
                    E(look != null, "no folk row");
                    float rowH = look.Height;
                    // The row height divided by 1.85 gives the expected uniform root scale, e.g. a
                    // 3.7 m row wants 2.0; only lossyScale.x is compared, within 0.02.
                    float rootWant = rowH / 1.85f;
                    E(Mathf.Abs(sp.transform.lossyScale.x - rootWant) < 0.02f,
                        "root scale " + sp.transform.lossyScale.x.ToString("0.000") + " != row scale " + rootWant.ToString("0.000"));
                    GameObject go = sp;
                    float gMin, gMax;
                    string gNote;
                    int gRenderers;
                    // Returns false when there is nothing skinned to measure; gMin and gMax are
                    // the lowest and highest world y of the baked meshes.
                    E(FefDevLoop.BakedWorldExtent(go, out gMin, out gMax, out gNote, out gRenderers), "no skinned renderer to measure");
                    float skinned = gMax - gMin;
                    Log("  " + cid + " row " + rowH.ToString("0.00") + " m, skinned " + skinned.ToString("0.00") + " m (" + gNote + "), WorldHeight " + FefCreatureModels.WorldHeight(go).ToString("0.00")
                        + ", reply " + FefDevLoop.CreatureHeightTrue(go).ToString("0.00")
                        + ", feet " + (gMin - go.transform.position.y).ToString("0.000") + " m over the root");
                    // For a 2.0 m row, the skinned height must fall strictly between 1.70 and 2.60
                    // m.
                    E(skinned > rowH * 0.85f && skinned < rowH * 1.30f, cid + " stands " + skinned.ToString("0.00") + " m against its row " + rowH.ToString("0.00") + " m");
                    E(Mathf.Abs(FefDevLoop.CreatureHeightTrue(sp) - skinned) < 0.05f, "the reply height differs from the skinned height");
                    // The lowest skinned point is compared with the root's y; more than 0.35 m
                    // apart reads as feet off the ground.
                    E(Mathf.Abs(gMin - go.transform.position.y) < 0.35f, "feet are " + (gMin - go.transform.position.y).ToString("0.00") + " m from the root (not on the ground)");
                }, 0.3f);

                yield return Step("bodyheight " + cid + ": removed", () =>
                {
                    // A networked spawn with a valid ZNetView is removed through ZNetScene;
                    // otherwise the GameObject is destroyed directly.
                    if (sp != null && ZNetScene.instance != null)
                    {
                        ZNetView znv = sp.GetComponent<ZNetView>();
                        if (znv != null && znv.IsValid())
                        {
                            ZNetScene.instance.Destroy(sp);
                        }
                        else
                        {
                            UnityEngine.Object.Destroy(sp);
                        }
                    }
                }, 0.5f);
            }

            yield return Step("bodyheight player: not on a creature race override", () =>
            {
                FefRaceModelBody prb = player.GetComponent<FefRaceModelBody>();
                // Passes when the player has no FefRaceModelBody at all, or one with no override.
                E(prb == null || prb.RaceOverride == null, "the player carries a RaceOverride");
                float pMin, pMax;
                string pNote;
                int pRenderers;
                // The return value is ignored; the player's height is only logged.
                FefDevLoop.BakedWorldExtent(player.gameObject, out pMin, out pMax, out pNote, out pRenderers);
                Log("  player skinned height " + (pMax - pMin).ToString("0.00") + " m, scale " + player.transform.lossyScale.x.ToString("0.000"));
            }, 0.1f);
        }
    }
}
