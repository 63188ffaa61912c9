/*
 * Debug commands that run as coroutines against the local player or the most recently spawned
 * creature, sampling over frames or seconds and appending readable lines, with "FAIL", "WARN" or
 * "ok" prefixes, to the result list the caller passes in. Two of them also drive the scene, one
 * feeding controls and one waking a creature's AI, before they measure. The lighting helpers share
 * static state: StudioReflection stores the scene reflection intensity in s_reflOrig between its
 * on and off calls, and StageSettle polls EnvSettled, which reads environment fields through
 * cached reflection handles, until the sun light stops changing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    public static partial class FefDevLoop
    {
        // What shows sideways, and what does not, can only be checked while the joint is doing that.
        // Samples bone positions in the player's own frame every frame for a couple of seconds and
        // reports the largest step, since the moment a collider's filter lands is not something a
        // still shot can show.
        private static IEnumerator JitterCmd(string[] a, Player p, List<string> res)
        {
            // A failure is still reported as a line before yield break, so the caller always gets
            // something to show.
            if (p == null) { res.Add("FAIL no local player"); yield break; }
            // A frame count that does not parse falls back to 120; "jitter 60" samples 61 times
            // and so yields 60 frame-to-frame steps.
            int frames = a.Length > 1 && int.TryParse(a[1], out var f0) ? f0 : 120;
            var vis = p.GetComponent<VisEquipment>();
            var body = vis != null ? vis.m_bodyModel : null;
            if (body == null) { res.Add("FAIL no body model"); yield break; }
            string[] names = { "Hips", "Head", "LeftFoot", "RightFoot", "LeftHand", "RightHand" };
            // Each named bone is looked up in the body mesh's bone array; a name with no match
            // stays null, is skipped while sampling and is left out of the report.
            var bones = names.Select(nm => body.bones.FirstOrDefault(b => b != null && b.name == nm)).ToArray();
            var prev = new Vector3[names.Length];
            var mx = new Vector3[names.Length];
            var lo = new Vector3[names.Length];
            var hi = new Vector3[names.Length];
            // Seeding lo at +1e9 and hi at -1e9 lets the first sample set both ends of the range.
            for (int i = 0; i < names.Length; i++) { lo[i] = new Vector3(1e9f, 1e9f, 1e9f); hi[i] = -lo[i]; }
            // One extra pass is needed because the first sample only seeds prev and produces no
            // step.
            for (int frame = 0; frame < frames + 1; frame++)
            {
                // Sampling at end of frame reads the bones after animation and any late-update
                // adjustments for that frame have been applied.
                yield return new WaitForEndOfFrame();
                for (int i = 0; i < names.Length; i++)
                {
                    if (bones[i] == null) continue;
                    // Working in the player's local space removes the player's own movement and
                    // turning, so only the bone's motion relative to the body counts as jitter.
                    var o = p.transform.InverseTransformPoint(bones[i].position);
                    if (frame > 0)
                        mx[i] = Vector3.Max(mx[i], new Vector3(Mathf.Abs(o.x - prev[i].x), Mathf.Abs(o.y - prev[i].y), Mathf.Abs(o.z - prev[i].z)));
                    lo[i] = Vector3.Min(lo[i], o);
                    hi[i] = Vector3.Max(hi[i], o);
                    prev[i] = o;
                }
            }
            // Invariant culture keeps a dot as the decimal separator whatever the machine's
            // locale.
            var ci = CultureInfo.InvariantCulture;
            var m = p.GetComponent<FefRaceModelBody>();
            // Race prints as empty quotes when the player has no FefRaceModelBody.
            res.Add("jitter " + frames + " frames, body " + ActiveBodyName(p) + ", race '" + (m != null ? m.Race : "") + "' (max frame-to-frame jump m x/y/z; range y):");
            for (int i = 0; i < names.Length; i++)
                if (bones[i] != null)
                    res.Add("  " + names[i] + " " + mx[i].x.ToString("0.0000", ci) + " " + mx[i].y.ToString("0.0000", ci) + " " + mx[i].z.ToString("0.0000", ci)
                        + "  y " + lo[i].y.ToString("0.000", ci) + ".." + hi[i].y.ToString("0.000", ci));
        }

        // Sole margin from the skin mesh the game actually drew, not from distances between named
        // bones: the foot node sits around the ankle, so the flat wears clear of it and only the
        // mesh's own vertices say how close the sole comes to the floor. Run while standing still.
        private static IEnumerator SolesCmd(string[] a, Player p, List<string> res)
        {
            if (p == null) { res.Add("FAIL no local player"); yield break; }
            var cm = p.GetComponent<FefRaceModelBody>();
            // The rest pose is applied first and one frame is awaited so the bake below sees that
            // pose as drawn, not the previous one.
            cm?.ApplyRestNow();
            yield return new WaitForEndOfFrame();
            var vis = p.GetComponent<VisEquipment>();
            // An enabled skinned renderer under a parent whose name starts with "FEF_" and ends
            // with "Body" is preferred, and the first match is used.
            var cand = p.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                .Where(r => r != null && r.enabled && r.sharedMesh != null
                            && r.transform.parent != null && r.transform.parent.name.StartsWith("FEF_") && r.transform.parent.name.EndsWith("Body")).ToArray();
            var sk0 = cand.Length > 0 ? cand[0] : null;
            // Without such a renderer, the game's own body model is measured instead.
            var sk = sk0 != null ? sk0 : (vis != null ? vis.m_bodyModel : null);
            if (sk == null) { res.Add("FAIL no body"); yield break; }
            // Offscreen updating is forced on while baking so the skin is current even if culled,
            // and the old setting is put back after the vertices are read.
            bool was = sk.updateWhenOffscreen; sk.updateWhenOffscreen = true;
            var mesh = new Mesh();
            // Baking captures the skinned pose as drawn; the vertices it yields are taken into
            // world space through the renderer's transform in the loop below.
            sk.BakeMesh(mesh, true);
            var vs = new List<Vector3>();
            mesh.GetVertices(vs);
            // A foot side with no vertices keeps 9999 and prints as 999900.0 cm.
            float L = 9999f, R = 9999f; // lowest vertex above the floor, per foot
            // The floor is taken as the player's root height, so a vertex below the root gives a
            // negative margin.
            float floor = p.transform.position.y;
            foreach (var lv in vs)
            {
                var wv = sk.transform.TransformPoint(lv);
                // The side is picked by the sign along the player's right axis; a vertex 0.1 m to
                // the right and 0.03 m above the root sets RIGHT to 3.0 cm.
                if (Vector3.Dot(wv - p.transform.position, p.transform.right) < 0f) L = Mathf.Min(L, wv.y - floor); else R = Mathf.Min(R, wv.y - floor);
            }
            // The baked mesh is a temporary object created here and is destroyed once its vertices
            // are copied.
            UnityEngine.Object.Destroy(mesh);
            sk.updateWhenOffscreen = was;
            // The animator's state hash is logged so a reading can be matched to the pose that was
            // playing.
            var an0 = p.GetComponentInChildren<Animator>();
            res.Add("soles " + sk.name + ": lowest vertex above the floor, LEFT " + (L * 100f).ToString("0.0", CultureInfo.InvariantCulture) + " cm"
                + ", RIGHT " + (R * 100f).ToString("0.0", CultureInfo.InvariantCulture) + " cm"
                + " (animator state " + (an0 != null ? an0.GetCurrentAnimatorStateInfo(0).shortNameHash.ToString() : "-") + ")");
        }

        // Fires the held attack, or holds block, and shoots the body while the motion plays.
        private static IEnumerator SwingCmd(string[] a, Player p, List<string> res, bool block)
        {
            if (p == null) { res.Add("FAIL no local player"); yield break; }
            // The optional second argument labels the screenshots and result lines.
            string tag = a.Length > 1 ? a[1] : "swing";
            if (block)
            {
                // The player controller is disabled so its own input handling does not overwrite
                // the controls set below; its earlier enabled state is restored afterwards.
                var pc = p.GetComponent<PlayerController>();
                bool pcWas = pc != null && pc.enabled;
                if (pc != null) pc.enabled = false;
                var an0 = p.GetComponentInChildren<Animator>();
                // Keep feeding the hold every fixed tick instead of one call.
                for (int i = 0; i < 60; i++)
                {
                    // The seventh flag, the only true one, is the one this path holds; it is fed
                    // for 60 fixed ticks so the hold is seen on every physics step.
                    p.SetControls(Vector3.zero, false, false, false, false, false, true, false, false, false, false, false);
                    yield return new WaitForFixedUpdate();
                }
                // One more feed right before the end-of-frame wait keeps the hold fresh when the
                // state is read.
                p.SetControls(Vector3.zero, false, false, false, false, false, true, false, false, false, false, false);
                yield return new WaitForEndOfFrame();
                // The block state is read from the player methods and the animator's "blocking"
                // bool side by side so they can be compared.
                res.Add("block state: IsBlocking " + p.IsBlocking() + " InAttack " + p.InAttack() + " InMinorAction " + p.InMinorAction()
                    + " animator bool " + (an0 != null ? an0.GetBool("blocking").ToString() : "-")
                    + " speed " + p.GetVelocity().magnitude.ToString("0.00", CultureInfo.InvariantCulture));
                res.AddRange(Shoot(p, "body", tag, 1f));
                // The hold continues for another 100 fixed ticks after the shot.
                for (int i = 0; i < 100; i++)
                {
                    p.SetControls(Vector3.zero, false, false, false, false, false, true, false, false, false, false, false);
                    yield return new WaitForFixedUpdate();
                }
                // All flags false releases the hold before the controller is re-enabled.
                p.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
                if (pc != null) pc.enabled = pcWas;
                yield return new WaitForSeconds(0.5f);
                res.Add("ok block frames " + tag);
                yield break;
            }
            // The attack result is only recorded; the shot comes 0.4 s into the motion and a
            // further 1.2 s is waited before reporting.
            bool fired = p.StartAttack(null, false);
            yield return new WaitForSeconds(0.4f);
            res.AddRange(Shoot(p, "body", tag, 1f));
            yield return new WaitForSeconds(1.2f);
            res.Add("ok swing " + tag + " fired=" + fired);
        }

        // Dumps the last spawned creature's position against the water, its AI, deep-water state,
        // bounds, animator and weapons in one line.
        private static IEnumerator KrakenDumpCmd(string[] a, List<string> res)
        {
            var ci = CultureInfo.InvariantCulture;
            // Reads whatever LastSpawn points to; no creature type is checked.
            var go = LastSpawn;
            var p = Player.m_localPlayer;
            if (go == null) { res.Add("FAIL kraken: nothing spawned"); yield break; }
            string tag = a.Length > 1 ? a[1] : "kraken";
            var ch = go.GetComponent<Character>();
            var ai = go.GetComponent<MonsterAI>();
            var hum = go.GetComponent<Humanoid>();
            var deep = go.GetComponent<FefDeepWater>();
            var zs = ZoneSystem.instance;
            // Without a zone system the water level falls back to 30.
            float water = zs != null ? zs.m_waterLevel : 30f;
            // Without a Character, the liquid level is reported as the water level.
            float liquid = ch != null ? ch.GetLiquidLevel() : water;
            var pos = go.transform.position;
            var sb = new System.Text.StringBuilder("kraken " + tag + ":");
            // Heights are given relative to water, so a root at y 27.5 with water at 30 reads
            // -2.50.
            sb.Append(" pos ").Append(pos.ToString("0.0")).Append(" rootY-water ")
              .Append((pos.y - water).ToString("0.00", ci)).Append(" liquid ")
              .Append(liquid.ToString("0.00", ci)).Append(" solidY ")
              .Append(zs != null ? zs.GetSolidHeight(pos).ToString("0.0", ci) : "?");
            if (p != null) sb.Append(" distPlayer ").Append(Vector3.Distance(pos, p.transform.position).ToString("0.0", ci));
            // Each section is appended only when its component exists, so the line's fields vary
            // with the spawned object.
            if (ch != null)
                sb.Append(" swimDepth ").Append(ch.m_swimDepth.ToString("0.00", ci))
                  .Append(" swimming ").Append(ch.IsSwimming()).Append(" onGround ").Append(ch.IsOnGround())
                  .Append(" canSwim ").Append(ch.m_canSwim).Append(" tolerateWater ").Append(ch.m_tolerateWater)
                  .Append(" faction ").Append(ch.m_faction);
            if (ai != null)
                sb.Append(" target ").Append(ai.m_targetCreature != null ? ai.m_targetCreature.name : "none")
                  .Append(" alerted ").Append(ai.IsAlerted()).Append(" hunt ").Append(ai.HuntPlayer())
                  .Append(" sinceSensed ").Append(ai.m_timeSinceSensedTargetCreature.ToString("0.0", ci))
                  .Append(" spawnPt ").Append(ai.m_spawnPoint.ToString("0")).Append(" fromSpawn ")
                  .Append(Vector3.Distance(pos, ai.m_spawnPoint).ToString("0.0", ci))
                  .Append(" randomMove ").Append(ai.m_randomMoveRange.ToString("0.0", ci)).Append("/")
                  .Append(ai.m_randomMoveInterval.ToString("0", ci))
                  .Append(" avoidLand ").Append(ai.m_avoidLand).Append(" avoidWater ").Append(ai.m_avoidWater)
                  .Append(" fleeIfNotAlerted ").Append(ai.m_fleeIfNotAlerted)
                  .Append(" alertRange ").Append(ai.m_alertRange.ToString("0", ci))
                  .Append(" view ").Append(ai.m_viewRange.ToString("0", ci))
                  .Append(" enabled ").Append(ai.enabled);
            if (deep != null)
                sb.Append(" deepWater retreating ").Append(deep.Retreating).Append(" state ").Append(deep.LastState)
                  .Append(" huntSince ").Append(deep.HuntSince.ToString("0", ci)).Append(" depthHere ")
                  .Append(FefDeepWater.Depth(pos).ToString("0.0", ci));
            // Only a direct child named "Visual" is reported.
            var vis = go.transform.Find("Visual");
            if (vis != null) sb.Append(" visualLocal ").Append(vis.localPosition.ToString("0.00")).Append(" visualScale ").Append(vis.localScale.x.ToString("0.00", ci));
            // Enabled renderers' bounds are merged starting from the first one, and their vertical
            // span is given relative to the water level.
            var rs = go.GetComponentsInChildren<Renderer>().Where(r => r.enabled).ToArray();
            if (rs.Length > 0)
            {
                var bnd = rs[0].bounds;
                foreach (var r in rs) bnd.Encapsulate(r.bounds);
                sb.Append(" boundsY ").Append((bnd.min.y - water).ToString("0.0", ci)).Append("..")
                  .Append((bnd.max.y - water).ToString("0.0", ci)).Append(" (rel water)");
            }
            var anim2 = go.GetComponentInChildren<Animator>();
            // State and clip queries are made only when a controller is assigned.
            if (anim2 != null && anim2.runtimeAnimatorController != null)
            {
                var st = anim2.GetCurrentAnimatorStateInfo(0);
                var cl = anim2.GetCurrentAnimatorClipInfo(0);
                // Only the first clip on layer 0 is named.
                sb.Append(" animState ").Append(cl.Length > 0 ? "clip " + cl[0].clip.name : "noclip")
                  .Append(" hash ").Append(st.shortNameHash).Append(" t ").Append(st.normalizedTime.ToString("0.00", ci))
                  .Append(" speed ").Append(anim2.speed.ToString("0.00", ci))
                  .Append(" params ").Append(string.Join(",", anim2.parameters.Select(q => q.name).ToArray()));
            }
            // Every inventory item is listed with its attack animation, total damage and AI range
            // and interval, joined by " ; ".
            if (hum != null)
                sb.Append(" items ").Append(string.Join(" ; ", hum.GetInventory().GetAllItems().Select(it =>
                    it.m_shared.m_name + " anim " + (it.m_shared.m_attack != null ? it.m_shared.m_attack.m_attackAnimation : "-")
                    + " dmg " + it.m_shared.m_damages.GetTotalDamage().ToString("0", ci)
                    + " range " + it.m_shared.m_aiAttackRange.ToString("0.0", ci)
                    + " interval " + it.m_shared.m_aiAttackInterval.ToString("0", ci)).ToArray()))
                  .Append(" current ").Append(hum.GetCurrentWeapon() != null ? hum.GetCurrentWeapon().m_shared.m_name : "none")
                  .Append(" inAttack ").Append(ch != null && ch.InAttack());
            res.Add(sb.ToString());
            // Yields once so the command completes as a coroutine like the others.
            yield return null;
        }

        // Wakes the last spawned creature's AI and logs, once a second, its target, the player's and
        // its own water depths, the deep-water state, the attack it would pick and the playing clip.
        private static IEnumerator KrakenWatchCmd(string[] a, List<string> res)
        {
            var ci = CultureInfo.InvariantCulture;
            var go = LastSpawn;
            var p = Player.m_localPlayer;
            if (go == null || p == null) { res.Add("FAIL krakenwatch: no player or nothing spawned"); yield break; }
            var ch = go.GetComponent<Character>();
            var ai = go.GetComponent<MonsterAI>();
            var hum = go.GetComponent<Humanoid>();
            var deep = go.GetComponent<FefDeepWater>();
            if (ch == null || ai == null) { res.Add("FAIL krakenwatch: no Character / MonsterAI"); yield break; }
            // The watch length comes from the second argument, defaulting to 25 seconds.
            float secs = a.Length > 1 ? F(a[1], 25f) : 25f;
            string tag = a.Length > 2 ? a[2] : "kw";
            var rb = go.GetComponent<Rigidbody>();
            // The creature is woken by making its rigidbody non-kinematic and enabling disabled
            // components whose type name is in s_gameDrivers; only the AI is switched off again at
            // the end.
            if (rb != null) rb.isKinematic = false;
            foreach (var m in go.GetComponentsInChildren<MonoBehaviour>(true))
                if (m != null && !m.enabled && s_gameDrivers.Contains(m.GetType().Name)) m.enabled = true;
            ai.enabled = true;
            var anim = go.GetComponentInChildren<Animator>();
            // t accumulates frame time; next is the time of the next report, starting at 0 so the
            // first frame reports.
            float t = 0f, next = 0f;
            while (t < secs)
            {
                // The Unity null check also catches a destroyed creature or player mid-watch.
                if (go == null || p == null) { res.Add("  " + tag + " t " + t.ToString("0", ci) + " creature or player gone"); yield break; }
                if (t >= next)
                {
                    // Advancing next by one second, not to t plus one, keeps reports on whole
                    // seconds and lets a long frame be caught up over the next frames.
                    next += 1f;
                    var kp = go.transform.position;
                    var target = ai.m_targetCreature;
                    // The direction to the player is flattened; within 0.1 m horizontally the
                    // creature's own forward is used instead.
                    var to = p.transform.position - kp; to.y = 0f;
                    var dir = to.sqrMagnitude > 0.01f ? to.normalized : go.transform.forward;
                    // Water depth is probed 5, 10 and 20 m along that direction.
                    string aheadDepths = FefDeepWater.Depth(kp + dir * 5f).ToString("0.0", ci) + "/" + FefDeepWater.Depth(kp + dir * 10f).ToString("0.0", ci) + "/" + FefDeepWater.Depth(kp + dir * 20f).ToString("0.0", ci);
                    string pickText = "-";
                    if (hum != null)
                    {
                        // Ready is true when the time since the picked item's last attack exceeds
                        // its AI interval; with an interval of 3 and a last attack 2 s ago it
                        // prints False.
                        var pk = ai.SelectBestAttack(hum, 0f);
                        if (pk != null)
                            pickText = pk.m_shared.m_name + " anim " + (pk.m_shared.m_attack != null ? pk.m_shared.m_attack.m_attackAnimation : "-")
                                + " range " + pk.m_shared.m_aiAttackRange.ToString("0.0", ci)
                                + " ready " + (Time.time - pk.m_lastAttackTime > pk.m_shared.m_aiAttackInterval).ToString();
                    }
                    var cur = hum != null ? hum.GetCurrentWeapon() : null;
                    string clip = "-";
                    if (anim != null && anim.runtimeAnimatorController != null)
                    {
                        var ci2 = anim.GetCurrentAnimatorClipInfo(0);
                        if (ci2.Length > 0) clip = ci2[0].clip.name;
                    }
                    // The deep-water ignore time left is clamped at zero.
                    res.Add("  " + tag + " t " + t.ToString("0", ci) + " target " + (target != null ? target.name : "-")
                        + " alerted " + ai.IsAlerted() + " dist " + Vector3.Distance(kp, p.transform.position).ToString("0.0", ci)
                        + " | player depth " + FefDeepWater.Depth(p.transform.position).ToString("0.0", ci) + " swimming " + p.IsSwimming() + " hp " + p.GetHealth().ToString("0", ci)
                        + " | deepWater " + (deep != null ? "state " + deep.LastState + " retreating " + deep.Retreating + " huntSince " + deep.HuntSince.ToString("0", ci) + " ignoreLeft " + Math.Max(0f, deep.IgnoreUntil - Time.time).ToString("0", ci) + " reason [" + deep.Reason + "]" : "none")
                        + " | depth under " + FefDeepWater.Depth(kp).ToString("0.0", ci) + " ahead 5/10/20 " + aheadDepths
                        + " | attack pick " + pickText + " current " + (cur != null ? cur.m_shared.m_name : "none") + " inAttack " + ch.InAttack() + " clip " + clip + " pos " + kp.ToString("0"));
                }
                yield return null;
                t += Time.deltaTime;
            }
            // Only the AI is disabled at the end; the rigidbody and re-enabled components stay as
            // set.
            ai.enabled = false;
            res.Add("ok krakenwatch " + tag + " end");
        }

        // Zeroes the scene and stage-probe reflections while on, and puts the original intensity back when off.
        public static void StudioReflection(bool on)
        {
            if (on)
            {
                // A negative s_reflOrig means nothing is saved; the original is stored only once,
                // so repeated on calls do not overwrite it with zero.
                if (s_reflOrig < 0f) s_reflOrig = RenderSettings.reflectionIntensity;
                RenderSettings.reflectionIntensity = 0f;
                // The stage probe, when present, is also zeroed.
                if (s_stageProbe != null) s_stageProbe.GetComponent<ReflectionProbe>().intensity = 0f;
            }
            else if (s_reflOrig >= 0f)
            {
                RenderSettings.reflectionIntensity = s_reflOrig;
                // Resetting the marker lets a later on call save the intensity afresh.
                s_reflOrig = -1f;
                // The stage probe is set back to 1 rather than to a saved value.
                if (s_stageProbe != null) s_stageProbe.GetComponent<ReflectionProbe>().intensity = 1f;
            }
        }

        /// <summary>
        /// Formatters used in log lines: colour RGB and floats to three decimals, vectors to two,
        /// all in invariant culture.
        /// </summary>
        private static string Lc(Color c) { return c.r.ToString("0.000", CultureInfo.InvariantCulture) + "," + c.g.ToString("0.000", CultureInfo.InvariantCulture) + "," + c.b.ToString("0.000", CultureInfo.InvariantCulture); }
        private static string Lf(float v) { return v.ToString("0.000", CultureInfo.InvariantCulture); }
        private static string Lv(Vector3 v) { return v.x.ToString("0.00", CultureInfo.InvariantCulture) + "," + v.y.ToString("0.00", CultureInfo.InvariantCulture) + "," + v.z.ToString("0.00", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Reads an m_name field by reflection, giving "none" for null and "?" when the type has no
        /// such field.
        /// </summary>
        private static string EnvName(object env)
        {
            if (env == null) return "none";
            var f = env.GetType().GetField("m_name");
            return f != null ? (string)f.GetValue(env) : "?";
        }
        /// <summary>
        /// Returns -1 when EnvMan or the cached s_fSmooth field handle is missing.
        /// </summary>
        public static float SmoothDay()
        {
            return EnvMan.instance != null && s_fSmooth != null ? (float)s_fSmooth.GetValue(EnvMan.instance) : -1f;
        }
        /// <summary>
        /// Checks run in order and why names the first one that fails, empty on success.
        /// </summary>
        public static bool EnvSettled(out string why)
        {
            why = "";
            var ei = EnvMan.instance;
            if (ei == null || ei.m_dirLight == null) { why = "no EnvMan"; return false; }
            // With a debug time set, the smoothed day fraction must be within 0.0005 of it; 0.4990
            // against 0.5000 fails.
            if (ei.m_debugTimeOfDay && Mathf.Abs(SmoothDay() - ei.m_debugTime) > 0.0005f) { why = "day fraction " + Lf(SmoothDay()) + " -> " + Lf(ei.m_debugTime); return false; }
            // The forced environment name reads as empty when its field handle is missing or the
            // value is null.
            var force = (string)s_fForce?.GetValue(ei) ?? "";
            if (!string.IsNullOrEmpty(ei.m_debugEnv) && force != ei.m_debugEnv) { why = "forced env '" + force + "' not " + ei.m_debugEnv; return false; }
            // A pending blend only counts as unsettled when no environment is forced.
            if (s_fNext != null && s_fNext.GetValue(ei) != null && string.IsNullOrEmpty(force)) { why = "env blend to " + EnvName(s_fNext.GetValue(ei)); return false; }
            return true;
        }
        /// <summary>
        /// Waits up to 15 unscaled seconds for five consecutive frames in which the environment is
        /// settled and the sun light is unchanged, and does nothing unless StageLightFix is set.
        /// </summary>
        public static IEnumerator StageSettle(List<string> res)
        {
            if (!StageLightFix) yield break;
            float t = 0f;
            int calm = 0;
            string why = "";
            // The starting intensity of -1 ensures the first frame never counts as unchanged.
            Color lc = default; float li = -1f;
            while (t < 15f)
            {
                yield return null;
                // Unscaled time keeps the timeout running even when game time is paused or slowed.
                t += Time.unscaledDeltaTime;
                var l = EnvMan.instance != null ? EnvMan.instance.m_dirLight : null;
                // Losing the directional light ends the wait early, which then reports as not
                // settled.
                if (l == null) break;
                // Unchanged means intensity within 0.0005 and the summed RGB difference under
                // 0.001 since the previous frame.
                bool same = Mathf.Abs(l.intensity - li) < 0.0005f && Mathf.Abs(l.color.r - lc.r) + Mathf.Abs(l.color.g - lc.g) + Mathf.Abs(l.color.b - lc.b) < 0.001f;
                lc = l.color; li = l.intensity;
                // Any unsettled or changed frame resets the run of calm frames to zero.
                if (EnvSettled(out why) && same) { if (++calm >= 5) break; }
                else calm = 0;
            }
            // The result list may be null, in which case the warning is dropped.
            if (calm < 5) res?.Add("WARN light not settled after " + t.ToString("0.0") + " s: " + why);
            if (StageOn) StageProbeRefresh(); // re-bake with the settled light
        }
    }
}
