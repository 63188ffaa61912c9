/*
 * Runs a timed, non-lethal fight between the players in a realm and up to three spawned rival
 * bodies. Start spawns the bodies around the realm's rival camp, or six metres ahead of the
 * player, aims their AI at the player, and stores the fight key, start time and realm level in
 * static state. Tick is called repeatedly and ends the fight when either side has nobody standing
 * or MaxSeconds pass. It then reports the result through FefRival.FightOver and despawns the
 * bodies six seconds later. A Character.Damage prefix lets Soften cap rival hits on a player, and
 * a BuildDetails patch builds the rival camp the first time a realm's details are built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;
using static FairyRace.FefArg;
using static FairyRace.FefRealmPlus;

namespace FairyRace
{
    /// <summary>The pride fight: a non-lethal fight against the rival's party (up to three). The first side
    /// down - either way - loses: the outcome goes to the rival's record; nobody is actually killed.</summary>
    public static class FefRivalFight
    {
        /// <summary>
        /// Bodies spawned by Start; IsRival checks against this list, and Tick destroys the bodies
        /// after the fight.
        /// </summary>
        private static readonly List<Character> s_bodies = new List<Character>();
        /// <summary>
        /// Non-null means a fight is running, including the six-second wind-down; it is cleared
        /// only when the despawn runs.
        /// </summary>
        private static string s_key;
        /// <summary>
        /// s_endAt stays 0 while fighting; a non-zero value means the outcome is already decided
        /// and Tick is only waiting to despawn.
        /// </summary>
        private static float s_started, s_endAt;
        /// <summary>
        /// Realm level, clamped to at least 1, handed to FightOver.
        /// </summary>
        private static int s_lvl;
        public const float MaxSeconds = 240f;
        public static bool Active => s_key != null;
        public static bool IsRival(Character c) => c != null && s_bodies.Contains(c);

        public static string Start(Player p, string key)
        {
            // Each guard returns a message before any state changes, so a refused start leaves
            // nothing to undo.
            var c = FefRealmPlus.Campaign; if (Active) return "You're already fighting them."; if (FefBrawl.Active) return "Finish the brawl first.";
            if (!FefHire.Ready) return "They won't fight today. (companion bodies aren't available)";
            var inst = FefRealm.Find(key); if (inst == null) return "";
            var camp = inst.Details != null ? inst.Details.transform.Find("rival_camp") : null;
            Vector3 at = camp != null ? camp.position : p.transform.position + p.transform.forward * 6f;
            FefRealmPlus.Send("set|" + key + "|rival|fighting");
            s_bodies.Clear();
            var party = FefRival.Party(c);                                   // [name, class], up to 3
            for (int i = 0; i < 3 && i < party.Count; i++)
            {
                // Places the bodies at 0°, 120° and 240° on a 2.5 m circle around the camp, raised
                // 0.4 m, so up to three stand in a triangle.
                Vector3 at2 = at + Quaternion.Euler(0, i * 120f, 0) * Vector3.forward * 2.5f + Vector3.up * 0.4f;
                // Sex comes from the parity of the name's stable hash, so the same rival name
                // always gets the same body.
                var spec = new HireSpec { Name = party[i].Item1, Race = "Human", Class = party[i].Item2, Female = (Mathf.Abs(party[i].Item1.GetStableHashCode()) % 2 == 0) };
                var body = FefHire.Spawn(p, spec, at2, at2);
                if (body == null) continue;
                var netv = body.m_nview; if (netv != null && netv.IsValid()) { netv.GetZDO().Set(FefHire.ZBrawler, true); netv.GetZDO().Set(FefHire.ZOwner, 0L); }
                body.SetHealth(body.GetMaxHealth());
                var ai = body.GetComponent<MonsterAI>();
                // SetAlerted is wrapped on its own so a failure there doesn't abort the spawn
                // loop.
                if (ai != null) { ai.SetFollowTarget(null); ai.m_targetCreature = p; try { ai.SetAlerted(true); } catch { } }
                s_bodies.Add(body);
            }
            if (s_bodies.Count == 0) { FefRealmPlus.Send("set|" + key + "|rival|met"); return "They won't fight today."; }
            // Recorded only after at least one body exists, so Active never turns true for an
            // empty fight.
            s_key = key; s_started = Time.time; s_endAt = 0; s_lvl = Mathf.Max(1, inst.Realm.Level);
            FefCampaign.Log("CAMPAIGN", new[] { p.GetPlayerName() + " draws on " + FefRival.Name(c) + "." });
            return FefRival.Leader(c) + " draws steel: \"Thought you'd never ask!\" (" + s_bodies.Count + " of them; nobody dies - the last ones standing take the prize)";
        }

        /// <summary>
        /// Holds "won" or "lost" from the most recent fight; empty until one ends.
        /// </summary>
        public static string LastResult = "";
        public static void Tick()
        {
            if (s_key == null) return;
            // During the wind-down only the network owner destroys a body; the list is cleared and
            // the key dropped either way.
            if (s_endAt > 0) { if (Time.time >= s_endAt) { foreach (var b in s_bodies) if (b != null) { var v = b.m_nview; if (v != null && v.IsValid() && v.IsOwner()) v.Destroy(); } s_bodies.Clear(); s_key = null; } return; }
            // A body without a FefHireling counts as down because of the `?? true`.
            bool theirs = s_bodies.Any(b => b != null && !b.IsDead() && !(b.GetComponent<FefHireling>()?.Downed ?? true));
            // Only players standing inside this fight's realm instance count, and only if alive,
            // not unconscious and not downed.
            bool ours = Player.GetAllPlayers().Where(x => x != null && FefRealm.InstanceAt(x.transform.position)?.Key == s_key).ToList().Any(x => !x.IsDead() && !FefCond.Has(x, Cond.Unconscious) && !FifthEdDowned.IsDowned(x));
            if (theirs && ours && Time.time - s_started < MaxSeconds) return;
            // true only when every rival is down and a player still stands; a timeout or both
            // sides falling both give "lost".
            bool rivalWon = !theirs && ours; LastResult = rivalWon ? "won" : "lost";
            var lp = Player.m_localPlayer;
            string outcome = FefRival.FightOver(lp, s_key, rivalWon, s_lvl);
            lp?.Message(MessageHud.MessageType.Center, FefLoc.L(outcome));
            // Each remaining body speaks a closing line; chat failures are swallowed so the others
            // still speak.
            foreach (var b in s_bodies) if (b != null && Chat.instance != null) try { Chat.instance.SetNpcText(b.gameObject, Vector3.up * 2.2f, 15f, 6f, "", FefLoc.L(rivalWon ? "Enough! Enough. You win." : "Stay down, friend."), false); } catch { }
            s_endAt = Time.time + 6f;
        }
        public static void Soften(Character victim, HitData hit)
        {
            if (s_key == null) return;
            if (!(victim is Player lp) || hit == null || !IsRival(hit.GetAttacker())) return;
            // Example: with health 30, a 20-damage hit passes unchanged, while a 50-damage hit is
            // scaled by 29/50 = 0.58 to 29, leaving 1 health and an 8-second knockout.
            if (hit.GetTotalDamage() < lp.GetHealth() - 1f) return;
            hit.m_damage.Modify(Mathf.Max(0f, lp.GetHealth() - 1f) / Mathf.Max(0.01f, hit.GetTotalDamage()));
            FefCond.Apply(lp, Cond.Unconscious, 8f); lp.Message(MessageHud.MessageType.Center, FefLoc.L("Knocked senseless!"));
        }
    }
    /// <summary>
    /// Exceptions are swallowed so the damage call always goes on.
    /// </summary>
    [HarmonyPatch(typeof(Character), "Damage")]
    public static class FefRivalFight_Damage_Patch { [HarmonyPrefix] static void Prefix(Character __instance, HitData hit) { try { FefRivalFight.Soften(__instance, hit); } catch { } } }

    [HarmonyPatch(typeof(FefRealmBuild), "BuildDetails")]
    public static class FefRivalCamp_Build_Patch
    {
        /// <summary>
        /// __state records whether the details didn't exist yet, so the camp is built only by the
        /// call that creates them.
        /// </summary>
        [HarmonyPrefix] static void Prefix(FefRealmBuild.Instance inst, out bool __state) { __state = inst != null && inst.Details == null; }
        [HarmonyPostfix] static void Postfix(FefRealmBuild.Instance inst, bool __state)
        {
            if (!__state || inst == null || inst.Details == null || !FefRivalCamp.Wanted(inst.Key)) return;
            try { FefRivalCamp.Build(inst); } catch (Exception e) { Jotunn.Logger.LogWarning("Realm Forge: rival camp: " + e.Message); }
        }
    }
}
