/*
 * Runs in-game self-test sequences against a live player and hostile test dummies, chosen by a
 * scope string. V120 checks spell data, conditions, saves, armour, attack rolls, class features,
 * races and alignment, then casts every enabled data spell at a dummy. Photos moves the player to
 * open ground at midday, stages spells, UI screens and races, and writes screenshots to a
 * fef-photos folder under the BepInEx root. Anim equips a bow, flies, and logs the animator while
 * drawing, blocking and casting. Each sequence snapshots class, race and similar values, then
 * restores them in its final steps, so those steps must be reached to undo the changes.
 */
#pragma warning disable CS0169 // don't nag about unused helpers

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Self-test steps for the v120 content, the photo run and the animation flow.
    /// </summary>
    public static class FefSelfTest120
    {
        /// <summary>
        /// Supplied by the caller: each step is named, runs its action, then waits the given
        /// seconds (0.1 by default). The sequences yield what it returns, so the caller's runner
        /// drives both the action and the wait.
        /// </summary>
        public delegate IEnumerator StepFn(string name, Action action, float wait = 0.1f);

        /// <summary>
        /// Every check in this class goes through here, so a failed expectation surfaces as an
        /// exception thrown inside the step action that made it.
        /// </summary>
        static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        /// <summary>
        /// A "v120" or "anim" scope runs that sequence, and `all` runs both; the photo run starts
        /// only when the scope is exactly "photo120". Inner items are re-yielded one by one, so the
        /// runner sees each step (and Anim's bare null frames) directly. Order is fixed: v120, then
        /// photos, then anim.
        /// </summary>
        public static IEnumerator Run(Player player, string scope, bool all,
            StepFn Step, Action<string> Log, Func<Character> Dummy,
            Action<Vector3> AimAt, Func<Vector3> ClearDir)
        {
            if (all || scope == "v120") foreach (object x in V120(player, Step, Log, Dummy, AimAt, ClearDir)) yield return x;
            if (scope == "photo120") foreach (object x in Photos(player, Step, Log, Dummy, AimAt, ClearDir)) yield return x;
            if (all || scope == "anim") foreach (object x in Anim(player, Step, Log)) yield return x;
        }

        /// <summary>
        /// Places dummy `d` at `range` metres along ClearDir from the player. It sets the dummy's
        /// faction to ForestMonsters, untames it, and strips every condition except Poisoned, so
        /// each test starts against a fresh hostile target. A null dummy is a no-op.
        /// </summary>
        static void Park(Player player, Character d, Func<Vector3> ClearDir, float range)
        {
            if (d == null) return;
            Vector3 dir = ClearDir();
            Rigidbody rb = d.GetComponent<Rigidbody>();
            Vector3 pos = player.transform.position + dir * range;
            // The rigidbody is made kinematic before moving, so gravity and collisions don't shift
            // the dummy away from the placed spot between steps.
            if (rb != null) { rb.isKinematic = true; rb.position = pos; }
            d.transform.position = pos;
            d.m_faction = Character.Faction.ForestMonsters;
            if (d.IsTamed()) d.SetTamed(false);
            // Poisoned is left on here, matching the removal check further down that also
            // tolerates Poisoned staying on.
            foreach (Cond c in Enum.GetValues(typeof(Cond)))
                if (c != Cond.Poisoned) FefCond.Remove(d, c);
            // Pushes the new transforms into physics at once, so overlap and raycast queries made
            // later in the same frame see the dummy at its new position.
            Physics.SyncTransforms();
        }

        // ------------------------------------------------------------- v1.2 data-driven

        // Teleporting spells; the cast loop leaves them out.
        static readonly HashSet<FairyAbility> SkipCast = new HashSet<FairyAbility>
        {
            FairyAbility.WordOfRecall, FairyAbility.TeleportationCircle,
            FairyAbility.TreeStride, FairyAbility.DimensionDoor,
        };

        /// <summary>
        /// Checks the v120 content end to end: registry and icon checks, then dummy-based rolls and
        /// conditions, per-class and per-race steps, and finally a cast of every enabled data
        /// spell. The snapshots taken first are written back at the subclass, race, alignment and
        /// final restore points. The dummy variable `d` is captured by many lambdas and later
        /// reassigned in the cast loop, so each lambda sees the dummy current when it runs.
        /// </summary>
        static IEnumerable<object> V120(Player player, StepFn Step, Action<string> Log,
            Func<Character> Dummy, Action<Vector3> AimAt, Func<Vector3> ClearDir)
        {
            FairyTraits traits = player.GetComponent<FairyTraits>();
            string cls0 = PlayerClass.Get(player);
            string race0 = Race.Get(player);
            string sub0 = Subclass.GetStored(player);
            // Alignment is read from the raw data key rather than through FefAlignment, so the
            // alignment step can write the exact stored value back.
            string align0 = CD.Get(player, "fef_alignment", null);

            // ---- content -----------------------------------------------------------------
            yield return Step("v120 data spells registered", () =>
            {
                // Builds the data spells before reading them. Definitions with no built spell are
                // skipped and not counted, so `n` counts only spells that reached the spell list.
                FefSpellData.Build();
                int n = 0, miss = 0;
                foreach (FairySpellDef def in FairySpellDefs.All)
                {
                    FefSpell s;
                    if (!FefSpellData.TryGet(def.Id, out s)) continue;
                    n++;
                    // Each missing icon is logged by name before the final check, so the log tells
                    // which of the `miss` spells failed.
                    if (!FairyEmbeddedIcons.Has(def.IconName)) { miss++; Log("  no icon: " + def.IconName); }
                    string name = Localization.instance.Localize(def.DisplayNameToken);
                    // A localized name that still begins with "$" or "[" counts as untranslated
                    // and fails the step at the first such spell.
                    E(!name.StartsWith("$") && !name.StartsWith("["), "untranslated " + def.DisplayNameToken);
                }
                Log("  data spells in the spell list: " + n + ", missing icons: " + miss);
                // Both thresholds apply only after the full pass, so every missing icon gets
                // logged even when the count check fails first.
                E(n >= 100, "expected 100+ data spells, got " + n);
                E(miss == 0, miss + " data spells have no painted icon");
            }, 0.1f);

            yield return Step("v120 condition + exhaustion effects registered", () =>
            {
                // Each Cond value must map through FefCond.HashOf to a registered status effect
                // that also carries an icon. A new enum member without a registered effect fails
                // here.
                foreach (Cond c in Enum.GetValues(typeof(Cond)))
                {
                    StatusEffect se = ObjectDB.instance.GetStatusEffect(FefCond.HashOf(c));
                    E(se != null, "no SE for " + c);
                    E(se.m_icon != null, "no icon for " + c);
                }
                E(ObjectDB.instance.GetStatusEffect(FefExhaustion.Hash) != null, "no exhaustion SE");
                // These four icon names are checked by name because no loop above covers them.
                foreach (string icon in new[] { "icon_cond_blinded", "icon_cond_prone", "icon_feat_turnundead", "icon_feat_divinesense" })
                    E(FairyEmbeddedIcons.Has(icon), "missing " + icon);
            }, 0.1f);

            // ---- monster profile on the dummy --------------------------------------------
            Character d = Dummy();
            // The dummy is spawned once, outside the step, and reused by the profile, save,
            // condition, attack-roll and class-feature steps until the cast loop replaces it.
            yield return Step("v120 creature profile + damage types", () =>
            {
                E(d != null, "no dummy");
                FefProfile p = FefCreatures.Of(d);
                E(p != null, "no profile");
                Log("  dummy: " + FefCreatures.Summary(p));

                // Every damage type builds a HitData that keeps its damage.
                foreach (Dmg5 t in (Dmg5[])Enum.GetValues(typeof(Dmg5)))
                {
                    // None is skipped because it has no damage channel. The threshold of 9.9
                    // instead of 10 tolerates float rounding in the total.
                    if (t == Dmg5.None) continue;
                    E(FefDamage.Make(t, 10f).GetTotalDamage() > 9.9f, "Make " + t + " lost damage");
                }

                // A controlled look at the table on a handful of creatures.
                foreach (string prefab in new[] { "Skeleton", "Troll", "Greydwarf", "Draugr", "Wolf", "Eikthyr", "Dragon", "SeekerQueen" })
                {
                    FefProfile q = FefCreatures.ForPrefab(prefab);
                    E(q != null, "no profile for " + prefab);
                    Log("  " + prefab + ": " + FefCreatures.Summary(q));
                }
                // The one table value asserted outright; the other prefabs above only need to have
                // a profile, which is then logged.
                E(FefCreatures.ForPrefab("Skeleton").Type == CreatureType.Undead, "skeleton should be undead");
            }, 0.1f);

            // ---- saving throws -----------------------------------------------------------
            yield return Step("v120 saving throws", () =>
            {
                // Against the dummy's DEX, DC 13, over a pile of rolls.
                int made = 0;
                // Forty saves are rolled. The step fails only when all 40 pass or all 40 fail, for
                // example 0/40 or 40/40, while 17/40 passes. This catches a save whose result
                // never varies.
                for (int i = 0; i < 40; i++)
                    if (FefSaves.Creature(d, Abil.DEX, 13, true, "test", out string line, null))
                        made++;
                Log("  dummy DEX saves vs DC 13: " + made + "/40 (" + FefSaves.LastLine + ")");
                E(made > 0 && made < 40, "save results look fixed");

                // Player saves are only counted and logged; nothing asserts on them.
                int mine = 0;
                for (int i = 0; i < 40; i++)
                    if (FefSaves.PlayerSave(player, Abil.WIS, 12, true, "test", out string line, null))
                        mine++;
                Log("  player WIS saves vs DC 12: " + mine + "/40");

                // SpellSave returns a nullable ability. GetValueOrDefault lets the comparison run
                // without throwing when no save is listed.
                E(FefSaves.SpellSave(FairyAbility.Fireball).GetValueOrDefault() == Abil.DEX, "Fireball should call for DEX");
                E(FefSaves.AutoHit(FairyAbility.MagicMissile), "Magic Missile auto-hits");
            }, 0.1f);

            // ---- the conditions, applied for real ----------------------------------------
            foreach (Cond cd in Enum.GetValues(typeof(Cond)))
            {
                // Each step's lambda runs later, after this loop has yielded. Copying into `c`
                // ties each set of three steps to its own condition.
                Cond c = cd;
                yield return Step("v120 condition " + c, () =>
                {
                    // Apply may refuse a condition the dummy's profile lists as immune. That
                    // counts as a pass, and the check step below then skips the presence test.
                    E(FefCond.Apply(d, c, 3f, 0, null) || FefCreatures.Of(d).CondImmune.Contains(c), "apply failed");
                }, 0.3f);
                yield return Step("v120 condition " + c + " check", () =>
                {
                    if (!FefCreatures.Of(d).CondImmune.Contains(c)) E(FefCond.Has(d, c), "not applied");
                    // Removal happens inside the check step, so the 0.3 s wait before the next
                    // step gives it time to take effect before "removed" is verified.
                    FefCond.Remove(d, c);
                }, 0.3f);
                // Poisoned may stay on after removal, in line with Park also leaving Poisoned in
                // place.
                yield return Step("v120 condition " + c + " removed", () =>
                    E(!FefCond.Has(d, c) || c == Cond.Poisoned, "still has " + c), 0.1f);
            }

            // ---- exhaustion --------------------------------------------------------------
            yield return Step("v120 exhaustion", () =>
            {
                // Traced: set to 2, one long rest brings it to 1, then an explicit set clears it
                // to 0. The final clear also leaves the player unexhausted for the later steps.
                FefExhaustion.Set(player, 2, "test");
                E(FefExhaustion.Level(player) == 2, "level 2");
                FefExhaustion.OnLongRest(player);
                E(FefExhaustion.Level(player) == 1, "long rest removes one");
                FefExhaustion.Set(player, 0, null);
                E(FefExhaustion.Level(player) == 0, "cleared");
            }, 0.3f);

            // ---- armour class ------------------------------------------------------------
            yield return Step("v120 armor class", () =>
            {
                var parts = new List<string>();
                // AC fills `parts` with its contributing terms, and the log shows them. The 8–30
                // bound is a broad sanity range, not an exact value.
                int ac = FefArmor.AC(player, parts);
                Log("  AC " + ac + " (" + string.Join(", ", parts) + ")");
                E(ac >= 8 && ac <= 30, "odd AC " + ac);
            }, 0.1f);

            // ---- the attack roll ---------------------------------------------------------
            PlayerClass.Set(player, "Fighter");
            // Fighter was set just before this step, outside any lambda, so the class is already
            // active when the rolls run. The dummy is parked 2.5 m out, and 30 sword hits of 20
            // slash each are each expected to leave roll text behind.
            yield return Step("v120 attack rolls (weapon)", () =>
            {
                Park(player, d, ClearDir, 2.5f);
                int made = 0;
                for (int i = 0; i < 30; i++)
                {
                    var hit = new HitData { m_point = d.GetCenterPoint(), m_skill = Skills.SkillType.Swords,
                                            m_attacker = player.GetZDOID() };
                    hit.m_damage.m_slash = 20f;
                    FifthEdCombat.AttackRoll(d, hit);
                    if (!string.IsNullOrEmpty(FifthEdCombat.LastRollText)) made++;
                }
                Log("  last roll: " + FifthEdCombat.LastRollText);
                E(made == 30, "rolls missing");
            }, 0.5f);

            // A fireball at 40 fire must report a save and leave either the full 40 or half, 20.
            // Approximately is used on the half because the halved value is a float result.
            yield return Step("v120 attack rolls (save spell)", () =>
            {
                // A save-once-take-half spell against the dummy.
                FairyCombat.CurrentSpell = FairyAbility.Fireball;
                // The finally clears CurrentSpell even when a check throws, so later hits are not
                // treated as part of this spell.
                try
                {
                    var hit = new HitData { m_point = d.GetCenterPoint(), m_attacker = player.GetZDOID() };
                    hit.m_damage.m_fire = 40f;
                    FifthEdCombat.AttackRoll(d, hit);
                    Log("  fireball: " + FifthEdCombat.LastRollText + " -> " + hit.m_damage.m_fire);
                    E(FifthEdCombat.LastRollText != null && FifthEdCombat.LastRollText.Contains("save"), "fireball should roll a save");
                    E(hit.m_damage.m_fire == 40f || Mathf.Approximately(hit.m_damage.m_fire, 20f), "fireball damage should be full or half");
                }
                finally { FairyCombat.CurrentSpell = null; }
            }, 0.3f);

            // ---- monster attacks ---------------------------------------------------------
            yield return Step("v120 monster attack roll", () =>
            {
                // The roles are reversed here: the dummy attacks the player with a 30 blunt enemy
                // hit. Only the presence of a roll line is asserted; the resulting damage is only
                // logged.
                var hit = new HitData { m_point = player.GetCenterPoint(), m_hitType = HitData.HitType.EnemyHit };
                hit.m_damage.m_blunt = 30f;
                FefArmor.MonsterAttack(player, d, hit);
                Log("  " + FefArmor.LastLine + " -> " + hit.m_damage.m_blunt);
                E(!string.IsNullOrEmpty(FefArmor.LastLine), "no monster roll");
            }, 0.3f);

            // ---- skills ------------------------------------------------------------------
            yield return Step("v120 skills", () =>
            {
                // Every Skill value is rolled once at DC 10 to make sure none throws. The results
                // are ignored.
                foreach (Skill s in (Skill[])Enum.GetValues(typeof(Skill)))
                    FefSkills.Check(player, s, 10, "test", out string line, 0, true);
                E(!string.IsNullOrEmpty(FefSkills.SheetBlock(player)), "empty skills block");
                Log("  passive Perception " + FefSkills.Passive(player, Skill.Perception));
            }, 0.2f);

            // ---- hidden caches -----------------------------------------------------------
            yield return Step("v120 hidden cache table", () =>
            {
                int found = 0;
                Vector2s z = ZoneSystem.GetZone(player.transform.position);
                // Offsets run from −6 to 6 inclusive on both axes, which is 13×13 = 169 zones
                // centred on the player's zone. At least one must hold a cache.
                for (int dz = -6; dz <= 6; dz++)
                    for (int dx = -6; dx <= 6; dx++)
                        if (FefCaches.CacheAt(z.x + dx, z.y + dz, out _, out _)) found++;
                Log("  caches in the 13x13 zones around you: " + found);
                E(found > 0, "no caches generated");
            }, 0.1f);

            // ---- reactions ---------------------------------------------------------------
            yield return Step("v120 reactions", () =>
            {
                // Reaction state is reset first, so the HUD text shows a fresh state for this run.
                FefReactions.ResetForTest();
                Log("  " + FefReactions.HudText(player));
                E(!FefReactions.IsSpellcaster(d), "a boar is no spellcaster");
            }, 0.1f);

            // ---- class features ----------------------------------------------------------
            foreach (string cid in new[] { "Fighter", "Rogue", "Monk", "Paladin", "Cleric", "Sorcerer",
                                           "Warlock", "Ranger", "Barbarian", "Bard", "Druid", "Wizard" })
            {
                // Each of the twelve classes gets two steps: one lists its features, extra
                // attacks, sneak dice, crit range and resources, and one fires every feature at
                // the dummy. Class changes are not undone per class; the class is set to Wizard
                // for the cast loop and restored in the final step.
                string cls = cid;
                yield return Step("v120 class features " + cls, () =>
                {
                    PlayerClass.Set(player, cls);
                    // Only Fighter gets a fixed subclass (Tactician), so its subclass features
                    // appear. The original subclass is written back once the class loop ends.
                    if (cls == "Fighter") Subclass.Set(player, "Tactician");
                    var feats = FefClassFeatures.Features(player);
                    Log("  " + cls + ": " + string.Join(", ", feats.Select(f => f.Name))
                        + " | extra attacks " + FefClassFeatures.ExtraAttacks(player)
                        + " | sneak " + FefClassFeatures.SneakDice(player) + "d6 | crit " + FefClassFeatures.CritRange(player));
                    E(FefClassFeatures.SheetBlock(player) != null, "sheet block");
                    foreach (string res in FifthEd.ResourceNames(player))
                        Log("    " + FifthEd.ResourceLabel(res) + " " + FifthEd.ResourceLeft(player, res) + "/" + FifthEd.ResourceMax(player, res));
                }, 0.2f);

                yield return Step("v120 class feature use " + cls, () =>
                {
                    Park(player, d, ClearDir, 3f);
                    AimAt(d.GetCenterPoint());
                    // The feature list is copied before use, so using a feature cannot change the
                    // list being walked.
                    foreach (FefClassFeatures.Feature f in FefClassFeatures.Features(player).ToList())
                    {
                        if (f.Id == "DivineIntervention") continue;   // not wanted on a test dummy
                        FefClassFeatures.UseById(player, f.Id);
                    }
                    // Meta state left by the feature uses is cleared before the next class step.
                    FefClassFeatures.ClearMeta();
                }, 1.0f);
            }
            // This runs when the iterator resumes after the last class step, not inside a step.
            Subclass.Set(player, sub0);

            // ---- races -------------------------------------------------------------------
            foreach (string rid in FefRaceTraits.NewRaces.Select(r => r.Id))
            {
                string rc = rid;
                // Each new race must have a definition, a description, a translated display name
                // and a positive total ability bonus. Its racial ability is triggered only if the
                // player has the race-ability component.
                yield return Step("v120 race " + rc, () =>
                {
                    Race.Set(player, rc);
                    E(RaceDefs.Get(rc) != null, "race def");
                    E(FefRaceTraits.Description(rc) != null, "description");
                    E(!Localization.instance.Localize(RaceDefs.Get(rc).DisplayNameToken).StartsWith("$"), "untranslated name");
                    E(FifthEd.RacialBonus(player).Sum() > 0, "no ability bonus");
                    player.GetComponent<FairyRaceAbilityState>()?.TriggerAbility(rc);
                }, 1.0f);
            }

            yield return Step("v120 racial senses", () =>
            {
                // Race-level facts are checked by id, so only the darkness and darkvision readout
                // depends on the player's current race, set to Dwarf here.
                Race.Set(player, "Dwarf");
                E(FefRaceTraits.IsStonecunner("Dwarf"), "dwarves sense ore");
                E(FefRaceTraits.DarkvisionRange("Dwarf") > 0f, "dwarf darkvision");
                E(FefRaceTraits.DarkvisionRange("Human") <= 0f, "no human darkvision");
                Log("  dark here: " + FefRaceTraits.IsDark(player) + ", darkvision: " + FefRaceTraits.HasDarkvision(player));
            }, 0.3f);
            // Race is restored in its own step, before alignment, so later steps run with the
            // player's own race.
            yield return Step("v120 race restore", () => Race.Set(player, race0), 0.3f);

            // ---- alignment + background profile ------------------------------------------
            yield return Step("v120 alignment", () =>
            {
                // Sets LG and checks it against two deities. FromAxes(−1, −1) must give "CE", so
                // −1 on each axis maps to chaotic and to evil. Afterwards the stored value is
                // written back raw and the day key is cleared.
                FefAlignment.Set(player, "LG", true);
                E(FefAlignment.Get(player) == "LG", "set");
                E(FefAlignment.DeityCompatible(player, "Heimdall"), "LG fits Heimdall");
                E(!FefAlignment.DeityCompatible(player, "Loki"), "LG doesn't fit Loki");
                E(FefAlignment.FromAxes(-1, -1) == "CE", "axes");
                CD.Set(player, "fef_alignment", align0);
                CD.Set(player, "fef_alignment_day", null);
            }, 0.2f);

            yield return Step("v120 backgrounds + deities + feats", () =>
            {
                // Minimum counts: 13 backgrounds and 14 deities. One new subclass and three feats
                // are spot-checked for registration and text.
                bool a = FairyBackgrounds.All.Length >= 13;
                E(a, "backgrounds " + FairyBackgrounds.All.Length);
                bool b = FairyDeities.All.Length >= 14;
                E(b, "deities " + FairyDeities.All.Length);
                E(SubclassDefs.Get("BattleDomain") != null, "new subclasses registered");
                foreach (FairyFeat f in new[] { FairyFeat.Skilled, FairyFeat.WeaponTraining, FairyFeat.Ritekeeper })
                    E(!string.IsNullOrEmpty(FeatsExtra.Description(f)), "feat text " + f);
            }, 0.1f);

            // ---- cast every data spell against the dummy ---------------------------------
            PlayerClass.Set(player, "Wizard");
            // The class was set to Wizard just above. Counters are filled inside step lambdas and
            // read in the summary after the loop.
            int dealt = 0, casts = 0;
            // Enabled spells are copied to a list first; teleport spells in SkipCast are skipped.
            // Each cast gets a fresh dummy and 1000 eitr.
            foreach (FefSpell s in FefSpellData.All.Where(s => s.Enabled).ToList())
            {
                if (SkipCast.Contains(s.Id)) continue;
                d = Dummy();
                player.AddEitr(1000f);
                // Short-range spells (0 < Range < 6) park the dummy at 55% of range, but never
                // closer than 1.5 m. Other spells park it at 4 m. Range 5 gives 2.75 m, Range 2
                // gives 1.1, clamped to 1.5 m, and Range 0 or 30 gives 4 m.
                Park(player, d, ClearDir, s.Range > 0 && s.Range < 6f ? Mathf.Max(1.5f, s.Range * 0.55f) : 4f);

                // Health is read before the step's action runs. The after-value is read once the
                // step and its wait (1.6 s for damaging spells) have passed.
                float before = d != null ? d.GetHealth() : 0f;
                FefSpell ss = s;
                yield return Step("v120 cast " + ss.Key, () =>
                {
                    if (d != null) AimAt(d.GetCenterPoint());
                    // Auto-pick is set to 0 for the cast and back to −1 afterwards. The area point
                    // aims area spells at the dummy's feet and is cleared in a finally even if the
                    // cast throws.
                    FefPicker.TestAutoPick = 0;
                    FefSpellData.DebugAreaPoint = d != null ? d.transform.position : (Vector3?)null;
                    try { traits.DebugCast(ss.Id); }
                    finally { FefSpellData.DebugAreaPoint = null; }
                    FefPicker.TestAutoPick = -1;
                    casts++;
                }, ss.Damage != 0 ? 1.6f : 0.6f);

                if (ss.Damage != 0 && d != null)
                {
                    float after = d.GetHealth();
                    // A drop of more than 0.01 health counts as a hit. Otherwise the spell's
                    // shape, last save and last roll are logged under NOEFFECT. No check fails
                    // here, so a spell that does no damage is only reported.
                    if (after < before - 0.01f)
                    {
                        dealt++;
                        Log("  " + ss.Key + " dealt " + (before - after).ToString("0.#"));
                    }
                    else Log("NOEFFECT " + ss.Key + " (" + ss.Shape + ", last save: " + FefSaves.LastLine
                        + ", roll: " + FifthEdCombat.LastRollText + ")");
                }

                // Concentration is ended after every cast, so a concentration spell does not carry
                // into the next cast.
                if (traits.Concentrating.HasValue) traits.EndConcentration(false);
            }
            Log("  data spells cast: " + casts + ", damaging ones that hurt the dummy: " + dealt);

            yield return Step("v120 cleanup spells", () =>
            {
                // Cleanup removes the player's summons, all buffs, and every condition from the
                // player, collected over the whole cast loop.
                foreach (Character s in FefSummons.Mine(player, null))
                    FefSummons.Remove(s, false);
                FefBuffs.Clear();
                foreach (Cond c in Enum.GetValues(typeof(Cond))) FefCond.Remove(player, c);
            }, 0.5f);

            // ---- export ------------------------------------------------------------------
            yield return Step("v120 export", () =>
            {
                string dir = FefExport.WriteAll();
                Log("  exported to " + dir);
                // The check looks in the "export" folder under the spell config directory, not in
                // the returned path, and needs at least three JSON files there.
                string sub = System.IO.Path.Combine(FefSpellData.ConfigDir, "export");
                E(System.IO.Directory.Exists(sub) && System.IO.Directory.GetFiles(sub, "*.json").Length >= 3,
                  "export files in " + sub);
            }, 0.2f);

            // ---- wild shape CR text ------------------------------------------------------
            yield return Step("v120 wild shape CR text", () =>
            {
                PlayerClass.Set(player, "Druid");
                // LockReason returns null for a usable form, which the log prints as "ok".
                Log("  owlbear: " + (FefWildShapeForms.LockReason(player, "owlbear") ?? "ok")
                    + ", spider: " + (FefWildShapeForms.LockReason(player, "giantspider") ?? "ok"));
            }, 0.1f);

            yield return Step("v120 restore", () =>
            {
                // Class, subclass and exhaustion are restored here; race and alignment were
                // restored earlier.
                PlayerClass.Set(player, cls0);
                Subclass.Set(player, sub0);
                FefExhaustion.Set(player, 0, null);
            }, 0.3f);
        }

        // ------------------------------------------------------------- photographs

        static bool Cluttered(Vector3 pos, float r)
        {
            // The sphere is centred 3 m above the point and hits all layers but ignores triggers.
            // Terrain, characters and water volumes don't count; the first other collider, such as
            // a building, tree or rock, marks the spot as cluttered.
            foreach (Collider c in Physics.OverlapSphere(pos + Vector3.up * 3f, r, ~0,
                         QueryTriggerInteraction.Ignore))
            {
                if (c == null) continue;
                if (c.GetComponentInParent<Heightmap>() != null) continue;
                if (c.GetComponentInParent<Character>() != null) continue;
                if (c.GetComponentInParent<WaterVolume>() != null) continue;
                return true;
            }
            return false;
        }

        // A dry spot nearby with nothing standing on it, so the shots have a clear view.
        internal static Vector3 OpenSpot(Player p)
        {
            Vector3 from = p.transform.position;
            // Searches 12 rings from 10 to 120 m in 10 m steps, with 12 bearings 30° apart on each
            // ring: 144 candidates, nearest ring first. For example, i = 3 gives a 90° yaw,
            // pointing along +x.
            for (float r = 10f; r <= 120f; r += 10f)
                for (int i = 0; i < 12; i++)
                {
                    Vector3 pos = from + (Quaternion.Euler(0f, i * 30f, 0f) * Vector3.forward) * r;
                    if (ZoneSystem.instance == null ||
                        !ZoneSystem.instance.GetGroundHeight(pos, out float h)) continue;
                    // Ground lower than 0.5 m above water level is skipped, so shots are taken on
                    // dry land. A missing zone system or ground height also skips the candidate.
                    if (h < ZoneSystem.instance.m_waterLevel + 0.5f) continue;
                    pos.y = h;
                    if (!Cluttered(pos, 9f)) return pos;
                }
            // When no candidate is clear, the player's own position is returned, and the photos
            // are taken where the player stands.
            return from;
        }

        // Stand in the open, look the way you will shoot, and pull the camera in close.
        static void Face(Player p, Vector3 dir, float pitch = 16f, float dist = 5.5f)
        {
            // Direction is flattened to the horizontal; a near-zero direction falls back to world
            // forward, so LookRotation always gets a valid vector. Pitch and the body's rotation
            // are set together, so view and model face the same way.
            dir.y = 0;
            if (dir.sqrMagnitude < 0.01f) dir = Vector3.forward;
            p.m_lookYaw = Quaternion.LookRotation(dir.normalized);
            p.m_lookPitch = pitch;
            p.transform.rotation = Quaternion.LookRotation(dir.normalized);
            if (GameCamera.instance != null)
            {
                // The minimum distance is lowered if needed, so the camera can sit as close as
                // `dist` (5.5 m by default).
                GameCamera.instance.m_minDistance = Mathf.Min(GameCamera.instance.m_minDistance, dist);
                GameCamera.instance.m_distance = dist;
            }
        }

        /// <summary>
        /// Places the dummy `dist` metres from the player along a fixed flat direction, 0.1 m above
        /// the ground there, turned to face the player. Unlike Park, it leaves conditions alone and
        /// takes the ground height into account. A zero direction normalizes to zero and puts the
        /// dummy on the player's spot.
        /// </summary>
        static void ParkAt(Player p, Character d, Vector3 dir, float dist)
        {
            if (d == null) return;
            dir.y = 0;
            dir.Normalize();
            Vector3 pos = p.transform.position + dir * dist;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(pos, out float h))
                pos.y = h + 0.1f;
            Rigidbody rb = d.GetComponent<Rigidbody>();
            if (rb != null) { rb.isKinematic = true; rb.position = pos; }
            d.transform.position = pos;
            d.transform.rotation = Quaternion.LookRotation(-dir);
            d.m_faction = Character.Faction.ForestMonsters;
            if (d.IsTamed()) d.SetTamed(false);
            Physics.SyncTransforms();
        }

        /// <summary>
        /// Ends concentration, destroys every active zone object and clears buffs, so each
        /// photographed spell starts from an empty scene. The zones are walked over a copy, so the
        /// collection may change while they are destroyed.
        /// </summary>
        static void ClearEffects(Player p)
        {
            FairyTraits t = p.GetComponent<FairyTraits>();
            if (t != null && t.Concentrating.HasValue) t.EndConcentration(false);
            foreach (FefZone z in FefZone.Active.ToList()) if (z != null) UnityEngine.Object.Destroy(z.gameObject);
            FefBuffs.Clear();
        }

        // ---------------------------------------------------------------- photographs

        /// <summary>
        /// One spell per frame, in broad daylight, with the dummy squarely in the middle of the shot.
        /// </summary>
        static IEnumerable<object> Photos(Player player, StepFn Step, Action<string> Log,
            Func<Character> Dummy, Action<Vector3> AimAt, Func<Vector3> ClearDir)
        {
            // Screenshots go to fef-photos under the BepInEx root. CreateDirectory does nothing
            // when the folder already exists.
            string dir = System.IO.Path.Combine(BepInEx.Paths.BepInExRootPath, "fef-photos");
            System.IO.Directory.CreateDirectory(dir);

            FairyTraits traits = player.GetComponent<FairyTraits>();
            string cls0 = PlayerClass.Get(player), race0 = Race.Get(player);
            Vector3 home = player.transform.position;
            // The camera distance falls back to 4 when there is no camera, so the final restore
            // always has a value to write.
            float camDist0 = GameCamera.instance != null ? GameCamera.instance.m_distance : 4f;

            // Debug time of day pins the light at midday until the restore step turns it off.
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0.5f;     // midday
            PlayerClass.Set(player, "Wizard");

            // `look` is reassigned inside the framing step. The code after that yield reads the
            // new value, because the step has run by the time the iterator resumes.
            Vector3 look = Vector3.forward;
            yield return Step("photo120 open ground", () =>
            {
                Vector3 spot = OpenSpot(player);
                // The player is lifted 0.3 m above the spot so they don't land inside the ground.
                // The 4 s wait follows the teleport before anything is framed.
                player.TeleportTo(spot + Vector3.up * 0.3f, player.transform.rotation, false);
                Log("  photo spot " + spot + " (moved " + Vector3.Distance(spot, home).ToString("0") + " m)");
            }, 4f);

            // A plain target-indicator ring and a plain view, with the grass tidied away.
            object saveTarget = FefVisuals.TargetIndicators != null ? (object)FefVisuals.TargetIndicators.Value : null;
            // The indicator setting was saved before this step as a boxed value, or null when
            // there is no config entry. The restore writes it back only when both exist.
            yield return Step("photo120 frame", () =>
            {
                if (FefVisuals.TargetIndicators != null) FefVisuals.TargetIndicators.Value = "Always";
                if (ClutterSystem.instance != null && ClutterSystem.instance.m_grassRoot != null)
                    ClutterSystem.instance.m_grassRoot.SetActive(false);
                look = ClearDir();
                Face(player, look, 16f, 5.5f);
            }, 1f);

            // ---- a set of area and effect spells over open ground ------------------------
            Dummy();
            string[] keys = { "FlamingSphere", "WallOfFire", "Web", "Darkness", "FogCloud", "SpikeGrowth", "BladeBarrier",
                              "TinyHut", "Daylight", "BlackTentacles", "Cloudkill", "SleetStorm", "GuardianOfFaith",
                              "Entangle", "AcidArrow", "Disintegrate", "CircleOfDeath", "HypnoticPattern",
                              "InsectPlague", "GlobeOfInvulnerability", "FireShield", "MirrorImage", "Sanctuary", "Blight" };
            // A missing key is logged and skipped, not failed. Each spell gets a fresh dummy 7 m
            // ahead, a reset camera and three steps: cast, screenshot after 0.5 s, then clear
            // after 1.2 s.
            foreach (string key in keys)
            {
                FefSpell sd = FefSpellData.ByKey(key);
                if (sd == null) { Log("  no spell " + key); continue; }
                Character d = Dummy();
                ParkAt(player, d, look, 7f);
                Face(player, look, 16f, 5.5f);
                player.AddEitr(1000f);
                string nameKey = key;
                yield return Step("photo120 " + nameKey, () =>
                {
                    AimAt(d.GetCenterPoint());
                    FefSpellData.DebugAreaPoint = d.transform.position;
                    // The finally clears the area point even when the cast throws, so later casts
                    // don't aim at this dummy's spot.
                    try { traits.DebugCast(sd.Id); } finally { FefSpellData.DebugAreaPoint = null; }
                }, 0.5f);
                yield return Step("photo120 " + nameKey + " shot", () =>
                    ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(dir, "v120_spell_" + nameKey + ".png")), 1.2f);
                // Clearing after each shot keeps zones and buffs from one spell out of the next
                // photo.
                yield return Step("photo120 " + nameKey + " end", () => { ClearEffects(player); }, 0.4f);
            }

            // One dummy serves the ring, mark and condition shots that follow.
            Character dx = Dummy();
            ParkAt(player, dx, look, 7f);
            Face(player, look, 16f, 5.5f);
            // HoldMonster is selected to show the single-target ring, and Cloudkill next to show
            // the area ring; neither is cast.
            yield return Step("photo120 target ring", () => { AimAt(dx.GetCenterPoint()); traits.DebugSelectSpell(FairyAbility.HoldMonster); }, 1f);
            yield return Step("photo120 target ring shot", () =>
                ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(dir, "v120_target_single.png")), 0.6f);
            yield return Step("photo120 area ring", () => traits.DebugSelectSpell(FairyAbility.Cloudkill), 1f);
            yield return Step("photo120 area ring shot", () =>
                ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(dir, "v120_target_area.png")), 0.6f);

            // Status marks and conditions on the dummy.
            yield return Step("photo120 marks", () =>
            {
                // Marks and conditions last 20 s, long enough to span this step and the shot after
                // it.
                FefVisuals.Mark(dx, "icon_spell_huntersmark", 20f);
                FefVisuals.Mark(dx, "icon_spell_bane", 20f);
                FefCond.Apply(dx, Cond.Frightened, 20f, 0, null);
                FefCond.Apply(dx, Cond.Restrained, 20f, 0, null);
            }, 1f);
            yield return Step("photo120 marks shot", () =>
                ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(dir, "v120_marks_and_conditions.png")), 0.6f);
            yield return Step("photo120 paralyzed", () =>
            {
                // Paralyzed and Petrified are stacked for the tint shot and last 10 s.
                FefCond.Apply(dx, Cond.Paralyzed, 10f, 0, null); FefCond.Apply(dx, Cond.Petrified, 10f, 0, null);
            }, 1f);
            yield return Step("photo120 paralyzed shot", () =>
                ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(dir, "v120_petrified_tint.png")), 0.6f);

            // Your own conditions on the HUD, with exhaustion on top.
            yield return Step("photo120 player conditions", () =>
            {
                // Blinded lasts 6 s; exhaustion at level 3 stays until the clear step after the
                // shot.
                FefCond.Apply(player, Cond.Blinded, 6f, 0, null);
                FefExhaustion.Set(player, 3, "photo");
            }, 1f);
            yield return Step("photo120 player conditions shot", () =>
                ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(dir, "v120_player_blinded_exhausted.png")), 0.6f);
            yield return Step("photo120 player conditions clear", () =>
            {
                FefCond.Remove(player, Cond.Blinded); FefExhaustion.Set(player, 0, null);
            }, 0.5f);

            // A legendary boss, with its resistance count in the HUD block.
            GameObject boss = null;
            // `boss` is assigned inside the step and read by the later boss steps. The spawn
            // stands 14 m along the view, facing back at the player, and gets a 4 s wait.
            yield return Step("photo120 boss spawn", () =>
            {
                GameObject prefab = ZNetScene.instance.GetPrefab("Eikthyr");
                Vector3 at = player.transform.position + ClearDir() * 12f;
                at = player.transform.position + look * 14f;
                boss = UnityEngine.Object.Instantiate(prefab, at, Quaternion.LookRotation(-look));
                Character c = boss.GetComponent<Character>();
            }, 4f);
            yield return Step("photo120 boss shot", () =>
                ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(dir, "v120_legendary_hud.png")), 1f);
            yield return Step("photo120 boss resist", () =>
            {
                Character c = boss.GetComponent<Character>();
                // Fails unless Eikthyr counts as legendary. The remaining resistance count is
                // logged, not asserted.
                E(FefLegendary.IsLegendary(c), "Eikthyr should be legendary");
                Log("  Eikthyr legendary resistances left: " + FefLegendary.ResistancesLeft(c));
            }, 3f);
            yield return Step("photo120 boss shot 2", () =>
                ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(dir, "v120_legendary_hud_2.png")), 0.5f);
            // ZNetScene.Destroy is used for removal, and only when the spawn succeeded.
            yield return Step("photo120 boss remove", () => { if (boss != null) ZNetScene.instance.Destroy(boss); }, 1f);

            // ---- the Adventurer's Log, every tab -----------------------------------------
            FairyAdventurersLog.Tab[] tabs = { FairyAdventurersLog.Tab.Skills, FairyAdventurersLog.Tab.Features,
                                               FairyAdventurersLog.Tab.Reactions, FairyAdventurersLog.Tab.Alignment,
                                               FairyAdventurersLog.Tab.Dice, FairyAdventurersLog.Tab.Deity,
                                               FairyAdventurersLog.Tab.Spells };
            // Each of the seven tabs is opened and shot. Features forces Fighter and Spells forces
            // Wizard, and the class stays as last set until the restore step. The log is closed
            // once, after the last tab.
            foreach (FairyAdventurersLog.Tab t in tabs)
            {
                yield return Step("photo120 log " + t, () =>
                {
                    if (t == FairyAdventurersLog.Tab.Features) PlayerClass.Set(player, "Fighter");
                    if (t == FairyAdventurersLog.Tab.Spells) PlayerClass.Set(player, "Wizard");
                    FairyAdventurersLog.Open(t);
                }, 0.8f);
                yield return Step("photo120 log " + t + " shot", () =>
                    ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(dir, "v120_log_" + t + ".png")), 0.4f);
            }
            yield return Step("photo120 log close", () => FairyAdventurersLog.Close(), 0.3f);

            // ---- session zero and the character sheet ------------------------------------
            yield return Step("photo120 session zero", () => FefSessionZero.Open(player), 1f);
            // Session zero is opened, shot and closed in three steps, using the close call made
            // for testing.
            yield return Step("photo120 session zero shot", () =>
                ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(dir, "v120_session_zero.png")), 0.4f);
            yield return Step("photo120 session zero close", () => FefSessionZero.CloseForTest(), 0.3f);

            // The sheet is toggled on as a Paladin and toggled off after the shot. It relies on
            // the two toggles pairing up, so a sheet that was already open would end up open.
            yield return Step("photo120 sheet", () => { PlayerClass.Set(player, "Paladin"); FairyCharacterSheetGui.ToggleForLocalPlayer(); }, 1f);
            yield return Step("photo120 sheet shot", () =>
                ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(dir, "v120_character_sheet.png")), 0.4f);
            yield return Step("photo120 sheet close", () => FairyCharacterSheetGui.ToggleForLocalPlayer(), 0.3f);

            // ---- every new race, looking at the camera, named and tinted -----------------
            RaceLookCommand cmdFace = new RaceLookCommand();
            // One RaceLookCommand instance is reused for every new race. It runs its face and zoom
            // subcommands and the HUD is hidden for a clean portrait. The restore step clears
            // RaceLookCommand.Photo and shows the HUD again.
            foreach (string rid in FefRaceTraits.NewRaces.Select(r => r.Id))
            {
                yield return Step("photo120 race " + rid, () =>
                {
                    Race.Set(player, rid);
                    cmdFace.Run(new[] { "face", "0", "5" });
                    cmdFace.Run(new[] { "zoom", "1.6" });
                    if (Hud.instance != null) Hud.instance.m_userHidden = true;
                }, 2f);
                yield return Step("photo120 race " + rid + " shot", () =>
                    ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(dir, "v120_race_" + rid + ".png")), 0.5f);
            }

            // ------------------------------------------------------------------- restore everything
            yield return Step("photo120 restore", () =>
            {
                // Restores race, class, daylight, grass, indicator setting and camera distance,
                // clears the marks, and teleports the player back home. The icon sheet steps below
                // run after this restore.
                RaceLookCommand.Photo = false;
                if (Hud.instance != null) Hud.instance.m_userHidden = false;
                Race.Set(player, race0);
                PlayerClass.Set(player, cls0);
                FefVisuals.CleanMarks();
                EnvMan.instance.m_debugTimeOfDay = false;
                if (ClutterSystem.instance != null && ClutterSystem.instance.m_grassRoot != null)
                    ClutterSystem.instance.m_grassRoot.SetActive(true);
                if (FefVisuals.TargetIndicators != null && saveTarget != null)
                    FefVisuals.TargetIndicators.Value = (string)saveTarget;
                if (GameCamera.instance != null) GameCamera.instance.m_distance = camDist0;
                player.TeleportTo(home + Vector3.up * 0.3f, player.transform.rotation, false);
            }, 0.5f);

            // ---- the icon sheet ----------------------------------------------------------
            yield return Step("photo120 icon sheet", () => FefIconSheet.Show = true, 1f);
            // The icon sheet is switched on, shot, and switched off in three steps.
            yield return Step("photo120 icon sheet shot", () =>
                ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(dir, "v120_icons.png")), 0.5f);
            yield return Step("photo120 icon sheet off", () => FefIconSheet.Show = false, 0.2f);
        }

        // --------------------------------------------------------- animation flow tests

        static string AnimState(Player p)
        {
            // One entry per animator layer, written as name=state hash@weight to one decimal, then
            // the "falling" parameter. Anim searches this text for "falling=False".
            Animator a = p.m_animator;
            if (a == null) return "(no animator)";
            var lines = new List<string>();
            for (int i = 0; i < a.layerCount; i++)
            {
                AnimatorStateInfo si = a.GetCurrentAnimatorStateInfo(i);
                lines.Add(a.GetLayerName(i) + "=" + si.shortNameHash + "@" + a.GetLayerWeight(i).ToString("0.#"));
            }
            bool falling = false;
            // An exception while reading the parameter leaves `falling` false instead of failing
            // the readout.
            try { falling = a.GetBool("falling"); } catch { }
            return string.Join(" ", lines) + " falling=" + falling;
        }

        /// <summary>
        /// Stands still with a bow in hand, then flies with it: draws, blocks and casts in the air,
        /// logging the animator state at each point.
        /// </summary>
        static IEnumerable<object> Anim(Player player, StepFn Step, Action<string> Log)
        {
            // Snapshots race here. Armour, set-aside items, the added bow and arrows, and carry
            // weight are recorded during setup and undone in the landing step.
            FairyFlight flight = player.GetComponent<FairyFlight>();
            string race0 = Race.Get(player);
            Inventory inv = player.GetInventory();

            // ---- armour off, a bow in hand, nothing to weigh it down -------------------------
            var armor = new List<ItemDrop.ItemData>();
            // `bow`, `arrows`, `ownBow` and `mid` are filled inside step lambdas and read by later
            // steps and the frame loops.
            ItemDrop.ItemData bow = null, arrows = null;
            string dir = System.IO.Path.Combine(BepInEx.Paths.BepInExRootPath, "fef-photos");
            System.IO.Directory.CreateDirectory(dir);
            float carry0 = player.m_maxCarryWeight;
            var setAside = new List<ItemDrop.ItemData>();
            bool ownBow = false;
            string mid = null;

            // Setup sets the race to Fairy and raises carry weight to 100000, so encumbrance
            // cannot block flight.
            yield return Step("anim setup", () =>
            {
                Race.Set(player, "Fairy");
                player.m_maxCarryWeight = 100000f;

                // The four worn armour pieces are unequipped and recorded, so cleanup can put them
                // back on.
                foreach (ItemDrop.ItemData it in new[] { player.m_chestItem, player.m_legItem,
                                                         player.m_helmetItem, player.m_shoulderItem })
                {
                    if (it == null) continue;
                    armor.Add(it);
                    player.UnequipItem(it, false);
                }
                // Up to two unequipped items with a drop prefab are taken out of the bag, leaving
                // bows and ammo alone. They are added back at cleanup.
                foreach (ItemDrop.ItemData it in inv.GetAllItems()
                             .Where(i => !i.m_equipped && i.m_dropPrefab != null
                                         && i.m_shared.m_skillType != Skills.SkillType.Bows
                                         && i.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Ammo).Take(2).ToList())
                {
                    setAside.Add(it);
                    inv.RemoveItem(it);
                }

                // An existing bow is preferred; otherwise a BowFineWood is added, and `ownBow`
                // records which case applied, so cleanup removes only an added bow.
                bow = inv.GetAllItems().FirstOrDefault(i => i.m_shared.m_skillType == Skills.SkillType.Bows);
                ownBow = bow != null;
                if (bow == null) bow = inv.AddItem("BowFineWood", 1, 1, 0, 0L, "", false);
                arrows = inv.GetAllItems().FirstOrDefault(i => i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo
                                                               && i.m_shared.m_ammoType == "$ammo_arrows");
                if (arrows == null) arrows = inv.AddItem("ArrowWood", 50, 1, 0, 0L, "", false);
                else arrows = null;   // already carrying some; don't disturb it at the end
                // This lookup runs after any arrows were added, so it finds usable arrows whether
                // they were already in the bag or just added.
                ItemDrop.ItemData useArrows = inv.GetAllItems().FirstOrDefault(i => i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo
                                                                                    && i.m_shared.m_ammoType == "$ammo_arrows");
                E(bow != null && inv.ContainsItem(bow), "no bow in the bag");
                E(useArrows != null, "no arrows in the bag");
                player.EquipItem(bow, true);
                Log("  bow " + bow.m_shared.m_name + ", arrows x" + useArrows.m_stack);
                player.AddStamina(1000f);
            }, 0.8f);
            yield return Step("anim ground idle", () => Log("  ground: " + AnimState(player)), 0.1f);

            // ---- airborne with it equipped ---------------------------------------------------
            yield return Step("anim take off", () =>
            {
                // Flight is forced on and the body is given 6 m/s upward; the 1.5 s wait lets the
                // player leave the ground before the idle readout.
                flight.DebugSetActive(true);
                player.m_body.linearVelocity = Vector3.up * 6f;
            }, 1.5f);
            yield return Step("anim flying idle", () =>
            {
                var w = player.GetCurrentWeapon();
                Log("  flying: " + AnimState(player) + " active=" + flight.Active
                    + " canFly=" + player.GetComponent<FairyTraits>()?.CanFly()
                    + " encumbered=" + player.IsEncumbered()
                    + " weapon=" + (w != null ? (w.m_shared.m_name + " bowDraw=" + w.m_shared.m_attack.m_bowDraw) : "none")
                    + " stamina=" + player.GetStaminaPercentage().ToString("0.00"));
                // Flight must be active by now; the logged weapon, stamina and encumbrance values
                // help explain a failure.
                E(flight.Active, "flight did not start");
            }, 0.1f);

            // ---- draw the bow while flying ---------------------------------------------------
            float drawUntil = Time.time + 1.2f;
            // For 1.2 s, one frame at a time, the attack is held and stamina topped up by 5 per
            // frame. A single snapshot and screenshot are taken on the first frame after 0.7 s, in
            // the last 0.5 s of the draw.
            mid = null;
            while (Time.time < drawUntil)
            {
                // The held attack goes through the same path the keyboard and gamepad use.
                FefAnimFixes.TestAttackHold = true;
                player.AddStamina(5f);
                // `mid` doubles as a once-only guard: after the first capture it is non-null, so
                // no more snapshots or screenshots are taken.
                if (mid == null && Time.time > drawUntil - 0.5f)
                {
                    mid = AnimState(player) + " draw=" + player.GetAttackDrawPercentage().ToString("0.00")
                          + " drawTime=" + player.m_attackDrawTime.ToString("0.00")
                          + " hold=" + player.m_attackHold + " minor=" + player.InMinorAction()
                          + " blocking=" + player.m_blocking;
                    // Shot while the bar is still charging.
                    ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(dir, "v120_anim_bow_flying.png"));
                }
                // Yielding null waits exactly one frame, outside StepFn, so the hold flag is
                // applied every frame.
                yield return null;
            }
            FefAnimFixes.TestAttackHold = false;
            yield return Step("anim bow draw while flying", () =>
            {
                Log("  drawing while flying: " + mid);
                FefAnimFixes.LastAudit = mid;
                // The snapshot must show "falling=False". The bow counts as drawn if the current
                // draw is above 0.2, or if the snapshot shows a draw between 0.01 and 0.99, such
                // as "draw=0.35". For "draw=1.00" only the first condition can pass.
                E(mid != null && mid.Contains("falling=False"), "animator still in the falling state while drawing");
                E(player.GetAttackDrawPercentage() > 0.2f || (mid.Contains("draw=0.") && !mid.Contains("draw=0.00")),
                  "the bow never drew");
            }, 0.1f);

            // ---- release, after the draw has built up ----------------------------------------
            yield return Step("anim bow release", () => { FefAnimFixes.TestAttackHold = false; }, 1.0f);
            // The hold was dropped just before; the release step's 1 s wait lets the shot finish
            // before the animator is read again.
            yield return Step("anim after release", () => Log("  after release: " + AnimState(player)), 0.1f);

            // ---- block while flying ----------------------------------------------------------
            float blockUntil = Time.time + 0.8f;
            // The block is held for 0.8 s and the state is sampled once in the last 0.3 s, in the
            // same way as the draw loop. Nothing is asserted; it is only logged.
            string blockState = null;
            FefAnimFixes.TestBlockHold = true;
            while (Time.time < blockUntil)
            {
                if (blockState == null && Time.time > blockUntil - 0.3f)
                    blockState = AnimState(player) + " blocking=" + player.IsBlocking();
                yield return null;
            }
            FefAnimFixes.TestBlockHold = false;
            yield return Step("anim block while flying", () =>
                Log("  blocking while flying: " + blockState), 0.3f);

            // ---- cast while flying ------------------------------------------------------------
            yield return Step("anim cast while flying", () =>
                player.GetComponent<FairyTraits>().DebugCast(FairyAbility.MagicMissile), 0.4f);
            // Magic Missile is cast mid-flight, and the animator is read 0.4 s later; this too is
            // logged, not checked.
            yield return Step("anim cast state", () => Log("  casting while flying: " + AnimState(player)), 0.1f);

            // ------------------------------------------------------------------- put it all back
            yield return Step("anim land + cleanup", () =>
            {
                // Lands, then undoes setup: the bow is removed only if it was added, arrows only
                // if they were added, and set-aside items go back in the bag. Armour is
                // re-equipped if still carried, and carry weight and race are restored.
                flight.DebugSetActive(false);
                if (bow != null) player.UnequipItem(bow, true);
                if (bow != null && !ownBow) inv.RemoveItem(bow);
                if (arrows != null) inv.RemoveItem(arrows);
                foreach (ItemDrop.ItemData it in setAside) inv.AddItem(it);
                foreach (ItemDrop.ItemData it in armor) if (inv.ContainsItem(it)) player.EquipItem(it, false);
                player.m_maxCarryWeight = carry0;
                Race.Set(player, race0);
            }, 2.0f);
        }
    }
}
