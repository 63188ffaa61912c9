/*
 * Spawns a Sprite from the bestiary 4 m in front of the player and, when its prefab is registered,
 * a Hobgoblin 3 m to the side. A series of Step calls then checks that the Sprite wears the Fairy
 * race body with four wing bones, is set to fly with a 0.9-1.6 m hover band and a hover pose, and
 * that the Hobgoblin neither flies nor has that pose. Between steps the Sprite's position is
 * sampled once a second for six seconds, and animator and foot-bone data are logged. A final step
 * asserts that it still flies, that the air under it stays within 0.6-1.9 m and that both feet are
 * level within 3 cm, then destroys both spawns. The go and ground locals are shared by the step
 * lambdas and the sampling loop, so the spawn step must run first.
 */
using System;
using System.Collections;
using UnityEngine;

namespace FairyRace
{
    // Folk (flying) creature bodies. The Sprite line wears the Fairy race body (four wing
    // bones) and flies (Character.m_flying, hover 0.9-1.6 m).
    public static class FefSelfTest426
    {
        /// <summary>
        /// Throws an Exception carrying what when ok is false, so the first failed check ends the
        /// current step's action with that message.
        /// </summary>
        private static void E(bool ok, string what)
        {
            if (!ok) throw new Exception(what);
        }

