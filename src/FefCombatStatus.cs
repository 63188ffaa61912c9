/*
 * The local player publishes its combat state as one semicolon-separated string on its ZDO: armor
 * class, reaction ready, concentration, conditions and a readied flag. Read parses that string for
 * any player and computes the same values directly for creatures. Publish runs at most once a
 * second, only during active combat and only on the owning view, and it writes only when the
 * string changed. The Harmony patches feed FefCombatPlus: pushes and staggers mark the target, and
 * the local player's melee hits on non-players are noted. FefCombatWildShape handles the Moon
 * druid's bonus-action shift and the slot-based heal, keeping the last roll in static fields.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    ///     The combat mechanics on the player, one short string instead of several ZDO pushes.
    ///     Published by the player itself at most once a second while combat is active.
    /// </summary>
    public static class FefCombatStatus
    {
        public const string ZKey = "fef_cstat";
        /// <summary>
        /// The Time.time of the next allowed publish. It is set before the ownership check, so a
        /// failed check still waits a full second.
        /// </summary>
        private static float s_next;
        /// <summary>
        /// The last string written; an identical result is not set again, which saves ZDO writes.
        /// </summary>
        private static string s_last;

        public static void Publish()
        {
            Player me = Player.m_localPlayer;
            if (me == null || !FefCombat.Active || Time.time < s_next)
            {
                return;
            }
            s_next = Time.time + 1f;
            ZNetView nv = me.m_nview;
            if (nv == null || !nv.IsValid() || !nv.IsOwner())
            {
                return;
            }
            // Stays empty when there is no traits component, no concentration, or the lookup
            // throws.
            string conc = "";
            try
            {
                FairyTraits ft = me.GetComponent<FairyTraits>();
                if (ft != null && ft.Concentrating.HasValue)
                {
                    conc = ft.Concentrating.Value.ToString();
                }
            }
            catch
            {
            }
            string conds = string.Join(",", FefCond.Active(me).Select(k => k.ToString()));
            if (FifthEdDowned.IsDowned(me))
            {
                // Downed always goes first in the list.
                conds = conds.Length > 0 ? "Downed," + conds : "Downed";
            }
            // Fields are AC;reaction;concentration;conditions;readied. Example: AC 14 with the
            // reaction ready and nothing else gives "14;1;;;0".
            string s = FefArmor.AC(me) + ";" + (FefReactions.Ready ? 1 : 0) + ";" + conc + ";" + conds + ";" + (FefCombatPlus.LocalReady ? 1 : 0);
            if (s == s_last)
            {
                return;
            }
            s_last = s;
            nv.GetZDO().Set(ZKey, s);
        }

        /// <summary>Players are read from their published string, creatures directly.</summary>
        public static void Read(Character c, out int ac, out bool react, out string conc, out string conds)
        {
            // Defaults when nothing can be parsed: AC 10, reaction available, empty texts.
            ac = 10;
            react = true;
            conc = "";
            conds = "";
            if (c is Player p)
            {
                ZDO z = p.m_nview != null && p.m_nview.IsValid() ? p.m_nview.GetZDO() : null;
                // A missing ZDO or key yields "", which splits into one field and lands in the
                // else branch.
                string[] f = (z != null ? z.GetString(ZKey, "") : "").Split(';');
                if (f.Length >= 4)
                {
                    // If the field is not a number, TryParse leaves ac at 0.
                    int.TryParse(f[0], out ac);
                    react = f[1] == "1";
                    conc = f[2];
                    conds = f[3].Replace(",", ", ");
                    // the readied token, display only
                    if (f.Length >= 5 && f[4] == "1")
                    {
                        conds = conds.Length > 0 ? conds + ", readied" : "readied";
                    }
                }
                else
                {
                    // A player who has not published shows AC 0, except the local player, whose AC
                    // is computed directly.
                    ac = p == Player.m_localPlayer ? FefArmor.AC(p) : 0;
                }
                return;
            }
            // Creatures have no published string, so their values are read live.
            ac = FifthEdCombat.ArmorClass(c);
            react = !FefCombatPlus.CreatureReactionUsed(c);
            conds = string.Join(", ", FefCond.Active(c).Select(k => k.ToString()));
        }
    }

    /// <summary>
    ///     Marks whoever a push lands on.
    /// </summary>
    [HarmonyPatch(typeof(Character), "ApplyPushback", new[] { typeof(Vector3), typeof(float) })]
    public static class FefPushMark_Patch
    {
        private static void Postfix(Character __instance, float pushForce)
        {
            // Zero or negative forces do not count as a push.
            if (pushForce > 0f)
            {
                FefCombatPlus.MarkPushed(__instance);
            }
        }
    }

    [HarmonyPatch(typeof(Character), "Stagger")]
    public static class FefStaggerMark_Patch
    {
        private static void Postfix(Character __instance)
        {
            // Every stagger marks the target, with no force check.
            FefCombatPlus.MarkPushed(__instance);
        }
    }

    /// <summary>
    ///     A melee hit the player lands is what trips a creature's Mobile. Read the swing
    ///     itself rather than looking it up somewhere, the player is the local attacker.
    /// </summary>
    [HarmonyPatch(typeof(Character), "Damage")]
    public static class FefCombatPlus_Mobile_Patch
    {
        /// <summary>
        /// 800 is Harmony's highest named priority, so this prefix runs ahead of lower-priority
        /// prefixes on Damage.
        /// </summary>
        [HarmonyPriority(800)]
        private static void Prefix(Character __instance, HitData hit)
        {
            if (!FefCombat.Active || hit == null || hit.m_ranged || __instance == null)
            {
                return;
            }
            if (!(__instance is Player))
            {
                Player me = Player.m_localPlayer;
                // Only the local player's own melee hits are recorded here; ranged hits were
                // already rejected above.
                if (me != null && hit.m_attacker == me.GetZDOID() && FefCombatPlus.IsMeleeSkill(hit.m_skill))
                {
                    FefCombatPlus.NoteMeleeAttack(__instance);
                }
            }
        }
    }

    /// <summary>
    ///     Combat Wild Shape, the bonus action change, and the heal.
    /// </summary>
    public static class FefCombatWildShape
    {
        public static int LastDice;
        public static int LastSlot;
        public static float LastHeal;

        public static bool Beast(Player p)
        {
            return p != null && PlayerClass.Get(p) == "Druid" && Subclass.Is(p, "Moon");
        }

        /// <summary>A bonus action, which leaves the Attack action open for the strike it turns into.</summary>
        public static FefTurnBudget.Cost ShiftCost(Player p)
        {
            // Anyone who is not a Moon druid pays a full action.
            return Beast(p) ? FefTurnBudget.Cost.Bonus : FefTurnBudget.Cost.Action;
        }

        public static bool Shaped(Player p)
        {
            WildShapeVisual v = p != null ? p.GetComponent<WildShapeVisual>() : null;
            return v != null && v.Active;
        }

        /// <summary>1d8 per slot level, scaled by the player's level.</summary>
        public static bool Heal(Player p)
        {
            if (!Beast(p) || !Shaped(p))
            {
                return false;
            }
            if (!FefTurnBudget.CanPay(FefTurnBudget.Cost.Bonus, "Combat Wild Shape"))
            {
                return false;
            }
            int slot;
            // The out value is the level of the slot spent; a failure or level 0 aborts before any
            // turn budget is paid.
            if (!FifthEd.TrySpendSlot(p, 1, out slot) || slot <= 0)
            {
                p.Message(MessageHud.MessageType.Center, FefLoc.L(FifthEd.UsesEitr(p) ? "Combat Wild Shape: not enough Eitr." : "Combat Wild Shape: no spell slot left."));
                return false;
            }
            int dice = 0;
            for (int i = 0; i < slot; i++)
            {
                // The int overload of Random.Range excludes its upper bound, so each roll is 1 to
                // 8, a d8.
                dice += UnityEngine.Random.Range(1, 9);
            }
            // Example: a level 2 slot rolling 3 and 6 gives dice = 9, so heal = 9*4*scale, which
            // is 36 at scale 1.
            float heal = dice * 4f * SubclassMechanics.LevelScale(p);
            p.Heal(heal, true);
            // The bonus action is charged only when a local turn budget exists and the healed
            // player is the local one.
            if (FefTurnBudget.Local != null && p == Player.m_localPlayer)
            {
                FefTurnBudget.Pay(FefTurnBudget.Cost.Bonus, "Combat Wild Shape");
            }
            // Kept so other code can report the last roll.
            LastDice = dice;
            LastSlot = slot;
            LastHeal = heal;
            p.Message(MessageHud.MessageType.TopLeft, FefLoc.L("Combat Wild Shape: a level " + slot + " slot heals " + slot + "d8 (" + dice + ")."));
            return true;
        }
    }
}
