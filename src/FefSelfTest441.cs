/*
 * Checks that the winged race-body creatures named in the filter (Vrock and Deva when empty) fold,
 * spread and beat their wings. For each id it spawns the creature grounded with its MonsterAI off,
 * checks that the spawn cleared a planted dev wing override, checks that the wings are folded, and
 * forces a climb. Between steps it samples the left wing's bone angles for 2 s and judges the beat
 * from the sampled range, then descends and checks the fold after landing. The captured go, w, ch
 * and body locals carry the spawn between steps, which must run in this order.
 */
using System;
using System.Collections;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    /// <summary>Proof for v4.41: wings on the two winged race-body creatures.</summary>
    public static class FefSelfTest441
    {
        private static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        [FefScope("wingbeat", "v441", Doc = "winged race-body creatures (default Vrock,Deva): wings folded on the ground, spread and beating (upper-bone elevation swing over 25 deg, dipping below the shoulder line) while flying, folded again after landing")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            // Each entry is trimmed and replaced by the bestiary's own spelling when one matches
            // ignoring case, so "vrock" becomes the bestiary's Vrock if present. An unmatched
            // entry is kept as trimmed and then fails the first step.
            string[] ids = (string.IsNullOrEmpty(filter) ? "Vrock,Deva" : filter)
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => FefBestiaryData.All.FirstOrDefault(d => string.Equals(d.Id, x.Trim(), StringComparison.OrdinalIgnoreCase))?.Id ?? x.Trim())
                .ToArray();
            foreach (string id in ids)
            {
                string id2 = id;
                GameObject go = null;
                FefWingedWalker w = null;
                Character ch = null;
                FefRaceModelBody body = null;
                Vector3 pos = player.transform.position + Vector3.forward * 14f;
                Quaternion rot = Quaternion.LookRotation(-Vector3.forward, Vector3.up);
                yield return Step(id2 + ": spawned on the ground, takeoff forced", () =>
                {
                    FefMonsterDef def = FefBestiaryData.All.FirstOrDefault(d => d.Id == id2);
                    E(def != null, "no bestiary entry " + id2);
                    E(FefWingedWalkers.Has(id2), "no FefWingedWalkers row " + id2);
                    GameObject prefab = ZNetScene.instance.GetPrefab(def.PrefabName);
                    E(prefab != null, def.PrefabName + " not registered");
                    // Grounded so the flight does not fight the floater clamp.
                    if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(pos, out float ground))
                        pos.y = Mathf.Max(ground, pos.y - 2.0f);
                    // Plant a dev wing override; the spawn must clear it.
                    RaceModel.WingForce = 1;
                    RaceModel.WingPhaseDeg = 0.0f;
                    go = UnityEngine.Object.Instantiate(prefab, pos, rot);
                    MonsterAI monster = go.GetComponent<MonsterAI>();
                    if (monster != null) monster.enabled = false;
                    FefDevLoop.FaceSpawn(go, rot);
                    ch = go.GetComponent<Character>();
                    w = go.GetComponent<FefWingedWalker>();
                    body = go.GetComponent<FefRaceModelBody>();
                    E(ch != null && w != null && w.Row != null, id2 + ": no Character / FefWingedWalker row on the spawn");
                    Rigidbody rb = go.GetComponent<Rigidbody>();
                    if (rb != null) rb.isKinematic = false;
                    // NaN is tested with float.IsNaN because NaN compares unequal to everything,
                    // itself included.
                    E(RaceModel.WingForce == -1 && float.IsNaN(RaceModel.WingPhaseDeg),
                        id2 + ": a leftover dev wing override (WingForce " + RaceModel.WingForce + ") survived the spawn");
                }, 6.0f);
                yield return Step(id2 + ": on the ground the wings are folded", () =>
                {
                    E(!ch.IsFlying(), id2 + " spawned flying");
                    // Bodies without wing bones skip the fold assertion but still take off, so the
                    // flight and landing steps still run for them.
                    if (body == null || body.WingBoneCount == 0)
                    {
                        Log("  " + id2 + ": NOTE no wing bones on the race body (race-look parts), wing state not asserted");
                        ch.TakeOff();
                        w.AssistClimbTo = 5.0f; w.Assist = FlyAssist.Climb;
                        return;
                    }
                    Log("  " + id2 + " ground: wing blend " + body.WingBlend.ToString("0.00"));
                    // WingBlend is judged on a folded-to-spread scale: below 0.1 on the ground,
                    // above 0.3 once flying, above 0.9 after the sampled flight, and below 0.1
                    // again after landing.
                    E(body.WingBlend < 0.1f, id2 + ": wings not folded on the ground (blend " + body.WingBlend.ToString("0.00") + ")");
                    ch.TakeOff();
                    w.AssistClimbTo = 5.0f; w.Assist = FlyAssist.Climb;
                }, 0.2f);
                yield return Step(id2 + ": flying, wings spread", () =>
                {
                    Log("  " + id2 + ": " + w.Status());
                    E(ch.IsFlying(), id2 + ": not flying");
                    if (body == null || body.WingBoneCount == 0) return;
                    E(body.WingBlend > 0.3f, id2 + ": wings not opening in the air (blend " + body.WingBlend.ToString("0.00") + ")");
                }, 20.0f);
                // Wait for the climb, then sample the upper wing bone's elevation for 2 s.
                float lo = 999f, hi = -999f;
                // Outside any step, this waits up to 12 s for the walker to reach 2 m; aired
                // records whether it got above 1 m, even when the wait ran out.
                bool aired;
                {
                    float air0 = Time.time;
                    while (w != null && w.Altitude() < 2.0f && Time.time - air0 < 12.0f) yield return null;
                    aired = w != null && w.Altitude() > 1.0f;
                }
                // lo and hi start at 999 and -999, so if no sample is taken, hi - lo stays at
                // -1998 and the swing check fails.
                if (body != null && body.WingBoneCount > 0)
                {
                    // This marks the start of the 2 s window; each frame in it adds one elevation
                    // sample while both named bones are found.
                    float until = Time.time;
                    while (Time.time - until < 2.0f)
                    {
                        Transform up = body.WingBoneNamed("WingL_Upper");
                        Transform fo = body.WingBoneNamed("WingL_Fore");
                        if (up != null && fo != null)
                        {
                            // This is the elevation in degrees of the upper-to-fore bone direction
                            // above horizontal. A direction of (1, 1, 0) normalizes to y 0.707 and
                            // gives 45, a level one gives 0, and a drooping one gives a negative
                            // angle. The clamp keeps rounding from pushing Asin outside its
                            // domain.
                            float ang = Mathf.Asin(Mathf.Clamp((fo.position - up.position).normalized.y, -1f, 1f)) * Mathf.Rad2Deg;
                            lo = Mathf.Min(lo, ang); hi = Mathf.Max(hi, ang);
                        }
                        yield return null;
                    }
                }
                yield return Step(id2 + ": the wings beat (elevation swing over 25 deg, down below the shoulder line)", () =>
                {
                    // Set before any check, so the creature heads down for the landing step even
                    // when an assertion below throws.
                    w.Assist = FlyAssist.Descend;
                    if (body == null || body.WingBoneCount == 0) return;
                    E(aired, id2 + ": still on the ground 12 s after takeoff");
                    E(body.WingBlend > 0.9f, id2 + ": wings not fully spread after 2 s of flight (blend " + body.WingBlend.ToString("0.00") + ")");
                    Log("  " + id2 + ": upper-wing elevation " + lo.ToString("0.0") + " .. " + hi.ToString("0.0") + " deg over 2 s");
                    // A range such as -10 to 30, a 40 degree swing that dips below 0 and rises
                    // over 20, passes all three checks.
                    E(hi - lo > 25.0f, id2 + ": wings do not beat (elevation swing " + (hi - lo).ToString("0.0") + " deg)");
                    E(lo < 0.0f, id2 + ": the downstroke stays high (min " + lo.ToString("0.0") + ")");
                    E(hi > 20.0f, id2 + ": the upstroke stays low (max " + hi.ToString("0.0") + ")");
                }, 20.0f);
                yield return Step(id2 + ": landed, wings folded again", () =>
                {
                    // Logs which shared handles survived before asserting them, so a destroyed
                    // spawn can be told apart from a failed landing.
                    Log("  " + id2 + ": go " + (go != null ? "ok" : "null") + ", ch " + (ch != null ? "ok" : "null") +
                        ", w " + (w != null ? "ok" : "null") + ", w.Row " + (w != null && w.Row != null ? "ok" : "null") +
                        ", body " + (body != null ? "ok" : "null"));
                    E(go != null && ch != null && w != null, id2 + ": the spawn was destroyed before the landing check (go/ch/w null)");
                    // If Status() throws, the exception is logged with its stack trace instead of
                    // failing the step, so the landing checks below still run.
                    try { Log("  " + id2 + ": " + w.Status()); }
                    catch (Exception ex) { Log("  " + id2 + ": w.Status() threw " + ex.GetType().Name + ": " + ex.Message + "\n" + ex.StackTrace); }
                    E(!ch.IsFlying() && ch.IsOnGround(), id2 + ": not landed");
                    if (body != null && body.WingBoneCount > 0)
                        E(body.WingBlend < 0.1f, id2 + ": wings still spread after landing (blend " + body.WingBlend.ToString("0.00") + ")");
                }, 3.0f);
                if (go != null) UnityEngine.Object.Destroy(go);
            }
        }
    }
}
