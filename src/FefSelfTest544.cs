/*
 * Spawns a Chimera ahead of the player and drives it through one flight cycle as a chain of dev
 * steps, each of which throws at the first broken expectation. The first step fills the shared
 * locals (go, ch, w, wings, tip) that every later delegate reads, so the steps only work in this
 * order. On the ground it checks both wing pieces, the fly states and the folded look, then starts
 * a take-off held by a climb assist. In the air it checks the spread look, the wing width and the
 * fly state, and samples the left wing tip twelve times for a flap. It then switches the assist to
 * descend and checks the landed, folded state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    // Chimera (the upstream added_creatures pack, two-piece wings): a dev spawn on the
    // ground and in the air, both the fold piece and the spread piece, the standard animator's fly
    // states in the leader controller, TakeOff / the flap stroke / Land, wings wider than the body.
    public static class FefSelfTest544
    {
        /// <summary>
        /// Turns a failed expectation into an exception carrying the message; nothing here catches
        /// it.
        /// </summary>
        static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        [FefScope("chimerafly1", "v544", Doc =
            "Chimera fold on the ground, spread and flapping in the air: wing pieces, fly states, takeoff, flap stroke of the wing tip bone, landing back to the fold")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            GameObject go = null;
            FefWingedWalker w = null;
            Character ch = null;
            FefCreatureWings wings = null;
            Transform tip = null;
            List<float> samples = new List<float>();
            Vector3 a = Vector3.forward;
            // The spawn point is 14 m along world forward from the player, not along the player's
            // facing; rot turns the creature to face back along -a.
            Vector3 pos = player.transform.position + a * 14f;
            Quaternion rot = Quaternion.LookRotation(-a, Vector3.up);

            yield return Step("Chimera: both wing pieces, fly states in the controller, fold shown on the ground", delegate
            {
                FefMonsterDef def = FefBestiaryData.All.FirstOrDefault(d => d.Id == "Chimera");
                E(def != null, "no bestiary entry Chimera");
                GameObject prefab = ZNetScene.instance.GetPrefab(def.PrefabName);
                E(prefab != null, def.PrefabName + " not registered");
                float gh;
                // Lifts the spawn onto the ground where the ground is higher, otherwise lets it
                // sit at most 2 m below the player's height. With the player at y 30, ground at 25
                // gives 28 and ground at 29 gives 29. Without a ground answer the height stays as
                // it is.
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(pos, out gh)) pos.y = Mathf.Max(gh, pos.y - 2f);
                go = UnityEngine.Object.Instantiate(prefab, pos, rot);
                MonsterAI mai = go.GetComponent<MonsterAI>();
                // With the AI off, only the Assist settings made by the steps steer the flight.
                if (mai != null) mai.enabled = false;
                FefDevLoop.FaceSpawn(go, rot);
                ch = go.GetComponent<Character>();
                w = go.GetComponent<FefWingedWalker>();
                E(ch != null && w != null && w.Row != null, "Chimera: no Character or FefWingedWalker");
                wings = go.GetComponentInChildren<FefCreatureWings>(true);
                E(wings != null, "Chimera: no FefCreatureWings (the model has no two-piece wings)");
                E(wings.Spread != null && wings.Spread.name.EndsWith("_Wings", StringComparison.Ordinal),
                    "Chimera: no spread wing renderer");
                E(wings.Fold != null && wings.Fold.name.EndsWith("_WingsFold", StringComparison.Ordinal),
                    "Chimera: no folded wing renderer");
                string[] want = { "Fly", "TakeOff", "Land" };
                foreach (string s in want) E(w.Has(s), "Chimera: controller has no state " + s);
                tip = go.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "W_L_Hand");
                E(tip != null, "Chimera: no wing bone W_L_Hand on the live skeleton");
                // Every animator keeps animating off screen, so the W_L_Hand bone still moves for
                // the flap samples wherever the camera looks.
                foreach (Animator an in go.GetComponentsInChildren<Animator>(true)) an.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                // Snap is called right before each fold/spread check on the ground, here and after
                // landing; the airborne check reads the flags without it.
                wings.Snap();
                E(wings.FoldShown && !wings.SpreadShown, "Chimera: on the ground the fold must show and the spread piece hide (" +
                    "fold " + wings.FoldShown + ", spread " + wings.SpreadShown + ")");
                Rigidbody grb = go.GetComponent<Rigidbody>();
                // A kinematic body ignores forces and gravity, so this is cleared to let the
                // creature lift off and come back down.
                if (grb != null) grb.isKinematic = false;
                E(!ch.IsFlying(), "Chimera spawned flying");
                ch.TakeOff();
                w.AssistClimbTo = 5f;
                w.Assist = FlyAssist.Climb;
            }, 8f);

            yield return Step("Chimera: flying, spread wings shown, fold hidden, wings wider than the body, in a fly state", delegate
            {
                Log("  Chimera: " + w.Status());
                E(ch.IsFlying(), "Chimera: not flying 8 s after TakeOff");
                E(wings.SpreadShown && !wings.FoldShown, "Chimera: in the air the spread piece must show and the fold hide (" +
                    "spread " + wings.SpreadShown + ", fold " + wings.FoldShown + ")");
                // the body = the largest body renderer that is neither wing piece
                SkinnedMeshRenderer body = go.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                    .Where(r => r != wings.Spread && r != wings.Fold)
                    .OrderByDescending(r => r.bounds.size.sqrMagnitude).FirstOrDefault();
                E(body != null, "Chimera: no body renderer");
                // Width is the larger of the x and z extents of the world-space bounds, which
                // holds whichever way the creature faces. The spread must exceed the body by 20 %:
                // a 2.00 m body needs more than 2.40 m.
                float ws = Mathf.Max(wings.Spread.bounds.size.x, wings.Spread.bounds.size.z);
                float bs = Mathf.Max(body.bounds.size.x, body.bounds.size.z);
                Log("  Chimera: spread piece " + ws.ToString("0.00") + " m wide, body " + bs.ToString("0.00") + " m");
                E(ws > 1.2f * bs, "Chimera: spread wings " + ws.ToString("0.00") + " m are not clearly wider than the body " +
                    bs.ToString("0.00") + " m");
                E(w.InFlyState(), "Chimera: the animator is not in a fly state while flying");
            }, 0.05f);

            for (int k = 0; k < 12; k++)
            {
                // idx gives each delegate its own copy of the counter, because a for loop's
                // variable is a single variable shared by every closure that captures it.
                int idx = k;
                yield return Step("Chimera: wing tip height above the body, sample " + (idx + 1), delegate
                {
                    // Subtracting the root's height removes the climb or sink of the whole
                    // creature, leaving only the wing's own motion.
                    samples.Add(tip.position.y - go.transform.position.y);
                    if (idx == 11)
                    {
                        float lo = samples.Min(), hi = samples.Max();
                        Log("  Chimera: wing tip height above the body over 12 samples: " +
                            lo.ToString("0.00") + " .. " + hi.ToString("0.00") + " m");
                        // The range across twelve steps spaced 0.11 apart must reach 0.4 m: 0.30
                        // .. 0.90 passes, 0.50 .. 0.80 fails.
                        E(hi - lo >= 0.4f, "Chimera: the wing tip only moved " + (hi - lo).ToString("0.00") + " m relative to the body (no flap)");
                    }
                }, 0.11f);
            }

            yield return Step("Chimera: descend", delegate { w.Assist = FlyAssist.Descend; }, 20f);
            yield return Step("Chimera: landed, not flying, fold shown, ground state", delegate
            {
                Log("  Chimera: " + w.Status());
                E(!ch.IsFlying(), "Chimera: still flying 20 s after the descend");
                E(ch.IsOnGround(), "Chimera: not on the ground 20 s after the descend");
                E(!w.InFlyState(), "Chimera: animator still in a fly state on the ground");
                wings.Snap();
                E(wings.FoldShown && !wings.SpreadShown, "Chimera: after landing the fold must show again (fold " +
                    wings.FoldShown + ", spread " + wings.SpreadShown + ")");
            }, 0.2f);

            // The spawned creature is destroyed once the last step has returned.
            if (go != null) UnityEngine.Object.Destroy(go);
        }
    }
}
