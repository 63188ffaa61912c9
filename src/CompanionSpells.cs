/*
 * Tracks spell slots for hired companions and casts spells for them. Slot capacity comes from
 * class and level tables. Spent slots live in the hireling's ZDO as a comma string of used counts
 * for levels one to five, which Used, Left and Spend all read or write. TryCast applies a
 * per-hireling cooldown and then calls Pick, which chooses a spell by priority. Cast then spends
 * the slot, rolls damage, saves or healing, and logs a line. Bless is stored as a network-time
 * expiry that the Harmony postfix checks, and Refresh clears both keys on a long rest.
 */
using HarmonyLib;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    // Spell slots for hired classmates, and the spells they cast with them: a Cleric fairy keeps
    // the party alive while a Wizard fairy blows holes in the room, with real 5e rolls at their
    // own DC and their own slots.
    public static class FefCompanionSpells
    {
        /// <summary>
        /// An empty string means nothing has been spent, because Used reads missing entries as
        /// zero, and Refresh writes exactly that.
        /// </summary>
        public const string ZUsed = "fef_hire_slots_used";    // "a,b,c,d,e" slots used per level
        /// <summary>
        /// Stored as a float of ZNet seconds, and Refresh writes 0 so the blessing counts as
        /// expired.
        /// </summary>
        public const string ZBless = "fef_hire_bless_until";  // time until which that fairy's Bless lasts

        // Full casters by level; half casters use the row at (level+1)/2 from level 2.
        private static readonly int[][] Full =
        {
            new int[0], new int[] {2}, new int[] {3}, new int[] {4, 2}, new int[] {4, 3}, new int[] {4, 3, 2},
            new int[] {4, 3, 3}, new int[] {4, 3, 3, 1}, new int[] {4, 3, 3, 2}, new int[] {4, 3, 3, 3, 1},
            new int[] {4, 3, 3, 3, 2}, new int[] {4, 3, 3, 3, 2}, new int[] {4, 3, 3, 3, 2}, new int[] {4, 3, 3, 3, 2},
            new int[] {4, 3, 3, 3, 2}, new int[] {4, 3, 3, 3, 2}, new int[] {4, 3, 3, 3, 2}, new int[] {4, 3, 3, 3, 2},
            new int[] {4, 3, 3, 3, 3}, new int[] {4, 3, 3, 3, 3}, new int[] {4, 3, 3, 3, 3}
        };

        /// <summary>
        /// Returns five maximum counts, one per spell level, for a level clamped to 1..20; rows of
        /// the table never go past level five, and an unknown class gets all zeros.
        /// </summary>
        public static int[] Slots(string cls, int lvl)
        {
            lvl = Mathf.Clamp(lvl, 1, 20);
            int[] none = new int[5];
            switch (cls)
            {
                case "Wizard": case "Cleric": case "Sorcerer": case "Druid": case "Bard":
                    for (int i = 0; i < Full[lvl].Length; i++) none[i] = Full[lvl][i];
                    return none;
                case "Ranger": case "Paladin":
                    if (lvl >= 2)
                    {
                        // Half casters read the row at (lvl+1)/2: level 2 reads row 1 ({2}), level
                        // 9 reads row 5 ({4,3,2}) and level 20 reads row 10 ({4,3,3,3,2}).
                        int[] half = Full[Mathf.Max(1, (lvl + 1) / 2)];
                        for (int i = 0; i < half.Length; i++) none[i] = half[i];
                    }
                    return none;
                case "Warlock":
                    // Warlock slots all sit at one level: level 5 gives two slots at level (5+1)/2
                    // = 3, and level 17 gives four slots at level 5 because the level is capped
                    // there.
                    int count = lvl >= 17 ? 4 : lvl >= 11 ? 3 : lvl >= 2 ? 2 : 1;
                    int level = Mathf.Min(5, (lvl + 1) / 2);
                    none[level - 1] = count;
                    return none;
                default: return none;
            }
        }

        // A spellcaster sidekick uses its own table; everyone else the class table.
        public static int[] SlotsOf(FefHireling h)
        {
            return FefSidekick.Is(h, "spellcaster")
                ? FefSidekick.Slots(h.Level) : Slots(h.Class, h.Level);
        }

        /// <summary>
        /// Null when there is no valid network view, so Used then reads zeros and Spend and Refresh
        /// do nothing.
        /// </summary>
        private static ZDO Z(FefHireling h)
        {
            return (h != null) && (h.View != null) && h.View.IsValid() ? h.View.GetZDO() : null;
        }

        public static int[] Used(FefHireling h)
        {
            int[] used = new int[5];
            string[] parts = (Z(h)?.GetString(ZUsed, "") ?? "").Split(',');
            // Only the first five entries are read; an entry that fails to parse leaves its count
            // at 0.
            for (int i = 0; i < 5 && i < parts.Length; i++) int.TryParse(parts[i], out used[i]);
            return used;
        }

        // Warlocks have all their slots at one level and may spend them on any spell up to it.
        public static int Left(FefHireling h, int level)
        {
            // Level must be 1..5; anything else, or no hireling, gives 0.
            if ((UnityEngine.Object)h == (UnityEngine.Object)null || level < 1 || level > 5) return 0;
            if (h.Class == "Warlock")
            {
                int[] all = Slots(h.Class, h.Level);
                // Finds the single nonzero entry, i.e. the pact level's index, so the lookup below
                // reads that one counter whatever level is asked for.
                int last = System.Array.FindIndex(all, x => x > 0);
                // A request above the pact level gets nothing: a pact level of 3 (index 2) refuses
                // level 4 but answers level 2 with the level-3 count.
                if (last + 1 < level) return 0;
                return all[last] - Used(h)[last];
            }
            // Non-warlocks go through SlotsOf, so spellcaster sidekicks are limited by their own
            // table.
            return SlotsOf(h)[level - 1] - Used(h)[level - 1];
        }

        private static void Spend(FefHireling h, int level)
        {
            ZDO z = Z(h); if (z == null) return;
            int[] u = Used(h);
            if (h.Class == "Warlock")
            {
                int[] all = Slots(h.Class, h.Level);
                // Warlocks always charge the pact level's counter, the same one Left reads for
                // them.
                level = System.Array.FindIndex(all, x => x > 0) + 1;
            }
            u[level - 1]++;
            // Written with the invariant culture so that Used's int.TryParse reads the counts
            // back.
            z.Set(ZUsed, string.Join(",", u.Select(x => x.ToString(CultureInfo.InvariantCulture)).ToArray()));
        }

        public static void Refresh(FefHireling h)
        {
            ZDO z = Z(h);
            // Only the owner of the ZDO clears both keys.
            if (z != null && h.IsOwner) { z.Set(ZUsed, ""); z.Set(ZBless, 0f); }
        }

        public static void OnLongRest(Player p)
        {
            // Resets every hireling that FefHire.Mine returns for this player.
            foreach (FefHireling h in FefHire.Mine(p)) Refresh(h);
        }

        public static string SlotText(FefHireling h)
        {
            int[] s = SlotsOf(h);
            List<string> bits = new List<string>();
            for (int i = 0; i < 5; i++)
                if (s[i] > 0) bits.Add("level " + (i + 1).ToString() + ": " + Left(h, i + 1) + "/" + s[i]);
            return bits.Count == 0 ? "no spell slots" : string.Join(", ", bits.ToArray());
        }

        // A blessing from any classmate within twelve metres covers the player too.
        public static bool BlessCovers(Player p)
        {
            // Without ZNet the time is 0, so any stored expiry above zero still counts.
            double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0;
            // Any loaded hireling counts, not only those hired by this player, as long as its
            // blessing has not run out and it stands within 12 m.
            foreach (FefHireling h in FefHire.Loaded())
                if (h.View != null && h.View.IsValid() && h.View.GetZDO().GetFloat(ZBless, 0f) > now
                    && Vector3.Distance(h.transform.position, p.transform.position) <= 12f) return true;
            return false;
        }

        // ---- Casting -----------------------------------------------------------------------
        private static int Prof(int lvl) { return 2 + (Mathf.Clamp(lvl, 1, 20) - 1) / 4; }

        /// <summary>
        /// Save DC is 8 + proficiency + the casting modifier floored at 0: at level 5 proficiency
        /// is 2+(4/4)=3, so a +3 modifier gives 14.
        /// </summary>
        private static int Dc(FefHireling h)
        {
            return 8 + Prof(h.Level) + Mathf.Max(0, FefHire.CastingMod(h.Race, h.Class));
        }

        /// <summary>
        /// Damage multiplier: tier 0 gives 1.6 and tier 2 gives 1.6 × 1.5 = 2.4.
        /// </summary>
        private static float Scale(FefHireling h) { return 1.6f * (1f + 0.25f * h.Tier); }

        /// <summary>
        /// Sums n dice of d sides; Random.Range with ints excludes the upper bound, so each die
        /// gives 1..d.
        /// </summary>
        private static float Roll(int n, int d)
        {
            float r = 0; for (int i = 0; i < n; i++) r += UnityEngine.Random.Range(1, d + 1); return r;
        }

        /// <summary>
        /// Excludes players, tamed creatures and other hirelings, and keeps only creatures that
        /// BaseAI.IsEnemy counts as hostile to this hireling, within r of the given point.
        /// </summary>
        private static List<Character> FoesNear(FefHireling h, Vector3 at, float r)
        {
            return Character.GetAllCharacters().Where(c =>
                c != null && !c.IsDead() && !c.IsPlayer() && !c.IsTamed()
                && !c.TryGetComponent<FefHireling>(out _)
                && BaseAI.IsEnemy(h.Hum, c)
                && Vector3.Distance(c.transform.position, at) <= r).ToList();
        }

        /// <summary>
        /// Players and hirelings within r of the caster, measured from the caster's position.
        /// </summary>
        private static List<Character> Allies(FefHireling h, float r)
        {
            return Character.GetAllCharacters().Where(c =>
                c != null && !c.IsDead() && (c is Player || c.TryGetComponent<FefHireling>(out _))
                && Vector3.Distance(c.transform.position, h.transform.position) <= r).ToList();
        }

        /// <summary>
        /// Single-target spells are held back for bosses or foes with at least 60 max health.
        /// </summary>
        private static bool Worth(Character t) { return t != null && (t.IsBoss() || t.GetMaxHealth() >= 60f); }

        // The strongest castable spell right now. Bosses and crowds only: a wizard doesn't Magic
        // Missile a wolf while the party is fine.
        public static string LastCast = "";

        /// <summary>
        /// Only the owning client casts, and a downed hireling never does. Returns true only when a
        /// spell was actually cast.
        /// </summary>
        public static bool TryCast(FefHireling h, Character tgt, bool turnBased, bool force = false)
        {
            if (h == null || h.Hum == null || h.Downed || !h.IsOwner) return false;
            int key = h.GetInstanceID();
            float due;
            // In real time a cast must wait 8 seconds after the last one; turn-based or forced
            // calls skip this check but still reset the timer.
            if (!turnBased && !force && s_next.TryGetValue(key, out due) && UnityEngine.Time.time < due) return false;
            int level; string spell = Pick(h, tgt, out level);
            if (spell == null) return false;
            Cast(h, tgt, spell, level);
            s_next[key] = UnityEngine.Time.time + 8f;
            return true;
        }

        private static string Pick(FefHireling h, Character tgt, out int level)
        {
            // Counts foes around the target, the target included, so "crowd >= 2" means the target
            // plus at least one other.
            int crowd(float r) { return tgt != null ? FoesNear(h, tgt.transform.position, r).Count : 0; }

            level = 0;
            string cls = h.Class;
            // Bless comes first: the caster's own blessing must have expired and its hirer must be
            // within 12 m. A target is required, but it need not be alive or in range.
            if ((cls == "Cleric" || cls == "Paladin") && Left(h, 1) > 0 && tgt != null
                && (Z(h)?.GetFloat(ZBless, 0f) ?? 0f) < (ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0)
                && h.Hirer != null && Vector3.Distance(h.Hirer.transform.position, h.transform.position) <= 12f)
            { level = 1; return "Bless"; }
            if (cls == "Cleric" && Left(h, 3) > 0)
            {
                // Healing needs two or more allies within 18 m below 60% health, and is checked
                // before the target test, so it needs no target.
                int hurt = Allies(h, 18f).Count(a => a.GetHealth() < a.GetMaxHealth() * 0.6f);
                if (hurt >= 2) { level = 3; return "Mass Healing Word"; }
            }
            // Attack spells need a live target no more than 30 m away.
            if (tgt == null || tgt.IsDead() || Vector3.Distance(tgt.transform.position, h.transform.position) > 30f) return null;

            // Within each class the stronger spell is tried first. Rangers have no case and never
            // cast, and Paladins can only Bless.
            switch (cls)
            {
                case "Wizard":
                    if (Left(h, 5) > 0 && crowd(6f) >= 2) { level = 5; return "Cone of Cold"; }
                    if (Left(h, 3) > 0 && crowd(6f) >= 2) { level = 3; return "Fireball"; }
                    if (Left(h, 1) > 0 && Worth(tgt)) { level = 1; return "Magic Missile"; }
                    break;
                case "Sorcerer":
                    if (Left(h, 3) > 0 && crowd(4f) >= 2) { level = 3; return "Lightning Bolt"; }
                    if (Left(h, 1) > 0 && Worth(tgt)) { level = 1; return "Chromatic Orb"; }
                    break;
                case "Warlock":
                    // Needs a pact level of 2 or higher, and skips a target that is already
                    // paralyzed.
                    if (Left(h, 2) > 0 && Worth(tgt) && !FefCond.Has(tgt, Cond.Paralyzed)) { level = 2; return "Hold Person"; }
                    break;
                case "Cleric":
                    if (Left(h, 3) > 0 && FoesNear(h, h.transform.position, 5f).Count >= 2) { level = 3; return "Spirit Guardians"; }
                    break;
                case "Druid":
                    if (Left(h, 3) > 0 && Worth(tgt)) { level = 3; return "Call Lightning"; }
                    if (Left(h, 1) > 0 && crowd(4f) >= 2) { level = 1; return "Entangle"; }
                    break;
                case "Bard":
                    if (Left(h, 1) > 0 && Worth(tgt)) { level = 1; return "Dissonant Whispers"; }
                    break;
            }
            return null;
        }

        private static void Cast(FefHireling h, Character tgt, string spell, int level)
        {
            // The slot is spent before any effect runs, so SlotText at the end shows what remains
            // after this cast.
            Spend(h, level);
            Casts++;
            float mult = Scale(h);
            int dc = Dc(h);
            Humanoid hum = h.Hum;
            // The animation is chosen from the spell name; any exception from the animator is
            // swallowed so the spell still resolves.
            try { hum.m_zanim.SetTrigger(spell == "Lightning Bolt" || spell == "Call Lightning" ? "staff_lightningshot"
                        : spell == "Bless" || spell.Contains("Heal") ? "staff_shield" : "staff_fireball"); }
            catch { }
            if (tgt != null) h.Ai?.LookAt(tgt.GetCenterPoint());

            string line = h.Name + " casts " + spell;
            switch (spell)
            {
                // ---- buffs ----
                case "Bless":
                    // Sets only the caster's own expiry to 60 seconds from now; BlessCovers and
                    // Pick read it from there.
                    Z(h)?.Set(ZBless, (float)(ZNet.instance != null ? ZNet.instance.GetTimeSeconds() + 60 : 60));
                    foreach (Character a in Allies(h, 12f)) FefVisuals.Burst(a.GetCenterPoint(), Dmg5.Radiant, 0.6f, false);
                    line += " on the party";
                    break;
                case "Mass Healing Word":
                    foreach (Character a in Allies(h, 18f).Where(c => c.GetHealth() < c.GetMaxHealth() * 0.9f))
                    {
                        // Each ally below 90% gets its own roll: a d4 of 3 with modifier 3 at
                        // level 5 heals (3+3)×3×1.5 = 27.
                        float v = (Roll(1, 4) + Mathf.Max(0, FefHire.CastingMod(h.Race, h.Class))) * 3f * (1f + 0.1f * h.Level);
                        a.Heal(v, true);
                        FefVisuals.Burst(a.GetCenterPoint(), Dmg5.Radiant, 0.8f, false);
                    }
                    break;

                // ---- attacks ----
                case "Magic Missile":
                    // Magic Missile allows no save: (3d4+3) × the tier multiplier.
                    Hit(h, tgt, Dmg5.Force, (Roll(3, 4) + 3f) * mult, null, 0, false); break;
                case "Chromatic Orb":
                    Hit(h, tgt, Dmg5.Lightning, Roll(3, 8) * mult, null, 0, false);
                    break;
                case "Fireball":
                    // Damage is rolled again for each foe inside the loop, and each foe saves
                    // separately for half.
                    foreach (Character t in FoesNear(h, tgt.transform.position, 6f))
                        Hit(h, t, Dmg5.Fire, Roll(8, 6) * mult, Abil.DEX, dc, true);
                    // Fireball alone adds the large burst at the target's centre.
                    FefVisuals.Burst(tgt.GetCenterPoint(), Dmg5.Fire, 2.5f, false); break;
                case "Cone of Cold":
                    foreach (Character t in FoesNear(h, tgt.transform.position, 6f))
                        Hit(h, t, Dmg5.Cold, Roll(8, 8) * mult, Abil.CON, dc, true);
                    break;
                case "Lightning Bolt":
                    foreach (Character t in FoesNear(h, tgt.transform.position, 4f))
                        Hit(h, t, Dmg5.Lightning, Roll(8, 6) * mult, Abil.DEX, dc, true);
                    break;
                case "Spirit Guardians":
                    // Centred on the caster, not on the target.
                    foreach (Character t in FoesNear(h, h.transform.position, 5f))
                        Hit(h, t, Dmg5.Radiant, Roll(3, 8) * mult, Abil.WIS, dc, true);
                    break;
                case "Call Lightning":
                    Hit(h, tgt, Dmg5.Lightning, Roll(3, 10) * mult, Abil.DEX, dc, true); break;
                case "Dissonant Whispers":
                    Hit(h, tgt, Dmg5.Psychic, Roll(3, 6) * mult, Abil.WIS, dc, true); break;

                // ---- control ----
                case "Hold Person":
                {
                    string note;
                    // A failed Wisdom save paralyzes the target for 6 seconds.
                    if (!FefSaves.Creature(tgt, Abil.WIS, dc, true, spell, out note))
                    {
                        FefCond.Apply(tgt, Cond.Paralyzed, 6f, dc, Abil.WIS);
                        line += " - " + NameOf(tgt) + " is held!";
                    }
                    else line += " - " + NameOf(tgt) + " shrugs it off";
                    break;
                }
                case "Entangle":
                    foreach (Character t in FoesNear(h, tgt.transform.position, 4f))
                        if (!FefSaves.Creature(t, Abil.STR, dc, true, spell, out _))
                            FefCond.Apply(t, Cond.Restrained, 10f, dc, Abil.STR);
                    break;
            }
            // Also kept in LastCast for readers outside this class.
            LastCast = line + " (" + SlotText(h) + ")";
            FefDiceLog.Add(LastCast);

            // Only the hirer sees the line on screen, and not during the self-test.
            Player p = h.Hirer;
            // The line is shown only on the hirer's own client, localized.
            if ((UnityEngine.Object)p != (UnityEngine.Object)null && p == Player.m_localPlayer
                && !FairySelfTest.Running)
                p.Message(MessageHud.MessageType.TopLeft, FefLoc.L(line));
        }

        /// <summary>
        /// Incremented by every Cast and never reset here.
        /// </summary>
        public static int Casts;

        private static string NameOf(Character c)
        {
            // Falls back to the raw name when no localization is loaded.
            return Localization.instance != null ? Localization.instance.Localize(c.m_name) : c.m_name;
        }

        // Damage with an optional save: half on a save, or none where the spell allows no half.
        private static void Hit(FefHireling h, Character t, Dmg5 type, float dmg, Abil? save, int dc, bool halfOnSave)
        {
            // Dead or missing targets take nothing, and no visual is played for them.
            if (t == null || t.IsDead()) return;
            if (save != null)
            {
                // On a successful save 20 damage becomes 10, or 0 when halfOnSave is false; the
                // damage type's name is passed to FefSaves.Creature.
                if (FefSaves.Creature(t, save.Value, dc, true, type.ToString(), out _))
                {
                    if (!halfOnSave) return;
                    dmg *= 0.5f;
                }
            }
            HitData hit = new HitData();
            hit.m_point = t.GetCenterPoint();
            // The push direction runs from caster to target.
            hit.m_dir = (t.transform.position - h.transform.position).normalized;
            hit.m_skill = Skills.SkillType.ElementalMagic;
            hit.m_damage = FefDamage.Make(type, dmg);
            // Credits the hireling's Humanoid as the attacker.
            hit.SetAttacker(h.Hum);
            t.Damage(hit);
            FefVisuals.Burst(hit.m_point, type, 0.8f, false);
        }

        /// <summary>
        /// Maps a hireling's instance id to the Time.time after which it may cast again; entries
        /// are only overwritten, never removed.
        /// </summary>
        private static readonly Dictionary<int, float> s_next = new Dictionary<int, float>();
    }

    // ---- Bless covers the party ------------------------------------------------------------
    // A blessing from a classmate within twelve metres also counts for the player.
    [HarmonyPatch(typeof(FairyTraits), "BlessedBy")]
    public static class FefCompanionSpells_Bless_Patch
    {
        /// <summary>
        /// Runs only when the original check said no, and any exception leaves the result false.
        /// </summary>
        private static void Postfix(Player p, ref bool __result)
        {
            if (!__result && p != null)
            {
                try { __result = FefCompanionSpells.BlessCovers(p); }
                catch { }
            }
        }
    }
}
