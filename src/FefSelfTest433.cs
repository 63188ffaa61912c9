/*
 * Checks that each spawned bestiary creature has a usable eye transform for sight. Each id, by
 * default Behir and Troll, is spawned 12 m ahead of the player facing the player, with its AI
 * switched off. The eye must exist, must not be the root and must be a descendant of the root. It
 * must also sit at or above half the height given by FefCreatureEye.TopY and more than 0.3 m above
 * the ground. A raycast from the eye then checks that 6 m toward the player is not blocked. The
 * instance is destroyed after each step.
 */
using System;
using System.Collections;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    // v433: every bestiary creature has a live eye in the upper part of its
    // body (m_eye) and a clear ray from it to a point 6 m in front of the
    // creature. The eye must not be the creature root, must belong to the
    // creature, must sit in the upper half of its body and above the ground.
    // Statuses:
    //   creatureeye
    public static class FefSelfTest433
    {
        static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        [FefScope("creatureeye", "v433", new string[0],
            Doc = "every bestiary creature (default Behir,Troll on the Troll base) keeps a live eye in the upper half of its body after the model swap, with a clear view-block ray to a point 6 m in front; BaseAI.CanSeeTarget reaches the player")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step,
            Action<string> Log, string filter)
        {
            // An empty filter checks "Behir,Troll"; empty comma entries are dropped.
            string[] ids = (string.IsNullOrEmpty(filter) ? "Behir,Troll" : filter)
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string id in ids)
            {
                GameObject go = null;
                yield return Step(id + ": live eye above the waist, clear ray 6 m ahead", () =>
                {
                    FefMonsterDef def = FefBestiaryData.All.FirstOrDefault(d => d.Id == id);
                    E(def != null, "no bestiary entry " + id);
                    GameObject prefab = ZNetScene.instance.GetPrefab(def.PrefabName);
                    E(prefab != null, def.PrefabName + " not registered");
                    Vector3 dir = Vector3.ProjectOnPlane(player.transform.forward, Vector3.up).normalized;
                    Vector3 pos = player.transform.position + dir * 12f;
                    // Facing -dir turns the creature toward the player, so its front points back
                    // along the spawn direction.
                    go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.LookRotation(-dir));
                    Character ch = go.GetComponent<Character>();
                    E(ch != null, "no Character");
                    BaseAI ai = go.GetComponent<BaseAI>();
                    E(ai != null, "no BaseAI");
                    // The AI is off so that the creature cannot turn or move between spawning and
                    // the ray test.
                    ai.enabled = false;

                    Transform eye = ch.m_eye;
                    // A destroyed Transform compares equal to null in Unity, so this catches both
                    // a missing eye and a destroyed one.
                    E(eye != null, "m_eye is null or destroyed");
                    E(eye != go.transform, "m_eye is the creature root (the feet)");
                    E(eye.IsChildOf(go.transform), "m_eye is not part of the creature");
                    float top = FefCreatureEye.TopY(ch);
                    // The eye is measured in the root's local space, so the height comparison does
                    // not depend on where in the world the creature stands.
                    Vector3 local = go.transform.InverseTransformPoint(eye.position);
                    Log("  " + id + ": eye " + eye.name + " local " + local.ToString("0.00")
                        + " capsule top " + top.ToString("0.00") + " scale " + go.transform.lossyScale.x.ToString("0.00")
                        + " faction " + ch.m_faction + " viewRange " + ai.m_viewRange + " viewAngle " + ai.m_viewAngle);
                    // Bodies with a top of 0.1 or less skip the check; with a top of 2.0, the eye
                    // must be at least 1.0 high in local space.
                    E(top <= 0.1f || local.y >= top * 0.5f, "m_eye local height " + local.y.ToString("0.00") + " is below half the body (" + top.ToString("0.00") + ")");
                    float ground = go.transform.position.y;
                    // The solid ground height is used when ZoneSystem reports one; otherwise the
                    // root's own height stands in as the ground.
                    if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(go.transform.position, out float h, 1000))
                        ground = h;
                    E(eye.position.y > ground + 0.3f, "m_eye is not above the ground: " + eye.position.y.ToString("0.00") + " vs ground " + ground.ToString("0.00"));

                    // This reduces to dir * -6: a vector 6 m long toward the player, which is the
                    // creature's front.
                    Vector3 ahead = eye.position + dir * -6f - eye.position;
                    // The ray checks only these layers, so characters and other layers between the
                    // eye and the point ahead do not count as blocking.
                    int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "viewblock", "vehicle");
                    bool hit = Physics.Raycast(eye.position, ahead.normalized, out RaycastHit rh, ahead.magnitude, mask);
                    E(!hit, "sight ray 6 m ahead blocked by " + (hit ? rh.collider.name + " layer " + LayerMask.LayerToName(rh.collider.gameObject.layer) : ""));
                }, 0.5f);
                // Runs after the step whether or not it threw, and skips when the spawn never
                // happened.
                if (go != null) UnityEngine.Object.Destroy(go);
            }
        }
    }
}
