/*
 * Spawns a race-body creature that has no Player component four metres in front of the player and
 * checks that its hand pose settles on relaxed. The id comes from the filter or defaults to
 * BarbedDevil, and is matched case-insensitively to a registered FEF_ prefab. After spawning it
 * checks that there is no Player and that the race body is shown. It then polls HandPoseReport
 * every half second, up to 20 times, and fails unless the report starts with 'state relaxed'.
 */
using System;
using System.Collections;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    /// <summary>FEF_424: a race-body creature has a Humanoid but no Player. Spawn one of the race-body
    /// creatures without a Player (FEF_BarbedDevil) and its hands end up relaxed (m_fistState = relaxed)
    /// once they are ready.</summary>
    public static class FefSelfTest424
    {
        static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        [FefScope("creaturehands", "v424", new string[] { }, Doc = "a race-body creature without a Player (FEF_BarbedDevil) gets m_fistState relaxed once its hands are ready; filter = another creature id")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step,
            Action<string> Log, string filter)
        {
            string id = string.IsNullOrEmpty(filter) ? "BarbedDevil" : filter;
            // match the id case-insensitively against the registered prefabs
            if (ZNetScene.instance != null && ZNetScene.instance.GetPrefab("FEF_" + id) == null)
            {
                // When the exact name is not registered, a prefab differing only in case is used,
                // and its name after the four-character 'FEF_' prefix becomes the id. For example,
                // 'barbeddevil' takes the registered spelling.
                var any = ZNetScene.instance.m_prefabs.FirstOrDefault(p => p != null
                    && p.name.Equals("FEF_" + id, StringComparison.OrdinalIgnoreCase));
                if (any != null) id = any.name.Substring(4);
            }
            FefDevLoop.SoleFloorY = float.NaN;
            GameObject go = null;
            yield return Step("creaturehands: spawn FEF_" + id, () =>
            {
                var prefab = ZNetScene.instance.GetPrefab("FEF_" + id);
                E(prefab != null, "FEF_" + id + " is not a registered prefab");
                E(prefab.GetComponent<FefRaceModelBody>() != null, "FEF_" + id + " has no race body component");
                // The creature spawns 4 m ahead of the player and 0.3 m up, turned to face the
                // player.
                var at = player.transform.position + player.transform.forward * 4.0f + Vector3.up * 0.3f;
                go = UnityEngine.Object.Instantiate(prefab, at,
                    Quaternion.LookRotation(-player.transform.forward));
            }, 3.0f);
            yield return Step("creaturehands: " + id + " has no Player, its race body is shown", () =>
            {
                E(go != null, "no creature");
                E(go.GetComponent<Player>() == null, "the creature is a Player");
                var body = go.GetComponent<FefRaceModelBody>();
                E(body != null && body.Shown, "race body not shown: " + RaceModel.Problem);
            }, 0.5f);
            // poll the creature's hand pose report until it settles on relaxed
            string rep = "";
            // Up to 20 polls spaced 0.5 s apart gives about 10 s. The wait is skipped as soon as a
            // read comes back relaxed, which also ends the loop.
            for (int i = 0; i < 20 && !rep.StartsWith("state relaxed"); i++)
            {
                // If the creature is gone, rep keeps its last value, and the final check judges
                // that text.
                var body = go != null ? go.GetComponent<FefRaceModelBody>() : null;
                if (body != null) rep = body.HandPoseReport();
                if (!rep.StartsWith("state relaxed"))
                    yield return new WaitForSeconds(0.5f);
            }
            yield return Step("creaturehands: " + id + " idle fingers are relaxed"
                + " (m_fistState relaxed)", () =>
            {
                Log("  hand report: " + rep.Replace("\n", " | "));
                E(rep.StartsWith("state relaxed"), "hands not relaxed on a body without a Player: "
                    + rep.Replace("\n", " | "));
                if (go != null) UnityEngine.Object.Destroy(go);
            }, 0.1f);
        }
    }
}
