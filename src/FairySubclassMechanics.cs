using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Transient per-subclass state for one player. Kept off FairyClassState / FairyTraits
    /// so neither of those files needs editing.
    /// </summary>
    public class FairySubclassState : MonoBehaviour
    {
        // Expiry times, not remaining durations, so the checks stay explicit at call sites.
        public float EmpoweredUntil;      // Skald inspiration window
        public float StormReadyAt;        // Tempest shock cooldown
        public float MistyEscapeReadyAt;  // Fey Misty-step cooldown

        // Fervent: each enemy is struck with the bonus once per Rage.
        public readonly HashSet<Character> ZealotHitThisRage = new HashSet<Character>();
        /// <summary>
        /// Previous-frame rage flag, used to spot the rising edge when a new Rage starts.
        /// </summary>
        private bool _wasRaging;

        private Player _p;
        private FairyClassState _cs;
        private void Awake() { _p = GetComponent<Player>(); }

        private void Update()
        {
            if (_p == null) { _p = GetComponent<Player>(); }
            Player p = _p;
            // Only the local player's component tracks rage, because the zealot set is only
            // meaningful on the client that deals the hits.
            if (p == null || p != Player.m_localPlayer) { return; }
            if (_cs == null) { _cs = p.GetComponent<FairyClassState>(); }

            bool raging = _cs != null && _cs.RageActive;
            // The set is cleared only when Rage turns on, not when it ends, so it keeps last
            // Rage's targets until the next one starts.
            if (raging && !_wasRaging) { ZealotHitThisRage.Clear(); }   // fresh Rage
            _wasRaging = raging;
        }

        /// <summary>Characters under Cutting Words, keyed to their release time.</summary>
        public readonly System.Collections.Generic.Dictionary<Character, float> SappedUntil = new System.Collections.Generic.Dictionary<Character, float>();
    }

    /// <summary>Shared helpers for subclass damage math and AoE.</summary>
    public static class SubclassMechanics
    {
        /// <summary>The +6%/level curve the caster-class spells use.</summary>
        public static float LevelScale(Player p) { return 1f + (PlayerLevel.Level(p) - 1) * 0.06f; }

        /// <summary>
        /// Every damage channel is multiplied, including chop and pickaxe, so a 1.15 factor turns a
        /// 40 slash plus 10 fire hit into 46 slash plus 11.5 fire.
        /// </summary>
        public static void ScaleAll(ref HitData.DamageTypes d, float m)
        {
            d.m_damage *= m; d.m_blunt *= m; d.m_slash *= m; d.m_pierce *= m; d.m_chop *= m;
            d.m_pickaxe *= m; d.m_fire *= m; d.m_frost *= m; d.m_lightning *= m; d.m_poison *= m; d.m_spirit *= m;
        }

        /// <summary>
        /// Only the five elemental channels change; physical damage passes through untouched.
        /// </summary>
        public static void ScaleElemental(ref HitData.DamageTypes d, float m)
        {
            d.m_fire *= m; d.m_frost *= m; d.m_lightning *= m; d.m_poison *= m; d.m_spirit *= m;
        }

        /// <summary>True for any hit that has a skill and is not elemental or blood magic.</summary>
        public static bool IsWeaponHit(HitData hit)
        {
            // A hit with no skill counts as non-weapon, so spells, traps and environmental damage
            // get no weapon bonuses.
            switch (hit.m_skill)
            {
                case Skills.SkillType.None:
                case Skills.SkillType.ElementalMagic:
                case Skills.SkillType.BloodMagic:
                    return false;
                default:
                    return true;
            }
        }

        public static FairySubclassState State(Player p)
        {
            FairySubclassState s = p.GetComponent<FairySubclassState>();
            // Adds the component on demand when it is missing, so callers never receive null.
            return s != null ? s : p.gameObject.AddComponent<FairySubclassState>();
        }

        /// <summary>
        /// Apply a spell-style typed hit to a character through <c>Character.Damage</c>, so the
        /// target's own resistance and immunity data applies.
        /// </summary>
        public static void DealDamage(Player source, Character target, HitData.DamageTypes dmg)
        {
            if (target == null || target.IsDead()) { return; }
            HitData hit = new HitData();
            hit.m_damage  = dmg;
            hit.m_point   = target.GetCenterPoint();
            // The direction runs from source to target; if both stand on the same spot the
            // normalized vector is zero.
            hit.m_dir     = (target.transform.position - source.transform.position).normalized;
            if (source.m_nview != null && source.m_nview.IsValid())
            {
                hit.m_attacker = source.m_nview.GetZDO().m_uid;  // ownership, so aggro and drops attribute correctly
            }
            // Calling Damage here re-enters the damage patch, so subclass attacker bonuses and the
            // Tempest check apply to these hits too.
            target.Damage(hit);
        }

        public static IEnumerable<Character> EnemiesNear(Vector3 pos, float radius, Character exclude)
        {
            // The list is copied first, because damage dealt while the caller iterates can kill
            // characters and change the live collection.
            foreach (Character c in Character.GetAllCharacters().ToList())
            {
                if (c == null || c == exclude || c.IsPlayer() || c.IsDead() || c.IsTamed() ||
                    c.m_faction == Character.Faction.Players) { continue; }
                // The target's own radius is added, so large creatures count once their edge is in
                // range, not only their centre.
                float reach = radius + c.GetRadius();
                if ((c.transform.position - pos).sqrMagnitude <= reach * reach) { yield return c; }
            }
        }
    }

    // ------------------------------------------------------------------------
    // Attack and defence scaling
    // ------------------------------------------------------------------------

    /// <summary>Guarantee every player carries the per-player subclass state component.</summary>
    [HarmonyPatch(typeof(Player), "Awake")]
    public static class Player_Awake_Subclass_Patch
    {
        private static void Postfix(Player __instance)
        {
            if (__instance.GetComponent<FairySubclassState>() == null)
            {
                __instance.gameObject.AddComponent<FairySubclassState>();
            }
        }
    }

    /// <summary>
    /// Outgoing and incoming damage for every subclass whose effect is a scaled hit.
    /// Prefix reads the attacker's modifier state; it does not modify or prevent anything
    /// unless a subclass wants to change the outgoing hit data here.
    /// </summary>
    [HarmonyPatch(typeof(Character), "Damage", new System.Type[] { typeof(HitData) })]
    public static class Character_Damage_Subclass_Patch
    {
        private static void Prefix(Character __instance, ref HitData hit)
        {
            try
            {
                // Any exception is logged and swallowed, so a subclass failure never blocks the
                // underlying hit.
                if (hit == null) { return; }

                // Outgoing: attacker is a player.
                Player atkPlayer = hit.GetAttacker() as Player;
                // Self-damage is excluded so a player's own hits never gain their attacker
                // bonuses.
                if (atkPlayer != null && atkPlayer != __instance)
                {
                    Attacker(atkPlayer, __instance, hit);
                }

                // Incoming: target is a player.
                Player tgtPlayer = __instance as Player;
                if (tgtPlayer != null)
                {
                    Victim(tgtPlayer, hit);
                }
            }
            catch (System.Exception e) { Jotunn.Logger.LogWarning("Subclass damage hook: " + e.Message); }
        }

        /// <summary>Fiend healing-on-kill reads the death, which only exists after the hit lands.</summary>
        private static void Postfix(Character __instance, HitData hit)
        {
            try
            {
                if (hit == null) { return; }
                Player atker = hit.GetAttacker() as Player;
                // Health is read after the original Damage has run; a hit that brings it to zero
                // or below counts as the kill.
                if (atker != null && atker == Player.m_localPlayer && !__instance.IsPlayer() &&
                    __instance.GetHealth() <= 0f && Subclass.Is(atker, "Fiend"))
                {
                    atker.Heal(10f * SubclassMechanics.LevelScale(atker), true);
                }

                // Fey - Misty Step: fires the instant a hit drops a Fey player under 30% HP.
                Player vic = __instance as Player;
                if (vic != null && vic == Player.m_localPlayer && Subclass.Is(vic, "FeyPatron") && !vic.IsDead() &&
                    vic.GetHealthPercentage() < 0.3f)
                {
                    FairySubclassState st = SubclassMechanics.State(vic);
                    // The cooldown is set before the escape runs, so a second hit within the same
                    // frame cannot fire it again.
                    if (Time.time >= st.MistyEscapeReadyAt)
                    {
                        st.MistyEscapeReadyAt = Time.time + 60f;
                        Player captured = vic;
                        var t = captured.GetComponent<FairyTraits>();
                        if (t != null) { t.SubclassMistyEscape(); }
                    }
                }
            }
            catch (System.Exception e) { Jotunn.Logger.LogWarning("Subclass damage postfix: " + e.Message); }
        }

        private static void Attacker(Player p, Character target, HitData hit)
        {
            string sub = Subclass.Get(p);
            if (sub == null) { return; }
            FairyClassState cs = p.GetComponent<FairyClassState>();
            FairySubclassState st = SubclassMechanics.State(p);
            bool weaponHit = SubclassMechanics.IsWeaponHit(hit);
            float lv = SubclassMechanics.LevelScale(p);

            switch (sub)
            {
                case "Berserker":
                    // Several bonuses multiply in sequence; Skald, when empowered and at level 6
                    // or above, deals 1.20 times 1.10, or 1.32 times base damage.
                    if (cs != null && cs.RageActive) { SubclassMechanics.ScaleAll(ref hit.m_damage, 1.15f); }
                    break;

                case "Fervent":
                    // Zealot: bonus spirit damage on the first hit per Rage per target.
                    if (cs != null && cs.RageActive && st.ZealotHitThisRage.Add(target)) { hit.m_damage.m_spirit += 8f * lv; }
                    break;

                case "Skald":
                    if (Time.time < st.EmpoweredUntil) { SubclassMechanics.ScaleAll(ref hit.m_damage, 1.20f); }
                    if (weaponHit && PlayerLevel.Level(p) >= 6) { SubclassMechanics.ScaleAll(ref hit.m_damage, 1.10f); }
                    break;

                case "Moon":
                    WildShapeVisual ws = p.GetComponent<WildShapeVisual>();
                    if (ws != null && ws.Active) { SubclassMechanics.ScaleAll(ref hit.m_damage, 1.20f); }
                    break;

                case "OpenHand":
                    // Quivering Palm (proxy): unarmed strikes add extra push.
                    if (hit.m_skill == Skills.SkillType.Unarmed) { hit.m_pushForce += 30f; }
                    break;

                case "Devotion":
                    if (weaponHit)
                    {
                        SubclassMechanics.ScaleAll(ref hit.m_damage, 1.10f);
                        hit.m_damage.m_spirit += 4f;
                    }
                    break;

                case "Vengeance":
                    if (target.IsBoss() || target.GetHealthPercentage() < 0.5f)
                    {
                        SubclassMechanics.ScaleAll(ref hit.m_damage, 1.25f);
                    }
                    break;

                case "Hunter":
                    // The 0.999 cutoff treats a target as unhurt despite float rounding; Hunter
                    // bonuses wounded targets and NightWarden takes exactly the complement.
                    if (target.GetHealthPercentage() < 0.999f) { hit.m_damage.m_pierce += 8f * lv; }
                    break;

                case "NightWarden":
                    if (target.GetHealthPercentage() >= 0.999f) { SubclassMechanics.ScaleAll(ref hit.m_damage, 1.5f); }
                    break;

                case "Assassin":
                    BaseAI ai = target.GetBaseAI();
                    // Targets without an AI, such as static objects, never get the unaware bonus.
                    if (ai != null && !ai.IsAlerted()) { SubclassMechanics.ScaleAll(ref hit.m_damage, 1.6f); }
                    break;

                case "ForgeWarden":
                    // Forge's Blessing: weapon hits gain 15% plus +5 lightning.
                    if (weaponHit) { SubclassMechanics.ScaleAll(ref hit.m_damage, 1.15f); hit.m_damage.m_lightning += 5f; }
                    break;
            }
        }

        private static void Victim(Player p, HitData hit)
        {
            // Cutting Words sap: the afflicted attacker strikes at -30% for the duration.
            Character attk = hit.GetAttacker();
            // The sap is checked before the subclass switch, so it also lowers damage taken by
            // players without a subclass.
            if (attk != null && !attk.IsPlayer() && SubclassHooks.IsSapped(attk))
            {
                SubclassMechanics.ScaleAll(ref hit.m_damage, 0.70f);
            }

            string sub = Subclass.Get(p);
            if (sub == null) { return; }
            FairyClassState cs = p.GetComponent<FairyClassState>();

            switch (sub)
            {
                case "BearSpirit":
                    if (cs != null && cs.RageActive) { SubclassMechanics.ScaleElemental(ref hit.m_damage, 0.50f); }
                    break;

                case "Ancients":
                    SubclassMechanics.ScaleElemental(ref hit.m_damage, 0.75f);
                    break;

                case "Moon":
                    WildShapeVisual ws = p.GetComponent<WildShapeVisual>();
                    if (ws != null && ws.Active) { SubclassMechanics.ScaleAll(ref hit.m_damage, 0.70f); }
                    break;

                case "Tempest":
                    // Attackers within 5m take a lightning jolt, at most once every 2 seconds.
                    FairySubclassState st = SubclassMechanics.State(p);
                    // The lightning jolt goes back through Damage with this player as attacker, so
                    // the player's outgoing bonuses can change it too.
                    if (attk != null && !attk.IsPlayer() && Time.time >= st.StormReadyAt &&
                        Vector3.Distance(attk.transform.position, p.transform.position) <= 5f)
                    {
                        st.StormReadyAt = Time.time + 2f;
                        SubclassMechanics.DealDamage(p, attk, new HitData.DamageTypes { m_lightning = 12f * SubclassMechanics.LevelScale(p) });
                    }
                    break;
            }
        }
    }

    /// <summary>Cutting Words sap tracking and the before/after snapshot used by the class-state hooks.</summary>
    public static class SubclassHooks
    {
        private static readonly Dictionary<Character, float> s_sapped = new Dictionary<Character, float>();

        public struct Snapshot
        {
            public float Eitr;
            public bool Flag;
        }

        public static bool IsSapped(Character c)
        {
            float until;
            return c != null && s_sapped.TryGetValue(c, out until) && Time.time < until;
        }

        public static void Sap(Character c, float seconds)
        {
            if (c == null) { return; }
            s_sapped[c] = Time.time + seconds;
            // Expired or destroyed entries are only pruned once the table grows past 64, which
            // keeps the cost of each sap low.
            if (s_sapped.Count > 64)
            {
                // The unity null check catches characters destroyed while still keyed in the
                // table.
                List<Character> stale = s_sapped.Where(kv => kv.Key == null || Time.time >= kv.Value)
                                                .Select(kv => kv.Key)
                                                .ToList();
                foreach (Character gone in stale) { s_sapped.Remove(gone); }
            }
        }
    }

    /// <summary>Bardic Inspiration: Lore saps nearby foes, Skald empowers the caster's hits.</summary>
    [HarmonyPatch(typeof(FairyClassState), "CastBardicInspiration")]
    public static class ClassState_Bardic_Subclass_Patch
    {
        /// <summary>
        /// The private spent flag is read by name; if that field is renamed the patch fails when it
        /// is created.
        /// </summary>
        private static readonly AccessTools.FieldRef<FairyClassState, bool> Spent =
            AccessTools.FieldRefAccess<FairyClassState, bool>("_bardicSpent");

        private static void Prefix(FairyClassState __instance, out SubclassHooks.Snapshot __state)
        {
            Player p = __instance.GetComponent<Player>();
            __state = new SubclassHooks.Snapshot { Eitr = p != null ? p.GetEitr() : 0f, Flag = Spent(__instance) };
        }

        private static void Postfix(FairyClassState __instance, SubclassHooks.Snapshot __state)
        {
            Player p = __instance.GetComponent<Player>();
            if (p == null) { return; }
            // A cast is detected either by the spent flag flipping or by Eitr dropping more than
            // 0.01, so a call that fails leaves no effect behind.
            bool cast = (!__state.Flag && Spent(__instance)) || p.GetEitr() < __state.Eitr - 0.01f;
            if (!cast) { return; }

            string sub = Subclass.Get(p);
            if (sub == "Lore")
            {
                int sapped = 0;
                foreach (Character c in SubclassMechanics.EnemiesNear(p.transform.position, 10f, p))
                {
                    SubclassHooks.Sap(c, 10f);
                    sapped++;
                }
                if (sapped > 0)
                {
                    p.Message(MessageHud.MessageType.TopLeft,
                        FefLoc.L("Cutting Words saps " + sapped + " foe" + (sapped == 1 ? "" : "s") + "."), 0, null, false);
                }
            }
            else if (sub == "Skald")
            {
                SubclassMechanics.State(p).EmpoweredUntil = Time.time + 15f;
                p.Message(MessageHud.MessageType.TopLeft, FefLoc.L("Combat Inspiration!"), 0, null, false);
            }
        }
    }

    /// <summary>Light: a cast heal pulse also sears nearby foes with fire.</summary>
    [HarmonyPatch(typeof(FairyClassState), "CastHealPulse")]
    public static class ClassState_HealPulse_Subclass_Patch
    {
        private static readonly AccessTools.FieldRef<FairyClassState, bool> Spent =
            AccessTools.FieldRefAccess<FairyClassState, bool>("_healPulseSpent");

        private static void Prefix(FairyClassState __instance, out SubclassHooks.Snapshot __state)
        {
            Player p = __instance.GetComponent<Player>();
            __state = new SubclassHooks.Snapshot { Eitr = p != null ? p.GetEitr() : 0f, Flag = Spent(__instance) };
        }

        private static void Postfix(FairyClassState __instance, SubclassHooks.Snapshot __state)
        {
            Player p = __instance.GetComponent<Player>();
            if (p == null || !Subclass.Is(p, "Light")) { return; }
            bool cast = (!__state.Flag && Spent(__instance)) || p.GetEitr() < __state.Eitr - 0.01f;
            if (!cast) { return; }

            // Snapshot the list before dealing damage, since the fire hits can kill and change the
            // set of enemies.
            foreach (Character c in SubclassMechanics.EnemiesNear(p.transform.position, 10f, p).ToList())
            {
                SubclassMechanics.DealDamage(p, c, new HitData.DamageTypes { m_fire = 25f * SubclassMechanics.LevelScale(p) });
            }
            FairySpellFx.Nova(p.transform.position + Vector3.up, new Color(1f, 0.85f, 0.3f), 10f);
        }
    }

    /// <summary>Abjuration: a freshly raised Arcane Ward starts at double strength.</summary>
    [HarmonyPatch(typeof(FairyClassState), "ActivateArcaneWard")]
    public static class ClassState_Ward_Subclass_Patch
    {
        private static void Prefix(FairyClassState __instance, out float __state)
        {
            __state = __instance.WardPoints;
        }

        private static void Postfix(FairyClassState __instance, float __state)
        {
            Player p = __instance.GetComponent<Player>();
            if (p == null || !Subclass.Is(p, "Abjuration")) { return; }
            // Only a ward that went from empty to raised is doubled; refreshing a ward that is
            // already up keeps its value.
            if (__state <= 0f && __instance.WardPoints > 0f)
            {
                Traverse.Create(__instance).Property("WardPoints").SetValue(__instance.WardPoints * 2f);
            }
        }
    }

    // ------------------------------------------------------------------------
    // Heals received and given
    // ------------------------------------------------------------------------

    /// <summary>Scales positive Heal() calls while a caster heal spell is executing under a subclass.</summary>
    [HarmonyPatch(typeof(Character), "Heal")]
    public static class Character_Heal_Subclass_Patch
    {
        private static void Prefix(Character __instance, ref float __0, bool __1)
        {
            // Only positive heals that show a number, made inside a heal-scope caster method, get
            // scaled.
            if (!__1 || __0 <= 0f || FairySubclassHealScope.Depth <= 0) { return; }
            Player caster = FairySubclassHealScope.Caster;
            if (caster == null) { return; }
            string sub = Subclass.Get(caster);
            if (sub == "Life" || sub == "Alchemist")
            {
                __0 *= 1.5f;
            }
            else if (sub == "OpenHand" && FairySubclassHealScope.FromHandOfHealing)
            {
                __0 *= 1.5f;
            }
        }
    }

    /// <summary>
    /// Establishes caster context around known single/self/AoE heal entry points without
    /// patching Heal as a whole or changing any existing heal method.
    /// </summary>
    [HarmonyPatch]
    public static class HealScope_Patches
    {
        static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            string[] classStatePulses = { "CastHealPulse", "CastBardicInspiration", "CastHandOfHealing", "CastLayOnHands", "CastSecondWind" };
            foreach (string name in classStatePulses)
            {
                var m = AccessTools.Method(typeof(FairyClassState), name);
                // Methods that are missing are skipped, so only the heal entry points that exist
                // are patched.
                if (m != (System.Reflection.MethodInfo)null) { yield return m; }
            }
            string[] healWord = { "CastCureWounds", "CastHealingWord", "CastMassHealingWord", "CastMassCureWounds", "CastHealSpell" };
            foreach (string name in healWord)
            {
                var m = AccessTools.Method(typeof(FairyTraits), name);
                if (m != (System.Reflection.MethodInfo)null) { yield return m; }
            }
        }

        private static void Prefix(MonoBehaviour __instance, System.Reflection.MethodBase __originalMethod)
        {
            FairySubclassHealScope.Depth++;
            // Nested scopes overwrite Caster; the innermost caller wins until the depth returns to
            // zero.
            FairySubclassHealScope.Caster = __instance != null ? __instance.GetComponent<Player>() : null;
            FairySubclassHealScope.FromHandOfHealing = __originalMethod != null && __originalMethod.Name == "CastHandOfHealing";
        }

        /// <summary>
        /// A finalizer runs even when the method throws, so the depth cannot leak and scale
        /// unrelated heals later on.
        /// </summary>
        private static void Finalizer()
        {
            FairySubclassHealScope.Depth = System.Math.Max(0, FairySubclassHealScope.Depth - 1);
            if (FairySubclassHealScope.Depth == 0)
            {
                FairySubclassHealScope.Caster = null;
                FairySubclassHealScope.FromHandOfHealing = false;
            }
        }
    }

    // ------------------------------------------------------------------------
    // Casting (stamina, Eitr)
    // ------------------------------------------------------------------------

    /// <summary>Eitr discount and wild surges applied as part of the shared spell spend.</summary>
    [HarmonyPatch(typeof(FairyTraits), "TrySpend")]
    public static class FairyTraits_TrySpend_Subclass_Patch
    {
        private static void Prefix(FairyTraits __instance, ref float eitrCost)
        {
            Player p = __instance.GetComponent<Player>();
            if (p == null) { return; }

            if (Subclass.Is(p, "Land")) { eitrCost *= 0.7f; }   // Circle of the Land: -30%

        }

        private static void Postfix(FairyTraits __instance, bool __result, FairyAbility ability)
        {
            if (!__result) { return; }
            // Resolving through FairyTraits reaches the same GameObject; the surge runs only after
            // a spend that succeeded.
            Player p = __instance.GetComponent<FairyTraits>().GetComponent<Player>();
            if (p == null) { return; }

            if (Subclass.Is(p, "ChaosSorcery")) { WildMagic.MaybeSurge(p, ability); }
        }
    }

    /// <summary>
    /// Spell damage done through the race's projectile pipeline: Evocation / Siegesmith bonus,
    /// Draconic L6 fire.
    /// </summary>
    [HarmonyPatch(typeof(FairySpellProjectile), "Spawn")]
    public static class FairySpellProjectile_Spawn_Subclass_Patch
    {

        private static void Prefix(ref HitData.DamageTypes damage, Character attacker)
        {
            Player p = attacker as Player;
            if (p == null) { return; }
            string sub = Subclass.Get(p);
            if (sub == "Evocation" || sub == "Siegesmith") { SubclassMechanics.ScaleAll(ref damage, 1.25f); }
            else if (sub == "Draconic" && PlayerLevel.Level(p) >= 6) { damage.m_fire *= 1.25f; }
        }
    }

    /// <summary>Stamina discounts for Thief and for a raging Berserker.</summary>
    [HarmonyPatch(typeof(Player), "UseStamina")]
    public static class Player_UseStamina_Subclass_Patch
    {
        private static void Prefix(Player __instance, ref float v)
        {
            // Zero or negative stamina changes pass through, so discounts never act on refunds.
            if (v <= 0f) { return; }
            string sub = Subclass.Get(__instance);
            if (sub == "Thief") { v *= 0.85f; }
            else if (sub == "Berserker")
            {
                FairyClassState cs = __instance.GetComponent<FairyClassState>();
                if (cs != null && cs.RageActive) { v *= 0.8f; }
            }
        }
    }

    /// <summary>Draconic scales maximum HP with level.</summary>
    [HarmonyPatch(typeof(Player), "GetTotalFoodValue")]
    public static class Character_MaxHealth_Subclass_Patch
    {
        /// <summary>
        /// Adding 2 per level: a level 10 Draconic gains 20 max HP on top of food.
        /// </summary>
        private static void Postfix(Player __instance, ref float hp)
        {
            if (__instance == null) { return; }
            if (Subclass.Is(__instance, "Draconic")) { hp += 2f * PlayerLevel.Level(__instance); }
        }
    }

    /// <summary>Chaos Sorcery: passes each successfully cast spell on to the wild surge handling.</summary>
    public static class WildMagic
    {
        public static void MaybeSurge(Player p, FairyAbility spell)
        {
            FefWildSurge.AfterSpell(p, spell);
        }
    }
}
