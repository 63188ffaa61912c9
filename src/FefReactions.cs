/*
 * Tracks one shared reaction cooldown and decides which reaction the local player fires when a
 * trigger arrives. Hit, miss and spell hooks go through Can, which checks the cooldown, whether
 * the character has the reaction, the player's switched-off list in character data, and whether
 * the player can act. A reaction that fires calls Spend, which restarts the 6-second timer for
 * every reaction at once. FefOpportunity polls nearby enemies on the local player every 0.2 s and
 * strikes one that steps out of reach. A Harmony prefix on Humanoid.StartAttack lets Counterspell
 * cancel a non-player attack, and a postfix on Player.Awake attaches the poller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Splatform;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// The 5e reaction budget: one reaction per round (6 seconds). Reactions the player has fire by themselves
    /// when their trigger happens and say so in a line. Each has a switch in the reactions tab.
    /// </summary>
    public static class FefReactions
    {
        /// <summary>
        /// Character-data key for a comma-separated list of switched-off reaction names; a missing
        /// or empty value means every reaction is on.
        /// </summary>
        public const string OffKey = "fef_react_off";

        /// <summary>
        /// Game time at which the next reaction becomes available; it is static, so one budget
        /// covers every reaction and every Player in the process, and at 0 the budget starts ready.
        /// </summary>
        static float s_readyAt;
        /// <summary>
        /// Name given to the last Spend call; the HUD and the tab show it while the timer runs.
        /// </summary>
        public static string LastUsed;
        public static bool Ready => Time.time >= s_readyAt;
        /// <summary>
        /// Seconds left on the cooldown, clamped so it reads 0 rather than negative once ready.
        /// </summary>
        public static float ReadyIn => Mathf.Max(0f, s_readyAt - Time.time);

        /// <summary>
        /// Starts the cooldown without checking Ready itself, so callers test Can or Ready first;
        /// calling it twice only pushes the timer further out.
        /// </summary>
        public static void Spend(string name)
        {
            s_readyAt = Time.time + 6f;
            LastUsed = name;
            FefDiceLog.Add("Reaction: " + Label(name));
        }

        /// <summary>
        /// Makes Ready true at once; LastUsed is left untouched.
        /// </summary>
        public static void ResetForTest()
        {
            s_readyAt = 0f;
        }

        /// <summary>
        /// Display names for the multi-word keys; single-word keys such as Shield or Riposte fall
        /// through to default and show as they are.
        /// </summary>
        public static string Label(string r)
        {
            switch (r)
            {
                case "OpportunityAttack": return "Opportunity Attack";
                case "HellishRebuke": return "Hellish Rebuke";
                case "UncannyDodge": return "Uncanny Dodge";
                case "DeflectMissiles": return "Deflect Missiles";
                case "ParryingBlade": return "Parrying Blade";
                default: return r;
            }
        }

        /// <summary>
        /// An empty or null value splits to a single empty entry, which matches no name, so
        /// everything is on by default; matching is by whole entry, so "Parry" in the list does not
        /// switch off "ParryingBlade".
        /// </summary>
        public static bool IsOn(Player p, string r) => !((CD.Get(p, OffKey, "") ?? "").Split(',').Contains(r));

        public static void Toggle(Player p, string r)
        {
            // Empty entries are dropped so a blank stored value never becomes a list element.
            var list = ((CD.Get(p, OffKey, "") ?? "").Split(',')).Where(s => s.Length > 0).ToList();
            if (list.Contains(r)) list.Remove(r); else list.Add(r);
            // When the last switched-off reaction is turned back on, null is written instead of an
            // empty string.
            CD.Set(p, OffKey, list.Count == 0 ? null : string.Join(",", list));
        }

        /// <summary>
        /// Whether the character qualifies for a reaction by spell, race, class level, maneuver or
        /// feat, ignoring the switch and the cooldown; for example, a Rogue at level 4 gets false
        /// for UncannyDodge and true at level 5, and an unknown name gets false.
        /// </summary>
        public static bool Has(Player p, string r)
        {
            string cls = PlayerClass.Get(p);
            int lvl = PlayerLevel.Level(p);
            switch (r)
            {
                case "Shield": return FefSpellPrep.Usable(p, FairyAbility.Shield);
                case "Counterspell": return FefSpellData.Knows(p, "Counterspell");
                case "OpportunityAttack": return true;
                case "HellishRebuke": return Race.Get(p) == "Tiefling" || FefSpellData.Knows(p, "HellishRebuke");
                case "UncannyDodge": return cls == "Rogue" && lvl >= 5;
                case "DeflectMissiles": return cls == "Monk" && lvl >= 3;
                case "Riposte":
                // Riposte and Parry share this branch and pass the reaction name itself as the
                // maneuver name.
                case "Parry": return FefClassFeatures.KnowsManeuver(p, r);
                case "ParryingBlade": return FeatsExtra.Has(p, FairyFeat.ParryingBlade);
                default: return false;
            }
        }

        /// <summary>
        /// The null check comes first so the later checks never receive a null player.
        /// </summary>
        static bool Can(Player p, string r) =>
            p != null && Ready && Has(p, r) && IsOn(p, r) && !FefCond.Incapacitated(p) && !FifthEdDowned.IsDowned(p);

        // ---- the named reactions ----

        public static bool TryShield(Player p, Character attacker)
        {
            // Returning false at any guard spends nothing, so the caller leaves the hit unchanged.
            if (!Can(p, "Shield")) return false;
            FairyTraits ft = p.GetComponent<FairyTraits>();
            // An active Shield blocks a second one, and this is checked before the slot is spent
            // so no slot is wasted.
            if (ft == null || ft.ShieldActive) return false;
            if (!FifthEd.TrySpendSlot(p, 1, out _)) return false;
            // The 6-second effect lines up with the one-round cooldown started by Spend just
            // below.
            ft.GrantTimedSpellEffect(FairyAbility.Shield, 6f);
            Spend("Shield");
            FefVisuals.ReactionPose(p, FairyAbility.Shield);
            p.Message(MessageHud.MessageType.TopLeft, FefLoc.L("Reaction: Shield! (+5 AC until your next turn)"));
            return true;
        }

        /// <summary>
        /// True only when the current weapon's properties include Finesse; no weapon or no shared
        /// data gives false.
        /// </summary>
        public static bool FinesseInHand(Player p)
        {
            ItemDrop.ItemData w = p != null ? p.GetCurrentWeapon() : null;
            if (w == null || w.m_shared == null) return false;
            return (FefWeaponAbility.Props(w) & WProp.Finesse) != 0;
        }

        public static bool TryParryingBlade(Player p, HitData hit)
        {
            // Only melee hits qualify; this method spends the reaction, plays the pose and shows
            // the message, and the returned true is what a caller has to act on for the AC bonus.
            if (hit == null || hit.m_ranged || !Can(p, "ParryingBlade") || !FinesseInHand(p)) return false;
            Spend("ParryingBlade");
            FefVisuals.ReactionPose(p, FairyAbility.BladeGuard);
            p.Message(MessageHud.MessageType.TopLeft, FefLoc.L("Reaction: Parrying Blade! (+" + FifthEd.ProficiencyBonus(p) + " AC against this attack)"));
            return true;
        }

        // A hit landed on the player: the first reaction that applies changes it or answers it.
        public static void OnPlayerHit(Player p, Character attacker, HitData hit)
        {
            if (p == null || attacker == null || hit == null) return;
            // Only the Hellish Rebuke branch uses this distance, for its 18 m range.
            float dist = Vector3.Distance(p.transform.position, attacker.transform.position);

            // The if/else-if chain fires at most one reaction per hit, in the order Deflect
            // Missiles, Uncanny Dodge, Parry, Hellish Rebuke; a ranged hit the player cannot
            // deflect can still fall to Uncanny Dodge.
            if (hit.m_ranged && Can(p, "DeflectMissiles"))
            {
                int mlvl = PlayerLevel.Level(p);
                // Random.Range with integers excludes the upper bound, so this is 1d10; for a roll
                // of 6, DEX +3 and level 5, cut = 14 × 2 = 28.
                float cut = (UnityEngine.Random.Range(1, 11) + FifthEd.Mod(p, Abil.DEX) + mlvl) * 2f;
                float tot = hit.GetTotalDamage();
                float was = Mathf.Max(0f, tot - cut);
                // Every damage type is scaled by the fraction left; with a total of 40 and a cut
                // of 28, 12 remains and the factor is 0.3, while a zero total uses 0 and avoids
                // dividing by zero.
                hit.m_damage.Modify(tot > 0f ? was / tot : 0f);
                Spend("DeflectMissiles");
                string line = "Deflect Missiles: -" + Mathf.RoundToInt(cut) + " damage";
                // Ki is spent only when the missile is fully stopped (0.5 or less left), because
                // && skips the resource call otherwise.
                if (was <= 0.5f && FifthEd.TrySpendResource(p, "Ki", 1, true))
                {
                    ThrowBack(p, attacker);
                    line += " - caught and thrown back!";
                }
                p.Message(MessageHud.MessageType.TopLeft, FefLoc.L(line));
            }
            else if (Can(p, "UncannyDodge") && !FefCond.Has(attacker, Cond.Invisible) && !FefCond.Has(p, Cond.Blinded) &&
                     hit.GetTotalDamage() >= p.GetMaxHealth() * 0.08f)
            {
                // This branch is reached only for a hit of at least 8% of max health, for example
                // 16 damage at 200 max, from a visible attacker while the player is not blinded.
                hit.m_damage.Modify(0.5f);
                Spend("UncannyDodge");
                DamageText.instance?.ShowText(DamageText.TextType.Resistant, p.GetTopPoint(), "Uncanny Dodge", true);
            }
            else if (!hit.m_ranged && Can(p, "Parry") && hit.GetTotalDamage() >= p.GetMaxHealth() * 0.15f &&
                     FefClassFeatures.TrySpendSuperiority(p, out int dieDice))
            {
                // dieDice is the die size returned when the superiority die is spent in the
                // condition above; for a d8 roll of 5 and DEX +2, the cut is 14. A failed spend
                // lets the chain fall through to Hellish Rebuke.
                float cut = (UnityEngine.Random.Range(1, dieDice + 1) + FifthEd.Mod(p, Abil.DEX)) * 2f;
                float tot = hit.GetTotalDamage();
                hit.m_damage.Modify(tot > 0f ? Mathf.Max(0f, tot - cut) / tot : 0f);
                Spend("Parry");
                p.Message(MessageHud.MessageType.TopLeft, FefLoc.L("Parry: -" + Mathf.RoundToInt(cut) + " damage"));
            }
            else if (dist <= 18f && Can(p, "HellishRebuke"))
            {
                // The Tiefling innate use is tracked in InnateUsed under its own key, so it can be
                // used once until that set is cleared.
                bool viaInnate = Race.Get(p) == "Tiefling" && !FifthEd.GetState(p).InnateUsed.Contains("HellishRebukeReaction");
                bool viaSlot = false;
                // The innate use is recorded and saved before any damage is dealt.
                if (viaInnate)
                {
                    FifthEd.State st = FifthEd.GetState(p);
                    st.InnateUsed.Add("HellishRebukeReaction");
                    FifthEd.Save(p, st);
                    viaInnate = true;
                }
                else if (FefSpellData.Knows(p, "HellishRebuke") && FifthEd.TrySpendSlot(p, 1, out _)) viaSlot = true;
                // If neither path worked, nothing is spent and the hit goes unanswered.
                if (viaInnate || viaSlot)
                {
                    Spend("HellishRebuke");
                    int dc = FifthEd.SpellSaveDC(p);
                    // 2d10 doubled, then scaled by the spell scale with a floor of 1; rolls of 4
                    // and 7 give 22, or 33 at a scale of 1.5.
                    float d = (UnityEngine.Random.Range(1, 11) + UnityEngine.Random.Range(1, 11)) * 2f * Mathf.Max(1f, FifthEd.SpellScale(p));
                    // The attacker makes a DEX save against the player's spell DC, and a success
                    // halves the fire damage two lines below.
                    bool ok = FefSaves.Creature(attacker, Abil.DEX, dc, true, "Hellish Rebuke", out _);
                    FefSaves.ShowSaveText(attacker, ok, Abil.DEX);
                    HitData h = new HitData { m_point = attacker.GetCenterPoint(), m_dir = (attacker.transform.position - p.transform.position).normalized };
                    h.m_damage.m_fire = ok ? d * 0.5f : d;
                    h.m_attacker = p.GetZDOID();
                    FefDamage.TagHit(h, Dmg5.Fire);
                    FefSkipRoll.Next = true;
                    attacker.Damage(h);
                    FefVisuals.Burst(attacker.GetCenterPoint(), Dmg5.Fire, 2f, true);
                    p.Message(MessageHud.MessageType.TopLeft, FefLoc.L("Reaction: Hellish Rebuke!"));
                }
            }
        }

        // Deflect Missiles caught the missile: it goes back at the attacker as a piercing projectile.
        static void ThrowBack(Player p, Character attacker)
        {
            Vector3 eye = p.GetEyePoint();
            // The projectile starts 1 m from the player's eye toward the attacker, then aims from
            // that point at the attacker's center.
            Vector3 from = eye + (attacker.GetCenterPoint() - p.GetEyePoint()).normalized * 1f;
            Vector3 dir = (attacker.GetCenterPoint() - from).normalized;
            // Half the die plus 0.5 is the die's average; a die of 6 with DEX +3 gives (3 + 0.5 +
            // 3) × 3 = 19.5 piercing.
            float thrown = (FefClassFeatures.MartialArtsDie(p) / 2f + 0.5f + FifthEd.Mod(p, Abil.DEX)) * 3f;
            FairySpellProjectile.Spawn(from, dir, 30f, 1.5f, 0.35f, 0.25f, new Color(0.8f, 0.8f, 0.8f),
                new HitData.DamageTypes { m_pierce = thrown }, p, null, 0f, 1f);
        }

        // The enemy missed you in melee: a riposte with your weapon, if you can spend a die.
        public static void OnMissedBy(Player p, Character attacker, HitData hit)
        {
            // Only melee misses from an attacker within 4 m count.
            if (hit == null || hit.m_ranged || attacker == null) return;
            if (Vector3.Distance(p.transform.position, attacker.transform.position) > 4f) return;
            // The superiority die is spent only after Can passes, so a blocked Riposte costs no
            // die.
            if (!Can(p, "Riposte") || !FefClassFeatures.TrySpendSuperiority(p, out int dieDice)) return;
            Spend("Riposte");
            // A roll of 1 to the die size, doubled, rides on top of the weapon damage as blunt
            // damage.
            float add = UnityEngine.Random.Range(1, dieDice + 1) * 2f;
            WeaponStrike(p, attacker, add, "Riposte!");
        }

        // Protection Fighting Style: true when another living player within 2.5 m of the victim has the style
        // and a shield in hand.
        public static bool ProtectionFor(Player victim, Character attacker)
        {
            // Stops at the first qualifying ally; the victim and dead players are skipped, and
            // distance is measured between positions.
            foreach (Player pc in Player.GetAllPlayers())
            {
                if (pc == null || pc == victim || pc.IsDead()) continue;
                if (Vector3.Distance(pc.transform.position, victim.transform.position) > 2.5f) continue;
                if (FefClassFeatures.FightingStyleOf(pc) != "Protection") continue;
                if (!FefArmor.HasShieldRemote(pc)) continue;
                return true;
            }
            return false;
        }

        // A melee strike from the real weapon with a damage bonus added on the spot.
        public static void WeaponStrike(Player p, Character target, float extra, string text)
        {
            // Without a weapon or a target, nothing is dealt and nothing is shown.
            ItemDrop.ItemData w = p.GetCurrentWeapon();
            if (w == null || target == null) return;
            var dmg = w.GetDamage();
            HitData h = new HitData
            {
                m_damage = dmg,
                m_point = target.GetCenterPoint(),
                m_dir = (target.transform.position - p.transform.position).normalized,
                m_skill = w.m_shared.m_skillType,
                m_pushForce = 20f,
                m_staggerMultiplier = 1.5f,
                m_toolTier = (short)w.m_shared.m_toolTier
            };
            // The bonus always goes into blunt damage, whatever types the weapon deals.
            h.m_damage.m_blunt += extra;
            h.m_attacker = p.GetZDOID();
            h.m_hitType = HitData.HitType.PlayerHit;
            target.Damage(h);
            DamageText.instance?.ShowText(DamageText.TextType.Bonus, target.GetTopPoint(), text, true);
        }

        /// <summary>A wild creature that doesn't fight: grazing animals and untamed beasts of burden. Leaving your reach draws no opportunity attack.</summary>
        public static bool Passive(Character c)
        {
            // Players and tamed creatures are never passive; a creature counts as passive if it is
            // in the AnimalsVeg faction or carries an AnimalAI.
            if (c == null || c.IsPlayer() || c.IsTamed()) return false;
            return c.GetFaction() == Character.Faction.AnimalsVeg || c.GetComponent<AnimalAI>() != null;
        }

        /// <summary>
        /// The skill type decides melee, and bows and torches are excluded even when their skill
        /// type is on the list.
        /// </summary>
        public static bool IsMeleeWeapon(ItemDrop.ItemData w)
        {
            if (w == null) return false;
            switch (w.m_shared.m_skillType)
            {
                case Skills.SkillType.Swords:
                case Skills.SkillType.Axes:
                case Skills.SkillType.Clubs:
                case Skills.SkillType.Knives:
                case Skills.SkillType.Polearms:
                case Skills.SkillType.Spears:
                case Skills.SkillType.Unarmed:
                    return w.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Bow &&
                           w.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Torch;
                default: return false;
            }
        }

        // ---- Counterspell ----

        public static bool IsSpellcaster(Character c)
        {
            // Players never count; known caster prefab names count outright, and otherwise the
            // held weapon's name is checked.
            if (c == null || c.IsPlayer()) return false;
            string pref = FefCreatures.PrefabOf(c) ?? "";
            if (pref.Contains("Shaman") || pref.Contains("Mage") || pref.Contains("Cultist") ||
                pref == "GoblinKing" || pref == "FEF_Lich" || pref == "JotunWitch") return true;
            Humanoid hu = c as Humanoid;
            ItemDrop.ItemData w = hu != null ? hu.GetCurrentWeapon() : null;
            if (w == null) return false;
            // The drop prefab name is preferred over the shared name, and lowercasing makes the
            // keyword match case-insensitive.
            string nm = (w.m_dropPrefab != null ? w.m_dropPrefab.name : w.m_shared.m_name ?? "").ToLowerInvariant();
            return nm.Contains("staff") || nm.Contains("fireball") || nm.Contains("spell") || nm.Contains("magic") || nm.Contains("nova") || nm.Contains("meteor");
        }

        // True if the cast gets through; either way it's narrated.
        public static bool TryCounterspell(Character caster)
        {
            // A return of true means the cast proceeds, and each early return leaves the reaction
            // and slots unspent; only the local player can counter.
            Player p = Player.m_localPlayer;
            if (p == null || caster == null || !IsSpellcaster(caster) || !Can(p, "Counterspell")) return true;
            if (Vector3.Distance(p.transform.position, caster.transform.position) > 18f) return true;
            FefProfile prof = FefCreatures.Of(caster);
            // The caster's CR, halved and rounded up, stands in for the spell level, clamped to
            // 1–9; CR 7 gives 4, and CR 0 gives 1.
            int cr = Mathf.Clamp(Mathf.CeilToInt(prof.Cr / 2f), 1, 9);
            // slot reports the level used, which is compared with the spell level below.
            if (!FifthEd.TrySpendSlot(p, 3, out int slot)) return true;
            Spend("Counterspell");
            FefVisuals.ReactionPose(p, FairyAbility.Shield);
            bool stopped = true;
            int need = 10 + cr;
            // A slot at or above the spell's level stops it outright; a lower slot needs a
            // casting-ability check against 10 + spell level, with half proficiency added (and
            // Improved Abjuration's proficiency).
            if (cr > slot)
            {
                // For CR 10 (level 5) against a 3rd-level slot, the check needs 15, with
                // integer-halved proficiency, so a bonus of 3 adds 1.
                stopped = FefSkills.AbilityCheck(p, FifthEd.CastingAbility(p), FifthEd.ProficiencyBonus(p) / 2 + FefSubclassLadder.AbjurationCheckBonus(p), need, "Counterspell", out _);
            }
            if (stopped)
            {
                FefVisuals.Burst(caster.GetCenterPoint(), Dmg5.Force, 2.5f, true);
                DamageText.instance?.ShowText(DamageText.TextType.Immune, caster.GetTopPoint(), "Counterspelled!", true);
                p.Message(MessageHud.MessageType.TopLeft, FefLoc.L("Reaction: Counterspell stops " + prof.Name + "\u0027s spell!"));
                // Staggers the caster backward; the false return is what tells the StartAttack
                // prefix to cancel the attack.
                caster.Stagger(-caster.transform.forward);
                return false;
            }
            p.Message(MessageHud.MessageType.TopLeft, FefLoc.L("Counterspell fails against " + prof.Name + "\u0027s spell."));
            return true;
        }

        // ---- HUD + tab ----

        public static string HudText(Player p)
        {
            // Returns null when no reaction is both available and switched on; for example, 3.2 s
            // left shows as "Reaction in 4s (Hellish Rebuke)".
            if (All.Where(r => Has(p, r) && IsOn(p, r)).ToList().Count == 0) return null;
            return Ready ? "Reaction ready" : "Reaction in " + Mathf.CeilToInt(ReadyIn) + "s (" + Label(LastUsed ?? "") + ")";
        }

        // The reactions tab: the budget's state and an on/off switch with a description for each reaction.
        public static void DrawTab(Player p, GUIStyle h, GUIStyle txt, GUIStyle small, GUIStyle btn, GUIStyle sel)
        {
            GUILayout.Label(FefLoc.L("Reactions"), h);
            GUILayout.Label(FefLoc.L("You get one reaction per round (6 seconds). Reactions you have fire by themselves when their trigger happens; switch off any you'd rather keep your slots or dice for."), small);
            string rb = Ready ? "Your reaction is ready." : "Reaction used (" + Label(LastUsed ?? "") + "), ready in " + Mathf.CeilToInt(ReadyIn) + " s.";
            GUILayout.Label(FefLoc.L(rb), txt);
            foreach (string r in All)
            {
                GUILayout.BeginHorizontal();
                bool hasR = Has(p, r), on = IsOn(p, r);
                GUI.enabled = hasR;
                // The selected style is used only for a reaction that is both on and available.
                if (GUILayout.Button(FefLoc.L((on ? "On  - " : "Off - ") + Label(r)), on && hasR ? sel : btn, GUILayout.Width(260f), GUILayout.Height(28f)))
                    Toggle(p, r);
                GUI.enabled = true;
                GUILayout.Label(FefLoc.L(hasR ? Describe(r) : "Not available: " + Describe(r)), small);
                GUILayout.EndHorizontal();
            }
        }

        public static string Describe(string r)
        {
            switch (r)
            {
                case "Shield": return "When a hit would land by less than 5, spend a 1st-level slot: +5 AC for the round (knowing the Shield spell).";
                case "Counterspell": return "A creature within 18 m starts a spell: spend a 3rd-level slot to stop it (knowing Counterspell).";
                case "OpportunityAttack": return "An enemy leaves your melee reach: a free strike with your weapon.";
                case "HellishRebuke": return "Hit by a creature within 18 m: 2d10 fire back, DEX save for half (Tieflings once per long rest; Warlocks with the spell use a slot).";
                case "UncannyDodge": return "Halve the damage of an attack you can see (Rogue 5).";
                case "DeflectMissiles": return "Reduce a ranged hit by 1d10 + DEX + level; stop it fully and spend 1 ki to throw it back (Monk 3).";
                case "Riposte": return "A creature misses you in melee: spend a superiority die to strike back (Tactician maneuver).";
                case "Parry": return "A big melee hit: spend a superiority die to reduce it by the die + DEX (Tactician maneuver).";
                case "ParryingBlade": return "With a knife or one-handed sword in hand, a melee hit that would land by less than your proficiency bonus is parried: +PB AC against it (Parrying Blade feat).";
                default: return "";
            }
        }

        /// <summary>
        /// Fixes the order of the HUD check and the tab rows; each entry has a case in both Has and
        /// Describe.
        /// </summary>
        public static readonly string[] All = { "Shield", "Counterspell", "OpportunityAttack", "HellishRebuke", "UncannyDodge", "DeflectMissiles", "Riposte", "Parry", "ParryingBlade" };
    }

    /// <summary>
    /// Opportunity attacks: an enemy that was inside your melee reach and moves out of it gets one free strike.
    /// </summary>
    public class FefOpportunity : MonoBehaviour
    {
        /// <summary>Passive creatures that left your reach and were let go unstruck.</summary>
        public static int SkippedPassive;
        /// <summary>
        /// Enemies inside reach on the last tick, mapped to their edge distance; leaving this map
        /// is what triggers an attack.
        /// </summary>
        readonly Dictionary<Character, float> _inReach = new Dictionary<Character, float>();
        /// <summary>
        /// Each creature's position from the previous tick, used to tell whether it moved.
        /// </summary>
        readonly Dictionary<Character, Vector3> _lastPos = new Dictionary<Character, Vector3>();
        /// <summary>
        /// Scratch set reused each tick for the creatures found inside reach.
        /// </summary>
        readonly HashSet<Character> _seen = new HashSet<Character>();
        Player _player;
        /// <summary>
        /// Game time of the next allowed tick.
        /// </summary>
        float _next;

        void Awake() { _player = GetComponent<Player>(); }

        void Update()
        {
            // Only the local player's component runs, at most once every 0.2 s.
            if (_player == null || _player != Player.m_localPlayer || Time.time < _next) return;
            _next = Time.time + 0.2f;
            // An exception is logged as a warning, and polling resumes on the next tick.
            try { Tick(); }
            catch (Exception e) { Jotunn.Logger.LogWarning("Opportunity attacks: " + e.Message); }
        }

        void Tick()
        {
            ItemDrop.ItemData w = _player.GetCurrentWeapon();
            bool hasMelee = FefReactions.IsMeleeWeapon(w);
            // Polearms reach 3.5 m and everything else 2.6 m.
            float reach = w != null && w.m_shared.m_skillType == Skills.SkillType.Polearms ? 3.5f : 2.6f;
            Vector3 here = _player.transform.position;

            HashSet<Character> seen = _seen;
            seen.Clear();
            foreach (Character c in Character.GetAllCharacters())
            {
                // Skips players, the dead, tamed creatures and the player faction, so none of them
                // can draw an attack.
                if (c == null || c.IsPlayer() || c.IsDead() || c.IsTamed() || c.m_faction == Character.Faction.Players) continue;
                if (!BaseAI.IsEnemy(_player, c)) continue;
                // Distance to the creature's edge: center distance minus its radius.
                float d = Vector3.Distance(here, c.transform.position) - c.GetRadius();
                // Movers. Inside a live combat only the creature whose turn it is counts as having moved;
                // outside one, the position check stands.
                bool mover = _lastPos.TryGetValue(c, out var lp) && (c.transform.position - lp).magnitude > 0.2f;
                // The position is stored after the comparison above, so the next tick compares
                // against this one; moving more than 0.2 m in one tick counts as a step.
                _lastPos[c] = c.transform.position;
                if (FefCombat.Active && FefCombat.InFight(c.transform.position)) mover = FefCombat.IsCurrent(c.GetZDOID());
                if (FefCombatPlus.RecentlyPushed(c, 1f) || FefCombatPlus.RecentlyPushed(_player, 1f)) mover = false;   // a knockback isn't a step away
                if (d <= reach)
                {
                    _inReach[c] = d;
                    seen.Add(c);
                }
                else if (_inReach.ContainsKey(c))
                {
                    // The entry is removed whether or not a strike follows, so each exit from
                    // reach gets at most one attempt.
                    _inReach.Remove(c);
                    // A grazing animal walking off is no threat: it is let go.
                    if (FefReactions.Passive(c)) { SkippedPassive++; continue; }
                    // Only an exit that ends less than 3 m beyond reach counts, for example within
                    // 6.5 m with a polearm; the cooldown, switch and condition checks are done
                    // here directly instead of through Can.
                    if (hasMelee && mover && d < reach + 3f && !FefCond.Incapacitated(c) && !FefCombatPlus.CreatureDisengaged(c) &&
                        FefReactions.IsOn(_player, "OpportunityAttack") && FefReactions.Ready &&
                        !FefCond.Incapacitated(_player) && !FifthEdDowned.IsDowned(_player) && !_player.InAttack())
                    {
                        FefReactions.Spend("OpportunityAttack");
                        FefCombatLog.Shared("react", _player.GetPlayerName(), FefCombatPlus.Nm(c), 0f, _player.GetPlayerName() + " makes an opportunity attack as " + FefCombatPlus.Nm(c) + " leaves their reach!");
                        FefReactions.WeaponStrike(_player, c, 0f, "Opportunity attack!");
                        if (FefVisuals.ReactionAnimations != null && FefVisuals.ReactionAnimations.Value) _player.m_zanim?.SetTrigger("sword_secondary");
                    }
                }
            }
            if (_inReach.Count > 0)
            {
                // Creatures not found inside reach this tick are dropped, such as one that died,
                // became tamed or stopped being an enemy, so they cannot trigger a strike later.
                foreach (Character gone in _inReach.Keys.Where(k => k == null || !seen.Contains(k)).ToList())
                    _inReach.Remove(gone);
            }
            // Destroyed creatures are pruned from the position map only once it holds more than
            // 200 entries.
            if (_lastPos.Count > 200)
                foreach (Character gone in _lastPos.Keys.Where(k => k == null).ToList()) _lastPos.Remove(gone);
        }
    }

    /// <summary>
    /// Counterspell as an interrupt: when a spellcasting creature starts an attack, a successful Counterspell
    /// stops the attack from starting.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), "StartAttack")]
    public static class FefCounterspell_Patch
    {
        /// <summary>
        /// Low priority makes this prefix run after higher-priority prefixes on StartAttack.
        /// </summary>
        [HarmonyPriority(Priority.Low)]
        static bool Prefix(Humanoid __instance, ref bool __result)
        {
            // Player attacks are never counterspelled.
            if (__instance == null || __instance.IsPlayer()) return true;
            try
            {
                // When the cast is stopped, the original method is skipped and StartAttack reports
                // false.
                if (!FefReactions.TryCounterspell(__instance))
                {
                    __result = false;
                    return false;
                }
            }
            catch (Exception e)
            {
                // After an exception, the attack goes ahead as normal.
                Jotunn.Logger.LogWarning("Counterspell: " + e.Message);
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(Player), "Awake")]
    public static class Player_Awake_FefReactions_Patch
    {
        static void Postfix(Player __instance)
        {
            // The check keeps a second poller from being added if Awake runs again on the same
            // object.
            if (__instance.GetComponent<FefOpportunity>() == null) __instance.gameObject.AddComponent<FefOpportunity>();
        }
    }
}
