using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace FairyRace
{
    public static partial class FefDevLoop
    {
        /// <summary>
        /// Runs OpenSpotInner one step at a time. God mode stays on for the whole run, an exception
        /// inside the inner routine becomes a FAIL line, the run stops at OpenSpotLimit, and at
        /// least one line is always added to res.
        /// </summary>
        public static IEnumerator OpenSpotCmd(string[] a, Player p, List<string> res)
        {
            int before = res.Count;
            float start = Time.time;
            bool hadGod = false, godSet = false;
            // godSet is only true once SetGodMode has gone through, so the restore below is
            // skipped if enabling it threw.
            try { if (p != null) { hadGod = p.InGodMode(); p.SetGodMode(true); godSet = true; } }
            catch { }
            var inner = OpenSpotInner(a, p, res, start);
            while (true)
            {
                bool more;
                // C# does not allow yield return inside a try block that has a catch, so each step
                // of the inner routine runs under the catch here and its value is yielded outside
                // it.
                try { more = inner.MoveNext(); }
                catch (Exception e) { res.Add("FAIL openspot exception: " + e.GetType().Name + ": " + e.Message); break; }
                if (!more) break;
                // The limit is only checked between steps, so a wait already yielded by the inner
                // routine can run past it.
                if (Time.time - start > OpenSpotLimit)
                {
                    res.Add("FAIL openspot: time limit " + OpenSpotLimit.ToString("0") + " s");
                    break;
                }
                yield return inner.Current;
            }
            try
            {
                if (godSet)
                {
                    // The player is read again through OpenSpotLocal after the teleports. The
                    // previous god state goes to the current player, or to p when it is still that
                    // player.
                    Player current = OpenSpotLocal();
                    if (p != null && current == p) p.SetGodMode(hadGod);
                    else if (current != null) current.SetGodMode(hadGod);
                }
            }
            catch { }
            // Covers an inner routine that finished or threw without adding anything.
            if (res.Count == before) res.Add("FAIL openspot: ended without a result");
        }
        static IEnumerator OpenSpotInner(string[] a, Player p, List<string> res, float start)
        {
            if (p == null || ZoneSystem.instance == null) { res.Add("FAIL no local player"); yield break; }
            var ci = CultureInfo.InvariantCulture;
            // OpenSpotGone returns a reason when the player can no longer be used, and null
            // otherwise. It is checked before the run and after every teleport.
            string already = OpenSpotGone(p);
            if (already != null) { res.Add("FAIL openspot: " + already); yield break; }
            if (a[0] == "goto")
            {
                if (a.Length < 3) { res.Add("FAIL goto <x> <z> [yaw]"); yield break; }
                var g = new Vector3(F(a[1], 0f), 0f, F(a[2], 0f));
                // Falls back to a height of 40 without a world generator. The player is dropped
                // 1.5 m above the target height.
                float gh = WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(g.x, g.z) : 40f;
                g.y = gh + 1.5f;
                bool hasYaw = a.Length > 3;
                var rot = hasYaw ? Quaternion.Euler(0f, F(a[3], 0f), 0f) : p.transform.rotation;
                p.TeleportTo(g, rot, true);
                float t0 = Time.time;
                // After 1 s the teleport has started. It is polled for up to 40 s, and then 4 s
                // more are given for the area to settle before the position is checked.
                yield return new WaitForSeconds(1f);
                while (p != null && p.IsTeleporting() && Time.time - t0 < 40f && Time.time - start < OpenSpotLimit) yield return null;
                yield return new WaitForSeconds(4f);
                string lost = OpenSpotGone(p);
                if (lost != null) { res.Add("FAIL goto: " + lost); yield break; }
                // The generator height can differ from the real ground. If the player ends up more
                // than 1 m off, they are snapped to 0.3 m above it, e.g. at y 52 over ground 48
                // they go to 48.3.
                if (ZoneSystem.instance.GetGroundHeight(p.transform.position, out float gface) && Mathf.Abs(p.transform.position.y - gface) > 1f)
                {
                    p.transform.position = new Vector3(p.transform.position.x, gface + 0.3f, p.transform.position.z);
                    yield return new WaitForSeconds(1f);
                }
                // The yaw is set again after landing, on both the transform and the look
                // direction.
                if (hasYaw) { p.transform.rotation = rot; p.SetLookDir(rot * Vector3.forward, 0f); }
                res.Add("ok goto at " + p.transform.position.ToString("0.0") + " yaw " + p.transform.eulerAngles.y.ToString("0", ci));
                yield break;
            }
            // Optional arguments: clear radius, number of candidates, search range in metres, and
            // "shore". Missing or unparsable values fall back to the defaults.
            float rad = a.Length > 1 ? F(a[1], ItemShotFov) : ItemShotFov;
            int want = a.Length > 2 ? Mathf.RoundToInt(F(a[2], 10f)) : 10;
            float range = a.Length > 3 ? F(a[3], 1500f) : 1500f;
            bool shore = a.Length > 4 && a[4] == "shore";
            var pp = p.transform.position;
            // Candidates are searched around the player's horizontal position; the height is set
            // to 0.
            var cands = OpenCandidates(new Vector3(pp.x, 0f, pp.z), range, want, shore);
            if (cands.Count == 0) { res.Add("FAIL openspot: no flat dry Meadows candidate" + (shore ? " by the sea" : "") + " within " + range.ToString("0", ci) + " m"); yield break; }
            var log = new List<string>();
            float water = ZoneSystem.instance.m_waterLevel;
            foreach (var c in cands)
            {
                string sane = OpenSpotGone(p);
                if (sane != null) { res.Add("FAIL openspot: " + sane + " (rejected " + log.Count + ": " + string.Join("; ", log) + ")"); yield break; }
                // Stops 8 s short of OpenSpotLimit. Each candidate costs at least 7 s of waits, so
                // the inner routine can still report its own rejection log before the outer limit
                // cuts it off.
                if (Time.time - start > OpenSpotLimit - 8f) { res.Add("FAIL openspot: time limit " + OpenSpotLimit.ToString("0") + " s after " + log.Count + " candidates: " + string.Join("; ", log)); yield break; }
                OpenSpotHook?.Invoke(p);
                p.TeleportTo(new Vector3(c.x, c.y + 1.5f, c.z), p.transform.rotation, true);
                float t0 = Time.time;
                yield return new WaitForSeconds(1f);
                while (OpenSpotGone(p) == null && p.IsTeleporting() && Time.time - t0 < 20f) yield return null;
                yield return new WaitForSeconds(5f);
                string lost = OpenSpotGone(p);
                if (lost != null) { res.Add("FAIL openspot: " + lost + " at " + c.x.ToString("0", ci) + "," + c.z.ToString("0", ci) + " (rejected " + log.Count + ": " + string.Join("; ", log) + ")"); yield break; }
                // The ground height is read only after the teleport and waits, once the area
                // around the candidate has had time to load.
                if (!ZoneSystem.instance.GetGroundHeight(c, out float g)) { log.Add(c.x.ToString("0", ci) + "," + c.z.ToString("0", ci) + " no ground"); continue; }
                // Shore candidates need ground at least 0.5 m above the water level, e.g. ground
                // of 30.5 or more with water at 30.
                if (shore && g < water + 0.5f) { log.Add(c.x.ToString("0", ci) + "," + c.z.ToString("0", ci) + " ground under water"); continue; }
                if (!OpenColliders(c, g, rad, out string why)) { log.Add(c.x.ToString("0", ci) + "," + c.z.ToString("0", ci) + " " + why); continue; }
                p.transform.position = new Vector3(c.x, g + 0.3f, c.z);
                // Stays NaN unless a shore yaw was stored for this exact candidate position. The
                // shore message then prints it as is.
                LastOpenYaw = shore && s_shoreYaw.TryGetValue(c, out float yaw) ? yaw : float.NaN;
                if (!float.IsNaN(LastOpenYaw)) p.transform.rotation = Quaternion.Euler(0f, LastOpenYaw, 0f);
                yield return new WaitForSeconds(1f);
                res.Add("ok openspot at " + p.transform.position.ToString("0.0") + " (goto " + c.x.ToString("0", ci) + " " + c.z.ToString("0", ci) + "; nothing within " + rad.ToString("0", ci) + " m" + (shore ? "; sea at yaw " + LastOpenYaw.ToString("0", ci) : "") + "; forest factors " + LastOpenScores + "; rejected " + log.Count + ": " + string.Join("; ", log) + ")");
                yield break;
            }
            // Reached only when every candidate was rejected.
            res.Add("FAIL openspot: " + cands.Count + " candidates all blocked (forest factors " + LastOpenScores + "): " + string.Join("; ", log));
        }
        static IEnumerator PieceShowCmd(string[] a, Player p, List<string> res)
        {
            if (p == null || a.Length < 2) { res.Add("FAIL pieceshow <prefab>"); yield break; }
            var pf = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(a[1]) : null;
            if (pf == null) { res.Add("FAIL pieceshow: no prefab " + a[1]); yield break; }
            // reap the previous spawn and let Unity process the frame before the next one appears
            if (LastSpawn != null) { Kill(LastSpawn, true); LastSpawn = null; yield return null; }
            var t = p.transform;
            // The piece is placed 4 m ahead on the ground, facing the player, unless the stage is
            // on. Then it goes at StagePos without rotation.
            var pos = t.position + t.forward * 4f;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(pos, out float gsq)) pos.y = gsq;
            if (StageOn)
            {
                pos = StagePos + Vector3.up * 0.03f;
            }
            var go = UnityEngine.Object.Instantiate(pf, pos, StageOn
                ? Quaternion.identity
                : Quaternion.LookRotation(-t.forward, Vector3.up));
            LastSpawn = go;
            // stand clear of the object
            p.transform.position = pos + Vector3.right * 7f + Vector3.up * 0.1f;
            yield return new WaitForSeconds(0.5f);
            // Only enabled, non-particle renderers are counted. At most six distinct names are
            // listed.
            var rend = go.GetComponentsInChildren<Renderer>().Where(r => r.enabled && !(r is ParticleSystemRenderer)).ToList();
            res.Add("ok pieceshow " + a[1] + ": " + rend.Count + " renderers shown (" + string.Join(", ", rend.Select(r => r.name).Distinct().Take(6)) + ")" + (a[1] == "FEF_GamingTable" ? "; " + FefGamePiece.ModelReport : ""));
        }
        // reports the local player's god/ghost/debugFly/noPlacementCost flags and the mod guards,
        // then clears god and ghost mode, optionally suppresses death saves for the session and
        // refills health
        public static string PlayerMortal(Player p, bool sessionNoSaves)
        {
            if (p == null) return "FAIL plmortal: no player";
            var ci = CultureInfo.InvariantCulture;
            bool wasGod = p.InGodMode(), wasGhost = p.InGhostMode(), wasFly = p.InDebugFlyMode();
            bool wasNoCost = false;
            // A failure here leaves the flag reported as false.
            try { wasNoCost = p.NoCostCheat(); } catch { }
            // Counts as active only when the config entry exists, is enabled, and saves are not
            // suppressed for the session.
            bool saves = FifthEdCombat.DeathSaves != null && FifthEdCombat.DeathSaves.Value && !FifthEdCombat.SessionNoDeathSaves;
            bool downed = FifthEdDowned.IsDowned(p);
            bool dodgeInv = p.IsDodgeInvincible();
            var msg = new StringBuilder();
            msg.Append("god ").Append(wasGod).Append(" ghost ").Append(wasGhost).Append(" debugFly ").Append(wasFly).Append(" noPlacementCost ").Append(wasNoCost).Append(" | guards: ");
            msg.Append("godmode FairyCommunity.cs:269/311/356 active=").Append(wasGod).Append("; ");
            msg.Append("deathsaves FairyFifthEditionCombat.cs Character_CheckDeath_FifthEd_Patch active=").Append(saves).Append(" downed=").Append(downed).Append("; ");
            msg.Append("dodgeInvincible active=").Append(dodgeInv).Append("; ");
            msg.Append("item-only CheckDeath: FefPatrons.cs:181, FefRevivifyScroll.cs:54, FefHirelings.cs:2180, FefSpellCast.cs:1091");
            // The flags are captured above before being cleared, so the "was" part shows the
            // earlier state.
            p.SetGodMode(false);
            p.SetGhostMode(false);
            if (sessionNoSaves) FifthEdCombat.SessionNoDeathSaves = true;
            p.SetHealth(p.GetMaxHealth());
            msg.Append(" || now god ").Append(p.InGodMode()).Append(" ghost ").Append(p.InGhostMode()).Append(" hp ").Append(((Character)p).GetHealth().ToString("0.0", ci)).Append("/").Append(((Character)p).GetMaxHealth().ToString("0.0", ci)).Append(" sessionNoDeathSaves ").Append(FifthEdCombat.SessionNoDeathSaves);
            return "ok plmortal: was " + msg;
        }
        public static string PlayerHpCmd(Player p)
        {
            if (p == null) return "FAIL plhp: no player";
            var ci = CultureInfo.InvariantCulture;
            var msg = new StringBuilder("ok plhp ").Append(p.GetHealth().ToString("0.0", ci)).Append(" / ").Append(p.GetMaxHealth().ToString("0.0", ci));
            if (p.IsDead()) msg.Append(" (dead)");
            var se = p.GetSEMan() != null ? p.GetSEMan().GetStatusEffects() : null;
            msg.Append(" | effects ").Append(se == null ? 0 : se.Count);
            if (se != null)
            {
                foreach (var e in se)
                {
                    // Effects with m_ttl above zero show the time left, the others show "perm".
                    // Null entries are skipped but still counted above.
                    if (e != null) msg.Append(" [").Append(e.name).Append(' ').Append(e.m_ttl > 0 ? e.GetRemaningTime().ToString("0.0", ci) + "s" : "perm").Append(']');
                }
            }
            return msg.ToString();
        }
        public static string PlayerHealCmd(Player p, string[] a)
        {
            if (p == null || p.IsDead()) return "FAIL plheal: no player" + (p != null ? " (dead)" : "");
            // A missing or unparsable amount heals by the full max health.
            float amt = a != null && a.Length > 1 && float.TryParse(a[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float x) ? x : p.GetMaxHealth();
            p.Heal(amt, false);
            // Substring(3) drops the "ok " prefix, so "ok plhp 50.0 / 100.0" is appended as "plhp
            // 50.0 / 100.0".
            return "ok plheal +" + amt.ToString("0.0", CultureInfo.InvariantCulture) + " -> " + PlayerHpCmd(p).Substring(3);
        }
        public static string PlayerMaxCmd(Player p, string[] a)
        {
            if (p == null || p.IsDead()) return "FAIL plmax: no player" + (p != null ? " (dead)" : "");
            // The override is kept in PlMaxOverride. A missing or unparsable value gives 100000.
            PlMaxOverride = a != null && a.Length > 1 && float.TryParse(a[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float x) ? x : 100000f;
            p.SetMaxHealth(PlMaxOverride, false);
            p.SetHealth(p.GetMaxHealth());
            return PlayerHpCmd(p);
        }
        public static string PlayerKillCmd(Player p)
        {
            if (p == null || p.IsDead()) return "FAIL plkill: no player" + (p != null ? " (dead)" : "");
            var hit = new HitData();
            hit.m_damage.m_damage = 1000000f;
            hit.m_point = p.transform.position;
            hit.m_dir = Vector3.forward;
            p.Damage(hit);
            // Reports IsDead, health at or below zero, and the downed state separately, since the
            // hit may leave the player downed rather than dead.
            return "ok plkill: hp " + p.GetHealth().ToString("0.0", CultureInfo.InvariantCulture) + " dead " + (p.IsDead() || p.GetHealth() <= 0f) + " (IsDead " + p.IsDead() + ") downed " + FifthEdDowned.IsDowned(p);
        }
        public static string PlayerMortalCmd(Player p, string[] a)
        {
            // Death saves are suppressed for the session unless the first argument is "keepsaves",
            // in any case.
            bool keepSaves = a != null && a.Length > 1 && a[1].ToLowerInvariant() == "keepsaves";
            return PlayerMortal(p, sessionNoSaves: !keepSaves);
        }
        static IEnumerator PokeCmd(string[] a, List<string> res)
        {
            var ci = CultureInfo.InvariantCulture;
            Player p = Player.m_localPlayer;
            float dmg = a.Length > 1 ? F(a[1], 1f) : 1f;
            Character best = null;
            float bd = float.MaxValue;
            // Picks the nearest living character other than the player. Without a local player
            // nothing is searched and the command fails.
            if (p != null) foreach (var c in Character.GetAllCharacters())
            {
                if (c == null || c == p || c.IsDead()) continue;
                float d = Vector3.Distance(p.transform.position, c.transform.position);
                if (d < bd) { bd = d; best = c; }
            }
            if (best == null) { res.Add("FAIL cpoke: no creature"); yield break; }
            float before = best.GetHealth();
            FefBatchSteps.Poke(best, p, dmg);
            // Waits one frame before reading health, so the damage has been applied.
            yield return null;
            // A destroyed Unity object compares equal to null, so a creature removed by the poke
            // reports 0 hp and "gone".
            float after = best != null ? best.GetHealth() : 0f;
            res.Add("ok cpoke " + (best != null ? best.name : "gone") + " dmg " + dmg.ToString("0.##", ci) + " hp " + before.ToString("0.#", ci) + " -> " + after.ToString("0.#", ci) + " dist " + bd.ToString("0.0", ci));
        }
        static IEnumerator PRenderersCmd(string[] a, Player p, List<string> res)
        {
            if (p == null) { res.Add("FAIL no local player"); yield break; }
            // Bounds are read after the frame has finished rendering.
            yield return new WaitForEndOfFrame();
            string filter = a.Length > 1 ? a[1].ToLowerInvariant() : "";
            var root = p.transform;
            int n = 0;
            // Includes inactive children. Particle renderers are skipped.
            foreach (var r in p.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || r is ParticleSystemRenderer) continue;
                string path = r.name;
                // Builds the path up to the player root, leaving the root out, e.g.
                // "A/B/Renderer".
                for (var q = r.transform.parent; q != null && q != root; q = q.parent) path = q.name + "/" + path;
                // The filter is a case-insensitive substring match on that path.
                if (filter.Length > 0 && !path.ToLowerInvariant().Contains(filter)) continue;
                var smr = r as SkinnedMeshRenderer;
                Mesh m = smr != null ? smr.sharedMesh : (r.GetComponent<MeshFilter>() != null ? r.GetComponent<MeshFilter>().sharedMesh : null);
                var b = r.bounds;
                res.Add("prenderers " + path + " " + r.GetType().Name + " act=" + r.gameObject.activeInHierarchy + " en=" + r.enabled + " mesh=" + (m != null ? m.name + "(" + m.vertexCount + "v)" : "none") + " centre=" + b.center.ToString("0.000") + " size=" + b.size.ToString("0.000"));
                n++;
            }
            // Reports every transform named exactly "Head".
            foreach (var t in p.GetComponentsInChildren<Transform>(true))
            {
                if (t == null || t.name != "Head") continue;
                string path = t.name;
                for (var q = t.parent; q != null && q != root; q = q.parent) path = q.name + "/" + path;
                res.Add("prenderers head " + path + " pos=" + t.position.ToString("0.000") + " lossy=" + t.lossyScale.x.ToString("0.000", CultureInfo.InvariantCulture));
            }
            res.Add("ok prenderers " + n + " renderer(s)" + (filter.Length > 0 ? " matching '" + filter + "'" : "") + "; player at " + root.position.ToString("0.000"));
        }
        // For each melee item the creature can wield (equipped + defaultItems) report the shared
        // data's ai range pair, the Attack's range/angle/height/rayWidth and the attack origin
        // joint's horizontal offset from the root.
        static string CreatureReachCmd()
        {
            // Uses whatever object was spawned last, whether or not it is a creature.
            var spawned = LastSpawn;
            if (spawned == null) return "FAIL creach: spawn a creature first";
            var ci = System.Globalization.CultureInfo.InvariantCulture;
            var h = spawned.GetComponent<Humanoid>();
            var cap = spawned.GetComponent<CapsuleCollider>();
            var line = new System.Text.StringBuilder("creach " + spawned.name
                + " lossyScale " + spawned.transform.lossyScale.x.ToString("0.000", ci)
                + " capsuleRadius " + (cap != null ? cap.radius.ToString("0.00", ci) : "none")
                + " capsuleHeight " + (cap != null ? cap.height.ToString("0.00", ci) : "none"));
            var items = new List<ItemDrop.ItemData>();
            var cw = h != null ? h.GetCurrentWeapon() : null;
            // The current weapon comes first. Default items are added once each, compared by their
            // item data.
            if (cw != null) items.Add(cw);
            if (h != null && h.m_defaultItems != null)
            {
                foreach (var def in h.m_defaultItems)
                {
                    var drop = def != null ? def.GetComponent<ItemDrop>() : null;
                    if (drop != null && !items.Contains(drop.m_itemData)) items.Add(drop.m_itemData);
                }
            }
            foreach (var it in items)
            {
                var sh = it.m_shared;
                var atk = sh.m_attack;
                string joint = atk != null ? atk.m_attackOriginJoint : "";
                // the attack origin joint relative to the root
                var att = !string.IsNullOrEmpty(joint)
                    ? spawned.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == joint)
                    : null;
                // Stays -1 when there is no origin joint or no child with that name.
                float horiz = att != null
                    ? new Vector2(att.position.x - spawned.transform.position.x,
                                  att.position.z - spawned.transform.position.z).magnitude
                    : -1f;
                line.Append(" | " + sh.m_name
                    + " aiAttackRange " + sh.m_aiAttackRange.ToString("0.00", ci)
                    + " aiMinRange " + sh.m_aiAttackRangeMin.ToString("0.00", ci)
                    + " attackRange " + (atk != null ? atk.m_attackRange.ToString("0.00", ci) : "-")
                    + " angle " + (atk != null ? atk.m_attackAngle.ToString("0", ci) : "-")
                    + " height " + (atk != null ? atk.m_attackHeight.ToString("0.00", ci) : "-")
                    + " rayWidth " + (atk != null ? atk.m_attackRayWidth.ToString("0.00", ci) : "-")
                    + " originJoint '" + joint + "'"
                    + " horizDistFromRoot " + horiz.ToString("0.00", ci));
            }
            if (items.Count == 0) line.Append(" | no melee item");
            return line.ToString();
        }
        /// <summary>
        /// Collects all of the player's renderers, including inactive ones, except particle
        /// renderers.
        /// </summary>
        static List<Renderer> RendIsoList(Player p)
        {
            var l = new List<Renderer>();
            foreach (var r in p.GetComponentsInChildren<Renderer>(true))
            {
                if (r != null && !(r is ParticleSystemRenderer)) l.Add(r);
            }
            return l;
        }
    }
}
