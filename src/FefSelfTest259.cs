/*
 * Runs a scripted self-test that puts the local player into chosen classes, subclasses and levels,
 * then checks that each class and subclass feature is off one level early and on at its expected
 * level. Run forwards everything Steps yields, and Steps yields one Step per check. The filter
 * decides which named parts run. Each Step wraps an action that uses E to throw on the first
 * failed expectation, so nothing after the failed check in that action runs. Steps first saves the
 * player's level cap, level bonus, class, subclass and optional-feature toggle, and its final
 * clean-up step writes them back. The sub-sequences save and restore their own extra per-player
 * keys. Several steps depend on state left by the step before them, so their order matters.
 * Private members are reached through reflection, Traverse or AccessTools.
 */
using System; using System.Collections; using System.Collections.Generic; using System.Linq; using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    // Class features at their PHB levels (F5.1).
    public static class FefSelfTest259
    {
        /// <summary>
        /// Builds a fresh sword-skill hit whose only damage set here is the given slash, so
        /// GetTotalDamage starts at that amount before any feature changes it. For example,
        /// SliceAsSkilled(10) totals 10, and a check that reads 20 afterwards shows that a feature
        /// doubled it. It is internal so other test classes can share it.
        /// </summary>
        internal static HitData SliceAsSkilled(float slash)
        {
            var hit = new HitData { m_skill = Skills.SkillType.Swords };
            hit.m_damage.m_slash = slash;
            return hit;
        }

        /// <summary>
        /// Places a copy of the named prefab in front of the player and turns it to face the
        /// player. It returns null when there is no ZNetScene or no prefab with that name, and the
        /// callers assert on that. The result can also be null if the spawned object has no
        /// Character component.
        /// </summary>
        static Character SpawnAhead(Player player, string prefab, float dist, float side)
        {
            var src = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            if (src == null) return null;
            // The offsets are in the player's own frame: dist metres forward, side metres to the
            // right (negative means left) and 0.3 m up. For example, (4, -1) puts the creature 4 m
            // ahead and 1 m to the left.
            var pos = player.transform.position + player.transform.forward * dist + player.transform.right * side + Vector3.up * 0.3f;
            var go = UnityEngine.Object.Instantiate(src, pos, Quaternion.LookRotation(-player.transform.forward));
            var ai = go.GetComponent<BaseAI>();
            if (ai != null) ai.enabled = false; // test dummies don't wander off or fight us
            return go.GetComponent<Character>();
        }

        /// <summary>
        /// Removes a spawned creature. When the object has a valid ZNetView it is destroyed through
        /// the network view; otherwise the plain Unity object is destroyed. A null argument is
        /// ignored, so clean-up can still run after a spawn failed.
        /// </summary>
        static void Despawn(Character c)
        {
            if (c == null) return;
            var z = c.GetComponent<ZNetView>();
            if (z != null && z.IsValid()) { z.Destroy(); return; }
            UnityEngine.Object.Destroy(c.gameObject);
        }

        /// <summary>
        /// The assertion used by every step. A false condition throws with the given text as the
        /// message, which is why each message names what went wrong, often with the values actually
        /// read. The rest of that step's action is skipped.
        /// </summary>
        static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        /// <summary>
        /// The part names listed in Doc are the words Want matches in the filter, joined with '+'.
        /// An empty filter runs every part.
        /// </summary>
        [FefScope("phbaudit", "v259", new string[] { }, Doc = "base class features at their PHB levels (F5.1); filter barbarian+cleric+druid+monk+bard+sorcerer+defaults+kits+spells+ladders+part4+martial+arcane+wizard")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            // Flattens the lazy step sequence into the IEnumerator that the runner consumes. No
            // step's setup runs until the runner advances to it.
            foreach (var s in Steps(player, Step, Log, filter)) yield return s;
        }

        /// <summary>
        /// A null or empty filter selects every part. Otherwise the filter is split on '+', each
        /// piece is trimmed, and the pieces are compared whole and without regard to case. "Monk +
        /// ARCANE" selects "monk" and "arcane", but "mon" selects nothing.
        /// </summary>
        static bool Want(string filter, string part) => string.IsNullOrEmpty(filter) || filter.Split('+').Any(s => s.Trim().Equals(part, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Sets class, then subclass, then level, in that order, on the same player. A null sub is
        /// passed straight to Subclass.Set.
        /// </summary>
        static void Be(Player p, string cls, int lvl, string sub = null)
        { PlayerClass.Set(p, cls); Subclass.Set(p, sub); PlayerLevel.SetLevel(p, lvl); }

        /// <summary>
        /// True when any line of either sheet source begins with the given text. Because this is a
        /// prefix match, "Song of Rest: d8" also accepts a longer line that starts the same way.
        /// StartsWith(string) compares using the current culture.
        /// </summary>
        static bool Line(Player p, string start) => FefPhbGates.SheetLines(p).Concat(FefClassFeatures20.SheetLines(p)).Any(l => l.StartsWith(start));

        /// <summary>
        /// Invokes a non-public, parameterless instance method of FairyClassState by name. A
        /// misspelt name makes GetMethod return null and the Invoke throw. An exception from the
        /// method itself arrives wrapped in a TargetInvocationException.
        /// </summary>
        static void Call(FairyClassState cs, string method) => typeof(FairyClassState).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(cs, null);

        /// <summary>
        /// Looks a feature up by its Id in the player's current feature list, so the answer follows
        /// whatever class, subclass and level were last set.
        /// </summary>
        static bool Has(Player p, string id) => FefClassFeatures.Features(p).Any(f => f.Id == id);

        /// <summary>
        /// Unlike Line, this is a substring match over the capstone sheet lines, so the name may
        /// appear anywhere in a line.
        /// </summary>
        static bool CapstoneLine(Player p, string name) => FefSubclassCapstones.SheetLines(p).Any(l => l.Contains(name));

        /// <summary>
        /// Writes the RageActive property directly through Traverse, so a test can switch raging on
        /// or off without going through whatever normally starts a rage.
        /// </summary>
        static void Rage(FairyClassState cs, bool on) => Traverse.Create(cs).Property("RageActive").SetValue(on);

        // A 10-slash sword hit on the player, run through the subclass ladders.
        static float SelfHit(Player p, Func<HitData, HitData> setup = null)
        {
            // The player is both attacker and target. A 10-slash baseline makes any ladder effect
            // show as a departure from 10.
            var hit = SliceAsSkilled(10f);
            // The setup callback may change the hit in place or return another one; whichever it
            // returns is what the ladder sees.
            if (setup != null) hit = setup(hit);
            FefSubclassLadder.Attacker(p, p, hit);
            return hit.GetTotalDamage();
        }

        static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            // These originals are captured before anything is changed, so the final clean-up step
            // can write them back.
            int cap0 = PlayerLevel.Cap.Value, bonus0 = PlayerLevel.Bonus(player);
            string cls0 = PlayerClass.Get(player), sub0 = Subclass.Get(player);
            bool tasha0 = FefOptionalFeatures.Enabled.Value;
            var cs = player.GetComponent<FairyClassState>();
            // Raising the cap to 20 lets the checks set levels up to 20; cap0 holds the old value.
            PlayerLevel.Cap.Value = 20;

            // Barbarian gates: Reckless Attack may not switch on at level 1 and must toggle at 2,
            // Feral Instinct first appears in the 6-to-7 gains, and Relentless Rage starts at 11.
            if (Want(filter, "barbarian")) yield return Step("v259 barbarian: Reckless Attack 2, Feral Instinct 7, Relentless Rage 11", () =>
            {
                E(cs != null, "no FairyClassState");
                Be(player, "Barbarian", 1);
                // Forces Reckless off first, so the next toggle is a single attempt to switch it
                // on.
                if (cs.RecklessOn) Call(cs, "ToggleReckless");
                Call(cs, "ToggleReckless");
                E(!cs.RecklessOn, "Reckless Attack turned on at level 1");
                E(!Line(player, "Reckless Attack"), "Reckless Attack on the sheet at 1");
                PlayerLevel.SetLevel(player, 2);
                Call(cs, "ToggleReckless");
                E(cs.RecklessOn, "Reckless Attack refused at level 2");
                Call(cs, "ToggleReckless");
                E(!cs.RecklessOn, "Reckless Attack didn't turn off");
                // NewFeatures(player, from, to) lists what is gained between two levels; the
                // level-up panel check uses it.
                E(FefLevelUpGains.NewFeatures(player, 1, 2).Any(l => l.StartsWith("Reckless Attack")), "the level-up panel doesn't name Reckless Attack at 2");
                PlayerLevel.SetLevel(player, 6);
                E(!Line(player, "Feral Instinct"), "Feral Instinct at 6");
                E(FefLevelUpGains.NewFeatures(player, 6, 7).Any(l => l.StartsWith("Feral Instinct")), "Feral Instinct not new at 7");
                // Relentless Rage: DC 10, +5 after every use, back to 10 on a short rest.
                FefPhbGates.ResetRelentless(player);
                // At level 10 even a roll of 20 must fail, which shows that the gate, not the
                // roll, refused.
                PlayerLevel.SetLevel(player, 10);
                E(!FefPhbGates.TryRelentless(player, 20), "Relentless Rage at level 10");
                PlayerLevel.SetLevel(player, 11);
                E(FefPhbGates.RelentlessDC(player) == 10, "first DC " + FefPhbGates.RelentlessDC(player));
                // The DC climbs by 5 after every use, whether the save succeeds or fails. A 20
                // against DC 10 succeeds and the DC moves to 15; a 1 against 15 fails and it moves
                // to 20.
                E(FefPhbGates.TryRelentless(player, 20), "a natural 20 failed");
                E(FefPhbGates.RelentlessDC(player) == 15, "second DC " + FefPhbGates.RelentlessDC(player));
                E(!FefPhbGates.TryRelentless(player, 1), "a natural 1 saved");
                E(FefPhbGates.RelentlessDC(player) == 20, "third DC " + FefPhbGates.RelentlessDC(player));
                // A rolled save also has the CON modifier.
                int mod = FifthEd.SaveBonus(player, Abil.CON);
                bool withMod = FefPhbGates.TryRelentless(player, 10);
                // Because == binds more loosely than >=, this compares withMod with (10 + mod >=
                // 20). With a CON modifier of +3, 13 is below 20, so the save must fail; only a
                // modifier of +10 or more would pass.
                E(withMod == 10 + mod >= 20, "a 10 + " + mod + " against DC 20 gave " + withMod);
                FifthEd.ShortRest(player);
                // A short rest must bring the DC back down to 10.
                E(FefPhbGates.RelentlessDC(player) == 10, "a short rest left the DC at " + FefPhbGates.RelentlessDC(player));
                Log("  Reckless 2, Feral Instinct 7, Relentless 11: DC 10 -> 15 -> 20 -> rest 10 (CON save +" + mod + ")");
            }, 0.1f);

            // Channel Divinity maximum for a cleric at 1, 2 and 6 must read 0, 1 and 2; a paladin
            // must have 0 at 2 and 1 at 3.
            if (Want(filter, "cleric")) yield return Step("v259 cleric Channel Divinity from 2, paladin's at 3 always", () =>
            {
                Be(player, "Cleric", 1);
                int c1 = FifthEd.ResourceMax(player, "ChannelDivinity");
                PlayerLevel.SetLevel(player, 2);
                int c2 = FifthEd.ResourceMax(player, "ChannelDivinity");
                PlayerLevel.SetLevel(player, 6);
                int c6 = FifthEd.ResourceMax(player, "ChannelDivinity");
                E(c1 == 0 && c2 == 1 && c6 == 2, "cleric CD 1/2/6: " + c1 + "/" + c2 + "/" + c6);
                // A paladin's own is always there, with Tasha's options off too.
                FefOptionalFeatures.Enabled.Value = false;
                Be(player, "Paladin", 2);
                int p2 = FifthEd.ResourceMax(player, "ChannelDivinity");
                PlayerLevel.SetLevel(player, 3);
                int p3 = FifthEd.ResourceMax(player, "ChannelDivinity");
                // The toggle is restored before the asserts, so a failed check does not leave it
                // switched off.
                FefOptionalFeatures.Enabled.Value = tasha0;
                E(p2 == 0 && p3 == 1, "paladin CD 2/3 with Tasha's options off: " + p2 + "/" + p3);
                // The cleric's rules note must mention level 2.
                E(FifthEd.ClassRulesNote("Cleric").Contains("level 2"), "the cleric's rules note doesn't say level 2");
                Log("  cleric CD 0/1/2 at 1/2/6; paladin 0/1 at 2/3");
            }, 0.1f);

            // Druid gates: Wild Shape uses must go from 0 at level 1 to 2 at level 2, and Timeless
            // Body must appear at 18 and not 17.
            if (Want(filter, "druid")) yield return Step("v259 druid Wild Shape from 2, Timeless Body 18", () =>
            {
                Be(player, "Druid", 1);
                int w1 = FifthEd.ResourceMax(player, "WildShape");
                // Refuse returns true when its gate blocks the named feature for the class at the
                // given level, so at druid 1 it must refuse.
                E(FefPhbGates.Refuse(player, "Druid", "Wild Shape", 2), "the Wild Shape gate lets a level-1 druid in");
                PlayerLevel.SetLevel(player, 2);
                int w2 = FifthEd.ResourceMax(player, "WildShape");
                E(!FefPhbGates.Refuse(player, "Druid", "Wild Shape", 2), "the Wild Shape gate refuses a level-2 druid");
                E(w1 == 0 && w2 == 2, "Wild Shape 1/2: " + w1 + "/" + w2);
                PlayerLevel.SetLevel(player, 17);
                E(!Line(player, "Timeless Body"), "Timeless Body at 17");
                PlayerLevel.SetLevel(player, 18);
                E(Line(player, "Timeless Body"), "no Timeless Body at 18");
            }, 0.1f);

            // Monk gates: ki from 2, Stunning Strike from 5, Ki-Empowered Strikes at 6, Timeless
            // Body at 15, and the Unarmored Movement bonus read at levels 1, 2, 6 and 18.
            if (Want(filter, "monk")) yield return Step("v259 monk: ki 2, Stunning Strike 5, Unarmored Movement 2-18, Ki-Empowered 6, Timeless Body 15", () =>
            {
                E(cs != null, "no FairyClassState");
                Be(player, "Monk", 1);
                int k1 = FifthEd.ResourceMax(player, "Ki");
                float m1 = FefPhbGates.UnarmoredMovementBonus(player);
                PlayerLevel.SetLevel(player, 2);
                int k2 = FifthEd.ResourceMax(player, "Ki");
                float m2 = FefPhbGates.UnarmoredMovementBonus(player);
                E(k1 == 0 && k2 == 2, "ki 1/2: " + k1 + "/" + k2);
                E(FefLevelUpGains.NewFeatures(player, 1, 2).Any(l => l.StartsWith("Unarmored Movement")), "the level-up panel doesn't name Unarmored Movement at 2");
                PlayerLevel.SetLevel(player, 4);
                // Stunning Strike is forced off first, so the toggle at level 4 is one attempt to
                // switch it on, which must be refused.
                if (cs.StunningStrikeOn) Call(cs, "ToggleStunningStrike");
                Call(cs, "ToggleStunningStrike");
                E(!cs.StunningStrikeOn, "Stunning Strike turned on at level 4");
                PlayerLevel.SetLevel(player, 5);
                Call(cs, "ToggleStunningStrike");
                E(cs.StunningStrikeOn, "Stunning Strike refused at level 5");
                // Switched back off after the level-5 check, so later steps and clean-up start
                // with it off.
                Call(cs, "ToggleStunningStrike");
                PlayerLevel.SetLevel(player, 6);
                float m6 = FefPhbGates.UnarmoredMovementBonus(player);
                E(Line(player, "Ki-Empowered Strikes"), "no Ki-Empowered Strikes at 6");
                PlayerLevel.SetLevel(player, 14);
                E(!Line(player, "Timeless Body"), "Timeless Body at 14");
                PlayerLevel.SetLevel(player, 15);
                E(Line(player, "Timeless Body"), "no Timeless Body at 15");
                PlayerLevel.SetLevel(player, 18);
                float m18 = FefPhbGates.UnarmoredMovementBonus(player);
                // The values are logged before the assertion, so the actual scale still appears in
                // the log when the check throws.
                Log("  Unarmored Movement 1/2/6/18: +" + m1 + "/+" + m2 + "/+" + m6 + "/+" + m18);
                // Expected bonuses are 0, 0.1, 0.15 and 0.3 at levels 1, 2, 6 and 18.
                // Mathf.Approximately is used because the values are floats.
                E(m1 == 0f && Mathf.Approximately(m2, 0.1f) && Mathf.Approximately(m6, 0.15f) && Mathf.Approximately(m18, 0.3f), "Unarmored Movement scale");
            }, 0.1f);

            // Song of Rest's die must be d8 at 12, d10 at 13 and d12 at 17, read from the start of
            // the sheet line.
            if (Want(filter, "bard")) yield return Step("v259 bard Song of Rest d10 at 13, d12 at 17", () =>
            {
                Be(player, "Bard", 12); E(Line(player, "Song of Rest: d8"), "Song of Rest at 12 isn't d8");
                PlayerLevel.SetLevel(player, 13); E(Line(player, "Song of Rest: d10"), "Song of Rest at 13 isn't d10");
                PlayerLevel.SetLevel(player, 17); E(Line(player, "Song of Rest: d12"), "Song of Rest at 17 isn't d12");
            }, 0.1f);

            // Dragon Wings belong to the Draconic Bloodline (F5.1).
            if (Want(filter, "sorcerer")) yield return Step("v259 Dragon Wings only for the Draconic Bloodline", () =>
            {
                Be(player, "Sorcerer", 14);
                // Flight from the Fly spell or from Radiant Soul is excluded, so plainWings is
                // true only when class flight is granted and neither of those sources is active.
                bool plainWings = FairyClassAbilities.ClassGrantsFlight(player) && !FairyTraits.FlySpellActive(player) && !FairyRaceAbilityState.RadiantSoulFlight(player);
                // Same sorcerer level, now with the Draconic subclass; class flight must now be
                // granted.
                Be(player, "Sorcerer", 14, "Draconic");
                bool draconicWings = FairyClassAbilities.ClassGrantsFlight(player);
                E(!plainWings && draconicWings, "wings without a subclass " + plainWings + ", Draconic " + draconicWings);
            }, 0.1f);

            // Level-1 feat and beginner mode default off.
            if (Want(filter, "defaults")) yield return Step("v259 level-1 feat and beginner mode off for new configs", () =>
            {
                // Reads the entries' default values rather than their current values, so the
                // player's own settings do not affect the result. DefaultValue is unboxed to bool.
                E(!(bool)FefHouseRules.LevelOneFeat.DefaultValue, "LevelOneFeat defaults on");
                E(!(bool)FairyBeginnerMode.DefaultForNewCharacters.DefaultValue, "beginner mode defaults on");
            }, 0.1f);

            // Each sub-sequence yields its own steps in order, and the parts run in the order
            // written here.
            if (Want(filter, "kits")) foreach (var s in KitSteps(player, Step, Log, cs)) yield return s;
            if (Want(filter, "spells")) foreach (var s in SpellSteps(player, Step, Log, cs)) yield return s;
            if (Want(filter, "ladders")) foreach (var s in LadderSteps(player, Step, Log, cs)) yield return s;
            if (Want(filter, "part4")) foreach (var s in Part4Steps(player, Step, Log, cs)) yield return s;
            if (Want(filter, "martial")) foreach (var s in MartialSteps(player, Step, Log, cs)) yield return s;
            // Arcane and wizard share one sequence and pass two flags, so the creature spawn and
            // the creature clean-up run once when either part is requested.
            if (Want(filter, "arcane") || Want(filter, "wizard")) foreach (var s in ArcaneSteps(player, Step, Log, cs, Want(filter, "arcane"), Want(filter, "wizard"))) yield return s;

            // This clean-up step runs whatever the filter chose. It writes back the toggle, the
            // cap, the class, the subclass and the level bonus, resets Relentless Rage, switches
            // Reckless and Stunning Strike off if they are on, and ends with a long rest.
            yield return Step("v259 clean up", () =>
            {
                FefOptionalFeatures.Enabled.Value = tasha0;
                PlayerLevel.Cap.Value = cap0;
                PlayerClass.Set(player, cls0); Subclass.Set(player, sub0); PlayerLevel.SetBonus(player, bonus0);
                FefPhbGates.ResetRelentless(player);
                if (cs != null && cs.RecklessOn) Call(cs, "ToggleReckless");
                if (cs != null && cs.StunningStrikeOn) Call(cs, "ToggleStunningStrike");
                FifthEd.LongRest(player);
            }, 0.2f);
        }

        /// <summary>
        /// Reads a non-public instance field of FairyClassState. The cast throws if T does not
        /// match the field's type, and a wrong name makes GetField return null.
        /// </summary>
        static T Field<T>(FairyClassState cs, string name) => (T)typeof(FairyClassState).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(cs);

        /// <summary>
        /// primary true presses the first class key (Z); false presses the second (X). Exactly one
        /// of the two flags passed to TriggerClassKeys is set.
        /// </summary>
        static void Press(FairyClassState cs, Player p, bool primary)
        {
            p.AddStamina(9999f); // Z costs stamina; the test isolates the effect.
            // The class is read back from the player at press time, so the key acts for whatever
            // class the last Be set.
            cs.TriggerClassKeys(PlayerClass.Get(p), primary, !primary);
        }

        /// <summary>
        /// Runs the patch's non-public static ApplyAttackerClass on a 10-slash hit with the player
        /// as attacker and target, then reports the resulting slash and spirit damage. An unchanged
        /// hit returns 10 with spirit 0.
        /// </summary>
        static float AttackerHit(Player p, out float spirit)
        {
            // The nested initializer sets m_slash on the hit's own damage member; the other damage
            // types keep their defaults.
            var hit = new HitData { m_damage = { m_slash = 10f } };
            var m = typeof(Character_Damage_FairyClasses_Patch).GetMethod("ApplyAttackerClass", BindingFlags.Static | BindingFlags.NonPublic);
            var args = new object[] { p, p, hit };
            m.Invoke(null, args);
            // Reflection copies ref arguments back into the array, so reading args[2] picks up the
            // hit whether the method changed it in place or replaced it.
            hit = (HitData)args[2];
            spirit = hit.m_damage.m_spirit;
            return hit.m_damage.m_slash;
        }

        // The kits' keys at their PHB levels, the ladders on the sheet (F5.1),
        // and the passives that were dropped.
        static IEnumerable<object> KitSteps(Player player, FefSelfTest120.StepFn Step, Action<string> Log, FairyClassState cs)
        {
            yield return Step("v259 kits: fighter Z Second Wind, X Action Surge from 2", () =>
            {
                // Every kit check needs the class-state component, so the first one asserts it
                // exists.
                E(cs != null, "no FairyClassState");
                Be(player, "Fighter", 1);
                // The long rest refills resources so the presses below start from full counts.
                FifthEd.LongRest(player);
                Press(cs, player, true);
                // One Z press must leave Second Wind at 0.
                E(FifthEd.ResourceLeft(player, "SecondWind") == 0, "Z didn't spend Second Wind");
                Press(cs, player, false);
                // At level 1 the X press must have had nothing to spend: Action Surge's maximum is
                // 0.
                E(FifthEd.ResourceMax(player, "ActionSurge") == 0, "Action Surge at 1");
                PlayerLevel.SetLevel(player, 2);
                // The rest after levelling up fills the new Action Surge use, so exactly 1 must be
                // left before X spends it.
                FifthEd.LongRest(player);
                E(FifthEd.ResourceLeft(player, "ActionSurge") == 1, "no Action Surge at 2");
                Press(cs, player, false);
                E(FifthEd.ResourceLeft(player, "ActionSurge") == 0, "X didn't spend Action Surge at 2");
                E(FefClassFeatures.SurgeActive(player), "Action Surge isn't active after X");
                E(!FifthEd.ResourceNames(player).Contains("GiantsMight"), "the fighter still has Giant's Might");
                // With Weapon Mastery removed, the fighter's 10-slash hit must come back at 10.
                E(Mathf.Approximately(AttackerHit(player, out _), 10f), "the fighter's hit is still scaled (Weapon Mastery)");
                Log("  fighter: Z Second Wind, X Action Surge at 2, no Giant's Might or Weapon Mastery");
            }, 0.2f);

            yield return Step("v259 kits: monk X Flurry of Blows from 2, Wholeness of Body Open Hand 6", () =>
            {
                Be(player, "Monk", 1);
                // Rested before the level-1 press, so any ki spend would show; at level 1 no
                // Flurry is expected.
                FifthEd.LongRest(player);
                Press(cs, player, false);                       // level 1: no Flurry yet
                PlayerLevel.SetLevel(player, 2);
                FifthEd.LongRest(player);
                // At monk 2 with full ki the counts must go from 2 to 1 across one X press.
                int kiBefore = FifthEd.ResourceLeft(player, "Ki");
                Press(cs, player, false);
                int kiAfter = FifthEd.ResourceLeft(player, "Ki");
                E(kiBefore == 2 && kiAfter == 1, "Flurry ki " + kiBefore + " -> " + kiAfter);
                // Wholeness of Body is the Open Hand's alone.
                Be(player, "Monk", 6, "Shadow");
                E(!FefClassFeatures.Features(player).Any(f => f.Id == "WholenessOfBody"), "Wholeness of Body for Way of Dusk");
                // The subclass is switched to Open Hand at 5 and then raised to 6, so the feature
                // appears exactly at 6.
                Be(player, "Monk", 5, "OpenHand");
                E(!FefClassFeatures.Features(player).Any(f => f.Id == "WholenessOfBody"), "Wholeness of Body at 5");
                PlayerLevel.SetLevel(player, 6);
                // The class state's own long-rest handler runs here, so the once-per-rest
                // Wholeness of Body starts available.
                cs.OnLongRest();
                E(FefClassFeatures.Features(player).Any(f => f.Id == "WholenessOfBody"), "no Wholeness of Body for the Open Hand at 6");
                // The heal amount for an Open Hand 6 is pinned at exactly 36.
                E(Mathf.Approximately(FairyClassState.WholenessOfBodyHeal(player), 36f), "Wholeness heals " + FairyClassState.WholenessOfBodyHeal(player));
                // Health is dropped by 50, but never below 1, so the heal has room to show as an
                // increase.
                player.SetHealth(Mathf.Max(1f, player.GetMaxHealth() - 50f));
                float before = player.GetHealth();
                E(cs.CastWholenessOfBody(), "Wholeness of Body refused");
                E(player.GetHealth() > before, "Wholeness of Body didn't heal");
                // A second cast must be refused until the next rest.
                E(!cs.CastWholenessOfBody(), "Wholeness of Body twice in a rest");
                // Resets the rest-limited use and refills health, so later steps start from a full
                // player.
                cs.OnLongRest();
                player.SetHealth(player.GetMaxHealth());
                Log("  monk: Flurry ki " + kiBefore + " -> " + kiAfter + "; Wholeness 36 at 6, once per long rest");
            }, 0.2f);

            yield return Step("v259 kits: rogue Cunning Action from 2 (Z Dash)", () =>
            {
                // Rogue Cunning Action: Z must not Dash at level 1 and must Dash at level 2.
                Be(player, "Rogue", 1);
                Press(cs, player, true);
                E(!FefClassFeatures.Dashing(player), "Dash at level 1");
                PlayerLevel.SetLevel(player, 2);
                Press(cs, player, true);
                E(FefClassFeatures.Dashing(player), "Z didn't Dash at 2");
            }, 4.6f);

            yield return Step("v259 kits: rogue X Hide", () =>
            {
                // Relies on the rogue level 2 left by the previous step; X must start Hide, and
                // BreakHide ends it before the next step.
                Press(cs, player, false);
                E(FefClassFeatures.Hiding(player), "X didn't Hide");
                FefClassFeatures.BreakHide();
            }, 0.1f);

            // The Warding Shield is the School of Warding's, the cannon the Siegesmith's.
            yield return Step("v259 kits: Warding Shield School of Warding, cannon Siegesmith", () =>
            {
                // The WardPoints property is looked up once and used to zero the ward, so any
                // raise shows as a value above 0.
                var wp = typeof(FairyClassState).GetProperty("WardPoints");
                Be(player, "Wizard", 2, "Evocation");
                FifthEd.LongRest(player);
                wp.SetValue(cs, 0f);
                Press(cs, player, true);
                // An Evocation wizard's Z must leave the ward at 0.
                E(cs.WardPoints <= 0f, "an Evocation wizard raised the Warding Shield");
                Be(player, "Wizard", 2, "Abjuration");
                FifthEd.LongRest(player);
                Press(cs, player, true);
                E(cs.WardPoints > 0f, "a Warding wizard couldn't raise the shield");
                wp.SetValue(cs, 0f);
                // Zeroing the private _cannonReadyAt makes the cannon ready, so a successful fire
                // shows as a ready time later than Time.time.
                typeof(FairyClassState).GetField("_cannonReadyAt", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(cs, 0f);
                Be(player, "Runesmith", 3, "Alchemist");
                Press(cs, player, true);
                // The Alchemist's press must leave the ready time at or before now, meaning no
                // shot was fired.
                E(Field<float>(cs, "_cannonReadyAt") <= Time.time, "an Alchemist fired the Eldritch Cannon");
                Be(player, "Runesmith", 3, "Siegesmith");
                Press(cs, player, true);
                // The Siegesmith's press must push the ready time into the future.
                E(Field<float>(cs, "_cannonReadyAt") > Time.time, "a Siegesmith couldn't fire the cannon");
            }, 0.3f);

            // The held Bardic Inspiration die: its size per level, and the next roll spends it.
            yield return Step("v259 kits: Bardic Inspiration die d6/d8/d10/d12, spent on the next roll", () =>
            {
                // Expected die sizes are d6 at 1 and 4, d8 at 5, d10 at 10 and d12 at the value
                // PlayerLevel.Phb(15) gives; the message prints all five.
                E(FefBardicDie.DieFor(1) == 6 && FefBardicDie.DieFor(4) == 6 && FefBardicDie.DieFor(5) == 8 && FefBardicDie.DieFor(10) == 10 && FefBardicDie.DieFor(PlayerLevel.Phb(15)) == 12,
                    "die ladder 1/4/5/10/15: " + FefBardicDie.DieFor(1) + "/" + FefBardicDie.DieFor(4) + "/" + FefBardicDie.DieFor(5) + "/" + FefBardicDie.DieFor(10) + "/" + FefBardicDie.DieFor(PlayerLevel.Phb(15)));
                // Clear empties the held die, so Spend with nothing held must return 0.
                FefBardicDie.Clear();
                E(FefBardicDie.Spend(player) == 0, "a die out of nothing");
                FefBardicDie.Receive(8);
                E(FefBardicDie.Held == 8, "held " + FefBardicDie.Held);
                FefBardicDie.Receive(6);
                E(FefBardicDie.Held == 8, "a d6 replaced a d8");           // you keep the bigger, not the newer
                int spent = FefBardicDie.Spend(player);
                // Spending the held d8 must roll 1 to 8 and leave nothing held.
                E(spent >= 1 && spent <= 8 && FefBardicDie.Held == 0, "spent " + spent + ", still held " + FefBardicDie.Held);
                FefBardicDie.Receive(10);
                // A WIS save against DC 10 while a d10 is held must use the die up and name it in
                // the save line.
                FefSaves.PlayerSave(player, Abil.WIS, 10, false, "selftest", out string line);
                E(FefBardicDie.Held == 0 && line.Contains("inspiration +"), "the save didn't spend the die: " + line);
                Be(player, "Bard", 5);
                FifthEd.LongRest(player);
                int die = FifthEd.ResourceLeft(player, "BardicInspiration");
                // The empty-press check runs only when no other player is within 15 m, since a
                // nearby ally could be a real target for the inspiration.
                if (Player.GetAllPlayers().Count(o => o != player && Vector3.Distance(o.transform.position, player.transform.position) < 15f) == 0)
                {
                    Press(cs, player, true);                               // nobody there: nothing happens, nothing is spent
                    E(FifthEd.ResourceLeft(player, "BardicInspiration") == die, "Bardic Inspiration spent with no one to inspire");
                }
                // A null description counts as empty; the bard's text must no longer mention
                // healing the nearest.
                E(!(FairyClassAbilities.ClassAbilityDescription("Bard") ?? "").Contains("heal the nearest"), "the bard text still heals");
                Log("  die d6/d8/d10/d12; next roll " + spent + " of d8; the save line: " + line);
            }, 0.2f);

            yield return Step("v259 kits: warlock Otherworldly Leap is the level-9 invocation", () =>
            {
                // The invocation list is saved first and written back at the end of the step.
                string was = CD.Get(player, "fef_invoc", null);
                Be(player, "Warlock", 9);
                CD.Set(player, "fef_invoc", "AgonizingBlast,DevilsSight");
                // The list without OtherworldlyLeap must refuse Leap; the list with it must allow
                // Leap at 9.
                E(!FefPhbKit.LeapAllowed(player), "Leap without the invocation");
                CD.Set(player, "fef_invoc", "AgonizingBlast,OtherworldlyLeap");
                E(FefPhbKit.LeapAllowed(player), "Leap refused with the invocation at 9");
                PlayerLevel.SetLevel(player, 8);
                E(!FefPhbKit.LeapAllowed(player), "Leap at 8");                // the PHB requires 9
                CD.Set(player, "fef_invoc", was);
            }, 0.1f);

            // The 2 from BattleStudent is taken off each count so only the subclass progression is
            // compared.
            yield return Step("v259 kits: Tactician maneuvers known 3/5/7/9 at 3/7/10/15", () =>
            {
                var got = new List<int>();
                foreach (int lvl in new[] { 3, 7, 10, 14, 15 })
                {
                    Be(player, "Fighter", lvl, "Tactician");
                    got.Add(FefClassFeatures.ManeuversKnown(player) - (FefClassFeatures.BattleStudent(player) ? 2 : 0));
                }
                // Expected counts are 3, 5, 7, 7 and 9 at levels 3, 7, 10, 14 and 15. Level 14 is
                // in the list to show that nothing is added between 10 and 15.
                E(got.SequenceEqual(new[] { 3, 5, 7, 7, 9 }), "maneuvers known 3/7/10/14/15: " + string.Join("/", got.Select(n => n.ToString()).ToArray()));
            }, 0.1f);

            yield return Step("v259 kits: ranger Land's Stride 8, Hide in Plain Sight 10; sheet lines", () =>
            {
                // Land's Stride must be off the sheet at 7 and named in the 7-to-8 gains; Hide in
                // Plain Sight must be off at 9 and on at 10.
                Be(player, "Ranger", 7);
                E(!Line(player, "Land's Stride"), "Land's Stride at 7");
                E(FefLevelUpGains.NewFeatures(player, 7, 8).Any(l => l.StartsWith("Land's Stride")), "the level-up panel doesn't name Land's Stride at 8");
                PlayerLevel.SetLevel(player, 9);
                E(!Line(player, "Hide in Plain Sight"), "Hide in Plain Sight at 9");
                PlayerLevel.SetLevel(player, 10);
                E(Line(player, "Hide in Plain Sight"), "no Hide in Plain Sight at 10");
                // The fighter's and the rogue's sheet lines follow their levels too.
                Be(player, "Fighter", 2);
                E(Line(player, "Action Surge"), "no Action Surge sheet line at 2");
                Be(player, "Rogue", 1);
                E(!Line(player, "Cunning Action"), "Cunning Action line at 1");
            }, 0.1f);

            yield return Step("v259 kits: dropped passives and the Draconic ward", () =>
            {
                // Each of these classes at level 5 must leave the 10-slash hit unchanged and add
                // no spirit damage.
                foreach (string cls in new[] { "Bard", "Cleric", "Ranger" })
                {
                    Be(player, cls, 5);
                    float hit = AttackerHit(player, out float spirit);
                    E(Mathf.Approximately(hit, 10f) && spirit == 0f, cls + " hit: slash " + hit + ", spirit " + spirit);
                }
                Be(player, "Cleric", 5); E(!FefPhbKit.WardActive(player), "cleric ward");
                Be(player, "Druid", 5); E(!FefPhbKit.WardActive(player), "druid ward");
                // A sorcerer with no bloodline must get no ward even at 6, and a Draconic sorcerer
                // gets it only from 6.
                Be(player, "Sorcerer", 6); E(!FefPhbKit.WardActive(player), "a sorcerer without a bloodline has the ward");
                Be(player, "Sorcerer", 5, "Draconic"); E(!FefPhbKit.WardActive(player), "Draconic ward at 5");
                PlayerLevel.SetLevel(player, 6); E(FefPhbKit.WardActive(player), "no Draconic ward at 6");
                // And no class text still names one.
                string[] gone = { "Giant's Might", "Weapon Mastery", "Radiant Smite", "Hand of Healing", "Blink Strike", "Armor Plating", "Efficient Systems", "Jack of All Trades", "Colossus Slayer", "Dark One's Blessing", "Divine Ward", "Nature's Ward" };
                // Every class's description is scanned for every removed feature name; the first
                // match fails with the class and name.
                foreach (var c in ClassDefs.All)
                {
                    string text = FairyClassAbilities.ClassAbilityDescription(c.Id) ?? "";
                    foreach (string key in gone) E(!text.Contains(key), c.Id + "'s text still names " + key);
                }
                // The kit-note flag is saved, then cleared, so ShowOnce produces the note for a
                // fighter 3.
                string rule = CD.Get(player, "fef_kitnote_f51b", null);
                Be(player, "Fighter", 3);
                CD.Set(player, "fef_kitnote_f51b", null);
                string note = FefPhbKitNote.ShowOnce(player);
                E(note != null && note.Contains("Action Surge"), "no kit note for a fighter: " + note);
                // A second ShowOnce must return null, meaning the note shows once.
                E(FefPhbKitNote.ShowOnce(player) == null, "the kit note showed twice");
                // Writes back the saved flag, or a fixed non-null value when there was none.
                CD.Set(player, "fef_kitnote_f51b", rule ?? "1");
                Log("  bard/cleric/ranger hits unchanged; ward only Draconic 6; texts clean");
            }, 0.2f);
        }

        // The subclasses' own ladders (F5.1): Berserker, Totem Warrior, Fervent, the bard colleges, Divine Domains and the Circle of the Land.
        static IEnumerable<object> LadderSteps(Player player, FefSelfTest120.StepFn Step, Action<string> Log, FairyClassState cs)
        {
            // The race and the chosen land are saved here and written back in the ladders'
            // clean-up step.
            string race0 = Race.Get(player), land0 = CD.Get(player, "fef_land", null);

            yield return Step("v259 ladders: barbarian 6 and 10", () =>
            {
                // The race is cleared and the player made a Berserker 5 before the frightened
                // checks.
                Race.Set(player, null); Be(player, "Barbarian", 5, "Berserker");
                Rage(cs, true);
                // At Berserker 5 the condition must land, which shows that the refusal at 6 comes
                // from Mindless Rage and not from some other immunity.
                E(FefCond.Apply(player, Cond.Frightened, 2f), "Berserker 5 couldn't be frightened (test setup)");
                // Removes the fear that the setup check applied, so the level-6 attempt starts
                // clean.
                FefCond.Remove(player, Cond.Frightened);
                PlayerLevel.SetLevel(player, 6);
                E(!FefCond.Apply(player, Cond.Frightened, 2f), "Mindless Rage: frightened while raging at 6");
                Rage(cs, false);
                E(!Has(player, "IntimidatingPresence"), "Intimidating Presence at 6");
                PlayerLevel.SetLevel(player, 10);
                E(Has(player, "IntimidatingPresence"), "no Intimidating Presence at 10");
                Be(player, "Barbarian", 5, "BearSpirit");
                float cbLow = player.GetMaxCarryWeight();
                PlayerLevel.SetLevel(player, 6);
                float cbHigh = player.GetMaxCarryWeight();
                // Aspect of the Bear must raise carry weight by exactly 300 (within 0.5) between
                // levels 5 and 6.
                E(Mathf.Abs(cbHigh - cbLow - 300f) < .5f, "Aspect of the Bear: carry " + cbLow + " -> " + cbHigh);

                Be(player, "Barbarian", 5, "EagleSpirit");
                // CheckAdvantage answers 0 or 1 here; Perception advantage must arrive for the
                // Eagle at 6.
                E(FefSubclassLadder.CheckAdvantage(player, Skill.Perception) == 0, "Eagle 5 advantage");
                PlayerLevel.SetLevel(player, 6);
                E(FefSubclassLadder.CheckAdvantage(player, Skill.Perception) == 1, "Aspect of the Eagle: no Perception advantage");
                E(!Has(player, "SpiritWalker"), "Spirit Walker at 6");
                PlayerLevel.SetLevel(player, 10);
                // Spirit Walker must be a feature, must go off, and must leave text mentioning
                // spirits.
                E(Has(player, "SpiritWalker") && FefSubclassLadder.SpiritWalker(player) && FefSubclassLadder.LastText.Contains("spirits"), "Spirit Walker at 10: " + FefSubclassLadder.LastText);
                Log("  Spirit Walker: " + FefSubclassLadder.LastText);
                PlayerLevel.SetLevel(player, 14); // Eagle Aspect + rage
                E(!FefSubclassLadder.GrantsFlight(player), "Eagle 14 flies without raging");
                Rage(cs, true);
                // Eagle flight at 14 must come only while raging, both from the ladder and from
                // the class flight check.
                E(FefSubclassLadder.GrantsFlight(player) && FairyClassAbilities.ClassGrantsFlight(player), "Eagle 14 can't fly while raging");
                Rage(cs, false);

                Be(player, "Barbarian", 6, "WolfSpirit");
                // The Wolf aspect at 6 gives Survival advantage but not Perception.
                E(FefSubclassLadder.CheckAdvantage(player, Skill.Survival) == 1 && FefSubclassLadder.CheckAdvantage(player, Skill.Perception) == 0, "Aspect of the Wolf");
            }, 0.1f);

            yield return Step("v259 ladders: Fervent focus and presence", () =>
            {
                // Fervent: Fanatical Focus must be absent at 5 even during a rage.
                Be(player, "Barbarian", 5, "Fervent");
                Rage(cs, true);
                FefSubclassLadder.OnRageStarted(player);
                E(!FefSubclassLadder.FanaticalFocus(player), "Fanatical Focus at 5");
                PlayerLevel.SetLevel(player, 6);
                FefSubclassLadder.OnRageStarted(player);
                // Within one rage the first call grants Focus and the second must refuse. A new
                // OnRageStarted must make it available again.
                E(FefSubclassLadder.FanaticalFocus(player) && !FefSubclassLadder.FanaticalFocus(player), "Fanatical Focus: not once per rage");
                FefSubclassLadder.OnRageStarted(player);
                E(FefSubclassLadder.FanaticalFocus(player), "Fanatical Focus didn't come back with a new rage");
                Rage(cs, false);
                E(!Has(player, "ZealousPresence"), "Zealous Presence at 6");
                PlayerLevel.SetLevel(player, 10);
                // The long rest fills the one Zealous Presence use.
                FifthEd.LongRest(player);
                E(FifthEd.ResourceMax(player, "ZealousPresence") == 1 && Has(player, "ZealousPresence"), "no Zealous Presence at 10");
                // The buff is removed before triggering, so the next step can see that this
                // trigger applied it again.
                FefBuffs.Remove(player, "ZealousPresence");
                E(FefSubclassLadder.ZealousPresence(player), "Zealous Presence didn't go off");
                Log("  Zealous Presence: " + FefSubclassLadder.LastText + ", left " + FifthEd.ResourceLeft(player, "ZealousPresence"));
                E(FifthEd.ResourceLeft(player, "ZealousPresence") == 0, "Zealous Presence not spent");
                // With the single use spent, a second trigger in the same rest must fail.
                E(!FefSubclassLadder.ZealousPresence(player), "Zealous Presence twice in one rest");
            }, 0.5f);

            yield return Step("v259 ladders: Zealous Presence's buffs arrived", () =>
            {
                // The buff from the previous step must grant attack advantage with the reason
                // "zealous presence", and must grant save advantage.
                E(FefSubclassLadder.AttackAdvantage(player, out string why) && why == "zealous presence" && FefSubclassLadder.SaveAdvantage(player), "Zealous Presence gives no advantage");
                FefBuffs.Remove(player, "ZealousPresence");
                // Removing the buff must end the save advantage.
                E(!FefSubclassLadder.SaveAdvantage(player), "Zealous Presence's buff didn't go");
            }, 0.1f);

            yield return Step("v259 ladders: bard Lore and Skald", () =>
            {
                // Lore 3 must list three bonus skills, and the player must be proficient in each
                // one.
                Be(player, "Bard", 3, "Lore");
                var bonus = FefSubclassLadder.LoreSkills(player);
                // Three bonus proficiencies at 3.
                E(bonus.Count == 3 && bonus.All(s => FefSkills.Proficient(player, s)), "Lore bonus skills: " + string.Join(", ", bonus.Select(s => s.ToString()).ToArray()));
                // int.MaxValue as the unlock level means Fire Bolt is never unlocked by the
                // subclass.
                E(Subclass.SpellUnlockLevel(player, FairyAbility.FireBolt) == int.MaxValue, "Lore still gives Fire Bolt free");
                PlayerLevel.SetLevel(player, 5);
                // Magical Secrets count must be 0 at 5, 2 at 6 and 4 at 10.
                E(FefClassFeatures20.MagicalSecretsCount(player) == 0, "Magical Secrets at Lore 5");
                PlayerLevel.SetLevel(player, 6);
                E(FefClassFeatures20.MagicalSecretsCount(player) == 2, "Additional Magical Secrets at 6: " + FefClassFeatures20.MagicalSecretsCount(player));
                PlayerLevel.SetLevel(player, 10);
                E(FefClassFeatures20.MagicalSecretsCount(player) == 4, "Lore 10 secrets: " + FefClassFeatures20.MagicalSecretsCount(player));

                // The Skald's armour proficiency must reach Medium; the other arguments are passed
                // as written.
                E(FefArmorRules.ProficientUpTo("Bard", null, null, "Skald", false, false, false) == FefArmor.ArmorKind.Medium, "Skald: no medium armour");
                Be(player, "Bard", 3, "Skald");
                FefBardicDie.Clear();
                // A d6 is given with the combat flag that At reports for Skald 3, so HeldIsCombat
                // must be true.
                FefBardicDie.Give(player, 6, FefSubclassLadder.At(player, "Skald", 3));
                E(FefBardicDie.HeldIsCombat, "the Skald's die isn't Combat Inspiration");
                // Spend returns the roll. With a combat die the next SelfHit must come out above
                // 10.5, and the hit after it must be back at 10, so the bonus applies once.
                int rolled = FefBardicDie.Spend(player);
                float hit = SelfHit(player);
                Log("  Combat Inspiration: rolled " + rolled + ", hit 10 -> " + hit);
                E(rolled > 0 && hit > 10.5f, "Combat Inspiration added no damage");
                E(Mathf.Abs(SelfHit(player) - 10f) < .01f, "Combat Inspiration added damage twice");
                PlayerLevel.SetLevel(player, 13);
                // A spell cast at 13 must not arm Battle Magic; at 14 it must double the next
                // weapon hit to 20, and only that hit.
                FefSubclassLadder.OnSpellCast(player);
                E(Mathf.Abs(SelfHit(player) - 10f) < .01f, "Battle Magic at 13");
                PlayerLevel.SetLevel(player, 14);
                FefSubclassLadder.OnSpellCast(player);
                E(Mathf.Abs(SelfHit(player) - 20f) < .01f && Mathf.Abs(SelfHit(player) - 10f) < .01f, "Battle Magic: the next weapon hit isn't doubled (once)");
            }, 0.1f);

            yield return Step("v259 ladders: cleric Channel Divinity options at 2", () =>
            {
                // Each domain's Channel Divinity option arrives at 2.
                var options = new Dictionary<string, string>
                {
                    { "Life", "PreserveLife" }, { "Light", "RadianceOfTheDawn" }, { "Tempest", "DestructiveWrath" },
                    { "LoreDomain", "KnowledgeOfTheAges" }, { "WildDomain", "CharmAnimals" }, { "GuileDomain", "InvokeDuplicity" }
                };
                // For each domain the option must be missing at cleric 1 and present at 2. The
                // dictionary keys are subclass ids and the values are feature ids.
                foreach (var kv in options)
                {
                    Be(player, "Cleric", 1, kv.Key);
                    E(!Has(player, kv.Value), kv.Value + " at 1");
                    PlayerLevel.SetLevel(player, 2);
                    E(Has(player, kv.Value), kv.Value + " missing at 2");
                }
                Be(player, "Cleric", 2, "Light");
                FifthEd.LongRest(player);
                // Channel Divinity is read after a rest, so a successful Radiance of the Dawn must
                // leave one fewer.
                int left = FifthEd.ResourceLeft(player, "ChannelDivinity");
                E(FifthEd.ResourceMax(player, "WardingFlare") >= 1, "no Warding Flare uses for the Sun Domain");
                E(FefSubclassLadder.RadianceOfTheDawn(player) && FifthEd.ResourceLeft(player, "ChannelDivinity") == left - 1, "Radiance of the Dawn didn't spend Channel Divinity");
                Be(player, "Cleric", 2, "Tempest");
                FifthEd.LongRest(player);
                E(FefSubclassLadder.DestructiveWrath(player) && FefSubclassLadder.WrathArmed, "Destructive Wrath didn't arm");
                Be(player, "Cleric", 2, "LoreDomain");
                FifthEd.LongRest(player);
                // Takes the first skill the cleric is not proficient in, then checks that
                // Knowledge of the Ages grants proficiency in it.
                var skill = FefSkills.AllSkills.FirstOrDefault(s => !FefSkills.Proficient(player, s));
                E(FefSubclassLadder.KnowledgeOfAges(player) && FefSkills.Proficient(player, skill), "Knowledge of the Ages: not proficient in " + skill);
                // A single check with that skill must use up the temporary proficiency.
                FefSkills.Check(player, skill, 5, "test", out _, 0, true);
                E(!FefSkills.Proficient(player, skill), "Knowledge of the Ages lasted past one check");
                Be(player, "Cleric", 2, "GuileDomain");
                FifthEd.LongRest(player);
                // Setting the private end time to -99 makes Duplicity read as expired before it is
                // invoked.
                AccessTools.Field(typeof(FefSubclassLadder), "s_duplicityUntil").SetValue(null, -99f);
                E(!FefSubclassLadder.DuplicityActive(player), "Invoke Duplicity on before the Channel Divinity");
                E(FefSubclassLadder.InvokeDuplicity(player) && FefSubclassLadder.DuplicityActive(player), "Invoke Duplicity didn't start");
                // Cloak of Shadows at 6 ends with an attack.
                PlayerLevel.SetLevel(player, 6);
                FifthEd.LongRest(player);
                // Cloak of Shadows must apply Invisible.
                E(FefSubclassLadder.CloakOfShadows(player) && FefCond.Has(player, Cond.Invisible), "Cloak of Shadows: not invisible");
                // An attack through SelfHit must end both the cloak and the Invisible condition.
                SelfHit(player);
                E(!FefSubclassLadder.CloakOn && !FefCond.Has(player, Cond.Invisible), "Cloak of Shadows didn't end with an attack");
            }, 0.2f);

            yield return Step("v259 ladders: cleric 6, 8 and 17", () =>
            {
                // Dampen Elements must go off only from level 6.
                Be(player, "Cleric", 5, "WildDomain");
                E(!FefSubclassLadder.DampenElements(player), "Dampen Elements at 5");
                PlayerLevel.SetLevel(player, 6);
                E(FefSubclassLadder.DampenElements(player), "no Dampen Elements at 6");
                Be(player, "Cleric", 7, "Life");
                // Setting the private last-strike time to -99 clears Divine Strike's cooldown
                // before the checks.
                AccessTools.Field(typeof(FefSubclassLadder), "s_divineStrikeAt").SetValue(null, -99f);
                E(Mathf.Abs(SelfHit(player) - 10f) < .01f, "Divine Strike at 7");
                PlayerLevel.SetLevel(player, 8);
                // The first hit at 8 must exceed 11, and the hit right after must fall back to 10,
                // since the strike waits 6 s between uses.
                float d8 = SelfHit(player), spentD8 = SelfHit(player);
                Log("  Divine Strike: " + d8 + ", then " + spentD8);
                E(d8 > 11f && Mathf.Abs(spentD8 - 10f) < .01f, "Divine Strike not once per 6 s: " + d8 + ", " + spentD8);
                Be(player, "Cleric", 8, "Light");
                int wis = FifthEd.Mod(player, Abil.WIS);
                FairyCombat.CurrentSpell = FairyAbility.SacredFlame;
                float sacred;
                // CurrentSpell marks the hit as a Sacred Flame cast. The finally block clears it
                // even if SelfHit throws, so later hits are not treated as spell hits.
                try { sacred = SelfHit(player, h => { h.m_skill = Skills.SkillType.ElementalMagic; return h; }); } finally { FairyCombat.CurrentSpell = null; }
                // Only a positive WIS modifier has anything to add, so the check passes when WIS
                // is 0 or lower.
                E(wis <= 0 || sacred > 10.5f, "Potent Spellcasting added nothing (WIS " + wis + ")");
                Be(player, "Cleric", 16, "Life");
                E(Mathf.Abs(FefSubclassLadder.OnCastHeal(player, player, 10f) - 10f) < .01f, "Supreme Healing at 16");
                PlayerLevel.SetLevel(player, 17);
                // At 17 a 10-point heal must come back as 17, meaning multiplied by 1.7; at 16 it
                // stays 10.
                E(Mathf.Abs(FefSubclassLadder.OnCastHeal(player, player, 10f) - 17f) < .01f, "Supreme Healing isn't x1.7");
                // Stormborn flight must match being outdoors: flight when not in an interior, none
                // inside.
                Be(player, "Cleric", 17, "Tempest"); E(FefSubclassLadder.GrantsFlight(player) == !player.InInterior(), "Stormborn: outdoors flight");
            }, 0.1f);

            yield return Step("v259 ladders: druid Land", () =>
            {
                // The Moon druid's cantrip limit is the baseline; switching to Land must add
                // exactly one.
                Be(player, "Druid", 2, "Moon");
                int baseCount = FefSpellPrep.CantripLimit(player);
                Subclass.Set(player, "Land");
                E(FefSpellPrep.CantripLimit(player) == baseCount + 1, "Land bonus cantrip: " + FefSpellPrep.CantripLimit(player) + " vs " + baseCount);
                CD.Set(player, "fef_land", "Forest");
                PlayerLevel.SetLevel(player, 5);
                // Forest circle spells make Call Lightning unlock at 5 and usable.
                E(Subclass.SpellUnlockLevel(player, FairyAbility.CallLightning) == 5 && FefSpellPrep.Usable(player, FairyAbility.CallLightning), "Forest: Call Lightning not always prepared at 5");
                CD.Set(player, "fef_land", "Arctic");
                // Arctic drops Call Lightning (int.MaxValue means never) and unlocks Cone of Cold
                // at 9.
                E(Subclass.SpellUnlockLevel(player, FairyAbility.CallLightning) == int.MaxValue && Subclass.SpellUnlockLevel(player, FairyAbility.ConeOfCold) == 9, "Arctic circle spells");
                E(!FefSubclassLadder.CondImmune(player, Cond.Poisoned), "Nature's Ward at 5");
                PlayerLevel.SetLevel(player, 10);
                // Poison immunity from Nature's Ward must arrive at 10 and not before.
                E(FefSubclassLadder.CondImmune(player, Cond.Poisoned), "no Nature's Ward at 10");
                var sheet = FefPhbGates.SheetLines(player).ToList();
                // The Land sheet must show Land's Stride and a Circle Spells line naming Arctic;
                // the failure message prints the whole sheet.
                E(sheet.Any(l => l.StartsWith("Land's Stride")) && sheet.Any(l => l.StartsWith("Circle Spells") && l.Contains("Arctic")),
                    "the Land sheet lines: " + string.Join(" | ", sheet));
                // The level-up panel names Mindless Rage at Berserker 6.
                Be(player, "Barbarian", 5, "Berserker");
                // The gains from Berserker 5 to 6 are logged, and must include Mindless Rage.
                var gains = FefLevelUpGains.NewFeatures(player, 5, 6);
                Log("  Berserker 5 -> 6: " + string.Join("; ", gains));
                E(gains.Any(g => g.StartsWith("Mindless Rage")), "the level-up panel doesn't list Mindless Rage");
            }, 0.1f);

            yield return Step("v259 ladders: clean up", () =>
            {
                // Ends any rage, invisibility and held die left by these steps, then writes back
                // the saved land and race.
                Rage(cs, false); FefCond.Remove(player, Cond.Invisible); FefBardicDie.Clear();
                CD.Set(player, "fef_land", land0); Race.Set(player, race0);
            }, 0.1f);
        }

        // The Fighter, Monk, Paladin and Ranger subclasses' ladders (F5.1).
        static IEnumerable<object> MartialSteps(Player player, FefSelfTest120.StepFn Step, Action<string> Log, FairyClassState cs)
        {
            // Both fighting style keys are saved here and written back in the martial clean-up
            // step.
            string style0 = CD.Get(player, "fef_style", null), style20 = CD.Get(player, "fef_style2", null);

            yield return Step("v259 martial: fighter archetypes 3/7/10/15/18", () =>
            {
                // Clears the martial ladder's per-test state before the fighter checks.
                FefSubclassLadder.ResetMartialForTest();
                Be(player, "Fighter", 6, "Champion"); // remarkable athlete needs 7
                // Remarkable Athlete only helps a skill the fighter isn't proficient in.
                var pick = new[] { Skill.Athletics, Skill.Acrobatics, Skill.SleightOfHand, Skill.Stealth }.FirstOrDefault(k => !FefSkills.Proficient(player, k));
                E(FefSubclassLadder.CheckBonus(player, pick) == 0, "Remarkable Athlete at 6");
                PlayerLevel.SetLevel(player, 7);
                // The bonus is half the proficiency bonus rounded up. With a proficiency bonus of
                // 3, (3 + 1) / 2 gives 2.
                if (!FefSkills.Proficient(player, pick))
                    E(FefSubclassLadder.CheckBonus(player, pick) == (FifthEd.ProficiencyBonus(player) + 1) / 2, "Remarkable Athlete at 7: " + FefSubclassLadder.CheckBonus(player, pick));
                E(FefSubclassLadder.CheckBonus(player, Skill.Arcana) == 0, "Remarkable Athlete on an INT skill"); // STR/DEX/CON-based only
                // Two styles are stored; the second must count only from level 10.
                CD.Set(player, "fef_style", "Defense");
                CD.Set(player, "fef_style2", "Dueling");
                PlayerLevel.SetLevel(player, 9);
                E(!FefClassFeatures.HasStyleNamed(player, "Dueling"), "a second style at 9");
                PlayerLevel.SetLevel(player, 10);
                E(FefClassFeatures.HasStyleNamed(player, "Dueling") && FefClassFeatures.HasStyleNamed(player, "Defense"), "no second style at 10");
                E(FefLevelUpGains.NewFeatures(player, 9, 10).Any(l => l.StartsWith("Additional Fighting Style")), "the panel doesn't name the second style at 10");
                Be(player, "Fighter", 6, "Tactician"); // Know Your Enemy 7
                E(!Has(player, "KnowYourEnemy"), "Know Your Enemy at 6");
                PlayerLevel.SetLevel(player, 7);
                E(Has(player, "KnowYourEnemy"), "no Know Your Enemy at 7");
                Be(player, "Fighter", 3, "Spellblade");
                E(Has(player, "WeaponBond"), "no Weapon Bond at 3");
                // War Magic: only a cantrip arms it at 7; a levelled spell too from 18.
                PlayerLevel.SetLevel(player, 6);
                // Casting a cantrip at 6 must not arm War Magic, so the next hit stays 10.
                FefSubclassLadder.OnSpellCastMartial(player, true);
                E(Mathf.Abs(SelfHit(player) - 10f) < .01f, "War Magic at 6");
                PlayerLevel.SetLevel(player, 7);
                // At 7 a levelled spell (false) must not arm it; a cantrip (true) must double the
                // next hit to 20, and only that hit.
                FefSubclassLadder.OnSpellCastMartial(player, false);
                E(Mathf.Abs(SelfHit(player) - 10f) < .01f, "a levelled spell armed War Magic at 7");
                FefSubclassLadder.OnSpellCastMartial(player, true);
                float war = SelfHit(player);
                E(Mathf.Abs(war - 20f) < .01f, "War Magic after a cantrip: " + war);
                E(Mathf.Abs(SelfHit(player) - 10f) < .01f, "War Magic hit twice");
                // Eldritch Strike needs 10. At 10 the hit marks the target, the first
                // EldritchStruck call reports true and the second reports false because the mark
                // is spent.
                E(!FefSubclassLadder.EldritchStruck(player, true), "Eldritch Strike at 7");
                PlayerLevel.SetLevel(player, 10);
                SelfHit(player);
                E(FefSubclassLadder.EldritchStruck(player, true), "no Eldritch Strike at 10");
                E(!FefSubclassLadder.EldritchStruck(player, true), "Eldritch Strike wasn't spent");
                E(!Line(player, "Arcane Charge"), "Arcane Charge at 10");
                PlayerLevel.SetLevel(player, 15);
                E(Line(player, "Arcane Charge (15)"), "no Arcane Charge line at 15");
                PlayerLevel.SetLevel(player, 18);
                // From 18 a levelled spell must also arm War Magic, doubling the next hit to 20.
                FefSubclassLadder.OnSpellCastMartial(player, false);
                E(Mathf.Abs(SelfHit(player) - 20f) < .01f, "Improved War Magic after a levelled spell at 18");
                E(CapstoneLine(player, "Improved War Magic"), "Improved War Magic isn't the capstone line");
            }, 0.2f);

            yield return Step("v259 martial: monastic traditions 11/17", () =>
            {
                // Clears the martial state again, so the monk checks start from nothing set.
                FefSubclassLadder.ResetMartialForTest();
                string sanc = FairyAbility.Sanctuary.ToString();
                Be(player, "Monk", 10, "OpenHand");
                // The Sanctuary buff is removed first, so its presence after OnLongRest shows that
                // the long rest granted it.
                FefBuffs.Remove(player, sanc);
                FefSubclassLadder.OnLongRest(player);
                E(!FefBuffs.Has(player, sanc), "Tranquility at 10");
                PlayerLevel.SetLevel(player, 11);
                FefSubclassLadder.OnLongRest(player);
                E(FefBuffs.Has(player, sanc), "no Sanctuary after a long rest at 11");
                FefBuffs.Remove(player, sanc);
                PlayerLevel.SetLevel(player, 16);
                E(!Has(player, "QuiveringPalm"), "Quivering Palm at 16");
                PlayerLevel.SetLevel(player, 17);
                E(Has(player, "QuiveringPalm") && CapstoneLine(player, "Quivering Palm"), "no Quivering Palm at 17");
                // Shadow monk: the cloak feature arrives at 11, and Opportunist is the capstone
                // line at 17.
                Be(player, "Monk", 10, "Shadow");
                E(!Has(player, "MonkCloak"), "Cloak of Shadows at 10");
                PlayerLevel.SetLevel(player, 11);
                E(Has(player, "MonkCloak"), "no Cloak of Shadows at 11");
                PlayerLevel.SetLevel(player, 17);
                E(CapstoneLine(player, "Opportunist"), "Opportunist isn't the capstone line");
                Be(player, "Monk", 10, "Elements");
                // The Elements monk must know Fireball from 11 and not at 10.
                E(!SpellAccess.Knows(player, FairyAbility.Fireball), "Fireball at Elements 10");
                PlayerLevel.SetLevel(player, 11);
                E(SpellAccess.Knows(player, FairyAbility.Fireball), "no Fireball at Elements 11");
            }, 0.2f);

            yield return Step("v259 martial: sacred oaths 3/7/15/20", () =>
            {
                FefSubclassLadder.ResetMartialForTest();
                Be(player, "Paladin", 3, "Devotion");
                FifthEd.LongRest(player);
                // With the buff removed, a hit must stay at 10, showing that Sacred Weapon is no
                // longer always on.
                FefBuffs.Remove(player, "SacredWeapon");
                E(Has(player, "SacredWeapon") && Has(player, "TurnTheUnholy"), "no Devotion CD options at 3");
                E(Mathf.Abs(SelfHit(player) - 10f) < .01f, "the old always-on Sacred Weapon still adds damage");
                int cd = FifthEd.ResourceLeft(player, "ChannelDivinity");
                E(FefSubclassLadder.SacredWeapon(player), "Sacred Weapon failed");
                // Invoking Sacred Weapon must spend exactly one Channel Divinity use.
                E(FifthEd.ResourceLeft(player, "ChannelDivinity") == cd - 1, "Sacred Weapon didn't spend Channel Divinity");
                // The attack bonus must be the CHA modifier but at least 1 when called with false,
                // and 0 when called with true.
                E(FefSubclassLadder.MartialAttackBonus(player, false) == Mathf.Max(1, FifthEd.Mod(player, Abil.CHA)) && FefSubclassLadder.MartialAttackBonus(player, true) == 0, "Sacred Weapon's attack bonus");
                float sw = SelfHit(player);
                // Under the buff the 10-slash hit must come out at exactly 15.
                E(Mathf.Abs(sw - 15f) < .01f, "Sacred Weapon hit: " + sw);
                FefBuffs.Remove(player, "SacredWeapon");
                PlayerLevel.SetLevel(player, 6);
                // The aura radius must be 0 at 6, 3 at 7 and 9 at 18, with charm immunity arriving
                // at 7.
                E(FefSubclassLadder.DevotionRadius(player) == 0f && !FefSubclassLadder.MartialCondImmune(player, Cond.Charmed), "Aura of Devotion at 6");
                PlayerLevel.SetLevel(player, 7);
                E(FefSubclassLadder.DevotionRadius(player) == 3f && FefSubclassLadder.MartialCondImmune(player, Cond.Charmed), "no Aura of Devotion at 7");
                E(FefLevelUpGains.NewFeatures(player, 6, 7).Any(l => l.StartsWith("Aura of Devotion")), "the panel doesn't name the aura at 7");
                E(!FefSubclassLadder.PurityOfSpirit(player), "Purity of Spirit at 7");
                PlayerLevel.SetLevel(player, 15);
                // Purity of Spirit must come at 15 and count as protection from evil.
                E(FefSubclassLadder.PurityOfSpirit(player) && FefAlignment.ProtectedFromEvil(player), "no Purity of Spirit at 15");
                PlayerLevel.SetLevel(player, 18);
                E(FefSubclassLadder.DevotionRadius(player) == 9f, "the aura isn't 9 m at 18");
                PlayerLevel.SetLevel(player, 20);
                FifthEd.LongRest(player);
                // Holy Nimbus at 20 must be a feature with one use and be named on the capstone
                // line.
                E(Has(player, "HolyNimbus") && FifthEd.ResourceMax(player, "HolyNimbus") == 1 && CapstoneLine(player, "Holy Nimbus"), "no Holy Nimbus at 20");
                Be(player, "Paladin", 14, "Ancients");
                FifthEd.LongRest(player);
                E(Has(player, "NaturesWrath") && Has(player, "TurnTheFaithless"), "no Green CD options");
                player.SetHealth(player.GetMaxHealth());
                var lethal = new HitData();
                // The blow is 50 more than current health. At 14 Undying Sentinel must not reduce
                // it.
                lethal.m_damage.m_slash = player.GetHealth() + 50f;
                FefSubclassLadder.MartialVictim(player, lethal);
                E(lethal.GetTotalDamage() > player.GetHealth(), "Undying Sentinel at 14");
                PlayerLevel.SetLevel(player, 15);
                FifthEd.LongRest(player);
                float hp = player.GetHealth();
                var mortal = new HitData();
                mortal.m_damage.m_slash = hp + 50f;
                FefSubclassLadder.MartialVictim(player, mortal);
                // At 15 the blow must be cut to exactly health minus 1. With 100 health, a 150
                // blow becomes 99 and leaves 1.
                E(Mathf.Abs(mortal.GetTotalDamage() - (hp - 1f)) < .05f, "Undying Sentinel leaves " + (hp - mortal.GetTotalDamage()));
                var twice = new HitData();
                twice.m_damage.m_slash = hp + 50f;
                FefSubclassLadder.MartialVictim(player, twice);
                // A second lethal blow before a rest must pass through in full.
                E(twice.GetTotalDamage() > hp, "Undying Sentinel worked twice");
                Be(player, "Paladin", 3, "Vengeance");
                FifthEd.LongRest(player);
                E(Has(player, "VowOfEnmity") && Has(player, "AbjureEnemy"), "no Retribution CD options");
                E(!FefSubclassLadder.MartialAdvantage(player, player), "advantage without a vow");
                // VowForTest marks the player itself as the vowed creature, so
                // MartialAdvantage(player, player) can be tested without another creature; null
                // clears it.
                FefSubclassLadder.VowForTest(player);
                E(FefSubclassLadder.MartialAdvantage(player, player), "no advantage on the vow's creature");
                FefSubclassLadder.VowForTest(null);
                PlayerLevel.SetLevel(player, 20);
                FifthEd.LongRest(player);
                E(CapstoneLine(player, "Avenging Angel") && Has(player, "AvengingAngel"), "no Avenging Angel at 20");
                // Avenging Angel must start, give ladder flight and class flight, and refuse a
                // second use in the same long rest.
                E(FefSubclassLadder.AvengingAngel(player) && FefSubclassLadder.AngelFlight(player) && FairyClassAbilities.ClassGrantsFlight(player), "Avenging Angel doesn't give flight");
                E(!FefSubclassLadder.AvengingAngel(player), "Avenging Angel twice in a long rest");
                FefBuffs.Remove(player, "AvengingAngel");
                // Removing the buff stands in for the minute ending; the wings must go with it.
                E(!FefSubclassLadder.AngelFlight(player), "the wings stay after the minute");
            }, 0.2f);

            yield return Step("v259 martial: ranger archetypes 7/11/15", () =>
            {
                FefSubclassLadder.ResetMartialForTest();
                Be(player, "Ranger", 6, "Hunter");
                // The AC without the bonus is read first, so the check can expect base plus 4,
                // capped at 30.
                int baseAc = FefArmor.AC(player, null);
                // CreatureHitYou records a hit taken; at 6 it must give no AC bonus.
                FefSubclassLadder.CreatureHitYou(player, player);
                E(FefSubclassLadder.AcBonus(player) == 0, "Multiattack Defense at 6");
                PlayerLevel.SetLevel(player, 7);
                FefSubclassLadder.CreatureHitYou(player, player);
                // At 7 the bonus must be 4. A base AC of 28 would show as 30 because of the cap.
                E(FefSubclassLadder.AcBonus(player) == 4 && FefArmor.AC(player, null) == Mathf.Min(30, baseAc + 4), "Multiattack Defense: AC " + baseAc + " -> " + FefArmor.AC(player, null));
                E(!Has(player, "Whirlwind"), "Whirlwind at 7");
                PlayerLevel.SetLevel(player, 11);
                E(Has(player, "Whirlwind"), "no Whirlwind at 11");
                Be(player, "Ranger", 6, "BeastWarden");
                // The companion's power multiplier must be 1.0 at 6 and 1.1 at 7.
                E(Mathf.Approximately(FefSubclassLadder.CompanionPower(player), 1.0f), "Exceptional Training at 6");
                PlayerLevel.SetLevel(player, 7);
                E(Mathf.Approximately(FefSubclassLadder.CompanionPower(player), 1.1f), "no Exceptional Training at 7");
                PlayerLevel.SetLevel(player, 15);
                E(CapstoneLine(player, "Share Spells"), "Share Spells isn't the capstone line");
                Be(player, "Ranger", 6, "NightWarden");
                E(FefSubclassLadder.SaveProfBonus(player, Abil.WIS) == 0, "Iron Mind at 6");
                PlayerLevel.SetLevel(player, 7);
                // Iron Mind adds proficiency to WIS saves only; CHA must stay at 0.
                E(FefSubclassLadder.SaveProfBonus(player, Abil.WIS) == FifthEd.ProficiencyBonus(player) && FefSubclassLadder.SaveProfBonus(player, Abil.CHA) == 0, "Iron Mind at 7");
                E(!FefSubclassLadder.StalkersFlurry(player, 100, 10, out _), "Stalker's Flurry at 7");
                PlayerLevel.SetLevel(player, 11);
                // A +100 bonus against 10 hits on any roll except a 1, so a reported roll of 1 is
                // accepted as the only allowed miss.
                E(FefSubclassLadder.StalkersFlurry(player, 100, 10, out int rolled) || rolled == 1, "Stalker's Flurry missed with +100 (roll " + rolled + ")");
                // A second Flurry within 6 s must be refused.
                E(!FefSubclassLadder.StalkersFlurry(player, 100, 10, out _), "Stalker's Flurry twice in 6 s");
            }, 0.2f);

            yield return Step("v259 martial: clean up", () =>
            {
                // Writes back both saved fighting style keys and removes the buffs these steps
                // granted.
                CD.Set(player, "fef_style", style0); CD.Set(player, "fef_style2", style20);
                FefBuffs.Remove(player, "SacredWeapon"); FefBuffs.Remove(player, "AvengingAngel"); FefBuffs.Remove(player, FairyAbility.Sanctuary.ToString());
                FefSubclassLadder.ResetMartialForTest();
            }, 0.1f);
        }

        // Ranger favored enemies and terrains, the monk's water run, and the runesmith's later features.
        static IEnumerable<object> Part4Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log, FairyClassState cs)
        {
            // Saves the current value of every favored enemy key, every terrain key and the
            // stored-spell key, to be written back in clean-up. ToDictionary throws if a key
            // appears twice.
            var keys0 = FefClassFeatures.EnemyKeys.Concat(FefClassFeatures.TerrainKeys).Concat(new[] { "fef_spellstore" }).ToDictionary(k => k, k => CD.Get(player, k, null));
            // The scores are cloned so the later edits to a copy leave the saved originals
            // untouched.
            int[] scores0 = (int[])FifthEd.BaseScores(player).Clone();
            // The equipped chest item, or null, is kept so the monk water step can take it off and
            // put it back.
            var chest0 = player.GetInventory().GetAllItems().FirstOrDefault(i => i.m_equipped && i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Chest);

            yield return Step("v259 part4: ranger favored enemies 1/6/14 and terrains 1/6/10", () =>
            {
                // Every saved key is cleared first, so only the picks set below count.
                foreach (string k in keys0.Keys) CD.Set(player, k, null);
                Be(player, "Ranger", 5);
                E(FefClassFeatures.FavoredEnemyCount(player) == 1 && FefClassFeatures.FavoredTerrainCount(player) == 1, "ranger 5 has more than one pick");
                CD.Set(player, FefClassFeatures.EnemyKeys[0], "Beast");
                CD.Set(player, FefClassFeatures.EnemyKeys[1], "Dragon");
                // The second enemy slot holds Dragon, but at 5 only one pick counts, so Dragon
                // must not be favored yet.
                E(!FefClassFeatures.IsFavoredEnemy(player, CreatureType.Dragon), "the 2nd favored enemy counts at 5");
                PlayerLevel.SetLevel(player, 6);
                E(FefClassFeatures.FavoredEnemyCount(player) == 2 && FefClassFeatures.FavoredTerrainCount(player) == 2, "ranger 6 doesn't get the second picks");
                E(FefClassFeatures.IsFavoredEnemy(player, CreatureType.Dragon) && FefClassFeatures.IsFavoredEnemy(player, CreatureType.Beast), "both enemies don't count at 6");
                E(!FefClassFeatures.IsFavoredEnemy(player, CreatureType.Undead), "an unpicked type counts");
                E(FefLevelUpGains.NewFeatures(player, 5, 6).Any(l => l.StartsWith("Favored Enemies: 2")), "the level-up panel doesn't say the 2nd favored enemy at 6");
                var here = Heightmap.FindBiome(player.transform.position);
                var other = FefClassFeatures.TerrainChoices.First(b => b != here);
                // The first terrain slot gets some other biome and the second gets the current
                // one, so being in favored terrain can only come from the second slot.
                CD.Set(player, FefClassFeatures.TerrainKeys[0], other.ToString());
                CD.Set(player, FefClassFeatures.TerrainKeys[1], here.ToString());
                bool deft = FefOptionalFeatures.DeftExplorer(player);
                // Both terrain checks are skipped when DeftExplorer is on for the player.
                if (!deft) E(FefClassFeatures.InFavoredTerrain(player), "the 2nd terrain (" + here + ") doesn't count at 6");
                PlayerLevel.SetLevel(player, 5);
                if (!deft) E(!FefClassFeatures.InFavoredTerrain(player), "the 2nd terrain counts at 5");
                PlayerLevel.SetLevel(player, 9);
                E(FefClassFeatures.FavoredTerrainCount(player) == 2, "a third terrain at 9");
                PlayerLevel.SetLevel(player, 10);
                E(FefClassFeatures.FavoredTerrainCount(player) == 3 && FefClassFeatures.FavoredEnemyCount(player) == 2, "ranger 10: terrains " + FefClassFeatures.FavoredTerrainCount(player) + ", enemies " + FefClassFeatures.FavoredEnemyCount(player));
                E(FefLevelUpGains.NewFeatures(player, 9, 10).Any(l => l.StartsWith("Favored Terrains: 3")), "the level-up panel doesn't say the 3rd terrain at 10");
                PlayerLevel.SetLevel(player, 13);
                E(FefClassFeatures.FavoredEnemyCount(player) == 2, "a third enemy at 13");
                PlayerLevel.SetLevel(player, 14);
                E(FefClassFeatures.FavoredEnemyCount(player) == 3, "no third enemy at 14");
                CD.Set(player, FefClassFeatures.EnemyKeys[2], "Dragon");
                // A third pick that repeats Dragon must not add a third distinct enemy; the list
                // must still have 2.
                E(FefClassFeatures.FavoredEnemies(player).Count == 2, "a duplicate pick counted");
                string line = FefClassFeatures.RangerSheetLine(player);
                // The ranger's sheet line must mention Dragon and the word "waiting".
                E(line != null && line.Contains("Dragon") && line.Contains("waiting"), "the sheet line: " + line);
                Log("  " + line);
            }, 0.2f);

            yield return Step("v259 part4: monk 9 runs across water while moving, unarmoured", () =>
            {
                // The chest item is taken off so the unarmoured requirement is met.
                if (chest0 != null) player.UnequipItem(chest0, false);
                Be(player, "Monk", 8);
                FefMonkStride.Reset();
                float feet = player.transform.position.y;
                // The test water level sits 0.05 below the feet, and TestMoving forces the moving
                // condition regardless of input.
                FefMonkStride.TestLiquid = feet - 0.05f;
                FefMonkStride.TestMoving = true;
                FefMonkStride.Tick(player, 0.02f);
                // At monk 8 the tick must place no plate.
                E(!FefMonkStride.PlateTop.HasValue, "the water carries a monk 8");
                E(!Line(player, "Unarmored Movement (9)"), "the level-9 line at 8");
                PlayerLevel.SetLevel(player, 9);
                E(FefMonkStride.Has(player), "monk 9 without chest armour doesn't have it");
                int ticks = FefMonkStride.WaterTicks;
                FefMonkStride.Tick(player, 0.02f);
                float? top = FefMonkStride.PlateTop;
                // At 9 the plate must sit at the water level, within 0.02.
                E(top.HasValue && Mathf.Abs(top.Value - (feet - 0.05f)) < 0.02f, "the plate isn't at the water level: " + top + " vs " + (feet - 0.05f));
                E(FefMonkStride.WaterTicks > ticks, "no water tick counted");
                FefMonkStride.TestMoving = false;
                // The stop check runs only when the player is not actually moving, since real
                // movement input could keep the stride going.
                if (player.m_moveDir.magnitude <= 0.1f)
                {
                    FefMonkStride.Tick(player, 0.02f);
                    E(!FefMonkStride.PlateTop.HasValue, "the plate stays when the monk stops");
                }
                FefMonkStride.Reset();
                // Water 2 m below the feet must produce no plate, or none lower than 1 m below.
                FefMonkStride.TestLiquid = feet - 2f;
                FefMonkStride.TestMoving = true;
                FefMonkStride.Tick(player, 0.02f);
                E(!FefMonkStride.PlateTop.HasValue || FefMonkStride.PlateTop.Value > feet - 1f, "a plate far below the feet");
                FefMonkStride.Reset();
                E(Line(player, "Unarmored Movement (9)"), "no level-9 sheet line");
                E(FefLevelUpGains.NewFeatures(player, 8, 9).Any(l => l.StartsWith("Unarmored Movement (9)")), "the level-up panel doesn't name it at 9");
                if (chest0 != null)
                {
                    // With the chest item back on, the monk must lose the ability.
                    player.EquipItem(chest0, false);
                    E(!FefMonkStride.Has(player), "chest armour doesn't stop it");
                }
            }, 0.2f);

            yield return Step("v259 part4: runesmith 6 Tool Expertise, 7 Flash of Genius, attunement 10/14/18", () =>
            {
                int[] scores = (int[])scores0.Clone();
                scores[3] = 18; // INT
                // INT is raised to 18 on a copy of the scores, so the INT modifier asserted below
                // is at least 2.
                FifthEd.SetBaseScores(player, scores);
                Be(player, "Runesmith", 5);
                E(FefRunesmith.ToolMultiplier(player) == 1, "Tool Expertise at 5");
                PlayerLevel.SetLevel(player, 6);
                E(FefRunesmith.ToolMultiplier(player) == 2 && Line(player, "Tool Expertise"), "no Tool Expertise at 6");
                FifthEd.LongRest(player);
                int intMod = FifthEd.Mod(player, Abil.INT);
                E(intMod >= 2, "INT modifier " + intMod + " (test setup)");
                // At 6 Flash of Genius must give nothing even for a roll short by 1.
                E(FefRunesmith.FlashOfGenius(player, 1) == 0, "Flash of Genius at 6");
                PlayerLevel.SetLevel(player, 7);
                FifthEd.LongRest(player);
                E(FifthEd.ResourceMax(player, "FlashOfGenius") == intMod, "Flash of Genius uses " + FifthEd.ResourceMax(player, "FlashOfGenius") + ", INT " + intMod);
                // It helps only when the roll is short by no more than the INT modifier. With a
                // modifier of 4: short by 5 gives 0, a success (short by 0) gives 0 and spends
                // nothing, and short by 4 gives 4 and leaves 3 uses.
                E(FefRunesmith.FlashOfGenius(player, intMod + 1) == 0, "it helped a roll short by more than INT");
                E(FefRunesmith.FlashOfGenius(player, 0) == 0, "it spent a use on a success");
                E(FefRunesmith.FlashOfGenius(player, intMod) == intMod, "it didn't help a roll short by INT");
                E(FifthEd.ResourceLeft(player, "FlashOfGenius") == intMod - 1, "a use wasn't spent");
                // Spends the remaining uses, so the next call must give 0 with none left.
                for (int i = 1; i < intMod; i++) FefRunesmith.FlashOfGenius(player, 1);
                E(FefRunesmith.FlashOfGenius(player, 1) == 0, "it helped with no uses left");
                FifthEd.LongRest(player);
                E(FifthEd.ResourceLeft(player, "FlashOfGenius") == intMod, "a long rest didn't restore it");
                PlayerLevel.SetLevel(player, 9);
                // Attunement slots must be 3 at 9, 4 at 10, 5 at 14 and 6 at 18.
                E(FefRunesmith.AttuneMax(player) == 3 && FefAttune.MaxFor(player) == 3, "attunement at 9: " + FefAttune.MaxFor(player));
                PlayerLevel.SetLevel(player, 10);
                E(FefAttune.MaxFor(player) == 4, "attunement at 10: " + FefAttune.MaxFor(player));
                PlayerLevel.SetLevel(player, 14);
                E(FefAttune.MaxFor(player) == 5, "attunement at 14: " + FefAttune.MaxFor(player));
                PlayerLevel.SetLevel(player, 18);
                E(FefAttune.MaxFor(player) == 6, "attunement at 18: " + FefAttune.MaxFor(player));
                E(FefLevelUpGains.NewFeatures(player, 6, 7).Any(l => l.StartsWith("Flash of Genius")), "the level-up panel doesn't name Flash of Genius at 7");
            }, 0.2f);

            yield return Step("v259 part4: runesmith 10 Magic Item Adept, 11 Spell-Storing Item, 20 Soul of Artifice", () =>
            {
                Be(player, "Runesmith", 9);
                int days = 4, coins = 300;
                // AdeptCost adjusts days and coins through ref. At 9 they must stay 4 and 300.
                FefRunesmith.AdeptCost(player, "uncommon", ref days, ref coins);
                E(days == 4 && coins == 300, "Magic Item Adept at 9");
                PlayerLevel.SetLevel(player, 10);
                // The same variables, still 4 and 300, are reused at 10 and must become 1 day and
                // 150 coins.
                FefRunesmith.AdeptCost(player, "uncommon", ref days, ref coins);
                E(days == 1 && coins == 150, "uncommon at 10: " + days + " days, " + coins + " coins");
                int rareDays = 8, rareCoins = 1500;
                FefRunesmith.AdeptCost(player, "rare", ref rareDays, ref rareCoins);
                // A rare item's cost must stay the same.
                E(rareDays == 8 && rareCoins == 1500, "a rare item got cheaper");
                E(!Has(player, "SpellStoring"), "Spell-Storing Item at 10");
                PlayerLevel.SetLevel(player, 11);
                FifthEd.LongRest(player);
                E(Has(player, "SpellStoring"), "no Spell-Storing Item feature at 11");
                string[] options = FefRunesmith.StoreOptions(player);
                E(options.Length != 0, "nothing to store");
                // The first offered option is stored, and Stored must parse back to the same
                // spell.
                CD.Set(player, "fef_spellstore", options[0]);
                FairyAbility? stored = FefRunesmith.Stored(player);
                E(stored.HasValue && stored.Value.ToString() == options[0], "the stored spell isn't " + options[0]);
                var spell = stored.Value;
                int uses = FifthEd.ResourceMax(player, "SpellStoring");
                // Uses are twice the INT modifier, with a minimum of 2; an INT modifier of 4 gives
                // 8.
                E(uses == Mathf.Max(2, 2 * FifthEd.Mod(player, Abil.INT)), "Spell-Storing uses " + uses);
                // Before ArmForTest a cast must not be paid from the item.
                E(!FefRunesmith.StoredCast(player, spell, SpellAccess.SpellLevel(spell), out _), "an unarmed cast came from the item");
                FefRunesmith.ArmForTest(spell);
                string slots = FifthEd.SlotSummary(player, true);
                // An armed cast must be paid at the spell's level from an item use: the use count
                // drops by one and the slot summary is unchanged.
                E(FifthEd.TrySpendForSpell(player, spell, SpellAccess.SpellLevel(spell), out int paid) && paid == SpellAccess.SpellLevel(spell), "the stored cast failed");
                E(FifthEd.ResourceLeft(player, "SpellStoring") == uses - 1, "the stored cast didn't spend a use");
                E(FifthEd.SlotSummary(player, true) == slots, "the stored cast spent a slot");
                // Disarmed right after, so the sheet check and later steps see no armed cast.
                FefRunesmith.ArmForTest(null);
                E(Line(player, "Spell-Storing Item: " + FairyTraits.SpellName(spell)), "the sheet doesn't name the stored spell");
                PlayerLevel.SetLevel(player, 19);
                FifthEd.LongRest(player);
                player.SetHealth(player.GetMaxHealth());
                var early = new HitData();
                early.m_damage.m_slash = player.GetHealth() + 50f;
                // At 19 a lethal blow must pass through.
                E(!FefRunesmith.Victim(player, early), "Soul of Artifice at 19");
                PlayerLevel.SetLevel(player, 20);
                FifthEd.LongRest(player);
                float hp = player.GetHealth();
                var mortal = new HitData();
                mortal.m_damage.m_slash = hp + 50f;
                E(FefRunesmith.Victim(player, mortal), "Soul of Artifice didn't save the runesmith at 20");
                // At 20 the blow must be cut to leave exactly 1 health, and a second one in the
                // same long rest must not be.
                E(Mathf.Abs(mortal.GetTotalDamage() - (hp - 1f)) < 0.05f, "the blow leaves " + (hp - mortal.GetTotalDamage()) + " health, not 1");
                var twice = new HitData();
                twice.m_damage.m_slash = hp + 50f;
                E(!FefRunesmith.Victim(player, twice), "Soul of Artifice worked twice in a long rest");
                // The save bonus must equal the number of attuned items.
                E(FefRunesmith.SoulSaveBonus(player) == FefRunesmith.AttunedItems(player), "the save bonus isn't the attuned items");
                E(Line(player, "Soul of Artifice") && FefLevelUpGains.NewFeatures(player, 19, 20).Any(l => l.StartsWith("Soul of Artifice")), "Soul of Artifice isn't on the sheet / panel at 20");
                Log("  attuned items " + FefRunesmith.AttunedItems(player) + ", stored " + FairyTraits.SpellName(spell) + ", " + uses + " uses");
            }, 0.2f);

            yield return Step("v259 part4: clean up", () =>
            {
                // Writes back every saved ranger and stored-spell key, the base scores, the monk
                // stride state, the armed spell and the chest item.
                foreach (var kv in keys0) CD.Set(player, kv.Key, kv.Value);
                FifthEd.SetBaseScores(player, scores0);
                FefMonkStride.Reset();
                FefRunesmith.ArmForTest(null);
                if (chest0 != null && !player.IsItemEquiped(chest0)) player.EquipItem(chest0, false);
            }, 0.1f);
        }

        // A clean caster of the class: no race lists, no picks, rested, with stamina and no turn budget.
        static void Fresh(Player player, string cls, int lvl, string sub = null)
        {
            Race.Set(player, null);
            Be(player, cls, lvl, sub);
            FefSpellPrep.ClearChoices(player);
            FifthEd.LongRest(player);
            player.AddStamina(9999f);
            // Sets the player's turn budget to "off", which the comment above calls no turn
            // budget.
            FefTurnBudget.SetLocal(player, "off");
        }

        // The class keys cast the picked spells; spell lists and picks at their PHB levels.
        static IEnumerable<object> SpellSteps(Player player, FefSelfTest120.StepFn Step, Action<string> Log, FairyClassState cs)
        {
            string race0 = Race.Get(player);
            // The spell picks are snapshotted so clean-up can restore them with DebugRestore.
            var picks0 = FefSpellPrep.DebugSnapshot(player);
            // The traits component is fetched once; the sorcerer step resets and reads Fire Bolt's
            // cooldown on it.
            var tr = player.GetComponent<FairyTraits>();

            yield return Step("v259 spells: warlock Eldritch Blast is one of the 2 cantrips", () =>
            {
                Fresh(player, "Warlock", 1);
                E(!FefSpellPrep.Usable(player, FairyAbility.EldritchBlast), "Eldritch Blast without a pick");
                // The C1 cooldown and the private ready time are cleared, so a real cast shows as
                // a C1 cooldown above 0.
                FefAbilityCd.Clear("C1");
                AccessTools.Field(typeof(FairyClassState), "_eldritchBlastReadyAt").SetValue(cs, 0f);
                Press(cs, player, true);
                E(FefAbilityCd.Remaining("C1") <= 0f, "Z fired Eldritch Blast without the cantrip");
                E(FefSpellPrep.CantripLimit(player) == 2, "warlock 1 cantrips " + FefSpellPrep.CantripLimit(player));
                // Choose returns null when the pick is accepted and refusal text when it is not.
                E(FefSpellPrep.Choose(player, FairyAbility.EldritchBlast) == null, "couldn't pick Eldritch Blast");
                var others = FefSpellPrep.CantripCandidates(player).Where(a => a != FairyAbility.EldritchBlast).ToList();
                E(others.Count >= 2, "fewer than 2 other warlock cantrips");
                E(FefSpellPrep.Choose(player, others[0]) == null, "second cantrip refused");
                // Eldritch Blast fills one of the 2 slots, so the second other cantrip must be
                // refused.
                E(FefSpellPrep.Choose(player, others[1]) != null, "a third cantrip at warlock 1 (Eldritch Blast doesn't count)");
                Press(cs, player, true);
                E(FefAbilityCd.Remaining("C1") > 0f, "Z didn't fire the picked Eldritch Blast");
                Log("  warlock 1: Eldritch Blast + " + FefSpellCard.NameOf(others[0]) + " = 2 cantrips; Z needs the pick");
            }, 0.3f);

            yield return Step("v259 spells: sorcerer Z is the Fire Bolt cantrip", () =>
            {
                Fresh(player, "Sorcerer", 1, "Draconic");
                Press(cs, player, true);
                // Before the pick, Z must record a refusal and no cast.
                E(FefClassKeySpell.LastRefusal != null && !FefClassKeySpell.LastCast, "Z cast without Fire Bolt");
                E(FefSpellPrep.Choose(player, FairyAbility.FireBolt) == null, "couldn't pick Fire Bolt");
                // Fire Bolt's cooldown is reset so the press after the pick is free to cast.
                tr.ResetSpellCooldownForTest(FairyAbility.FireBolt);
                Press(cs, player, true);
                Log("  refusal before: '" + FefClassKeySpell.Why(player, FairyAbility.FireBolt) + "'; cast " + FefClassKeySpell.LastCast + ", cooldown " + tr.GetCantripCooldownRemaining(FairyAbility.FireBolt).ToString("0.0"));
                E(FefClassKeySpell.LastCast && tr.GetCantripCooldownRemaining(FairyAbility.FireBolt) > 0f, "Z didn't cast Fire Bolt");
                // The sorcerer's cantrip limit must be 4, and Fire Bolt must be one of the picks.
                E(FefSpellPrep.CantripLimit(player) == 4 && FefSpellPrep.CantripSelection(player).Contains(FairyAbility.FireBolt), "Fire Bolt isn't one of the 4");
            }, 0.3f);

            yield return Step("v259 spells: druid X is the prepared Goodberry spell", () =>
            {
                Fresh(player, "Druid", 1);
                int slots = FifthEd.SlotsLeft(player, 1);
                Press(cs, player, false);
                // A refused press must leave the level-1 slot count unchanged.
                E(FefClassKeySpell.LastRefusal != null && FifthEd.SlotsLeft(player, 1) == slots, "X went off without Goodberry prepared");
                E(FefSpellPrep.Choose(player, FairyAbility.Goodberry) == null, "couldn't prepare Goodberry");
                Press(cs, player, false);
                Log("  druid 1: slots " + slots + " -> " + FifthEd.SlotsLeft(player, 1) + ", cast " + FefClassKeySpell.LastCast);
                E(FefClassKeySpell.LastCast, "X didn't cast the prepared Goodberry");
            }, 0.3f);

            yield return Step("v259 spells: ranger Z is the Hunter's Mark spell (known from 2)", () =>
            {
                Fresh(player, "Ranger", 1);
                Press(cs, player, true);
                string early = FefClassKeySpell.LastRefusal ?? "";
                // At ranger 1 the refusal must mention level 2; at 2 without the spell it must
                // point to the Spells tab; once learned there is no refusal.
                E(early.Contains("level 2"), "ranger 1 refusal: " + early);
                Fresh(player, "Ranger", 2);
                Press(cs, player, true);
                string unknown = FefClassKeySpell.LastRefusal ?? "";
                E(unknown.Contains("Spells tab"), "ranger 2 without the spell: " + unknown);
                E(FefSpellPrep.Choose(player, FairyAbility.HuntersMark) == null, "couldn't learn Hunter's Mark");
                Press(cs, player, true);
                E(FefClassKeySpell.LastRefusal == null, "refused with Hunter's Mark known: " + FefClassKeySpell.LastRefusal);
                Log("  ranger: '" + early + "' / '" + unknown + "'");
            }, 0.3f);

            yield return Step("v259 spells: Reincarnate is a 5th-level druid spell", () =>
            {
                Fresh(player, "Druid", 9);
                E(!Has(player, "Reincarnate"), "Reincarnate is still a feature");
                // Reincarnate must be a level-5 spell whose druid unlock level is 9, pickable at 9
                // and not at 8.
                E(SpellAccess.SpellLevel(FairyAbility.Reincarnate) == 5 && SpellAccess.PrimaryClassUnlockLevel(player, FairyAbility.Reincarnate) == 9, "not the druid's 5th-level spell");
                E(FefSpellPrep.Pickable(player).Contains(FairyAbility.Reincarnate), "druid 9 can't prepare Reincarnate");
                Be(player, "Druid", 8);
                E(!FefSpellPrep.Pickable(player).Contains(FairyAbility.Reincarnate), "druid 8 can prepare Reincarnate");
            }, 0.1f);

            yield return Step("v259 spells: Spellblade and Spellthief pick from the wizard list", () =>
            {
                Fresh(player, "Fighter", 2, "Spellblade");
                E(!FefSpellPrep.Active(player), "a level-2 fighter casts");
                Fresh(player, "Fighter", 3, "Spellblade");
                // Subtracting Extra leaves the subclass's own known count: 3 at level 3, with 2
                // cantrips.
                E(FefSpellPrep.KindOf(player) == FefSpellPrep.Kind.Known && FefSpellPrep.Limit(player) - FefSpellPrep.Extra == 3 && FefSpellPrep.CantripLimit(player) == 2,
                    "Spellblade 3: kind " + FefSpellPrep.KindOf(player) + ", known " + FefSpellPrep.Limit(player) + ", cantrips " + FefSpellPrep.CantripLimit(player));
                // Expected unlock levels for this caster are 3, 7 and 13 for Magic Missile, Misty
                // Step and Fireball.
                E(SpellAccess.PrimaryClassUnlockLevel(player, FairyAbility.MagicMissile) == 3 && SpellAccess.PrimaryClassUnlockLevel(player, FairyAbility.MistyStep) == 7 && SpellAccess.PrimaryClassUnlockLevel(player, FairyAbility.Fireball) == 13, "third-caster spell levels");
                E(!FefSpellPrep.Usable(player, FairyAbility.Shield), "Shield without a pick (the old fixed grant)");
                E(FefSpellPrep.Choose(player, FairyAbility.MagicMissile) == null, "Magic Missile (evocation) refused");
                // After an in-school spell, Sleep takes the one any-school pick at 3, so Charm
                // Person must be refused.
                E(FefSpellPrep.Choose(player, FairyAbility.Sleep) == null, "Sleep (the any-school pick at 3) refused");
                string refused = FefSpellPrep.Choose(player, FairyAbility.CharmPerson);
                E(refused != null, "a second off-school spell at 3");
                Log("  Spellblade 3, Charm Person: " + refused);
                Be(player, "Fighter", 8, "Spellblade");
                // Level 8 gives another any-school pick, and the known count becomes 6.
                E(FefSpellPrep.Choose(player, FairyAbility.CharmPerson) == null, "the any-school pick at 8 refused");
                E(FefSpellPrep.Limit(player) - FefSpellPrep.Extra == 6, "Spellblade 8 knows " + FefSpellPrep.Limit(player));
                Fresh(player, "Rogue", 3, "Spellthief");
                // The Spellthief must already have Mage Hand usable, accept an enchantment and one
                // any-school spell, and refuse a second off-school one.
                E(FefSpellPrep.Usable(player, FairyAbility.MageHand), "the Spellthief's Mage Hand needs a pick");
                E(FefSpellPrep.Choose(player, FairyAbility.CharmPerson) == null, "Charm Person (enchantment) refused");
                E(FefSpellPrep.Choose(player, FairyAbility.MagicMissile) == null, "the any-school pick at 3 refused");
                E(FefSpellPrep.Choose(player, FairyAbility.Shield) != null, "a second off-school spell for the Spellthief");
            }, 0.1f);

            yield return Step("v259 spells: a level-1 paladin prepares nothing", () =>
            {
                Fresh(player, "Paladin", 1);
                // Paladin 1 must prepare nothing and have no open picks; paladin 2 must prepare at
                // least one.
                E(FefSpellPrep.Limit(player) == 0 && FefSpellPrep.OpenPicks(player) == 0, "paladin 1 prepares " + FefSpellPrep.Limit(player));
                Be(player, "Paladin", 2);
                E(FefSpellPrep.Limit(player) >= 1, "paladin 2 prepares nothing");
            }, 0.1f);

            yield return Step("v259 spells: the one-time migration", () =>
            {
                Fresh(player, "Warlock", 1);
                // Two non-Eldritch-Blast cantrips are picked, which is one more than the limit of
                // 2 allows once Eldritch Blast counts.
                var two = FefSpellPrep.CantripCandidates(player).Where(a => a != FairyAbility.EldritchBlast).Take(2).ToList();
                foreach (var a in two) E(FefSpellPrep.Choose(player, a) == null, "couldn't pick " + a);
                string note = FefSpellPrep.MigrateF51c(player, true);
                var cantrips = FefSpellPrep.CantripSelection(player);
                Log("  warlock: " + note + " -> " + string.Join(", ", cantrips.Select(a => a.ToString()).ToArray()));
                // The migration must keep Eldritch Blast and the first pick, and drop the second.
                E(note != null && cantrips.Count == 2 && cantrips.Contains(FairyAbility.EldritchBlast) && cantrips.Contains(two[0]) && !cantrips.Contains(two[1]),
                    "warlock migration: " + string.Join(", ", cantrips.Select(a => a.ToString()).ToArray()));
                Fresh(player, "Fighter", 7, "Spellblade");
                note = FefSpellPrep.MigrateF51c(player, true);
                var picks = FefSpellPrep.Picks(player);
                cantrips = FefSpellPrep.CantripSelection(player);
                Log("  Spellblade 7: " + note);
                // After migrating, a Spellblade 7 must hold Shield, Magic Missile and Misty Step,
                // plus the Fire Bolt and Blade Guard cantrips.
                E(picks.Contains(FairyAbility.Shield) && picks.Contains(FairyAbility.MagicMissile) && picks.Contains(FairyAbility.MistyStep), "spells: " + string.Join(", ", picks.Select(a => a.ToString()).ToArray()));
                E(cantrips.Contains(FairyAbility.FireBolt) && cantrips.Contains(FairyAbility.BladeGuard), "cantrips: " + string.Join(", ", cantrips.Select(a => a.ToString()).ToArray()));
                E(FefSpellPrep.Usable(player, FairyAbility.MistyStep), "Misty Step not castable after the migration");
            }, 0.1f);

            yield return Step("v259 spells: clean up", () =>
            {
                // Restores the snapshotted picks and the race.
                FefSpellPrep.DebugRestore(player, picks0);
                Race.Set(player, race0);
            }, 0.1f);
        }

        // The arcane subclass ladders (F5.1): the Roguish Archetypes, the Sorcerous Origins, the Otherworldly Patrons, the Arcane Traditions and the runesmith specialists.
        static IEnumerable<object> ArcaneSteps(Player player, FefSelfTest120.StepFn Step, Action<string> Log, FairyClassState cs, bool arcane, bool wizard)
        {
            string dragon0 = CD.Get(player, "fef_dragon", null), fres0 = CD.Get(player, "fef_fiendres", null), wish0 = CD.Get(player, "fef_wish", null);
            // The lambdas capture these two locals. The spawn step assigns them, later steps read
            // them, and clean-up despawns them.
            Character gob = null, skel = null;

            yield return Step("v259 arcane: a goblin and a skeleton", () =>
            {
                // Clears the arcane ladder's state before spawning, so later checks start unarmed.
                FefSubclassLadder.ResetArcaneForTest();
                // The goblin is placed 4 m ahead and 1 m left, and the skeleton 4 m ahead and 1.5
                // m right.
                gob = SpawnAhead(player, "Goblin", 4f, -1f);
                skel = SpawnAhead(player, "Skeleton", 4f, 1.5f);
                E(gob != null && skel != null, "couldn't spawn the test creatures");
            }, 1.5f);

            if (arcane) yield return Step("v259 arcane: roguish archetypes 9/13/17", () =>
            {
                // GrantSurge is called with a negative duration before checks that expect no surge
                // to be active.
                FefClassFeatures.GrantSurge(player, -1f);
                Be(player, "Rogue", 8, "Thief");
                E(!Line(player, "Supreme Sneak"), "Supreme Sneak at 8");
                PlayerLevel.SetLevel(player, 9);
                E(Line(player, "Supreme Sneak (9)"), "no Supreme Sneak at 9");
                PlayerLevel.SetLevel(player, 12);
                int attune12 = FefAttune.MaxFor(player);
                PlayerLevel.SetLevel(player, 13);
                // Use Magic Device must add exactly one attunement slot between 12 and 13.
                E(FefAttune.MaxFor(player) == attune12 + 1, "Use Magic Device: attune " + attune12 + " -> " + FefAttune.MaxFor(player));
                PlayerLevel.SetLevel(player, 16);
                // OnFightStart must grant a surge at 17 and not at 16.
                FefSubclassLadder.OnFightStart(player);
                E(!FefClassFeatures.SurgeActive(player), "Thief's Reflexes at 16");
                PlayerLevel.SetLevel(player, 17);
                FefSubclassLadder.OnFightStart(player);
                E(FefClassFeatures.SurgeActive(player), "no Thief's Reflexes surge at 17");
                // OutMult of 1 means the capstone adds no flat outgoing damage multiplier.
                E(CapstoneLine(player, "Thief's Reflexes") && FefSubclassCapstones.OutMult(player, SliceAsSkilled(10)) == 1f, "Thief's Reflexes is still the +10% stand-in");

                // Assassin: Infiltration Expertise at 9, Impostor at 13, Death Strike at 17.
                FefClassFeatures.GrantSurge(player, -100f);
                Be(player, "Rogue", 8, "Assassin");
                E(FefSubclassLadder.CheckAdvantage(player, Skill.Persuasion) == 0, "Infiltration Expertise at 8");
                PlayerLevel.SetLevel(player, 9);
                E(FefSubclassLadder.CheckAdvantage(player, Skill.Persuasion) == 1 && FefSubclassLadder.CheckAdvantage(player, Skill.Deception) == 0, "Infiltration Expertise at 9");
                PlayerLevel.SetLevel(player, 13);
                E(FefSubclassLadder.CheckAdvantage(player, Skill.Deception) == 1, "no Impostor at 13");
                PlayerLevel.SetLevel(player, 16);
                // At 16, six hits on the goblin must all stay under 10.5.
                for (int i = 0; i < 6; i++)
                {
                    var hit = SliceAsSkilled(10); FefSubclassLadder.Attacker(player, gob, hit);
                    E(hit.GetTotalDamage() < 10.5f, "Death Strike at 16");
                }
                PlayerLevel.SetLevel(player, 17);
                bool doubled = false;
                // At 17 the doubling is attempted up to 12 times; it passes on the first hit above
                // 19.5.
                for (int i = 0; i < 12 && !doubled; i++)
                {
                    var hit = SliceAsSkilled(10); FefSubclassLadder.Attacker(player, gob, hit);
                    doubled = hit.GetTotalDamage() > 19.5f;
                }
                E(doubled, "Death Strike never doubled against an unaware goblin in 12 tries");
                E(CapstoneLine(player, "Death Strike") && FefSubclassCapstones.OutMult(player, SliceAsSkilled(10)) == 1f, "Death Strike is still the +20% stand-in");

                Be(player, "Rogue", 8, "Spellthief");
                // Invisible is applied so Magical Ambush can be tested. At 9 it must answer true
                // for true and false for false.
                FefCond.Apply(player, Cond.Invisible, 30f);
                E(!FefSubclassLadder.MagicalAmbush(true), "Magical Ambush at 8");
                PlayerLevel.SetLevel(player, 9);
                E(FefSubclassLadder.MagicalAmbush(true) && !FefSubclassLadder.MagicalAmbush(false), "Magical Ambush at 9 (invisible)");
                FefCond.Remove(player, Cond.Invisible);
                PlayerLevel.SetLevel(player, 13);
                E(Line(player, "Versatile Trickster (13)"), "no Versatile Trickster line at 13");
                PlayerLevel.SetLevel(player, 16);
                FifthEd.LongRest(player);
                E(!FefSubclassLadder.TrySpellThief(player, gob, null), "Spell Thief at 16");
                PlayerLevel.SetLevel(player, 17);
                bool stole = false;
                // Up to 8 tries, each after a long rest, with a 20-fire ranged hit. A success must
                // zero the hit, and every try must spend the use.
                for (int i = 0; i < 8 && !stole; i++)
                {
                    FifthEd.LongRest(player);
                    var hit = new HitData { m_ranged = true }; hit.m_damage.m_fire = 20f;
                    stole = FefSubclassLadder.TrySpellThief(player, gob, hit);
                    if (stole) E(hit.GetTotalDamage() < .01f, "the stolen hit still deals " + hit.GetTotalDamage());
                    E(FifthEd.ResourceLeft(player, "SpellThief") == 0, "Spell Thief wasn't spent");
                }
                E(stole, "the goblin saved against Spell Thief 8 times");
                // The stolen magic must pay for one spell at slot 3, and only once.
                E(FefSubclassLadder.HasStolenMagic(player) && FefSubclassLadder.StolenCast(player, 3, out int slot) && slot == 3, "the stolen magic didn't pay for a spell");
                E(!FefSubclassLadder.HasStolenMagic(player), "the stolen magic paid twice");
                E(CapstoneLine(player, "Spell Thief"), "Spell Thief isn't the capstone line");
            }, .3f);

            if (arcane) yield return Step("v259 arcane: sorcerous origins 1/6/14/18", () =>
            {
                // The Dragon Ancestor's damage type is also the Elemental Affinity's.
                Be(player, "Sorcerer", 1, "Draconic"); CD.Set(player, "fef_dragon", null);
                E(FefSubclassLadder.DragonType(player) == Dmg5.Fire && Line(player, "Dragon Ancestor (1)"), "Dragon Ancestor at 1 (fire before a pick)");
                CD.Set(player, "fef_dragon", "Cold");
                PlayerLevel.SetLevel(player, 5);
                // At 5 the affinity must leave frost at 10.
                var five = new HitData.DamageTypes { m_frost = 10f, m_fire = 10f }; FefSubclassLadder.AffinityScale(player, ref five);
                E(Mathf.Abs(five.m_frost - 10f) < .01f, "Elemental Affinity at 5");
                PlayerLevel.SetLevel(player, 6);
                var affinity = new HitData.DamageTypes { m_frost = 10f, m_fire = 10f };
                FefSubclassLadder.AffinityScale(player, ref affinity);
                // At 6 a cold ancestor scales frost from 10 to 12.5 and leaves fire at 10.
                E(Mathf.Abs(affinity.m_frost - 12.5f) < .01f && Mathf.Abs(affinity.m_fire - 10f) < .01f, "a cold ancestor's affinity: frost " + affinity.m_frost + ", fire " + affinity.m_fire);
                PlayerLevel.SetLevel(player, 17);
                E(!Has(player, "DraconicPresence"), "Draconic Presence at 17");
                PlayerLevel.SetLevel(player, 18);
                E(Has(player, "DraconicPresence") && CapstoneLine(player, "Draconic Presence") && FefSubclassCapstones.OutMult(player, SliceAsSkilled(10)) == 1f, "Draconic Presence at 18 (and not the +10% stand-in)");

                Be(player, "Sorcerer", 5, "ChaosSorcery");
                E(!Has(player, "BendLuck"), "Bend Luck at 5");
                PlayerLevel.SetLevel(player, 6);
                E(Has(player, "BendLuck"), "no Bend Luck at 6");
                FefSubclassLadder.BendForTest(gob);
                // BendPenalty must give a d4 once, 1 to 4, then 0.
                int pen = FefSubclassLadder.BendPenalty(gob);
                E(pen >= 1 && pen <= 4 && FefSubclassLadder.BendPenalty(gob) == 0, "Bend Luck's d4 (" + pen + ") or it wasn't spent");
                PlayerLevel.SetLevel(player, 13);
                // At 13 the first roll passes through unchanged.
                E(FefSubclassLadder.ControlledChaos(player, 81, 10) == 81, "Controlled Chaos at 13");
                PlayerLevel.SetLevel(player, 14);
                // At 14 the lower of the two rolls is kept: (81, 10) and (10, 81) both give 10,
                // and (85, 93) gives 85.
                E(FefSubclassLadder.ControlledChaos(player, 81, 10) == 10 && FefSubclassLadder.ControlledChaos(player, 10, 81) == 10 && FefSubclassLadder.ControlledChaos(player, 85, 93) == 85, "Controlled Chaos's pick");
            }, .3f);

            if (arcane) yield return Step("v259 arcane: otherworldly patrons 1/6/10/14", () =>
            {
                Be(player, "Warlock", 1, "Fiend");
                E(Subclass.SpellUnlockLevel(player, FairyAbility.BurningHands) == 1 && Subclass.SpellUnlockLevel(player, FairyAbility.Fireball) == PlayerLevel.Phb(5), "the Fiend's expanded spells");
                PlayerLevel.SetLevel(player, 5);
                FifthEd.LongRest(player);
                E(FefSubclassLadder.DarkLuck(player, 5) == 0, "Dark One's Own Luck at 5");
                PlayerLevel.SetLevel(player, 6);
                // A d10 cannot cover a shortfall of 11, so that roll gets nothing. A shortfall of
                // 5 gets 1 to 10 once, then nothing until a rest.
                E(FefSubclassLadder.DarkLuck(player, 11) == 0, "Dark One's Own Luck on a roll short by 11");
                int luck = FefSubclassLadder.DarkLuck(player, 5);
                E(luck >= 1 && luck <= 10 && FefSubclassLadder.DarkLuck(player, 5) == 0, "Dark One's Own Luck d10 " + luck + " or twice in a rest");
                E(FifthEd.Recharge(player, "DarkLuck") == FifthEd.RechargeOn.ShortRest, "Dark One's Own Luck isn't a short-rest feature");
                PlayerLevel.SetLevel(player, 9);
                // Clearing the pick and its lock lets the level-10 pick be made fresh.
                CD.Set(player, "fef_fiendres", null); CD.Set(player, "fef_fiendres_lock", null);
                E(!FefSubclassLadder.PickFiendRes(player, "Fire") && FefSubclassLadder.FiendRes(player) == null, "Fiendish Resilience at 9");
                PlayerLevel.SetLevel(player, 10);
                E(FefSubclassLadder.PickFiendRes(player, "Fire") && FefSubclassLadder.FiendRes(player) == "Fire", "Fiendish Resilience pick at 10");
                // Once picked, the type is locked until ArcaneRest.
                E(!FefSubclassLadder.PickFiendRes(player, "Cold"), "Fiendish Resilience changed without a rest");
                var shot = new HitData(); shot.m_damage.m_fire = 20f;
                FefSubclassLadder.ArcaneVictim(player, shot);
                // Fire resistance halves 20 fire to 10.
                E(Mathf.Abs(shot.m_damage.m_fire - 10f) < .01f, "Fiendish Resilience (fire): " + shot.m_damage.m_fire);
                FefSubclassLadder.ArcaneRest(player);
                E(FefSubclassLadder.PickFiendRes(player, "Cold") && FefSubclassLadder.FiendRes(player) == "Cold", "Fiendish Resilience didn't change after a rest");
                PlayerLevel.SetLevel(player, 13);
                E(!Has(player, "HurlThroughHell"), "Hurl Through Hell at 13");
                PlayerLevel.SetLevel(player, 14);
                E(Has(player, "HurlThroughHell") && CapstoneLine(player, "Hurl Through Hell") && FefSubclassCapstones.OutMult(player, SliceAsSkilled(10)) == 1f, "Hurl Through Hell at 14 (not the +15% stand-in)");
                // ArmHurlForTest arms the effect, so the next hit must reach at least 29.9 and
                // incapacitate the goblin.
                FefSubclassLadder.ArmHurlForTest();
                var hit = SliceAsSkilled(10);
                FefSubclassLadder.Attacker(player, gob, hit);
                E(hit.GetTotalDamage() >= 29.9f && FefCond.Has(gob, Cond.Incapacitated), "Hurl Through Hell: " + hit.GetTotalDamage() + ", banished " + FefCond.Has(gob, Cond.Incapacitated));
                FefCond.Remove(gob, Cond.Incapacitated);
                hit = SliceAsSkilled(10);
                FefSubclassLadder.Attacker(player, gob, hit);
                // With the effect spent, the next hit stays under 10.5.
                E(hit.GetTotalDamage() < 10.5f, "Hurl Through Hell went off twice");
                Be(player, "Warlock", 1, "FeyPatron");
                E(Has(player, "FeyPresence") && Subclass.SpellUnlockLevel(player, FairyAbility.FaerieFire) == 1, "Fey Presence / expanded spells at 1");
                E(!Line(player, "Misty Escape"), "Misty Escape at 1");
                PlayerLevel.SetLevel(player, 6);
                E(Line(player, "Misty Escape (6)"), "no Misty Escape at 6");
                PlayerLevel.SetLevel(player, 9);
                E(!FefSubclassLadder.CondImmune(player, Cond.Charmed), "Beguiling Defenses at 9");
                PlayerLevel.SetLevel(player, 10);
                E(FefSubclassLadder.CondImmune(player, Cond.Charmed), "no Beguiling Defenses at 10");
                PlayerLevel.SetLevel(player, 14);
                E(Has(player, "DarkDelirium") && CapstoneLine(player, "Dark Delirium"), "no Dark Delirium at 14");

                // Thought Shield halves psychic damage from 10.
                Be(player, "Warlock", 9, "DeepDreamer");
                // TagHit marks the plain damage as psychic. Thought Shield must leave 10 at 9 and
                // halve it to 5 at 10.
                var psyAt9 = new HitData(); psyAt9.m_damage.m_damage = 10f; FefDamage.TagHit(psyAt9, Dmg5.Psychic);
                FefSubclassLadder.ArcaneVictim(player, psyAt9);
                E(Mathf.Abs(psyAt9.m_damage.m_damage - 10f) < .01f, "Thought Shield at 9");
                PlayerLevel.SetLevel(player, 10);
                var thought = new HitData(); thought.m_damage.m_damage = 10f; FefDamage.TagHit(thought, Dmg5.Psychic);
                FefSubclassLadder.ArcaneVictim(player, thought);
                E(Mathf.Abs(thought.m_damage.m_damage - 5f) < .01f, "Thought Shield at 10: " + thought.m_damage.m_damage);
                PlayerLevel.SetLevel(player, 14);
                E(Has(player, "CreateThrall") && CapstoneLine(player, "Create Thrall"), "no Create Thrall at 14");
                // Both conditions are cleared first, so the goblin is neither charmed nor
                // helpless.
                FefCond.Remove(gob, Cond.Charmed); FefCond.Remove(gob, Cond.Prone);
                E(!FefSubclassLadder.Thrall(player, gob), "Create Thrall on a goblin that isn't helpless");
                E(!FefSubclassLadder.Thrall(player, skel), "Create Thrall on an undead");
                // The goblin is made prone, the helpless state that Thrall must accept; the
                // skeleton must be refused as undead.
                FefCond.Apply(gob, Cond.Prone, 5f);
                E(FefSubclassLadder.Thrall(player, gob) && FefCond.Has(gob, Cond.Charmed), "Create Thrall on a prone goblin");
                FefCond.Remove(gob, Cond.Charmed); FefCond.Remove(gob, Cond.Prone);

                Be(player, "Warlock", 5, "Genie");
                E(FifthEd.ResourceMax(player, "ElementalGift") == 0, "Elemental Gift at 5");
                PlayerLevel.SetLevel(player, 6);
                FifthEd.LongRest(player);
                // Elemental Gift uses must equal the proficiency bonus at 6.
                E(FifthEd.ResourceMax(player, "ElementalGift") == FifthEd.ProficiencyBonus(player), "Elemental Gift uses at 6");
                E(FefSubclassLadder.ElementalGift(player) && FefSubclassLadder.ArcaneFlight(player), "Elemental Gift doesn't grant flight");
                FefBuffs.Remove(player, "ElementalGiftFlight");
                var thunder = new HitData();
                thunder.m_damage.m_blunt = 20f; FefDamage.TagHit(thunder, Dmg5.Thunder);
                FefSubclassLadder.ArcaneVictim(player, thunder);
                // Thunder-tagged blunt damage must be halved from 20 to 10.
                E(Mathf.Abs(thunder.m_damage.m_blunt - 10f) < .01f, "Elemental Gift thunder resistance: " + thunder.m_damage.m_blunt);
                PlayerLevel.SetLevel(player, 13);
                E(!Has(player, "LimitedWish"), "Limited Wish at 13");
                PlayerLevel.SetLevel(player, 14);
                CD.Set(player, "fef_wish", FairyAbility.Fireball.ToString());
                E(Has(player, "LimitedWish") && FefSubclassLadder.Wish(player) == FairyAbility.Fireball && CapstoneLine(player, "Limited Wish") && FefSubclassCapstones.CheckBonus(player) == 0,
                    "Limited Wish at 14");
                // Every offered wish must parse to a spell of level 1 to 6.
                E(FefSubclassLadder.WishOptions().All(o => Enum.TryParse(o, out FairyAbility a) && SpellAccess.SpellLevel(a) >= 1 && SpellAccess.SpellLevel(a) <= 6), "Limited Wish offers a spell above 6th");
                Be(player, "Warlock", 13, "Undead");
                E(!Has(player, "SpiritProjection"), "Spirit Projection at 13");
                PlayerLevel.SetLevel(player, 14);
                FifthEd.LongRest(player);
                E(Has(player, "SpiritProjection") && CapstoneLine(player, "Spirit Projection") && FefSubclassCapstones.RegenPerSecond(player) == 0f, "Spirit Projection at 14 (the regen stand-in is gone)");
                E(FefSubclassLadder.SpiritProjection(player) && FefSubclassLadder.ArcaneFlight(player), "Spirit Projection doesn't fly");
                var slash = SliceAsSkilled(20);
                FefSubclassLadder.ArcaneVictim(player, slash);
                // Spirit Projection must halve a 20-slash hit to 10, and a second use in the same
                // long rest must fail.
                E(Mathf.Abs(slash.m_damage.m_slash - 10f) < .01f, "Spirit Projection: slash " + slash.m_damage.m_slash);
                FefBuffs.Remove(player, "SpiritProjection");
                E(!FefSubclassLadder.SpiritProjection(player), "Spirit Projection twice a long rest");
            }, .3f);

            if (wizard) yield return Step("v259 wizard: arcane traditions 2/6/10/14", () =>
            {
                Be(player, "Wizard", 2, "Evocation");
                // With a spell current, Sculpted must spare the player and not the goblin; with
                // none it spares nobody.
                FairyCombat.CurrentSpell = FairyAbility.FireBolt;
                E(FefSubclassLadder.Sculpted(player, player), "no Sculpt Spells at 2");
                E(!FefSubclassLadder.Sculpted(player, gob), "Sculpt Spells spares an enemy");
                FairyCombat.CurrentSpell = null;
                E(!FefSubclassLadder.Sculpted(player, player), "Sculpt Spells without a spell");
                PlayerLevel.SetLevel(player, 5);
                // Potent Cantrip's save share must go from 0.25 at 5 to 0.5 at 6.
                E(Mathf.Abs(FefSubclassLadder.CantripSaveShare(player, 0.25f) - 0.25f) < .01f, "Potent Cantrip at 5");
                PlayerLevel.SetLevel(player, 6);
                E(Mathf.Abs(FefSubclassLadder.CantripSaveShare(player, 0.25f) - 0.5f) < .01f, "no Potent Cantrip at 6");
                PlayerLevel.SetLevel(player, 9);
                E(!FefSubclassLadder.EmpoweredEvocation(player), "Empowered Evocation at 9");
                PlayerLevel.SetLevel(player, 10);
                E(FefSubclassLadder.EmpoweredEvocation(player), "no Empowered Evocation at 10");
                FairyCombat.CurrentSpell = FairyAbility.HideousLaughter;
                // Empowered Evocation must not apply while an enchantment is the current spell.
                E(!FefSubclassLadder.EmpoweredEvocation(player), "Empowered Evocation on an enchantment");
                FairyCombat.CurrentSpell = null;

                Be(player, "Wizard", 9, "Abjuration");
                E(FefSubclassLadder.AbjurationCheckBonus(player) == 0 && Line(player, "Projected Ward (6)"), "Improved Abjuration at 9 / no Projected Ward line");
                PlayerLevel.SetLevel(player, 10);
                // Improved Abjuration must add the proficiency bonus to checks at 10 and nothing
                // at 9.
                E(FefSubclassLadder.AbjurationCheckBonus(player) == FifthEd.ProficiencyBonus(player), "no Improved Abjuration at 10");

                Be(player, "Wizard", 2, "Conjuration");
                E(Has(player, "MinorConjuration"), "no Minor Conjuration at 2");
                var inv = player.GetInventory();
                // Earlier conjured items are removed, so the torch found below is the new one.
                foreach (var item in inv.GetAllItems().Where(i => i.m_customData.ContainsKey("fef_conjured")).ToList()) inv.RemoveItem(item);
                // The torch is tried only when the inventory has a free slot; otherwise the skip
                // is logged.
                if (inv.GetEmptySlots() > 0)
                {
                    E(FefSubclassLadder.MinorConjuration(player), "Minor Conjuration failed");
                    var torch = inv.GetAllItems().FirstOrDefault(i => i.m_customData.ContainsKey("fef_conjured"));
                    E(torch != null, "no conjured torch");
                    // The torch's conjured marker is rewritten, and ExpireConjured must then
                    // remove it.
                    torch.m_customData["fef_conjured"] = "0";
                    FefSubclassLadder.ExpireConjured(player);
                    E(!inv.GetAllItems().Any(i => i.m_customData.ContainsKey("fef_conjured")), "the conjured torch didn't vanish");
                }
                else Log("  (pack full: Minor Conjuration's torch not tried)");
                E(Subclass.SpellUnlockLevel(player, FairyAbility.MistyStep) == PlayerLevel.Phb(6), "Benign Transposition's Misty Step unlocks at " + Subclass.SpellUnlockLevel(player, FairyAbility.MistyStep));
                PlayerLevel.SetLevel(player, 9);
                E(!FefSubclassLadder.FocusedConjuration(player, FairyAbility.ConjureAnimals), "Focused Conjuration at 9");
                PlayerLevel.SetLevel(player, 10);
                // Only required when Conjure Animals is a Conjuration spell.
                E(FefSubclassLadder.FocusedConjuration(player, FairyAbility.ConjureAnimals) || FefSpellPrep.SchoolOf(FairyAbility.ConjureAnimals) != "Conjuration", "no Focused Conjuration at 10");
                PlayerLevel.SetLevel(player, 13);
                E(!FefSubclassLadder.DurableSummons(player), "Durable Summons at 13");
                PlayerLevel.SetLevel(player, 14);
                E(FefSubclassLadder.DurableSummons(player) && CapstoneLine(player, "Durable Summons") && FefSubclassCapstones.InMult(player, new HitData()) == 1f, "Durable Summons at 14 (not the stand-in)");

                Be(player, "Wizard", 2, "Divination");
                // The Portent dice are set to 3 and 15. Needing 15 on a roll of 2 uses the 15 and
                // leaves 3, and a second call returns 0 because 3 fails.
                FefSubclassLadder.SetPortentForTest(player, new[] { 3, 15 });
                E(FefSubclassLadder.UsePortent(player, 2, 15) == 15 && FefSubclassLadder.PortentDice(player).SequenceEqual(new[] { 3 }), "Portent didn't use the 15");
                E(FefSubclassLadder.UsePortent(player, 2, 15) == 0, "Portent used a die that fails");
                PlayerLevel.SetLevel(player, 6);
                // FirstOrDefault yields the default value when no divination spell of level 2 to 6
                // exists; the guard below checks the level again.
                var divination = FairySpellDefs.All.Select(x => x.Id).FirstOrDefault(a => SpellAccess.SpellLevel(a) >= 2 && SpellAccess.SpellLevel(a) <= 6 && FefSpellPrep.SchoolOf(a) == "Divination");
                if (FifthEd.UsesSlots(player) && SpellAccess.SpellLevel(divination) >= 2)
                {
                    var state = FifthEd.GetState(player);
                    // One slot at index 1 is marked used, so a divination cast must give it back,
                    // bringing the count to 0.
                    state.SlotsUsed[1] = 1;
                    FifthEd.Save(player, state);
                    FefSubclassLadder.OnArcaneCast(player, divination);
                    E(FifthEd.GetState(player).SlotsUsed[1] == 0, "Expert Divination didn't give back a slot after " + divination);
                }
                else Log("  (Eitr casting or no 2nd+ divination spell: Expert Divination's slot not tried)");
                PlayerLevel.SetLevel(player, 9);
                E(!Has(player, "ThirdEye"), "The Third Eye at 9");
                PlayerLevel.SetLevel(player, 10);
                E(Has(player, "ThirdEye"), "no Third Eye at 10");
                PlayerLevel.SetLevel(player, 14);
                E(CapstoneLine(player, "Greater Portent") && FefSubclassCapstones.CheckBonus(player) == 0, "Greater Portent is still the +3 stand-in");

                Be(player, "Wizard", 9, "Enchantment");
                E(FefSubclassLadder.SplitTarget(player, FairyAbility.HideousLaughter, gob) == null, "Split Enchantment at 9");
                PlayerLevel.SetLevel(player, 10);
                // The skeleton is moved 1.5 m beside the goblin, so a second target is in range.
                if (skel != null && !skel.IsDead()) skel.transform.position = gob.transform.position + gob.transform.right * 1.5f;
                var second = FefSubclassLadder.SplitTarget(player, FairyAbility.HideousLaughter, gob);
                Log("  Split Enchantment's second creature: " + (second != null ? second.m_name : "none"));
                E(second != null, "no Split Enchantment at 10");
                E(FefSubclassLadder.SplitTarget(player, FairyAbility.FireBolt, gob) == null, "Split Enchantment on an evocation");
                PlayerLevel.SetLevel(player, 14);
                int forgotten = FefSubclassLadder.Forgotten;
                FefCond.Apply(gob, Cond.Charmed, 30f);
                // The goblin is charmed for one tick and then uncharmed for the next, and the
                // forgotten count must rise by exactly one.
                FefSubclassLadder.AlterMemoriesTick(player);
                FefCond.Remove(gob, Cond.Charmed);
                FefSubclassLadder.AlterMemoriesTick(player);
                E(FefSubclassLadder.Forgotten == forgotten + 1 && CapstoneLine(player, "Alter Memories"), "Alter Memories didn't make the goblin forget");

                Be(player, "Wizard", 5, "Illusion");
                E(!Has(player, "MalleableIllusions"), "Malleable Illusions at 5");
                PlayerLevel.SetLevel(player, 6);
                E(Has(player, "MalleableIllusions"), "no Malleable Illusions at 6");
                var traits = player.GetComponent<FairyTraits>();
                // Checked only when no Minor Illusion is active.
                if (traits != null && !traits.MinorIllusionActive) E(!FefSubclassLadder.MalleableIllusions(player), "Malleable Illusions without an illusion");
                PlayerLevel.SetLevel(player, 14);
                E(Has(player, "IllusoryReality") && CapstoneLine(player, "Illusory Reality"), "no Illusory Reality at 14");

                Be(player, "Wizard", 13, "Necromancy");
                FifthEd.LongRest(player);
                E(!Has(player, "CommandUndead"), "Command Undead at 13");
                PlayerLevel.SetLevel(player, 14);
                FifthEd.LongRest(player);
                E(!FefSubclassLadder.CommandUndeadOn(player, gob), "Command Undead on a goblin");
                // Command Undead must refuse the goblin, accept the skeleton, spend its one use,
                // and recharge on a short rest.
                E(FefSubclassLadder.CommandUndeadOn(player, skel) && FifthEd.ResourceLeft(player, "CommandUndead") == 0, "Command Undead on a skeleton (or not spent)");
                E(FifthEd.Recharge(player, "CommandUndead") == FifthEd.RechargeOn.ShortRest && CapstoneLine(player, "Command Undead"), "Command Undead isn't a short-rest feature");
            }, .3f);

            if (wizard) yield return Step("v259 wizard: artificer specialists 3/5/9/15", () =>
            {
                Be(player, "Runesmith", 3, "Alchemist");
                FifthEd.LongRest(player);
                E(FifthEd.ResourceMax(player, "Elixir") == 1 && Has(player, "ExperimentalElixir"), "Experimental Elixir at 3");
                FefSubclassLadder.TestElixir = 1; // swiftness
                // Swiftness must add more than 0.19; with one elixir at 3, a second must fail.
                E(FefSubclassLadder.ExperimentalElixir(player) && FefSubclassLadder.SwiftBonus(player) > 0.19f, "the swiftness elixir");
                FefBuffs.Remove(player, "ElixirSwiftness");
                E(!FefSubclassLadder.ExperimentalElixir(player), "a second elixir at 3");
                E(!FefSubclassLadder.At(player, "Alchemist", 5), "Alchemical Savant at 3");
                PlayerLevel.SetLevel(player, 5);
                E(FefSubclassLadder.At(player, "Alchemist", 5) && Line(player, "Alchemical Savant (5)"), "no Alchemical Savant at 5");
                PlayerLevel.SetLevel(player, 6);
                E(FifthEd.ResourceMax(player, "Elixir") == 2, "two elixirs at 6");
                PlayerLevel.SetLevel(player, 9);
                FifthEd.LongRest(player);
                FefSubclassLadder.TestElixir = 2; // resilience
                // The AC is read before the resilience elixir, so it must come out exactly 1
                // higher.
                int acWithout = FefSubclassLadder.ArcaneAc(player);
                E(FefSubclassLadder.ExperimentalElixir(player) && FefSubclassLadder.ArcaneAc(player) == acWithout + 1, "the resilience elixir's +1 AC");
                FefBuffs.Remove(player, "ElixirResilience");
                FefCond.Apply(player, Cond.Poisoned, 30f);
                // Lesser Restoration must end the poisoned condition applied just before.
                E(FefSubclassLadder.LesserRestoration(player) && !FefCond.Has(player, Cond.Poisoned), "Lesser Restoration didn't end poisoned");
                PlayerLevel.SetLevel(player, 14);
                E(!FefSubclassLadder.CondImmune(player, Cond.Poisoned), "Chemical Mastery at 14");
                PlayerLevel.SetLevel(player, 15);
                // At 15 the player must be immune to poisoned, have 3 elixirs and 0 regeneration,
                // and take half poison: 20 becomes 10.
                E(FefSubclassLadder.CondImmune(player, Cond.Poisoned) && FifthEd.ResourceMax(player, "Elixir") == 3 && FefSubclassCapstones.RegenPerSecond(player) == 0f,
                    "Chemical Mastery at 15");
                var venom = new HitData(); venom.m_damage.m_poison = 20f;
                FefSubclassLadder.ArcaneVictim(player, venom);
                E(Mathf.Abs(venom.m_damage.m_poison - 10f) < .01f, "Chemical Mastery poison: " + venom.m_damage.m_poison);
                // Resets the test elixir choice.
                FefSubclassLadder.TestElixir = -1;

                Be(player, "Runesmith", 4, "Siegesmith");
                E(!FefSubclassLadder.ArcaneFirearm(player) && Line(player, "Eldritch Cannon (3)"), "Arcane Firearm at 4");
                PlayerLevel.SetLevel(player, 5);
                E(FefSubclassLadder.ArcaneFirearm(player), "no Arcane Firearm at 5");
                PlayerLevel.SetLevel(player, 8);
                E(!FefSubclassLadder.CannonBursts(player), "Explosive Cannon at 8");
                PlayerLevel.SetLevel(player, 9);
                E(FefSubclassLadder.CannonBursts(player), "no Explosive Cannon at 9");
                PlayerLevel.SetLevel(player, 14);
                E(FefSubclassLadder.CannonShots(player) == 1, "two cannonballs at 14");
                PlayerLevel.SetLevel(player, 15);
                FefSubclassLadder.OnCannonFired(player);
                // At 15 a fired cannon must give 2 shots and 2 AC.
                E(FefSubclassLadder.CannonShots(player) == 2 && FefSubclassLadder.ArcaneAc(player) == 2, "Fortified Position at 15");
                E(CapstoneLine(player, "Fortified Position") && FefSubclassCapstones.OutMult(player, new HitData { m_ranged = true }) == 1f, "Fortified Position is still the +15% stand-in");

                Be(player, "Runesmith", 4, "ForgeWarden");
                E(FefClassFeatures.ExtraAttacks(player) == 0, "Extra Attack at 4");
                PlayerLevel.SetLevel(player, 5);
                E(FefClassFeatures.ExtraAttacks(player) == 1, "no Extra Attack at 5");
                PlayerLevel.SetLevel(player, 8);
                FifthEd.LongRest(player);
                // Arcane state is cleared before the level-8 baseline, so nothing armed earlier
                // adds to it.
                FefSubclassLadder.ResetArcaneForTest();
                var plain = SliceAsSkilled(10);
                FefSubclassLadder.Attacker(player, gob, plain);
                float plainHit = plain.GetTotalDamage();
                PlayerLevel.SetLevel(player, 9);
                FifthEd.LongRest(player);
                var jolted = SliceAsSkilled(10);
                FefSubclassLadder.Attacker(player, gob, jolted);
                // At 9 the first hit must exceed the baseline by at least 3.9, and the hit right
                // after must not, since the jolt waits 6 s.
                E(jolted.GetTotalDamage() >= plainHit + 3.9f, "Arcane Jolt at 9: " + plainHit + " -> " + jolted.GetTotalDamage());
                var armed = SliceAsSkilled(10);
                FefSubclassLadder.Attacker(player, gob, armed);
                E(armed.GetTotalDamage() < plainHit + .1f, "Arcane Jolt twice in 6 s");
            }, .3f);

            yield return Step("v259 arcane: clean up", () =>
            {
                // Despawns both creatures, clears the current spell, writes back the saved dragon,
                // resistance and wish keys, removes the conditions and buffs these steps left, and
                // resets the arcane state.
                Despawn(gob); Despawn(skel);
                FairyCombat.CurrentSpell = null;
                CD.Set(player, "fef_dragon", dragon0); CD.Set(player, "fef_fiendres", fres0); CD.Set(player, "fef_fiendres_lock", null);
                CD.Set(player, "fef_wish", wish0);
                FefCond.Remove(player, Cond.Invisible); FefCond.Remove(player, Cond.Poisoned);
                foreach (var id in new[] { "ElementalGiftFlight", "SpiritProjection", "ElixirSwiftness", "ElixirResilience", "ElixirFlight" }) FefBuffs.Remove(player, id);
                FefSubclassLadder.ResetArcaneForTest();
                FefClassFeatures.GrantSurge(player, -100f);
            }, .3f);
        }

    }

}