        [FefScope("folkfly", "v426", Doc = "a spawned Sprite wears the Fairy race body with four wing bones, flies (fly=low) and is flying after 6 s; a folk row without the flag does not fly")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            // Both are assigned inside the spawn step's lambda and read by every later step and by
            // the sampling loop; ground stays null when the FEF_Hobgoblin prefab is not
            // registered, and every Hobgoblin check is then skipped.
            GameObject go = null;
            GameObject ground = null;
            yield return Step("folkfly: spawn a Sprite and a Hobgoblin", () =>
            {
                FefMonsterDef def = FefBestiary.ById("Sprite");
                E(def != null, "Sprite is not in the bestiary");
                GameObject pf = ZNetScene.instance.GetPrefab(def.PrefabName);
                E(pf != null, def.PrefabName + " is not a registered prefab");
                // 4 m along the player's facing and 0.3 m up, turned with LookRotation of -forward
                // so the Sprite faces back toward the player.
                Vector3 p = player.transform.position + player.transform.forward * 4f + Vector3.up * 0.3f;
                go = UnityEngine.Object.Instantiate(pf, p, Quaternion.LookRotation(-player.transform.forward));
                GameObject hpf = ZNetScene.instance.GetPrefab("FEF_Hobgoblin");
                if (hpf != null)
                {
                    // Placed 3 m to the player's right of the Sprite, as the non-flying comparison
                    // body.
                    ground = UnityEngine.Object.Instantiate(hpf, p + player.transform.right * 3f, Quaternion.identity);
                }
            }, 4f);

            yield return Step("folkfly: Fairy race body shown, four wing bones", () =>
            {
                FefRaceModelBody body = go != null ? go.GetComponent<FefRaceModelBody>() : null;
                E(body != null, "no FefRaceModelBody on the Sprite");
                E(body.RaceOverride == "Fairy", "race body is '" + body.RaceOverride + "', not Fairy");
                // The bone count comes from FefRaceModelBody; the check passes only on exactly 4.
                E(body.FairyWingBoneCount == 4, "wing bones: " + body.FairyWingBoneCount + ", expected 4");
                E(go.GetComponentInChildren<SkinnedMeshRenderer>(true) != null, "no skinned renderer");
            }, 0.2f);

            yield return Step("folkfly: flying set, hover band on the AI", () =>
            {
                Character ch = go.GetComponent<Character>();
                // The null test comes first, so a missing Character fails with this message
                // instead of a null dereference.
                E(ch != null && ch.m_flying, "Character.m_flying is not set");
                BaseAI ai = go.GetComponent<BaseAI>();
                E(ai != null && Mathf.Approximately(ai.m_flyAltitudeMin, 0.9f)
                    && Mathf.Approximately(ai.m_flyAltitudeMax, 1.6f), "hover band not applied");
                E(!ai.m_randomFly, "m_randomFly on: it would land");
                if (ground != null)
                {
                    // The Hobgoblin is the control case: a folk row without the fly flag must
                    // leave m_flying off.
                    E(!ground.GetComponent<Character>().m_flying, "the Hobgoblin flies");
                }
                E(go.GetComponent<FefFolkHoverPose>() != null, "no FefFolkHoverPose on the Sprite");
                if (ground != null)
                {
                    E(ground.GetComponent<FefFolkHoverPose>() == null, "the Hobgoblin has the hover pose");
                }
                // which clips play on the Sprite animator
                Animator a0 = go.GetComponentInChildren<Animator>();
                // Diagnostic only: the animator's parameters and layer-0 clip weights are logged,
                // never asserted.
                if (a0 != null)
                {
                    AnimatorClipInfo[] info = a0.GetCurrentAnimatorClipInfo(0);
                    Log("  Sprite animator onGround " + a0.GetBool("onGround") + " flying " + a0.GetBool("flying")
                        + " fwd " + a0.GetFloat("forward_speed") + " clips "
                        + string.Join(",", Array.ConvertAll(info, c => c.clip.name + ":" + c.weight.ToString("0.00"))));
                }
            }, 0.2f);

            // Sentinels chosen so the first real sample replaces them; if the Sprite vanishes
            // before t = 2, they stay at 99 / -99 and show up that way in the final step title.
            float hmin = 99f, hmax = -99f, dmax = -99f, clearMin = 99f, clearMax = -99f;
            for (int t = 0; t < 6; t++)
            {
                // One sample per second over six iterations, so the last sample lands about 6 s
                // after the checks above.
                yield return new WaitForSeconds(1f);
                // Sampling stops early once the spawn has been destroyed.
                if (go == null)
                {
                    break;
                }
                Vector3 p = go.transform.position;
                float agl = p.y;
                if (ZoneSystem.instance != null)
                {
                    // Without a ZoneSystem, agl falls back to the absolute world y.
                    agl = p.y - ZoneSystem.instance.GetGroundHeight(p);
                }
                float over = p.y - player.transform.position.y;

                // Only from the third sample on (t = 0 and 1 are left out).
                if (t >= 2 && over > dmax)
                {
                    dmax = over;
                }
                // Air under the body: 0.9-1.6 m on open terrain, lower where something stands in
                // the way - the test area varies.
                RaycastHit air;
                // The ray starts 0.3 m above the body and runs 30 m down over the listed solid
                // layers, ignoring triggers; the 0.3 m offset is taken back off below, so a hit at
                // 1.5 m reads as 1.2 m of air.
                if (t >= 2 && Physics.Raycast(p + Vector3.up * 0.3f, Vector3.down, out air, 30f,
                    LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain"),
                    QueryTriggerInteraction.Ignore))
                {
                    float dist = air.distance - 0.3f;
                    clearMin = Mathf.Min(clearMin, dist);
                    clearMax = Mathf.Max(clearMax, dist);
                }
                // Like dmax and the clearance, the terrain-height range leaves out the first two
                // samples.
                if (t >= 2)
                {
                    if (agl < hmin)
                    {
                        hmin = agl;
                    }
                    if (agl > hmax)
                    {
                        hmax = agl;
                    }
                }
                Log("  Sprite hover height " + agl.ToString("0.00") + " m over the ground, "
                    + over.ToString("0.00") + " m over the player feet");
            }
            // The legs hang together: left and right foot roughly level (within 3 cm).
            float footDiff = -1f;
            if (go != null)
            {
                Transform lf = null, rf = null, hp = null;
                // Includes inactive children; the first transform with each bone name wins.
                foreach (Transform tr in go.GetComponentsInChildren<Transform>(true))
                {
                    if (tr.name == "LeftFoot" && lf == null) lf = tr;
                    else if (tr.name == "RightFoot" && rf == null) rf = tr;
                    else if (tr.name == "Hips" && hp == null) hp = tr;
                }
                // If either foot is missing, footDiff stays at -1, and the footDiff >= 0 check in
                // the final step fails.
                if (lf != null && rf != null)
                {
                    footDiff = Mathf.Abs(lf.position.y - rf.position.y);
                    Log("  Sprite feet: left " + lf.position.y.ToString("0.000") + " right "
                        + rf.position.y.ToString("0.000") + " hips " + (hp != null ? hp.position.y.ToString("0.000") : "?"));
                }
                // clip weights per layer: which clips drive the pose now
                Animator anim = go.GetComponentInChildren<Animator>();
                if (anim != null)
                {
                    // Logs each layer's weight, current clips and animator speed, to show which
                    // clips drive the pose at the end of sampling.
                    for (int l = 0; l < anim.layerCount; l++)
                    {
                        AnimatorClipInfo[] info = anim.GetCurrentAnimatorClipInfo(l);
                        Log("  Sprite layer " + l + " w " + anim.GetLayerWeight(l).ToString("0.00") + " clips "
                            + string.Join(",", Array.ConvertAll(info, c => c.clip.name + ":" + c.weight.ToString("0.00")))
                            + " speed " + anim.speed);
                    }
                }
            }
            // The title string is built before the step runs, so it carries the sampled ranges;
            // only the clearance, not the terrain height, is asserted.
            yield return Step("folkfly: still flying after 6 s; hover height logged (" + hmin.ToString("0.00") + ".." + hmax.ToString("0.00") + " m over the terrain, up to " + dmax.ToString("0.00") + " m over the player; the world under the test spot varies, so the height is not asserted)", () =>
            {
                // IsFlying() is the runtime state, unlike the m_flying field checked earlier.
                E(go != null && go.GetComponent<Character>().IsFlying(), "the Sprite no longer flies");
                // Allows 0.3 m either side of the 0.9-1.6 m band.
                E(clearMin > 0.6f && clearMax < 1.9f, "air under the Sprite " + clearMin.ToString("0.00")
                    + ".." + clearMax.ToString("0.00") + " m, wanted the hover band 0.9-1.6 (0.6-1.9 allowed)");
                E(footDiff >= 0f && footDiff < 0.03f, "legs do not hang together: feet differ " + footDiff.ToString("0.000") + " m in height");
            }, 0.1f);

            // Removes both spawns whether or not the checks before it passed.
            yield return Step("folkfly: clean up", () =>
            {
                if (go != null)
                {
                    UnityEngine.Object.Destroy(go);
                }
                if (ground != null)
                {
                    UnityEngine.Object.Destroy(ground);
                }
            }, 0.1f);
        }
    }
}
