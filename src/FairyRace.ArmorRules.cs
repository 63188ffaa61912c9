/*
 * Turns each hit on the local player into a D&D-style attack roll. A Harmony prefix on
 * Character.RPC_Damage first applies resistances and spell hooks, then sends creature hits to
 * MonsterAttack. MonsterAttack nets the advantage sources and takes the player's AC from AC, which
 * uses Kind and ItemAcBonus. It rolls d20 plus MonsterAttackBonus and scales the hit's damage for
 * a critical or a glancing blow, storing the summary in the shared static LastLine. Until Init
 * binds the config entries, rolls stay on with built-in multipliers; a Player.Awake postfix
 * attaches HUD components, and FefChoice loosely matches config values.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace {
    // ---------------- internals & optional armor -------------------------------------------------------------
    public static class FefArmor {
        public enum ArmorKind { None, Light, Medium, Heavy }
        /// <summary>
        /// Null until Init runs; MonsterAttack treats a null entry as switched on.
        /// </summary>
        public static ConfigEntry<bool> MonsterAttackRolls;
        /// <summary>
        /// Both stay null before Init, when MonsterAttack falls back to 0.6 for a glance and 1.5
        /// for a critical.
        /// </summary>
        public static ConfigEntry<float> GlancingDamage, MonsterCritMultiplier;
        /// <summary>
        /// Every MonsterAttack overwrites this, so it holds only the most recent roll from any
        /// attacker.
        /// </summary>
        public static string LastLine;

        public static void Init(ConfigFile cfg) {
            MonsterAttackRolls  = cfg.Bind("2 House Rules", "MonsterAttackRolls", true, FairyRacePlugin.AdminOnly("Creatures roll d20 + attack bonus against your armor class (shown on the sheet). A miss is a glancing blow, a natural 20 a critical hit."));
            GlancingDamage      = cfg.Bind("2 House Rules", "MonsterGlancingDamage", 0.6f, FairyRacePlugin.AdminOnly("Share of a creature's damage that still lands when its attack roll misses you."));
            MonsterCritMultiplier = cfg.Bind("2 House Rules", "MonsterCritMultiplier", 1.5f, FairyRacePlugin.AdminOnly("Damage multiplier when a creature rolls a natural 20 against you."));
        }

        /// <summary>
        /// Picks the heaviest equipped chest, legs or helmet piece with armor above zero, by
        /// effective weight. For example, weight 8 gives Medium, 12 gives Heavy and 5.9 gives
        /// Light.
        /// </summary>
        public static ArmorKind Kind(Player p) {
            Inventory inv = p.GetInventory();
            if (inv == null) return ArmorKind.None;
            // The -1 sentinel means no piece counted, while a counted piece of weight 0 still
            // yields Light.
            float bestWeight = -1f;
            foreach (var item in inv.GetAllItems()) {
                if (!item.m_equipped) continue;
                var t = item.m_shared.m_itemType;
                // only chest, legs and helmet pieces that carry armor count; the heaviest one decides
                if (t != ItemDrop.ItemData.ItemType.Chest && t != ItemDrop.ItemData.ItemType.Legs && t != ItemDrop.ItemData.ItemType.Helmet) continue;
                if (item.m_shared.m_armor <= 0f) continue;
                float w = FefDeepNorthGear.EffectiveWeight(item);
                // A negative effective weight leaves the piece out entirely, as if it carried no
                // armor.
                if (w < 0f) continue;
                bestWeight = Mathf.Max(bestWeight, w);
            }
            if (bestWeight < 0f) return ArmorKind.None;
            if (bestWeight >= 12f) return ArmorKind.Heavy;
            if (bestWeight >= 6f) return ArmorKind.Medium;
            return ArmorKind.Light;
        }

        // Bonus from equipped magic items: rings / cloaks of protection, bracers of defense, and the best
        // active armor and shield enchantments
        public static int ItemAcBonus(Player p) {
            // Rings and cloaks add 1 each and stack with each other and with bracers. For example,
            // ring + cloak + bracers + armor enchantments +1 and +2 + shield +1 gives 1+1+2+2+1 =
            // 7.
            int bonus = 0;
            foreach (var it in FefSrdItems.Active(p))
                if (it.Id == "RingProtection" || it.Id == "CloakProtection") bonus += 1;
                else if (it.Id == "BracersDefense") bonus += 2;
            int ench = 0, shield = 0;
            Inventory inv = p.GetInventory();
            if (inv != null) foreach (var item in inv.GetAllItems()) {
                if (!item.m_equipped) continue;
                var e = FefAttune.Active(item);
                if (e == null) continue;
                if (e.Target == EnchTarget.Armor) ench = Mathf.Max(ench, e.Plus);
                else if (e.Target == EnchTarget.Shield) shield = Mathf.Max(shield, e.Plus);
            }
            return bonus + ench + shield;
        }

        // Shield state of another player: locally read the equipped item, remotely the synced bool
        public static bool HasShieldRemote(Player p) {
            // Falls back to false when the player's net view is invalid or has no ZDO, so a remote
            // shield is only as current as its synced fef_shield bool.
            if (p == null) return false;
            if (p == Player.m_localPlayer) return HasShield(p);
            ZNetView nv = p.m_nview;
            ZDO zdo = (nv != null && nv.IsValid()) ? nv.GetZDO() : null;
            return zdo != null && zdo.GetBool("fef_shield");
        }

        public static bool HasShield(Player p) {
            // Reads only the left-hand item's type and has no null check, so callers pass a live
            // player.
            ItemDrop.ItemData left = p.m_leftItem;
            return left != null && left.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield;
        }

        // AC in the D&D 5e manner, Valheim body armor adding a worn-gear bonus on top:
        //   armor    = 10 + gear + DEX, medium armor caps the DEX bonus at +2, heavy takes none (+1 Defense style)
        //   unarmored= the best of 10 + DEX, Mage Armor 13 + DEX, Barbarian DEX + CON, Monk without a shield DEX + WIS,
        //              racial natural armor - plus gear
        //   + shield, Shield spell, Shield of Faith, Haste, magic items; Barkskin sets a floor
        public static int AC(Player p, List<string> why = null) {
            // A null player gets the bare base of 10 with nothing in the why list.
            if (p == null) return 10;
            int dex = FifthEd.Mod(p, Abil.DEX);
            ArmorKind armor = Kind(p);
            string cls = PlayerClass.Get(p);
            int level = PlayerLevel.Level(p);

            float playerArmor = 0f;
            // If GetBodyArmor throws, body armor counts as 0 and the worn-gear bonus is 0.
            try { playerArmor = p.GetBodyArmor(); } catch {}
            // worn gear bonus: 0.75 * sqrt(body armor), rounded, at most +10
            int gearMax = Mathf.Clamp(Mathf.RoundToInt(Mathf.Sqrt(Mathf.Max(0f, playerArmor)) * 0.75f), 0, 10);

            int ac;
            var fxE = p.GetComponent<FairyTraits>();
            // The unarmored candidates replace the base only on a strict greater-than, so on a tie
            // the earlier label and value stay.
            if (armor == ArmorKind.None) {
                int unarmored = 10 + dex;
                string desc = "unarmored";
                // Mage Armor stands 13 + DEX when no armor is worn, whatever the class or race
                if (fxE != null && fxE.MageArmorActive && 13 + dex > unarmored) { unarmored = 13 + dex; desc = "Mage Armor"; }
                if (cls == "Barbarian") {
                    int cand = 10 + dex + FifthEd.Mod(p, Abil.CON);
                    if (cand > unarmored) { unarmored = cand; desc = "Unarmored Defense (DEX + CON)"; }
                }
                if (cls == "Monk" && !HasShield(p)) {
                    int cand = 10 + dex + FifthEd.Mod(p, Abil.WIS);
                    if (cand > unarmored) { unarmored = cand; desc = "Unarmored Defense (DEX + WIS)"; }
                }
                // racial natural armor stands in when better
                if (FefRaceTraits.NaturalArmor(p) > unarmored) { unarmored = FefRaceTraits.NaturalArmor(p); desc = "natural armor"; }
                ac = unarmored + gearMax;
                if (why != null) { why.Add(desc + " " + unarmored); if (gearMax > 0) why.Add("worn gear +" + gearMax); }
                // The racial floor is compared after worn gear is added and can only raise the AC.
                int natFloor = FefRaceBody.ApplyNaturalArmorFloor(Race.Get(p), ac, false);
                if (natFloor > ac) { ac = natFloor; if (why != null) why.Add("natural armor: at least " + natFloor); }
            } else {
                // Medium armor keeps a negative DEX (DEX -1 stays -1) but caps a positive one at
                // +2. Light armor takes DEX in full, and heavy armor ignores it.
                int dexCap = armor == ArmorKind.Medium ? Mathf.Min(2, dex) : (armor == ArmorKind.Light ? dex : 0);
                ac = 10 + gearMax + dexCap;
                if (why != null) { why.Add(armor.ToString().ToLowerInvariant() + " armor " + (10 + gearMax)); if (dexCap != 0) why.Add("DEX " + FifthEd.Signed(dexCap)); }
                // The Defense fighting style only applies in this armored branch.
                if (FefClassFeatures.FightingStyle(p) == "Defense") { ac += 1; if (why != null) why.Add("Defense style +1"); }
            }
            if (HasShield(p))       { ac += 2;  if (why != null) why.Add("shield +2"); }
            if (fxE != null && fxE.ShieldActive) { ac += 5; if (why != null) why.Add("Shield spell +5"); }
            if (FefSpellData.ShieldOfFaithOn(p)) { ac += 2; if (why != null) why.Add("Shield of Faith +2"); }
            if (FefSpellData.HasteOn(p))         { ac += 2; if (why != null) why.Add("Haste +2"); }
            int md = FefSubclassLadder.AcBonus(p);   // Multiattack Defense: +4 for 6 s after a creature hits you
            if (md > 0) { ac += md; if (why != null) why.Add("Multiattack Defense +" + md); }
            int arc = FefSubclassLadder.ArcaneAc(p);   // Fortified Position +2, Elixir of Resilience +1
            if (arc > 0) { ac += arc; if (why != null) why.Add("Fortified Position / Elixir of Resilience +" + arc); }

            int magic = ItemAcBonus(p);
            if (magic != 0) { ac += magic; if (why != null) why.Add("magic items " + FifthEd.Signed(magic)); }

            // Barkskin is checked after every bonus, so with AC 14 and a floor of 16 the result is
            // 16.
            int floor = FefSpellData.AcFloor(p);   // Barkskin: the AC can't be lower than this
            if (floor > ac) { ac = floor; if (why != null) why.Add("Barkskin: at least " + floor); }

            // The why lines are not adjusted when this 5–30 clamp changes the total.
            return Mathf.Clamp(ac, 5, 30);
        }

        // attack bonus for a creature swing = proficiency + best of Str/Dex mod + level/boss up-scaling
        public static int MonsterAttackBonus(Character c) {
            // An unknown creature gets a flat +3. Otherwise, for example, Prof 2 and the larger of
            // the first two Mods at 3, as a level 3 boss, gives 2+3+2+2 = 9.
            FefProfile prof = FefCreatures.Of(c);
            if (prof == null) return 3;
            int bonus = prof.Prof + Mathf.Max(prof.Mods[0], prof.Mods[1]);
            if (c.IsBoss()) bonus += 2;
            int level = c.GetLevel();
            if (level > 1) bonus += (level - 1);
            return bonus;
        }

        // surrounded rule: a ranged attacker with a foe in reach has disadvantage. Living players and
        // standing hirelings count.
        public static bool FoeAdjacent(Character attacker) {
            if (attacker == null) return false;
            Vector3 ap = attacker.transform.position;
            // Radius 0.5 gives reach 2, so anyone closer than 2.5 m counts. The targeted player is
            // included in GetAllPlayers, so a ranged attacker close to its own target counts too.
            float reach = 1.5f + attacker.GetRadius();
            foreach (Player pl in Player.GetAllPlayers())
                if (pl != null && !pl.IsDead() && (pl.transform.position - ap).sqrMagnitude < (reach + 0.5f) * (reach + 0.5f)) return true;
            foreach (var h in FefHireling.All)
                if (h != null && h.Hum != null && !h.Downed && !h.IsBrawler && (h.transform.position - ap).sqrMagnitude < (reach + 0.5f) * (reach + 0.5f)) return true;
            return false;
        }

        // roll the creature's attack against the player's AC; adjust the hit's damage (miss -> glance,
        // nat 20 -> crit); the summary line is kept for the status sheet. Advantage / disadvantage come from
        // conditions on either side, high ground, cover and reactions.
        public static void MonsterAttack(Player p, Character attacker, HitData hit) {
            if (MonsterAttackRolls != null && !MonsterAttackRolls.Value) return;
            // Only the sign of this net count reaches the roll, so two sources for and one against
            // still roll with advantage.
            int adv = 0;
            List<string> why = new List<string>();
            // Local helpers that change the count and record a reason only when their condition
            // holds.
            void A(bool on, string r) { if (on) { adv++; why.Add(r); } }
            void D(bool on, string r) { if (on) { adv--; why.Add(r); } }
            // Being prone gives melee attackers advantage, while the matching line further down
            // gives ranged attackers disadvantage instead.
            A(FefCond.Has(p, Cond.Prone) && !hit.m_ranged, "you're prone");
            A(FefCond.Has(p, Cond.Restrained) || FefCond.Has(p, Cond.Grappled), "you're held");
            A(FefCond.Has(p, Cond.Blinded), "you're blinded"); A(FefCond.Incapacitated(p), "you're helpless");
            A(FefClassFeatures.RecklessDrawback(p), "reckless");
            D(FefCond.Has(p, Cond.Invisible), "you're invisible");
            D(FefCond.Has(attacker, Cond.Blinded), "blinded"); D(FefCond.Has(attacker, Cond.Frightened), "frightened");
            D(FefCond.Has(attacker, Cond.Poisoned), "poisoned"); D(FefCond.Has(attacker, Cond.Prone), "prone");
            D(FefCond.Has(attacker, Cond.Restrained), "restrained"); D(FefReactions.ProtectionFor(p, attacker), "Protection style");
            D(FefSidekick.Guards(p), "a defender sidekick beside you");
            D(FefUnderwater.MonsterHampered(attacker), "underwater");
            D(FefClassFeatures.Dodging(p), "you're dodging");
            D(FefCond.Has(p, Cond.Prone) && hit.m_ranged, "you're prone (ranged)");
            D(FefSpellHooks.ProtectedFrom(p, attacker), "protection from evil and good");
            // High ground means the attacker stands more than 2.5 m above the player, for ranged
            // hits only.
            A(hit.m_ranged && attacker.transform.position.y > p.transform.position.y + 2.5f, "high ground");
            D(hit.m_ranged && FoeAdjacent(attacker), "shooting with a foe in reach");
            // Only a negative result adds disadvantage, and a positive one is ignored.
            if (FefSubclasses120.DefenseAdvantage(p, attacker) < 0) { adv--; why.Add("entropic ward"); }

            int ac = AC(p);
            // Cover is added to this roll's AC only, so the AC in LastLine includes it.
            int cv = FefCover.ForHit(attacker.GetEyePoint(), p, hit);
            if (cv > 0) { ac += cv; why.Add(FefCover.LastText); }
            int atk = MonsterAttackBonus(attacker);
            // Range with int bounds excludes the upper bound, so bane subtracts 1 to 4, rolled
            // fresh for each attack.
            if (FefVisuals.HasMark(attacker, "baned")) { int down = UnityEngine.Random.Range(1, 5); atk -= down; why.Add("bane -" + down); }
            // Elusive clears the count only when it is net positive, which also hides the second
            // die in LastLine.
            if (adv > 0 && FefClassFeatures20.Elusive(p)) { adv = 0; why.Add("elusive"); }   // nothing has advantage against you
            int d20 = FifthEdCombat.RollD20(Math.Sign(adv), out int notPicked);
            int total = d20 + atk;
            // The Shield reaction is only tried when the roll hits by less than 5, and it turns
            // that hit into a miss. For example, AC 15 and a total of 17 becomes AC 20, a glance;
            // Parrying Blade then checks against the possibly raised AC.
            if (d20 != 20 && total >= ac && total < ac + 5 && FefReactions.TryShield(p, attacker)) ac += 5;
            int prof = FifthEd.ProficiencyBonus(p);
            if (d20 != 20 && total >= ac && total < ac + prof && FefReactions.TryParryingBlade(p, hit)) { ac += prof; why.Add("parried"); }

            string who = FefCreatures.Of(attacker)?.Name ?? "Creature";
            // Built after the reactions, so the AC shown is the final one the roll is judged
            // against.
            LastLine = who + " attacks: d20 " + d20 + (adv != 0 ? "/" + notPicked : "") + FifthEd.Signed(atk) + " = " + total + " vs AC " + ac + (why.Count > 0 ? " (" + string.Join(", ", why) + ")" : "");
            Vector3 above = p.GetTopPoint() + Vector3.up * 0.2f;   // just above the player
            // a melee attack against a paralyzed or unconscious defender is a critical hit
            bool senseless = (FefCond.Has(p, Cond.Paralyzed) || FefCond.Has(p, Cond.Unconscious)) && !hit.m_ranged;
            if (d20 == 20 || senseless) {
                hit.m_damage.Modify(MonsterCritMultiplier != null ? MonsterCritMultiplier.Value : 1.5f);
                // Injuries are rolled only on the local player's own machine.
                if (FefInjuries.On && p == Player.m_localPlayer) FefInjuries.Roll(p, "a critical hit");
                if (DamageText.instance != null) DamageText.instance.ShowText(DamageText.TextType.Weak, above, "Critical hit!", true);
                FefDiceLog.Add(LastLine + " - critical hit");
                FefCombatLog.MonsterRollLine(p, LastLine + " - critical hit");
            } else if (d20 == 1 || total < ac) {
                hit.m_damage.Modify(GlancingDamage != null ? GlancingDamage.Value : 0.6f);
                if (DamageText.instance != null) DamageText.instance.ShowText(DamageText.TextType.Resistant, above, d20 == 1 ? "Miss (natural 1)" : "Glancing (" + total + " vs AC " + ac + ")", true);
                FefDiceLog.Add(LastLine + " - miss (glancing)");
                FefCombatLog.MonsterRollLine(p, LastLine + " - miss (glancing)");
                // Miss reactions run only in this glancing branch.
                FefReactions.OnMissedBy(p, attacker, hit);
            } else { FefDiceLog.Add(LastLine + " - hit"); FefCombatLog.MonsterRollLine(p, LastLine + " - hit"); }
        }
    }

    // every hit on the local player: resistances and spell hooks first, then a creature's attack roll
    // against the player's AC
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    public static class FefPlayerHit_Patch {
        /// <summary>
        /// High priority makes this prefix run ahead of normal-priority prefixes on the same
        /// method, so their changes see the adjusted hit.
        /// </summary>
        [HarmonyPriority(Priority.High)]
        static void Prefix(Character __instance, HitData hit) {
            if (!(__instance is Player p) || p != Player.m_localPlayer || hit == null || p.IsDead()) return;
            // The catch only logs the message, so changes already made to the hit before a failure
            // stay in place.
            try {
                // Dodge invincibility and god mode skip everything, resistances included.
                if (p.IsDodgeInvincible() || p.InGodMode()) return;
                Character attacker = hit.GetAttacker();
                // These three steps run for every hit, including those from players, the
                // environment and the player's own hits, before the creature filter below.
                FefDamage.ApplyPlayerResistances(p, hit);   // resistance / immunity / vulnerability by damage type
                FefSpellHooks.PlayerResists(p, hit);
                FefSubclasses120.VictimHit(p, hit);
                if (attacker == null || attacker.IsPlayer() || attacker == p) return;
                // Only EnemyHit and Undefined hit types are rolled.
                if (hit.m_hitType != HitData.HitType.EnemyHit && hit.m_hitType != HitData.HitType.Undefined) return;
                // A true result skips the roll and every later hook.
                if (FefSpellHooks.BeforeMonsterAttack(p, attacker, hit)) return;
                // Negation zeroes damage, push force and stagger together, so nothing of the hit
                // is felt.
                if (FefSubclasses120.NegateHit(p, attacker)) { hit.m_damage.Modify(0f); hit.m_pushForce = 0f; hit.m_staggerMultiplier = 0f; if (DamageText.instance != null) DamageText.instance.ShowText(DamageText.TextType.Immune, p.GetTopPoint(), "Warded!", true); return; }
                FefArmor.MonsterAttack(p, attacker, hit);
                FefSpellHooks.AfterMonsterAttack(p, attacker, hit);
                FefClassExtras.VictimResist(p, hit);
                FefReactions.OnPlayerHit(p, attacker, hit);
            } catch (Exception e) { Jotunn.Logger.LogWarning("FefPlayerHit: " + e.Message); }
        }
    }

    // ---------------- HUD + exhaustion tracker on every new player ------------------------------------------
    [HarmonyPatch(typeof(Player), "Awake")]
    public static class Player_Awake_FefRules_Patch {
        static void Postfix(Player __instance) {
            // Adding only when missing keeps a second Awake from stacking duplicate components.
            if (!__instance.GetComponent<FefConditionHud>()) __instance.gameObject.AddComponent<FefConditionHud>();
            if (!__instance.GetComponent<FefExhaustionTracker>()) __instance.gameObject.AddComponent<FefExhaustionTracker>();
        }
    }

    // fixed-value BepInEx config entry: the allowed values, matched ignoring spaces and case
    public class FefChoice : AcceptableValueList<string> {
        /// <summary>
        /// Stays null from the public constructor, which keeps BepInEx's default description.
        /// </summary>
        private readonly string _summary;
        public FefChoice(params string[] values) : base(values) {}
        private FefChoice(string[] values, string summary) : base(values) { _summary = summary; }
        public static FefChoice WithSummary(string summary, string[] values) { return new FefChoice(values, summary); }
        /// <summary>
        /// Removes spaces and lowercases, so "lb + RT" and "LB+rt" both become "lb+rt", and null
        /// becomes "".
        /// </summary>
        private static string Norm(string s) { return (s ?? "").Replace(" ", "").Trim().ToLowerInvariant(); }
        /// <summary>
        /// Returns the stored spelling of the first allowed value that matches, or null when none
        /// does.
        /// </summary>
        public string Canonical(string value) {
            string n = Norm(value);
            foreach (string allowed in AcceptableValues) if (Norm(allowed) == n) return allowed;
            return null;
        }
        public override bool IsValid(object value) { string s = value as string; return s != null && Canonical(s) != null; }
        /// <summary>
        /// An unmatched or non-string value falls back to the first allowed value, which is "None"
        /// for GamepadBindings.
        /// </summary>
        public override object Clamp(object value) { return Canonical(value as string) ?? AcceptableValues[0]; }
        // the cfg comment lists the valid values
        public override string ToDescriptionString() { return _summary == null ? base.ToDescriptionString() : "# Acceptable values: " + _summary; }
        // every value a button binding can hold - the buttons and every two-button combination (LB+RT)
        public static FefChoice GamepadBindings() {
            // With n buttons the list holds 1 + n + n(n-1) values, such as 101 for 10 buttons.
            // Pairs are ordered, so LB+RT and RT+LB are both allowed.
            List<string> buttons = FairyPad.Buttons.Select(b => b.Key).ToList();
            List<string> all = new List<string> { "None" }; all.AddRange(buttons);
            foreach (string a in buttons) foreach (string b in buttons)
                if (a != b) all.Add(a + "+" + b);
            return WithSummary("None, a button (" + string.Join(", ", buttons) + "), or Modifier+Button such as LB+RT", all.ToArray());
        }
    }
}
