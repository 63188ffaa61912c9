using HarmonyLib;
using Jotunn.Managers;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    // SOUND AND EPIC FEEDBACK PATCH
    // 1. Staff Eitr: reanimating staffs (StaffSkeleton, and any item named staff_skeleton*)
    //    draw at most 60% of your max Eitr. Drain = min(60% MaxEitr, non-zero vanilla draw).
    // 2. Spell Release: staff skeletons and conjured summons get +1% power per
    //    Spellcasting level above 10, found by scanning the local player's followers.
    //
    // Part 2: spell skip votes (the spell list loops, skipping the rest) and the rule
    // text that 6th-level spells and higher cost Eitr and can only be cast once per long rest each.
    public static class FefFeedback2
    {
        // Staff Eitr cap: 0.6 * MaxEitr.
        public const float StaffEitrShare = 0.6f;

        // Spell Release: bonus scales from skill 10. Level 60 gives +50%.
        public const float SkillRef = 10f;

        /// <summary>
        /// A null item is never a raiser. The prefab name must match exactly, while the shared name
        /// only needs to contain staff_skeleton (ordinal, case-sensitive).
        /// </summary>
        public static bool IsDeadRaiser(ItemDrop.ItemData w)
        {
            if (w == null)
                return false;
            if (w.m_dropPrefab != null && w.m_dropPrefab.name == "StaffSkeleton")
                return true;
            return w.m_shared != null && w.m_shared.m_name != null
                && w.m_shared.m_name.Contains("staff_skeleton");
        }

        /// <summary>
        /// A zero or negative draw passes through unchanged, so a free cast stays free. For
        /// example, vanilla 80 with MaxEitr 100 gives min(80, 60) = 60. A negative MaxEitr counts
        /// as 0, which caps the draw at 0.
        /// </summary>
        public static float StaffEitrFor(float vanilla, float maxEitr)
        {
            if (vanilla <= 0f)
                return vanilla;
            return Mathf.Min(vanilla, StaffEitrShare * Mathf.Max(0f, maxEitr));
        }

        public static float StaffEitr(Character c, ItemDrop.ItemData w,
            float vanilla)
        {
            Player p = c as Player;
            // Non-players, non-raiser weapons, and players without an Eitr pool keep the vanilla
            // draw.
            if (p == null || vanilla <= 0f || !IsDeadRaiser(w)
                || !FefEitrCasting.Uses(p) || FefEitrCasting.PoolMax(p) <= 0f)
                return vanilla;
            return StaffEitrFor(vanilla, p.GetMaxEitr());
        }

        public static float SummonMult(float skill)
        {
            // Skill 60 gives 1 + 50/100 = 1.5. Skill 5 gives 1, because skill below SkillRef is
            // clamped and never shrinks a summon.
            return 1f + Mathf.Max(0f, skill - SkillRef) / 100f;
        }

        // Only when Spellcasting is a registered skill (its type is not None).
        public static bool CastingActive(Player p)
        {
            return p != null && FefSpellcastingSkill.Type != Skills.SkillType.None;
        }

        public static float SummonMult(Player p)
        {
            return CastingActive(p)
                ? SummonMult(p.GetSkillLevel(FefSpellcastingSkill.Type)) : 1f;
        }

        // Scales a conjured creature's power and health by the caster's skill.
        public static void ApplyToConjured(Character c, Player p, ZDO z)
        {
            float m = SummonMult(p);
            // Below about skill 10.1 nothing is written. The power and health values multiply what
            // is already stored (default 1) rather than replacing it.
            if (m <= 1.001f)
                return;
            z.Set(FefSummons.PowerKey,
                z.GetFloat(FefSummons.PowerKey, 1f) * m);
            FefSummonUpkeep.SetHealthMult(c,
                z.GetFloat(FefSummons.HpMultKey, 1f) * m);
        }

        // Staff-raised Skeleton_Friendly (vanilla prefab name).
        public static bool IsStaffSkeleton(Character c)
        {
            if (c == null || c.IsPlayer())
                return false;
            // This is an ordinal prefix test, so instance names like "Skeleton_Friendly(Clone)"
            // still match.
            if (!c.gameObject.name.StartsWith("Skeleton_Friendly", System.StringComparison.Ordinal))
                return false;
            return true;
        }

        // Set on the owner's copy of the ZDO, so a skeleton is tuned only once.
        public static readonly int SkeletonDoneKey = "fef_sk_done".GetStableHashCode();
        public static readonly int SkeletonMultKey = "fef_sk_mult".GetStableHashCode();

        public static bool TuneSkeleton(Character c, Player p)
        {
            // Only the ZDO owner writes, so remote copies never tune the same skeleton.
            if (!IsStaffSkeleton(c) || !CastingActive(p) || c.m_nview == null
                || !c.m_nview.IsValid() || !c.m_nview.IsOwner())
                return false;
            ZDO z = c.m_nview.GetZDO();
            // The done flag guards both the multiplier and the skill raise below, so each skeleton
            // grants at most one raise.
            if (z.GetInt(SkeletonDoneKey, 0) != 0)
                return false;
            float m = SummonMult(p);
            // The multiplier goes into the vanilla random skill factor and also into
            // SkeletonMultKey.
            z.Set(ZDOVars.s_randomSkillFactor, m);
            z.Set(SkeletonMultKey, m);
            z.Set(SkeletonDoneKey, 1, false);
            p.RaiseSkill(FefSpellcastingSkill.Type, 1f);
            return true;
        }

        static float s_nextScan;

        // Every two seconds: tamed staff skeletons that follow this player
        // (by follow target or by the follow name in the ZDO) get tuned.
        public static void Scan(Player p)
        {
            // One static timer is shared by all callers, so the scan runs at most every 2 s of
            // game time.
            if (Time.time < s_nextScan || p == null)
                return;
            s_nextScan = Time.time + 2f;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (!IsStaffSkeleton(c) || c.IsDead() || !c.IsTamed())
                    continue;
                MonsterAI ai = c.GetComponent<MonsterAI>();
                bool wasTold = ai != null && ai.GetFollowTarget() == p.gameObject;
                if (!wasTold && c.m_nview != null && c.m_nview.IsValid())
                {
                    string fowner = c.m_nview.GetZDO()
                        .GetString(ZDOVars.s_follow, "");
                    // An empty stored follow name never matches, even against an empty player
                    // name.
                    wasTold = fowner.Length > 0 && fowner == p.GetPlayerName();
                }
                if (wasTold)
                    TuneSkeleton(c, p);
            }
        }

        // Minions of every player near the caster, within radius of the caster.
        public static List<Character> Minions(Player caster, float radius)
        {
            // The set removes duplicates when a minion shows up in several lists or under several
            // players.
            HashSet<Character> set = new HashSet<Character>();
            if (caster == null)
                return new List<Character>();
            // Players each find their OWN minions.
            foreach (Player p in Player.GetAllPlayers())
            {
                // A player outside the radius is skipped outright. The minions of nearby players
                // are still re-checked against the caster at the end.
                if (Vector3.Distance(p.transform.position,
                        caster.transform.position) > radius)
                    continue;
                foreach (Character c in FefSummons.Mine(p))
                    if (!FefSummons.IsHostile(c))
                        set.Add(c);
                foreach (Character c in FefPartyWindow.VanillaFollowers(p))
                    set.Add(c);
                // Hired companions.
                foreach (FefHireling h in FefHire.Mine(p))
                    if (h != null && h.Hum != null)
                        set.Add(h.Hum);
            }
            // Distance is measured from the caster, not from each minion's owner. Null and dead
            // entries are dropped here.
            return set.Where((Character c) => c != null && !c.IsDead()
                && Vector3.Distance(c.transform.position,
                        caster.transform.position) <= radius).ToList();
        }

        public static bool AnyMinionHurt(Player caster, float radius)
        {
            foreach (Character c in Minions(caster, radius))
                if (c.GetHealth() < c.GetMaxHealth() - 0.5f)
                    return true;
            return false;
        }

        public static int HealMinions(Player caster, float radius, float amount,
            Color flash, float flashSize, float flashTime)
        {
            int n = 0;
            foreach (Character c in Minions(caster, radius))
            {
                // Every minion in range is healed and flashed, including those at full health. The
                // count returned includes them.
                c.Heal(amount);
                FairySpellFx.Flash(c.GetCenterPoint(), flash, flashSize, flashTime);
                n++;
            }
            return n;
        }

        // ---- Part 2: spell ordering, skip votes, daily Eitr-spell limit ----

        // Comma list of skipped FairyAbility values, kept in the CD store.
        public const string SkipKey = "fef_skipspells";

        public static HashSet<FairyAbility> SkippedSet(Player p)
        {
            HashSet<FairyAbility> set = new HashSet<FairyAbility>();
            // The stored form is like "3,12". Entries that are not integers are dropped silently.
            string raw = CD.Get(p, SkipKey, "");
            if (string.IsNullOrEmpty(raw))
                return set;
            foreach (string part in raw.Split(','))
            {
                int v;
                if (int.TryParse(part, out v))
                    set.Add((FairyAbility)v);
            }
            return set;
        }

        public static bool Skipped(Player p, FairyAbility a)
        {
            return p != null && SkippedSet(p).Contains(a);
        }

        public static void SetSkipped(Player p, FairyAbility a, bool skip)
        {
            if (p == null)
                return;
            HashSet<FairyAbility> set = SkippedSet(p);
            if (skip)
                set.Add(a);
            else
                set.Remove(a);
            // Values are sorted as strings, so {3, 12} is stored as "12,3".
            CD.Set(p, SkipKey,
                string.Join(",", set.Select((FairyAbility x) => ((int)x).ToString())
                    .OrderBy((string x) => x).ToArray()));
        }

        // Next pick for prev/next, wrapping around the list and skipping votes.
        // Everything skipped falls back to the plain ring so the player isn't stuck.
        public static int Step(Player p, List<FairySpellDef> known, int index, int dir)
        {
            // The known list must not be empty, because the modulo by n divides by zero otherwise.
            int n = known.Count;
            HashSet<FairyAbility> skip = SkippedSet(p);
            if (skip.Count > 0)
                for (int k = 1; k <= n; k++)
                {
                    // The double modulo keeps a negative step in range. For index 0, dir -1, n 5:
                    // ((-1 % 5) + 5) % 5 = 4.
                    int j = (((index + dir * k) % n) + n) % n;
                    if (!skip.Contains(known[j].Id))
                        return j;
                }
            return (((index + dir) % n) + n) % n;
        }

        public static string EitrRuleLine()
        {
            return FefLoc.L("6th level and higher spells cost Eitr and can also be "
                + "cast only once per long rest each.");
        }
    }

    // Caps the Eitr cost of reanimating staffs.
    [HarmonyPatch(typeof(Attack), nameof(Attack.GetAttackEitr),
        new[] { typeof(Character), typeof(ItemDrop.ItemData) })]
    public static class FefFeedback2_StaffEitr_Patch
    {
        static void Postfix(Character character, ItemDrop.ItemData weapon,
            ref float __result)
        {
            // Any exception leaves the vanilla cost in place.
            try { __result = FefFeedback2.StaffEitr(character, weapon, __result); }
            catch { }
        }
    }

    // Spell Release, staff branch. Scans for the local player only.
    [HarmonyPatch(typeof(Player), nameof(Player.Update))]
    public static class FefFeedback2_Skeleton_Patch
    {
        static void Postfix(Player __instance)
        {
            // Only the local player's Update runs the scan.
            if (__instance != Player.m_localPlayer)
                return;
            try { FefFeedback2.Scan(__instance); }
            catch (System.Exception e) { Jotunn.Logger.LogWarning("Skeleton skill: " + e.Message); }
        }
    }
}
