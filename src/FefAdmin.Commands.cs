/*
 * Builds the table of fef console commands and the handlers behind them. Add registers a command
 * by its space-separated words, With and Range chain onto it to describe the arguments, and each
 * entry then gets an Apply delegate that runs against one Player, or a Local (and sometimes
 * Server) delegate that runs on this machine with no target. Build clears the table and refills it
 * with the character commands here, then asks each other console module to add its own, so a
 * second call does not duplicate entries. The reward-book methods turn a read tome, manual or
 * codex into level, ability or feat-pick changes, and the private helpers build the one-line
 * replies the commands return.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;

namespace FairyRace
{
    public static partial class FefAdmin
    {
        /// <summary>
        /// Ordered command table. Its order is the order of fef help and of tab-completion
        /// candidates; Match keeps the entry with the most matching words, and on a tie in word
        /// count the earlier entry wins.
        /// </summary>
        public static readonly List<FefCmd> Cmds = new List<FefCmd>();

        // ---- the command table -------------------------------------------

        internal static FefCmd Add(string words, string help, bool admin = false)
        {
            // The words are matched one by one against typed tokens ignoring case, so "level set"
            // must be typed as two tokens; Admin defaults to false, which lets anyone run the
            // command on their own character.
            var c = new FefCmd { Words = words.Split(' '), Help = help, Admin = admin };
            Cmds.Add(c);
            return c;
        }

        /// <summary>Arguments as (kind, name, required) triples. The count up to the
        /// last required one is the minimum; the player argument is the target.</summary>
        internal static FefCmd With(this FefCmd c, params object[] argPairs)
        {
            // Reads argPairs three at a time as kind, name, required; a trailing group of fewer
            // than three items is ignored by the loop bound. Required becomes the count of
            // arguments up to and including the last one flagged required, so an optional argument
            // placed before a required one still counts toward the minimum. Example from give:
            // player (required), item (required), amount, quality gives Required = 2. Target is
            // the position of the first Player argument, or -1 when there is none, which RunInner
            // treats as a command that runs here without a target.
            var kinds = new List<FefArg>();
            var names = new List<string>();
            int required = 0;
            for (int i = 0; i + 2 < argPairs.Length; i += 3) {
                kinds.Add((FefArg)argPairs[i]);
                names.Add((string)argPairs[i + 1]);
                if ((bool)argPairs[i + 2]) required = kinds.Count;
            }
            c.Args = kinds.ToArray();
            c.ArgNames = names.ToArray();
            c.Required = required;
            c.Target = Array.IndexOf(c.Args, FefArg.Player);
            return c;
        }

        /// <summary>
        /// One range covers every Int argument of the command: for give, both amount and quality
        /// must be 1-999. Normalize enforces it only when IntMax is above IntMin, and Options lists
        /// every value when the span is 30 or less, otherwise just the two ends.
        /// </summary>
        internal static FefCmd Range(this FefCmd c, int min, int max)
        {
            c.IntMin = min;
            c.IntMax = max;
            return c;
        }

        /// <summary>
        /// Parses with the invariant culture and throws on bad text, so it is only called on Int
        /// arguments Normalize has already checked, or after a TryParse as in token.
        /// </summary>
        private static int Int(string s) => int.Parse(s, CultureInfo.InvariantCulture);

        private static void Build()
        {
            // Clearing first keeps a second Build from doubling every command.
            Cmds.Clear();
            // The optional argument narrows the listing to commands whose first word equals it,
            // for example fef help level.
            Add("help", "List every fef command (or one group).").With(FefArg.Command, "command", false)
                .Local = a => Out(HelpText(a.Length > 0 ? a[0] : null));
            // Local runs on this machine with no target. The literal me is filtered out of the
            // printed roster, and all never appears because PlayerNames is called with false.
            Add("players", "Who's online - the names the other commands autofill.")
                .Local = a => Out("Players: " + string.Join(", ", PlayerNames(false).Where(n => n != "me")) + (IsAdmin() ? "   (you can target them)" : ""));
            Add("info", "Show a character: race, class, level, feats, ability scores.").With(FefArg.Player, "player", true)
                .Apply = (p, a) => Info(p);
            // Normalize has already replaced the item with its exact prefab name and checked
            // amount and quality against 1-999, so the Int calls here only see valid numbers.
            Add("give", "Give an item (prefab name). Full inventory = it drops at their feet.", true)
                .With(FefArg.Player, "player", true, FefArg.Item, "item", true, FefArg.Int, "amount", false, FefArg.Int, "quality", false).Range(1, 999)
                .Apply = (p, a) => Give(p, a[1], a.Length > 2 ? Int(a[2]) : 1, a.Length > 3 ? Int(a[3]) : 1);
            Add("token", "Give reward books: level = Tome of Advancement (+1 level), feat = Codex of Hidden Talents (+1 feat pick), str/dex/con/int/wis/cha = the manual or tome for that score (+2, max +2). Default: level.", true)
                .With(FefArg.Player, "player", true, FefArg.Book, "book", false, FefArg.Int, "amount", false).Range(1, 20)
                .Apply = (p, a) => {
                    // The book slot also accepts a bare number meaning level books: fef token me 3
                    // gives three Tomes of Advancement, because Normalize skips the book lookup
                    // when the text parses as an integer and the count is then read from that
                    // position. A third argument is ignored in that case, and since the number
                    // sits in a Book slot it is never range-checked, which is why the amount is
                    // clamped to 1-20 below. BookKinds ignores case, and Normalize already set its
                    // exact key.
                    bool numeric = a.Length > 1 && int.TryParse(a[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int _);
                    string kind = a.Length > 1 && !numeric ? a[1] : "level";
                    int amount = numeric ? Int(a[1]) : a.Length > 2 ? Int(a[2]) : 1;
                    return Give(p, BookKinds[kind], Mathf.Clamp(amount, 1, 20), 1);
                };

            // ---- level
            Add("level show", "Character level: boss credits + admin bonus.").With(FefArg.Player, "player", true)
                .Apply = (p, a) => LevelLine(p);
            // Every level edit goes through ChangeLevel so the affected player is told about a
            // rise or drop; how SetLevel splits the value into credits and bonus is left to
            // PlayerLevel.
            Add("level set", "Set the character level (1-12); boss credits stay, the difference is an admin bonus.", true)
                .With(FefArg.Player, "player", true, FefArg.Int, "level", true).Range(1, PlayerLevel.MaxLevel)
                .Apply = (p, a) => ChangeLevel(p, () => PlayerLevel.SetLevel(p, Int(a[1])));
            // add and remove change only the stored admin bonus by n (1 when left out); the
            // resulting level is whatever PlayerLevel.Level computes from it.
            Add("level add", "Raise the level by n (default 1).", true)
                .With(FefArg.Player, "player", true, FefArg.Int, "levels", false).Range(1, 19)
                .Apply = (p, a) => ChangeLevel(p, () => PlayerLevel.SetBonus(p, PlayerLevel.Bonus(p) + (a.Length > 1 ? Int(a[1]) : 1)));
            Add("level remove", "Lower the level by n (default 1).", true)
                .With(FefArg.Player, "player", true, FefArg.Int, "levels", false).Range(1, 19)
                .Apply = (p, a) => ChangeLevel(p, () => PlayerLevel.SetBonus(p, PlayerLevel.Bonus(p) - (a.Length > 1 ? Int(a[1]) : 1)));
            Add("level reset", "Remove the admin bonus: back to the boss-credit level.", true).With(FefArg.Player, "player", true)
                .Apply = (p, a) => ChangeLevel(p, () => PlayerLevel.SetBonus(p, 0));
            Add("level boss", "Give or take one boss credit (the normal way to level).", true)
                .With(FefArg.Player, "player", true, FefArg.Boss, "boss", true, FefArg.OnOff, "on|off", false)
                .Apply = (p, a) => ChangeLevel(p, () => {
                    // Normalize already made the boss name and on/off exact, so Enum.Parse and the
                    // "on" comparison cannot fail on case; leaving the third argument off grants
                    // the credit.
                    BossKey boss = (BossKey)Enum.Parse(typeof(BossKey), a[1]);
                    if (a.Length < 3 || a[2] == "on") BossCredit.Grant(p, boss);
                    else BossCredit.Revoke(p, boss);
                });

            // ---- feat picks and feats
            Add("featslot show", "Feat picks: total, spent, and the admin bonus.").With(FefArg.Player, "player", true)
                .Apply = (p, a) => FeatLine(p);
            // The featslot commands change only the admin bonus feat count and answer with
            // FeatLine so the new totals are visible.
            Add("featslot add", "Give n extra feat picks (default 1).", true)
                .With(FefArg.Player, "player", true, FefArg.Int, "n", false).Range(1, 10)
                .Apply = (p, a) => { PlayerLevel.SetBonusFeats(p, PlayerLevel.BonusFeats(p) + (a.Length > 1 ? Int(a[1]) : 1)); return FeatLine(p); };
            Add("featslot remove", "Take away n feat picks (default 1).", true)
                .With(FefArg.Player, "player", true, FefArg.Int, "n", false).Range(1, 10)
                .Apply = (p, a) => { PlayerLevel.SetBonusFeats(p, PlayerLevel.BonusFeats(p) - (a.Length > 1 ? Int(a[1]) : 1)); return FeatLine(p); };
            // A negative bonus passes validation because Normalize only rejects values outside -4
            // to 20.
            Add("featslot set", "Set the admin feat-pick bonus (can be negative).", true)
                .With(FefArg.Player, "player", true, FefArg.Int, "bonus", true).Range(-4, 20)
                .Apply = (p, a) => { PlayerLevel.SetBonusFeats(p, Int(a[1])); return FeatLine(p); };
            Add("feat list", "The character's feats.").With(FefArg.Player, "player", true)
                .Apply = (p, a) => FeatList(p);
            // Granting spends one of the target's picks through the feat state; SetFeat refuses a
            // feat already owned.
            Add("feat grant", "Give a feat (it uses one of their feat picks - add a featslot first to make it free).", true)
                .With(FefArg.Player, "player", true, FefArg.Feat, "feat", true)
                .Apply = (p, a) => SetFeat(p, a[1], true);
            Add("feat revoke", "Take a feat away (frees the pick).", true)
                .With(FefArg.Player, "player", true, FefArg.Feat, "feat", true)
                .Apply = (p, a) => SetFeat(p, a[1], false);
            Add("feat clear", "Remove every feat (frees every pick).", true).With(FefArg.Player, "player", true)
                .Apply = (p, a) => {
                    // Without a FairyFeatState component on the player there is nothing to change.
                    // Every FairyFeat value is switched off, owned or not.
                    FairyFeatState state = p.GetComponent<FairyFeatState>();
                    if (state == null) return "no feat state.";
                    foreach (FairyFeat f in Enum.GetValues(typeof(FairyFeat))) state.SetActive(f, false);
                    return "every feat removed.";
                };

            // ---- race
            Add("race set", "Set the race (Human = no race).", true)
                .With(FefArg.Player, "player", true, FefArg.Race, "race", true)
                .Apply = (p, a) => {
                    // Human is stored as no race (null) rather than as an id. The pick is recorded
                    // through ChoiceLock, and a race the DM turned off for this world is still
                    // set, with the reply flagging it.
                    Race.Set(p, a[1] == "Human" ? null : a[1]);
                    ChoiceLock.MarkRace(p);
                    return "race is now " + a[1] + "." + (FefAllowed.RaceAllowed(a[1]) ? "" : " (turned off for players on this world - DM override)");
                };
            Add("race reset", "Clear the race so the player picks again (character sheet).", true).With(FefArg.Player, "player", true)
                .Apply = (p, a) => {
                    Race.Set(p, null);
                    // Removing the fef_lock_race custom-data key undoes the race lock; the
                    // null-conditional skips it when the player has no custom data.
                    p.m_customData?.Remove("fef_lock_race");
                    return "race cleared - pick a new one on the character sheet (L).";
                };
            Add("race list", "Which races players can pick on this world, and which the DM turned off.")
                .Local = a => Out(FefAllowed.Listing(true));
            // race enable and disable have no Player argument, so RunInner always calls Local,
            // which hands the command to ServerLocal; that either runs the Server delegate here or
            // forwards the line so OnReq runs it on the server. The local variable is captured so
            // each lambda can pass its own command.
            FefCmd re = Add("race enable", "Let players pick a race again (or all). Server setting [2 Allowed races].", true)
                .With(FefArg.RaceOrAll, "race|all", true);
            re.Server = a => ServerAllow(true, true, a[0]);
            re.Local = a => ServerLocal(re, a);
            FefCmd rd = Add("race disable", "Hide a race (or all) from the character sheet for a themed world. Characters who have it keep it.", true)
                .With(FefArg.RaceOrAll, "race|all", true);
            rd.Server = a => ServerAllow(true, false, a[0]);
            rd.Local = a => ServerLocal(rd, a);

            // ---- class
            Add("class list", "Which classes players can pick on this world, and which the DM turned off.")
                .Local = a => Out(FefAllowed.Listing(false));
            // Same Server and Local pairing as the race enable and disable commands.
            FefCmd ce = Add("class enable", "Let players pick a class again (or all). Server setting [2 Allowed classes].", true)
                .With(FefArg.ClassOrAll, "class|all", true);
            ce.Server = a => ServerAllow(false, true, a[0]);
            ce.Local = a => ServerLocal(ce, a);
            FefCmd cd = Add("class disable", "Hide a class (or all) from the character sheet and multiclass list. Characters who have it keep it.", true)
                .With(FefArg.ClassOrAll, "class|all", true);
            cd.Server = a => ServerAllow(false, false, a[0]);
            cd.Local = a => ServerLocal(cd, a);
            Add("class set", "Set the class.", true)
                .With(FefArg.Player, "player", true, FefArg.Class, "class", true)
                .Apply = (p, a) => {
                    PlayerClass.Set(p, a[1]);
                    ChoiceLock.MarkClass(p);
                    return "class is now " + a[1] + "." + (FefAllowed.ClassAllowed(a[1]) ? "" : " (turned off for players on this world - DM override)");
                };
            Add("class reset", "Clear class, subclass, multiclass and prepared spells so the player picks again.", true).With(FefArg.Player, "player", true)
                .Apply = (p, a) => {
                    // Class, subclass, multiclass and prepared-spell choices are cleared together
                    // so nothing from the old class is left. ShownThisSession is a static flag on
                    // whichever game runs Apply; for another player that is their own game via
                    // OnApply, so their Session Zero can open again.
                    PlayerClass.Set(p, null);
                    Subclass.Set(p, null);
                    FairyMulticlass.Set(p, null);
                    FefSpellPrep.ClearChoices(p);
                    p.m_customData?.Remove("fef_lock_class");
                    FefSessionZero.ShownThisSession = false;
                    return "class cleared - pick a new one on the character sheet (L).";
                };
            Add("spells reset", "Let the player pick their spells and cantrips again (no swap or rest limits until their next long rest; a Wizard keeps their spellbook).", true)
                .With(FefArg.Player, "player", true)
                .Apply = (p, a) => {
                    // A character with no class has no spells to re-pick, so nothing changes.
                    if (PlayerClass.Get(p) == null) return "no class yet - nothing to re-pick.";
                    FefSpellPrep.Repick(p);
                    return "spells and cantrips open to re-pick on the character sheet's Spells tab until their next long rest.";
                };
            Add("subclass set", "Set the subclass (it must belong to their class; it switches on at the class's subclass level).", true)
                .With(FefArg.Player, "player", true, FefArg.Subclass, "subclass", true)
                .Apply = (p, a) => {
                    // SubclassDefs.Get returns null for an id it does not know. The class check
                    // compares the stored class id with the subclass's ClassId; after Set, a null
                    // from Subclass.Get means the subclass is stored but not yet active, so the
                    // reply adds the unlock level.
                    SubclassDef def = SubclassDefs.Get(a[1]);
                    if (def == null) return "unknown subclass.";
                    if (PlayerClass.Get(p) != def.ClassId)
                        return def.Name + " is a " + def.ClassId + " subclass; their class is " + (PlayerClass.Get(p) ?? "none") + ".";
                    Subclass.Set(p, def.Id);
                    return "subclass is now " + def.Name + (Subclass.Get(p) == null ? " (active from level " + SubclassDefs.UnlockLevel(def.ClassId) + ")" : "") + ".";
                };
            Add("subclass reset", "Clear the subclass.", true).With(FefArg.Player, "player", true)
                .Apply = (p, a) => { Subclass.Set(p, null); return "subclass cleared."; };

            // ---- background, deity, alignment
            Add("background set", "Set the background.", true)
                .With(FefArg.Player, "player", true, FefArg.Background, "background", true)
                .Apply = (p, a) => { FairyBackgrounds.Set(p, a[1]); return "background is now " + a[1] + "."; };
            Add("background reset", "Clear the background (pick again in the Adventurer's Log).", true).With(FefArg.Player, "player", true)
                .Apply = (p, a) => { FairyBackgrounds.Set(p, null); return "background cleared."; };
            Add("deity set", "Set the deity.", true)
                .With(FefArg.Player, "player", true, FefArg.Deity, "deity", true)
                .Apply = (p, a) => { FairyDeities.Set(p, a[1]); return "deity is now " + a[1] + "."; };
            Add("deity reset", "Clear the deity.", true).With(FefArg.Player, "player", true)
                .Apply = (p, a) => { FairyDeities.Set(p, null); return "deity cleared."; };
            Add("alignment set", "Set the alignment (LG NG CG LN N CN LE NE CE, U = unaligned).", true)
                .With(FefArg.Player, "player", true, FefArg.Alignment, "alignment", true)
                .Apply = (p, a) => { FefAlignment.Set(p, a[1], true); return "alignment is now " + a[1] + "."; };

            // ---- ability scores
            Add("abilities show", "Ability scores and modifiers.").With(FefArg.Player, "player", true)
                .Apply = (p, a) => AbilLine(p);
            Add("abilities set", "Set one final ability score (3-20, higher only up to the maximum their manuals/tomes allow); racial and other bonuses are kept.", true)
                .With(FefArg.Player, "player", true, FefArg.Abil, "ability", true, FefArg.Int, "score", true).Range(3, 30)
                .Apply = (p, a) => {
                    // The typed score is the final value, so racial, ASI, feat and manual bonuses
                    // are subtracted to get the base score, which is clamped to 3-18 and stored.
                    // Example: a final 16 with +2 racial and no other bonus stores base 14; asking
                    // for 20 with no bonuses stores 18, so the final score stays 18. The Abil
                    // value is used directly as the index into every bonus array.
                    Abil ab = (Abil)Enum.Parse(typeof(Abil), a[1]);
                    int[] scores = FifthEd.BaseScores(p).ToArray();
                    int i = (int)ab;
                    int bonus = FifthEd.RacialBonus(p)[i] + FifthEd.AsiBonus(p)[i] + FefFeats120.AbilityBonus(p)[i] + FifthEd.ManualBonus(p)[i];
                    scores[i] = Mathf.Clamp(Int(a[2]) - bonus, 3, 18);
                    FifthEd.SetBaseScores(p, scores);
                    return AbilLine(p);
                };
            Add("abilities clearbooks", "Undo manual/tome reads (+2s and raised maximums): one ability, or all if left out.", true)
                .With(FefArg.Player, "player", true, FefArg.Abil, "ability", false)
                .Apply = (p, a) => {
                    // The ability is optional; without it null is passed to ClearManual instead of
                    // one ability.
                    FifthEd.ClearManual(p, a.Length > 1 ? (Abil?)Enum.Parse(typeof(Abil), a[1]) : null);
                    return AbilLine(p);
                };
            Add("abilities reset", "Back to the class's standard scores; Session Zero opens again to re-pick.", true).With(FefArg.Player, "player", true)
                .Apply = (p, a) => {
                    // Null base scores plus the static Session Zero flag, reset on the game that
                    // runs this Apply, let the player choose scores again.
                    FifthEd.SetBaseScores(p, null);
                    FefSessionZero.ShownThisSession = false;
                    return "ability scores reset. " + AbilLine(p);
                };

            // ---- exhaustion, reactions, reset
            Add("exhaustion set", "Set exhaustion (0 = none). [2 House Rules] Exhaustion = false switches the rule off.", true)
                .With(FefArg.Player, "player", true, FefArg.Int, "level", true).Range(0, 6)
                .Apply = (p, a) => {
                    // With the house rule off, nothing changes and the reply says which setting
                    // turns it on.
                    if (!FefExhaustion.On) return "exhaustion is switched off on this server (fef config set HouseRules.Exhaustion true).";
                    FefExhaustion.Set(p, Int(a[1]), "admin");
                    return "exhaustion " + FefExhaustion.Level(p) + ".";
                };
            // Only reactions the character has are listed; the animation setting is global, and a
            // null config entry counts as off.
            Add("reaction list", "Reactions the character has and whether each is on.").With(FefArg.Player, "player", true)
                .Apply = (p, a) => "reactions: " + string.Join(", ", FefReactions.All.Where(r => FefReactions.Has(p, r))
                        .Select(r => FefReactions.Label(r) + (FefReactions.IsOn(p, r) ? " (on)" : " (off)")))
                    + ". Reaction animations: " + (FefVisuals.ReactionAnimations != null && FefVisuals.ReactionAnimations.Value ? "on" : "off") + " (Hud.ReactionAnimations).";
            // reaction on and off are not admin commands, so anyone may switch their own; naming
            // another player still needs admin in RunInner.
            Add("reaction on", "Switch a reaction on.")
                .With(FefArg.Player, "player", true, FefArg.Reaction, "reaction", true)
                .Apply = (p, a) => SetReaction(p, a[1], true);
            Add("reaction off", "Switch a reaction off (it won't fire on its own).")
                .With(FefArg.Player, "player", true, FefArg.Reaction, "reaction", true)
                .Apply = (p, a) => SetReaction(p, a[1], false);
            Add("reset", "Race, class, subclass, feats, scores and background back to Session Zero (like the trader's reset, free). Level and admin bonuses stay.", true)
                .With(FefArg.Player, "player", true)
                .Apply = (p, a) => { CharacterReset.ResetRaceClassFeats(p); return "character reset - pick race and class again."; };

            // ---- settings
            FefCmd cl = Add("config list", "Every setting and its value (optionally only those containing the filter).")
                .With(FefArg.Filter, "filter", false);
            // config list and get have no Player argument, so they always run through ConfigLocal
            // on this machine.
            cl.Local = a => ConfigLocal(cl, a);
            FefCmd cg = Add("config get", "One setting: value, default, description.")
                .With(FefArg.ConfigKey, "key", true);
            cg.Local = a => ConfigLocal(cg, a);
            FefCmd cs = Add("config set", "Change a setting. Server settings (admin) apply to everyone; your own settings just to you, or to a player you name (admin).")
                .With(FefArg.ConfigKey, "key", true, FefArg.ConfigValue, "value", true, FefArg.Player, "player", false);
            // With only key and value the command runs through ConfigLocal, which may forward
            // server settings to the server; with a player name as the third argument it takes the
            // targeted route and ConfigOnTarget runs on that player's game.
            cs.UseLocal = a => a.Length <= 2;
            cs.Local = a => ConfigLocal(cs, a);
            cs.Apply = (p, a) => ConfigOnTarget(cs, p, a);
            FefCmd cr = Add("config reset", "Put a setting back to its default.")
                .With(FefArg.ConfigKey, "key", true, FefArg.Player, "player", false);
            // Same split as config set, with one argument (the key) meaning run here.
            cr.UseLocal = a => a.Length <= 1;
            cr.Local = a => ConfigLocal(cr, a);
            cr.Apply = (p, a) => ConfigOnTarget(cr, p, a);

            // Each module appends its own commands after these, so they come later in help and
            // completion; on an identical word list Match keeps the earlier entry.
            FefDm.Commands();
            FefDmWindow.Commands();
            FefParty.Commands();
            FefTeamwork.Commands();
            FefCampaign.Commands();
            FefRealm.Commands();
            FefShrines.Commands();
            FefTerrainReset.Commands();
            FefTestInventory.Commands();
            FefRealmWander.Commands();
            FefFreeze.Commands();
            FefTurnBudget.Commands();
            FefCombat.Commands();
            FefCombatPlus.Commands();
            FefXp.Commands();
            FefV135World.Commands();
            FefRealmPlus.Commands();
            FefHire.Commands();
            FefGames.Commands();
            FefSummonCmds.Commands();
            FefDataExport.Commands();
            FefSpellCardWindow.Commands();
            FefClassExtras.Commands();
            FefGear.Commands();
            FefHouseRules.Commands();
            FefDevLoop.Commands();
            FefGoldens.Commands();
            FefJoinFriend.Commands();
            FefRaceTraits.Commands();
            FefSeaRaid.Commands();
            FefSheetImport.Commands();
            FefSlots.Commands();
        }

        // ---- reward books ------------------------------------------------

        public static bool UseTome(Player p)
        {
            // A null player or one already at the level cap gets nothing and the method returns
            // false.
            if (p == null) return false;
            int before = PlayerLevel.Level(p);
            if (before >= PlayerLevel.MaxLevel) {
                p.Message(MessageHud.MessageType.Center, FefLoc.L("You are already level " + PlayerLevel.MaxLevel + ". The tome has nothing left to teach you."));
                return false;
            }
            // Reading a tome adds one to the admin bonus. The return value compares the level
            // before and after, so it is false when the bonus did not raise the computed level.
            PlayerLevel.SetBonus(p, PlayerLevel.Bonus(p) + 1);
            int after = PlayerLevel.Level(p);
            p.Message(MessageHud.MessageType.Center, FefLoc.L("Level up! You are now level " + after));
            FairyJournal.Log(p, "Read a Tome of Advancement: level " + after);
            FefLevelUp.Notify(p, before, after);
            return after > before;
        }

        public static bool UseManual(Player p, ManualDef m)
        {
            // AddManual returning false means the score cannot rise any further; the book then
            // teaches nothing and false is returned.
            if (p == null || m == null) return false;
            int before = FifthEd.Score(p, m.Abil);
            if (!FifthEd.AddManual(p, m.Abil, 2)) {
                p.Message(MessageHud.MessageType.Center, FefLoc.L("Your " + FifthEd.AbilLong[(int)m.Abil] + " can't go any higher. The book has nothing left to teach you."));
                return false;
            }
            int after = FifthEd.Score(p, m.Abil);
            // The reply shows the score before and after the +2 and the new maximum for that
            // ability.
            string text = m.Name + ": " + FifthEd.AbilLong[(int)m.Abil] + " " + before + " -> " + after + " (maximum " + FifthEd.MaxScore(p, m.Abil) + ")";
            p.Message(MessageHud.MessageType.Center, FefLoc.L(text));
            FairyJournal.Log(p, "Read the " + text);
            return true;
        }

        public static bool UseCodex(Player p)
        {
            // For any non-null player this adds one codex feat pick and returns true.
            if (p == null) return false;
            PlayerLevel.AddTomeFeat(p, 1);
            p.Message(MessageHud.MessageType.Center, FefLoc.L("Codex of Hidden Talents: you gain one extra feat choice. Pick it on the character sheet (L)."));
            FairyJournal.Log(p, "Read a Codex of Hidden Talents: +1 feat choice");
            return true;
        }

        // ---- helpers for the commands ------------------------------------

        private static string ChangeLevel(Player p, Action change)
        {
            // The change runs between two level reads so every route (SetLevel, bonus edits, boss
            // credits) gets the same reaction: a rise brings the level-up message, a journal entry
            // and FefLevelUp.Notify, a drop only a plain message, no change nothing. Messages go
            // to the affected player p, and the returned LevelLine goes to whoever ran the
            // command.
            int before = PlayerLevel.Level(p);
            change();
            int after = PlayerLevel.Level(p);
            if (after > before) {
                p.Message(MessageHud.MessageType.Center, FefLoc.L("Level up! You are now level " + after));
                FairyJournal.Log(p, "Reached level " + after + " (granted)");
                FefLevelUp.Notify(p, before, after);
            }
            else if (after < before) {
                p.Message(MessageHud.MessageType.Center, FefLoc.L("You are now level " + after));
            }
            return LevelLine(p);
        }

        private static string LevelLine(Player p)
        {
            // With XP levelling on, the bracket shows XP and the XP level instead of the boss
            // level, and a zero admin bonus is left out. Example without XP: level 7, boss level 5
            // and a +2 bonus read "level 7 (bosses 5, admin +2)".
            int bonus = PlayerLevel.Bonus(p);
            return "level " + PlayerLevel.Level(p)
                + (FefXp.On ? " (" + FefXp.Xp(p) + " XP, level " + FefXp.XpLevel(p) : " (bosses " + PlayerLevel.BossLevel(p))
                + (bonus != 0 ? ", admin " + (bonus > 0 ? "+" : "") + bonus : "") + ")";
        }

        private static string FeatLine(Player p)
        {
            // ASI picks used are added to both total and used, so free is FeatPicksAvailable minus
            // feats spent, never shown below 0. Example: 3 available, 1 ASI, 2 feats spent gives
            // total 4, used 3, free 1.
            int total = PlayerLevel.FeatPicksAvailable(p) + FifthEd.AsiPicksUsed(p);
            int used = (p.GetComponent<FairyFeatState>()?.PicksSpent ?? 0) + FifthEd.AsiPicksUsed(p);
            int bonus = PlayerLevel.BonusFeats(p);
            int codex = PlayerLevel.TomeFeats(p);
            return "feat picks: " + total + " (" + used + " used, " + Mathf.Max(0, total - used) + " free"
                + (bonus != 0 ? ", admin " + (bonus > 0 ? "+" : "") + bonus : "")
                + (codex > 0 ? ", Codex +" + codex : "") + ")";
        }

        private static string FeatList(Player p)
        {
            FairyFeatState state = p.GetComponent<FairyFeatState>();
            if (state == null) return "no feat state.";
            // Owned feats are listed in enum order.
            List<string> owned = Enum.GetValues(typeof(FairyFeat)).Cast<FairyFeat>().Where(state.Owns).Select(f => f.ToString()).ToList();
            return "feats: " + (owned.Count == 0 ? "none" : string.Join(", ", owned)) + ". " + FeatLine(p);
        }

        private static string SetFeat(Player p, string id, bool on)
        {
            FairyFeatState state = p.GetComponent<FairyFeatState>();
            if (state == null) return "no feat state.";
            // Normalize already made id an exact FairyFeat name (after FairySrdMigration.MapFeat),
            // so Enum.Parse succeeds. Granting an owned feat or revoking one the player lacks
            // changes nothing and says so.
            FairyFeat feat = (FairyFeat)Enum.Parse(typeof(FairyFeat), id);
            if (on && state.Owns(feat)) return "already has " + feat + ".";
            if (!on && !state.Owns(feat)) return "doesn't have " + feat + ".";
            state.SetActive(feat, on);
            return (on ? "gained the feat " : "lost the feat ") + feat + ". " + FeatLine(p);
        }

        private static string SetReaction(Player p, string r, bool on)
        {
            // Toggles only when the current state differs, so repeating on or off is harmless; a
            // reaction the character does not have yet can still be switched, and the reply notes
            // that.
            if (FefReactions.IsOn(p, r) != on) FefReactions.Toggle(p, r);
            return FefReactions.Label(r) + " is " + (on ? "on" : "off") + (FefReactions.Has(p, r) ? "." : " (they don't have it yet).");
        }

        private static string AbilLine(Player p)
        {
            // One entry per Abil value: score and signed modifier, plus the manual bonus and
            // raised maximum only when a manual bonus exists.
            return "abilities: " + string.Join("  ", Enum.GetValues(typeof(Abil)).Cast<Abil>().Select(x =>
                x + " " + FifthEd.Score(p, x) + " (" + FifthEd.Signed(FifthEd.Mod(p, x)) + ")"
                + (FifthEd.ManualBonus(p)[(int)x] > 0 ? " [book +" + FifthEd.ManualBonus(p)[(int)x] + ", max " + FifthEd.MaxScore(p, x) + "]" : "")));
        }

        /// <summary>Give items in stacks; whatever doesn't fit drops at the player's feet.</summary>
        public static string Give(Player p, string prefab, int amount, int quality)
        {
            // No ObjectDB, an unknown prefab, or a prefab without an ItemDrop all give a "no item"
            // reply instead of an exception.
            GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
            if (drop == null) return "no item " + prefab + ".";
            // The command caps amount at 999, while this public method accepts up to 9999; quality
            // is held to the item's maximum quality, treated as at least 1.
            amount = Mathf.Clamp(amount, 1, 9999);
            quality = Mathf.Clamp(quality, 1, Mathf.Max(1, drop.m_itemData.m_shared.m_maxQuality));
            Inventory inv = p.GetInventory();
            int dropped = 0;
            // Items are added one stack at a time: with a stack size of 50 and amount 120 the loop
            // adds 50, 50 and 20. A stack that CanAddItem rejects, or that AddItem fails on or
            // throws for, is dropped in front of the player instead, as a copy at the chosen
            // quality and full durability, and counted in dropped.
            int stack = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
            int left = amount;
            while (left > 0) {
                int n = Mathf.Min(left, stack);
                left -= n;
                ItemDrop.ItemData added = null;
                if (inv.CanAddItem(go, n)) {
                    try { added = inv.AddItem(prefab, n, quality, 0, 0L, "", false, false); } catch { }
                }
                if (added == null) {
                    ItemDrop.ItemData copy = drop.m_itemData.Clone();
                    copy.m_quality = quality;
                    copy.m_durability = copy.GetMaxDurability();
                    ItemDrop.DropItem(copy, n, p.transform.position + p.transform.forward + Vector3.up, Quaternion.identity);
                    dropped += n;
                }
            }
            // The localized display name is used when Localization exists, otherwise the prefab
            // name.
            string name = Localization.instance != null ? Localization.instance.Localize(drop.m_itemData.m_shared.m_name) : prefab;
            return "received " + amount + " x " + name + (quality > 1 ? " (quality " + quality + ")" : "")
                + (dropped > 0 ? " - " + dropped + " dropped at their feet (inventory full)" : "") + ".";
        }

        public static string Info(Player p)
        {
            var sb = new StringBuilder();
            // GetStored reads the saved subclass even before it switches on; when Get returns null
            // the line adds "not active yet".
            string sub = Subclass.GetStored(p);
            sb.Append(p.GetPlayerName()).Append(": ").Append(Race.Get(p) ?? "Human").Append(' ').Append(PlayerClass.Get(p) ?? "(no class)");
            if (sub != null) sb.Append(" (").Append(sub).Append(Subclass.Get(p) == null ? ", not active yet" : "").Append(')');
            string multi = FairyMulticlass.Get(p);
            if (multi != null) sb.Append(" / ").Append(multi);
            sb.Append(", ").Append(LevelLine(p));
            sb.Append("\n  background ").Append(FairyBackgrounds.Get(p) ?? "none")
                .Append(", deity ").Append(FairyDeities.Get(p) ?? "none")
                .Append(", alignment ").Append(FefAlignment.Get(p) ?? "-");
            sb.Append("\n  ").Append(AbilLine(p));
            sb.Append("\n  ").Append(FeatList(p));
            sb.Append("\n  health ").Append(Mathf.RoundToInt(p.GetHealth())).Append('/').Append(Mathf.RoundToInt(p.GetMaxHealth()))
                .Append(", exhaustion ").Append(FefExhaustion.Level(p))
                .Append(FefDm.HasInspiration(p) ? ", has Inspiration" : "")
                .Append(FefParty.PartyOf(p) != null ? ", in a party" : "");
            return sb.ToString();
        }
    }
}
