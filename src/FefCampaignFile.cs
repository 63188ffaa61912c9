/*
 * Reads, writes and checks plain-text campaign definitions kept under the BepInEx config folder,
 * and turns them into CampaignDef objects with their chapters. All disk access goes through
 * Folder; the first use of Folder in a process creates the directory and writes the guide and two
 * example files there, each only if it is not already present. Load turns a name into a path with
 * FileName and PathOf. Parse then reads the text line by line, keeping track of the open chapter
 * and the last key so that unkeyed lines can continue it, and at the end checks the chapter count
 * and every lock string through ResolveLocks against the FefRealmData tables. Export runs the
 * other way: FromPlan turns a rolled plan into a definition, and Write prints it in the same key
 * format that Parse reads. SubsOf later expands each stored quest line into sub-quest records with
 * titles.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using UnityEngine;
using Jotunn;

namespace FairyRace
{
    // ====================================================================================================
    // PLAYABLE CAMPAIGNS IN TEXT FILES  (Fifth Edition Fantasy, Realm Forge)
    //
    //     BepInEx\config\FEFCampaign\campaigns\<name>.campaign.txt
    //
    // A file is a hub tavern, then one chapter per place: a "chapter:" line, indented details under it.
    //
    //     name: The Ashen Crown
    //     villain: Morra the Hag Queen
    //     level: 3
    //     hub: black kettle
    //
    //     chapter: The Burned Mill
    //       seed: harrows ford
    //       kind: village
    //       lock: biome=meadows, ambiance=mourning
    //       monsters: Goblin*2
    //       goal: Find out who burned the mill.
    //
    // SHIPPED EXAMPLES:  example_ashen_crown.campaign.txt a four-chapter road (Black Forest, Swamp, castle).
    //                  example_full_reference.campaign.txt every option used once
    // GUIDE:         README_How_to_write_a_campaign.txt  every key and lock value explained
    //
    //     fef campaign files             lists the campaign files in the folder
    //     fef campaign load <name>       builds the campaign from a file (name = the file name without .campaign.txt)
    //     fef campaign export <seed>     writes a random campaign to the folder ready to edit
    //
    // Keys are not case sensitive. A line that is not "key: value" continues the intro or goal above it;
    // anything else is reported with the line number.
    //   campaign:  name  villain  level  hub  hub lock  intro
    //   each chapter:  title  seed  kind (village|town|castle|ruin|camp|tavern)  lock (kind=, site=, biome=, time=, weather=, ambiance=)
    //                  level  difficulty (easy|medium|hard|deadly)  monsters  boss (yes/no)  goal  intro  if  quest
    // ====================================================================================================
    public static class FefCampaignFile
    {
        /// <summary>
        /// Full suffix of a campaign file. It is used as the search pattern in List, stripped from
        /// listed names, and appended in PathOf, so all three always agree on the same ending.
        /// </summary>
        public const string Ext = ".campaign.txt";
        /// <summary>
        /// File name of the guide that WriteExample drops into the folder next to the examples.
        /// </summary>
        public const string GuideName = "README_How_to_write_a_campaign.txt";
        /// <summary>
        /// Set on the first Folder access, before the example files are written, so the writes are
        /// tried at most once per process, even if they fail.
        /// </summary>
        static bool s_ensured;

        // Example campaigns shipped next to the guide, in the same form users write
        // (indented chapter blocks, monsters*count, "hub"/"villain"/"goal"/"monsters" keys).
        // The four-chapter road (Black Forest, Swamp, castle) ends with a boss.
        public const string ExampleAshenCrown =
@"# An example hand-written campaign. Start it with: fef campaign load example_ashen_crown
# Copy this file, rename it and make your own. Lines starting with # are notes.
name: The Ashen Crown
villain: Morra the Hag Queen
level: 3
hub: black kettle
hub lock: biome=meadows, time=dusk
intro: Rain hammers the shutters of the Black Kettle. A soot-stained courier stumbles in:
  the mill at Harrow's Ford is burning, and the smoke smells of witchcraft.

chapter: The Burned Mill
  seed: harrows ford
  kind: village
  lock: biome=black forest, ambiance=mourning
  difficulty: medium
  goal: Find out who burned the mill at Harrow's Ford.
  intro: Grey ash drifts over the ford. Something is still moving in the ruins.

chapter: The Hag's Errand Boys
  seed: thornwood camp
  kind: camp
  lock: biome=black forest
  monsters: Goblin*4, Hobgoblin*1
  goal: Raid the goblin camp that carries Morra's cauldrons.

chapter: The Drowned Chapel
  seed: drowned chapel
  kind: ruin
  lock: biome=swamp, time=midnight
  difficulty: hard
  goal: Break the hag's ward stone under the old chapel.

chapter: Morra's Hollow
  seed: morras hollow
  kind: castle
  lock: biome=swamp, ambiance=haunted
  difficulty: deadly
  boss: yes
  goal: Face Morra the Hag Queen in her hollow.
  intro: The hollow breathes. Somewhere below, a cauldron laughs.
";

        /// <summary>
        /// Written to the folder as example_full_reference.campaign.txt by WriteExample. Inside
        /// this verbatim string, a doubled quote is one quote character in the written file.
        /// </summary>
        public const string ExampleFull =
@"# =====================================================================================
#  FULL REFERENCE EXAMPLE - every option, with notes. Load it with:
#      fef campaign load example_full_reference
#  Read README_How_to_write_a_campaign.txt (same folder) for what each line means.
# =====================================================================================

# ---- the campaign ----
name: The Frost-Bound Oath
villain: Jarl Hrimgar the Oathbreaker
level: 2
hub: the frozen anchor
hub lock: biome=mountain, time=nightfall, weather=snow
intro: Snow piles against the door of the Frozen Anchor. The innkeeper slides a sealed letter across the bar.
  ""Jarl Hrimgar broke his oath to the valley,"" it reads. ""Three villages have gone quiet. Find out why.""

# ---- chapter 1: a fight picked for you (no monsters line) ----
chapter: The Quiet Village
  seed: elk hollow
  kind: village
  lock: biome=meadows, ambiance=mourning
  difficulty: easy
  goal: Find out what emptied Elk Hollow.

# ---- chapter 2: you choose the monsters ----
chapter: Wolves at the Pass
  seed: grey pass camp
  kind: camp
  lock: biome=mountain, weather=blizzard
  level: 4
  monsters: Wolf*3, Bugbear*1
  goal: Clear the pass so the refugees can come down.
  intro: The wind drops. In the silence, the howling starts.

# ---- chapter 3: no fight - the DM runs it, then types: fef campaign advance ----
chapter: The Jarl's Envoy
  seed: thornhall
  kind: town
  lock: site=market, time=noon, ambiance=paranoid
  monsters: none
  goal: Win the town council over, or find proof of the Jarl's betrayal.
  intro: The market goes still as you arrive. Everyone has heard who sent you.

# ---- chapter 4: an exact site, hard fight with a boss ----
chapter: The Barrow of Oaths
  seed: oath barrow
  kind: ruin
  lock: site=barrow, biome=black forest, time=midnight
  level: 5
  difficulty: hard
  boss: yes
  goal: Recover the oath-stone from the barrow.

# ---- chapter 5: the finale (no monster list = a deadly boss fight) ----
chapter: Hrimgar's Hall
  seed: hrimgar hall
  kind: castle
  lock: biome=mountain, weather=storm, ambiance=siege
  level: 7
  difficulty: deadly
  goal: Break the Oathbreaker's hold on the valley.
  intro: Thunder rolls across the peaks. The gates of Hrimgar's hall stand open, as if he's expecting you.
";

        /// <summary>
        /// Saved as GuideName. WriteExample rewrites its line breaks to CRLF before saving; the two
        /// examples are saved with the line breaks of the source text.
        /// </summary>
        public const string Guide =
@"========================================================================================================
 HOW TO WRITE A CAMPAIGN  -  Fifth Edition Fantasy, Realm Forge (for Dungeon Masters)
========================================================================================================

A campaign is a plain text file in this folder:

    BepInEx\config\FEFCampaign\campaigns\<name>.campaign.txt

Open it in Notepad, write it, save it, then in game (F5 console, DM/admin only):

    fef campaign files                 lists the campaign files in this folder
    fef campaign load <name>           builds the campaign and starts chapter 1
                                       (name = the file name without .campaign.txt)

Two examples sit next to this guide:
    example_ashen_crown.campaign.txt   a short, four-chapter adventure (levels 3-6)
    example_full_reference.campaign.txt  every option used at least once, with notes

Copy an example, rename the copy (keep the .campaign.txt ending) and edit the copy. The examples and this
guide are written again if they are missing, so edits to the originals can be lost.


--------------------------------------------------------------------------------------------------------
 1. WHAT A CAMPAIGN BUILDS
--------------------------------------------------------------------------------------------------------

  * A HUB TAVERN, where the party starts and comes back to rest, trade and take quest-board jobs.
  * ONE PLACE PER CHAPTER (a village, town, castle, ruin, camp or another tavern). Each chapter is its own
    Realm Forge place with its own people, map and monsters.
  * Chapters open ONE AT A TIME. Chapter 1 is open from the start. When the party beats a chapter's threat,
    the next chapter opens: its title and goal show on screen and its intro (if any) is read out to everyone.
  * The last chapter is the finale. If you don't give it monsters, it gets a boss fight automatically.

A campaign can have 1 to 12 chapters. Every chapter (and the hub) uses one of the 48 realm slots, so remove
old realms (fef realm remove <realm>) if you run out.


--------------------------------------------------------------------------------------------------------
 2. THE FILE, LINE BY LINE
--------------------------------------------------------------------------------------------------------

Every line is   key: value

  * Lines starting with # are notes for you. The game ignores them.
  * Blank lines are fine anywhere.
  * A line WITHOUT ""key:"" carries on the intro or goal text from the line above (for long read-alouds).
  * Indenting is optional. The examples indent chapter lines only to make them easier to read.
  * Keys are not case sensitive. Values are used as you write them.

THE TOP OF THE FILE (before the first ""chapter:"" line) describes the whole campaign:

  name:      The campaign's name, shown on the campaign map and in the journal.
  villain:   Who the party is up against. Used in goals you leave out (""Face <villain> in ..."").
  level:     The party's starting level (1-20). A chapter without its own level uses this level for chapter 1,
             +1 for each chapter after it (and +1 more for the last).
  hub:       The hub tavern's SEED: any words. The same words always build the same tavern.
  hub lock:  Optional. Fixes things about the hub tavern (see LOCKS below), e.g.  hub lock: biome=meadows
  intro:     Optional. Read out to every player when the campaign starts.

EACH CHAPTER starts with a ""chapter:"" line. Everything under it, until the next ""chapter:"", belongs to it.

  chapter:     The chapter's title, e.g.  chapter: The Burned Mill
               (""Chapter 1: "" is added in front for you.)
  seed:        Any words. The same seed (with the same locks and kind) always builds the same place.
               Change the seed to get a different place. Leave it out and one is made from the campaign
               name and chapter number.
  kind:        village | town | castle | ruin | camp | tavern
  lock:        Optional. Fixes the biome, time of day, weather, mood or exact site (see LOCKS).
               You can write several on one line (lock: biome=swamp, time=midnight) or use several lock lines.
  level:       1-20. How tough the place and its monsters are. Leave out to follow the campaign level.
  difficulty:  easy | medium | hard | deadly   (default: medium for chapter 1, hard after, deadly for the last)
  monsters:    Who the party must defeat to win the chapter, e.g.  monsters: Goblin*4, Hobgoblin*1
               *  ""Name*count"", separated by commas. Leave out the *count for one.
               *  Names are 5e bestiary monsters, written without spaces (Kobold, Goblin, Hobgoblin, Bugbear,
                  Gnoll, Orc, DireWolf, Owlbear, Ghoul, Wight, Ogre, Minotaur, Basilisk, Wyvern, GiantSpider,
                  WhiteDragonWyrmling ... the Bestiary lists them all), or Valheim creature names (Greydwarf,
                  Greydwarf_Elite, Skeleton, Draugr, Draugr_Elite, Wolf, Fuling, GoblinBrute, Seeker ...).
               *  A name the game doesn't know stops the load and tells you which chapter it's in.
               *  Leave the line out and monsters are picked for the place's biome, level and difficulty.
               *  monsters: none   means NO automatic fight. You run the chapter yourself (a talk, a puzzle,
                  a heist) and open the next chapter with  fef campaign advance  when the party is done.
                  (A chapter with no fight never opens the next one on its own.)
  boss:        yes   adds a boss to the fight (the finale gets one anyway if it has no monster list).
  goal:        What the party is told to do. Shown on screen, on the campaign map and in the journal.
  intro:       Read out to every player when the chapter opens (not for chapter 1 if the campaign has an intro).
  if:          Optional (1.3.6). Only play this chapter if the written choices say so; otherwise it's skipped.
                 if: spared Varga        - some choice contains ""spared Varga"" (fef campaign choice / outcome)
                 if: not spared Varga    - no choice does
               Write two chapters with opposite ""if:"" lines for a branch. (Not for the first chapter.)
  quest:       Optional, one line per sub-quest: quest: <type> [target] [count] [optional]
                 quest: trail                  - find the trail (talk to the place's people); required
                 quest: hunt Boar 2 optional   - kill 2 boars here, for a reward
                 quest: clear optional         - clear 6 foes here
               Types: trail, hunt, clear, rescue, escort, defend, puzzle, relic, interrogation, lieutenant.
               The required ones (no ""optional"") must be done before the chapter's threat shows itself.
               No quest lines: the threat waits for the trail, as before. fef campaign sub <chapter> lists them.


--------------------------------------------------------------------------------------------------------
 3. LOCKS
--------------------------------------------------------------------------------------------------------

A lock is  name=value . You can write the id or the full name, in any case, with or without spaces
(biome=blackforest, biome=Black Forest and biome=black forest all work). A bad value gives an error that
lists the options.

biome=
    meadows (Sunlit Meadows), blackforest (Black Forest), swamp (Drowned Fen), mountain (Frostpeak Heights),
    plains (Golden Plains), mistlands (Mistlands), ashlands (Ashen Wastes), deepnorth (Endless Rime), coast
    (Saltcliff Coast), isles (Shattered Isles), feywild (Feywild Glade), shadowfell (Shadowfell Hollows),
    underdark (Deeproot Caverns), badlands (Red Badlands)

time=
    midnight (Midnight), witching (Witching hour), predawn (Before dawn), dawn (Dawn), morning (Early
    morning), midmorning (Mid-morning), noon (High noon), afternoon (Afternoon), golden (Golden hour), dusk
    (Dusk), twilight (Twilight), nightfall (Nightfall)

weather=
    clear (Clear skies), overcast (Overcast), drizzle (Light rain), rain (Heavy rain), storm (Thunderstorm),
    fog (Thick fog), snow (Snowfall), blizzard (Blizzard), ash (Ash fall), mist (Magic mist), gale (High
    wind), aurora (Aurora night), darkness (Unnatural dark), stillair (Still cave air)

ambiance=   (mood= works too)
    festival (Harvest festival), mourning (Mourning), plague (Plague-struck), siege (Siege-weary), haunted
    (Haunted hush), feytouched (Fey-touched), paranoid (Witch-hunt), prosperous (Prosperous bustle), occupied
    (Under occupation), fervor (Holy fervour), abandoned (Recently abandoned), omen (Dread of an omen),
    wedding (Wedding feast), famine (Famine), rebellion (Rebellion brewing), idyll (Peaceful idyll)

site=   (an exact kind of place; it should match the chapter's kind)
  village:
      fishing (Fishing hamlet), farming (Farming village), logging (Logging village), mining (Mining
      village), steading (Herders' steading), crossroads (Crossroads waystation), pilgrim (Pilgrim village),
      stilts (Stilt village), cliffside (Cliffside village), hunters (Hunters' lodge), brewers (Brewers'
      village), exiles (Exiles' palisade), resettled (Resettled ruin), druids (Druid circle village)
  town:
      market (Market town), rivertown (Walled river town), port (Port town), templetown (Temple town),
      forgetown (Forge town), frontier (Frontier fort-town), bridgetown (Bridge town), capital (Rebuilt
      capital), merctown (Mercenary town), scholar (Scholars' town), thieves (Smugglers' haven), boomtown
      (Boomtown)
  castle:
      motte (Motte-and-bailey), ringfort (Ringfort), keep (Stone keep), concentric (Concentric castle),
      clifffort (Cliff fortress), towerhouse (Tower house), lakecastle (Lake castle), ruinedcastle (Ruined
      castle), dwarvenhold (Mountain hold gate), monastery (Fortified monastery), banditfort (Bandit-held
      fort), wizardtower (Wizard's tower), seafort (Sea fort), manor (Cursed manor)
  ruin:
      barrow (Barrow), sunkentemple (Sunken temple), dwarfgate (Collapsed hold gate), giantshall (Giant's
      hall), elvenruin (Overgrown sanctuary), crypt (Burial crypt), battlefield (Ancient battlefield), mine
      (Abandoned mine), observatory (Broken observatory), shipgrave (Ship graveyard), burnedvillage (Burned
      village), stones (Standing stones)
  camp:
      goblincamp (Goblin war camp), banditcamp (Bandit camp), caravan (Trade caravan circle), grove (Sacred
      grove), lair (Dragon's lair approach), haghut (Hag's hut), giantcamp (Giant's camp), wisps (Wisp-lit
      bog), huntcamp (Royal hunt camp), warcamp (Army encampment), feycrossing (Fey crossing), crashsite
      (Fallen star)
  tavern:
      roadinn (Roadside inn), alehouse (Dockside alehouse), meadhall (Mead hall), brewpub (Dwarven
      brewhouse), winegarden (Elven wine garden), smugglers (Smugglers' den), hostel (Temple hostel),
      guildhouse (Adventurers' guildhouse), gambling (Gambling hall), teahouse (Fey teahouse), hauntedinn
      (Haunted inn), tradepost (Frontier trading post), lodge (Hunting lodge tavern), ashtavern (Lava-stone
      tavern)


--------------------------------------------------------------------------------------------------------
 4. RUNNING IT  (console commands, DM/admin)
--------------------------------------------------------------------------------------------------------

  fef campaign load <name>        start a campaign file
  fef campaign status             chapters done, the current chapter and its goal
  fef campaign map                the campaign map window (players can open it too)
  fef campaign goto               send the party to the current chapter
  fef campaign goto hub           send the party to the hub tavern
  fef campaign goto <number>      send the party to that chapter (DM: any chapter)
  fef campaign advance            mark the current chapter won and open the next one
  fef campaign back               go back one chapter (re-opens it, e.g. if you advanced by mistake)
  fef campaign remove             end the campaign (its places stay; remove them with fef realm remove)
  fef announce <text>             big on-screen narration for everyone, any time

  fef campaign export <seed> [level] [chapters]
        Rolls a random campaign and SAVES IT AS A FILE in this folder so you can edit it. The fastest way to
        start: export one, change the titles, goals and intros, then load it.

Only one campaign runs at a time. ""fef campaign remove"" the old one first.


--------------------------------------------------------------------------------------------------------
 5. TIPS
--------------------------------------------------------------------------------------------------------

  * Preview places before you commit: the Realm Forge web page (link on the mod page) and ""fef realm roll""
    show what a seed, kind and locks build. Same seed + same locks = same place, in game and on the page.
  * Keep levels climbing: about +1 per chapter feels right. A deadly fight two levels above the party is a
    wipe.
  * Use ""monsters: none"" for social chapters, then ""fef campaign advance"" when the story moves on.
  * Long read-alouds: write the first line after ""intro:"" and carry on, on the next lines, without a key.
  * If a file doesn't load, the console names the line number or chapter and what's wrong.
";

        // Write the guide and the examples (if missing). Folder does this the first time it is used.
        public static void EnsureFiles()
        {
            // Reading Folder is enough, because its getter creates the directory and the example
            // files. The discard only forces the getter to run. Any failure, such as a config path
            // that cannot be written, is logged as a warning and not thrown to the caller.
            try { var _ = Folder; }
            catch (Exception e) { Jotunn.Logger.LogWarning("campaign files: " + e.Message); }
        }
        public static string Folder
        {
            get
            {
                // Paths.ConfigPath is the BepInEx config folder, so the result is
                // <config>/FEFCampaign/campaigns.
                string dir = Path.Combine(Paths.ConfigPath, "FEFCampaign", "campaigns");
                // The directory is checked and created on every access, so deleting it while the
                // game runs does not break later calls.
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                // The flag is set before writing, so an exception inside WriteExample cannot cause
                // the writes to be retried on later calls. Put also catches its own errors.
                if (!s_ensured) { s_ensured = true; WriteExample(dir); }
                return dir;
            }
        }

        // The file a campaign name resolves to ("The Ashen Crown" → campaigns/the_ashen_crown.campaign.txt).
        public static string FileName(string name)
        {
            // Maps each character of the trimmed name. Letters, digits, '-' and '_' are kept in
            // lower case, a space becomes '_', and everything else becomes '\0', which the Where
            // then drops. Example: "The Ashen Crown" gives "the_ashen_crown", and "Morra's
            // Hollow!" gives "morras_hollow". Trimming first stops leading and trailing spaces
            // from turning into underscores. Two spaces in a row give two underscores.
            string id = new string((name ?? "").Trim().Select(ch => char.IsLetterOrDigit(ch) || ch == '-' || ch == '_' ? char.ToLowerInvariant(ch) : (ch == ' ' ? '_' : '\0')).Where(ch => ch != '\0').ToArray());
            if (id.EndsWith(Ext)) id = id.Substring(0, id.Length - Ext.Length);
            // Dots are dropped by the filter above, so a name typed as "x.campaign.txt" reaches
            // this point as "xcampaigntxt", and this check strips it back to "x".
            if (id.EndsWith("campaigntxt")) id = id.Substring(0, id.Length - "campaigntxt".Length);
            // A name made only of dropped characters, or an empty or null name, falls back to
            // "campaign".
            return id.Length > 0 ? id : "campaign";
        }
        /// <summary>
        /// Every lookup and write goes through Folder, so the directory and the example files exist
        /// before any campaign path is used.
        /// </summary>
        public static string PathOf(string name) { return Path.Combine(Folder, FileName(name) + Ext); }

        // The campaign files in the folder (names without the extension).
        public static List<string> List() { return Directory.GetFiles(Folder, "*" + Ext).Select(f => Path.GetFileName(f)).Select(f => f.Substring(0, f.Length - Ext.Length)).OrderBy(f => f).ToList(); }

        /// <summary>
        /// Lower-case keys that Parse accepts before the colon. "hub lock"/"hublock" and
        /// "lock"/"locks" are spellings of the same key. A line whose text before the colon is not
        /// in this list counts as continuation text, not as a key. The first eight entries are the
        /// ones shown in the parse error message.
        /// </summary>
        static readonly string[] Keys = { "name", "villain", "level", "hub", "hub lock", "hublock", "intro", "chapter",
            "seed", "kind", "lock", "locks", "difficulty", "monsters", "boss", "goal", "title", "if", "quest" };
        /// <summary>
        /// Chapter kinds that Parse accepts. The value is lower-cased before the check, so "Castle"
        /// is accepted and stored as "castle".
        /// </summary>
        static readonly string[] Kinds = { "village", "town", "castle", "ruin", "camp", "tavern" };
        static readonly string[] Difficulties = { "easy", "medium", "hard", "deadly" };
        /// <summary>
        /// Only the first word of a quest line is checked against this list. Target, count and
        /// "optional" are read later by SubsOf.
        /// </summary>
        public static readonly string[] QuestTypes = { "trail", "hunt", "clear", "rescue", "escort", "defend", "puzzle", "relic", "interrogation", "lieutenant" };

        // ---------------- parse ----------------
        // Builds a CampaignDef from file text. Returns null and sets error ("line 12: ...") on a problem.
        public static CampaignDef Parse(string text, out string error)
        {
            // error is null on success, and the method returns null whenever error is set, so
            // callers can test either one.
            error = null;
            var def = new CampaignDef();
            // cur stays null until the first "chapter:" line. While it is null, keys are treated
            // as campaign keys. Once it is set, every later key goes to the newest chapter, and
            // there is no way back to the top.
            CampaignChapterDef cur = null;
            // lastKey decides where an unkeyed line is appended. Only "intro" and "goal" accept
            // continuation text.
            string lastKey = null;
            int lineNo = 0;

            // Dropping '\r' before splitting on '\n' handles both CRLF and LF files. lineNo counts
            // raw lines, blank and note lines included, so error messages match the line numbers
            // an editor shows.
            foreach (string raw in (text ?? "").Replace("\r", "").Split('\n'))
            {
                lineNo++;
                string line = raw.Trim();
                // A blank line ends any running intro or goal, so an unkeyed line after a blank
                // line is an error. A note line (# or //) does not reset lastKey, so a note can
                // sit inside a long intro.
                if (line.Length == 0 || line.StartsWith("#") || line.StartsWith("//")) { if (line.Length == 0) lastKey = null; continue; }
                string key = null, val = line;
                // colon > 0 means that a line starting with ':' has no key. A line such as "The
                // innkeeper said: run" stays continuation text, because "the innkeeper said" is
                // not in Keys.
                int colon = line.IndexOf(':');
                if (colon > 0)
                {
                    string k = line.Substring(0, colon).Trim().ToLowerInvariant();
                    if (Keys.Contains(k)) { key = k; val = line.Substring(colon + 1).Trim(); }
                }
                if (key == null)
                {
                    // Continuation text: join to the key it follows (intro / goal spill over a few lines).
                    if (lastKey == "intro") { if (cur != null) cur.Intro = cur.Intro + " " + val; else def.Intro = def.Intro + " " + val; }
                    else if (lastKey == "goal" && cur != null) cur.Goal = cur.Goal + " " + val;
                    else { error = "line " + lineNo + ": expected \"key: value\" (" + string.Join(", ", Keys.Take(8)) + ", ...): " + line; return null; }
                    continue;
                }
                lastKey = key;
                // "chapter:" always starts a new chapter, even if another one has the same title.
                // The value becomes the title without a "Chapter N:" prefix.
                if (key == "chapter") { cur = new CampaignChapterDef { Title = val }; def.Chapters.Add(cur); continue; }
                if (cur == null)
                {
                    switch (key)
                    {
                        // "title" above the first chapter is another name for "name". Inside a
                        // chapter it sets the chapter's title.
                        case "name": case "title": def.Name = val; break;
                        case "villain": def.Villain = val; break;
                        // Text that is not a number falls back to 3, and the result is clamped to
                        // 1..20. For example, "level: 25" gives 20, "level: three" gives 3 and
                        // "level: -2" gives 1.
                        case "level": def.Level = Mathf.Clamp(Int(val, 3), 1, 20); break;
                        case "hub": def.Hub = val; break;
                        // Several hub lock lines add up, joined by ", ", so "biome=meadows"
                        // followed by "time=dusk" gives "biome=meadows, time=dusk". They are
                        // checked once after the loop.
                        case "hublock": case "hub lock": def.HubLocks = Join(def.HubLocks, val); break;
                        case "intro": def.Intro = val; break;
                        // Chapter-only keys such as seed, kind, lock, difficulty, monsters, boss,
                        // goal, if and quest end up here when they appear before the first
                        // chapter.
                        default: error = "line " + lineNo + ": \"" + key + "\" belongs inside a chapter (put a \"chapter:\" line above it)."; return null;
                    }
                    continue;
                }
                switch (key)
                {
                    case "title": cur.Title = val; break;
                    case "seed": cur.Seed = val; break;
                    // The kind is stored in lower case and checked at once. The first bad value
                    // stops the parse with the line number.
                    case "kind": cur.Kind = val.ToLowerInvariant(); if (!Kinds.Contains(cur.Kind)) { error = "line " + lineNo + ": kind must be one of " + string.Join(", ", Kinds) + "."; return null; } break;
                    // As with the hub lock, several lock lines are joined with ", ". The combined
                    // text is checked against the realm tables only after the whole file has been
                    // read.
                    case "lock": case "locks": cur.Locks = Join(cur.Locks, val); break;
                    // Chapter levels are clamped to 0..20, and text that is not a number gives 0.
                    // Write leaves level 0 out of the file, so 0 stands for a chapter that gives
                    // no level of its own.
                    case "level": cur.Level = Mathf.Clamp(Int(val, 0), 0, 20); break;
                    case "difficulty": cur.Difficulty = val.ToLowerInvariant(); if (!Difficulties.Contains(cur.Difficulty)) { error = "line " + lineNo + ": difficulty must be " + string.Join(", ", Difficulties) + "."; return null; } break;
                    case "monsters": cur.Monsters = val; break;
                    // "yes", "y", "Yes", "1" and "true" (in any case) turn the boss on. Any other
                    // value, "no" included, turns it off. A later boss line replaces an earlier
                    // one.
                    case "boss": cur.Boss = val.StartsWith("y", StringComparison.OrdinalIgnoreCase) || val == "1" || val.Equals("true", StringComparison.OrdinalIgnoreCase); break;
                    case "goal": cur.Goal = val; break;
                    case "intro": cur.Intro = val; break;
                    // The condition text is stored as written; nothing here checks it.
                    case "if": cur.If = val; break;
                    case "quest":
                        {
                            // Splitting on spaces and dropping empty entries means that "hunt
                            // Boar" with two spaces still gives "hunt" as the first word.
                            var qs = val.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                            // An empty quest line, or one whose first word is not one of
                            // QuestTypes in any case, stops the parse. The trimmed line is stored
                            // whole, and SubsOf splits it again later.
                            if (qs.Length == 0 || !QuestTypes.Contains(qs[0].ToLowerInvariant())) { error = "line " + lineNo + ": quest type must be one of " + string.Join(", ", QuestTypes) + "."; return null; }
                            cur.Quests.Add(val.Trim());
                            break;
                        }
                    // Reached for keys that only make sense at the top, such as name, villain, hub
                    // and hub lock, when they appear inside a chapter.
                    default: error = "line " + lineNo + ": \"" + key + "\" goes above the first chapter."; return null;
                }
            }
            // The limits are checked after the whole file is read, so the chapter count must be
            // between 1 and 12.
            if (def.Chapters.Count == 0) { error = "no chapters - add at least one \"chapter:\" line."; return null; }
            if (def.Chapters.Count > 12) { error = "at most 12 chapters (Realm Forge has 48 realm slots for everything)."; return null; }
            if (def.Name.Length == 0) def.Name = "An untitled campaign";
            if (def.Villain.Length == 0) def.Villain = "the enemy";
            // Without a hub line, the hub seed comes from the (possibly defaulted) name. For
            // example, "The Ashen Crown" gives "The Ashen Crown hub".
            if (def.Hub.Length == 0) def.Hub = def.Name + " hub";
            // Each chapter's combined lock text is resolved here only to catch bad values. The
            // chapter keeps its text as written, and the error names the chapter title rather than
            // a line number.
            foreach (var ch in def.Chapters)
            {
                foreach (string s in new[] { ch.Locks })
                {
                    var w = new List<string>();
                    string lerr = ResolveLocks(s, out w);
                    if (lerr != null) { error = "chapter \"" + ch.Title + "\": " + lerr; return null; }
                }
            }
            var hw = new List<string>();
            // The hub locks are checked last, so an error in a chapter's locks is reported before
            // an error in the hub lock.
            string herr = ResolveLocks(def.HubLocks, out hw);
            if (herr != null) { error = "hub lock: " + herr; return null; }
            return def;
        }
        /// <summary>
        /// Appends b with ", " unless a is null or empty, so the first lock line is stored without
        /// a leading comma.
        /// </summary>
        static string Join(string a, string b) { return string.IsNullOrEmpty(a) ? b : a + ", " + b; }
        /// <summary>
        /// Parses with the invariant culture, so the result does not depend on the system's locale.
        /// Text that fails to parse returns the fallback d instead of throwing.
        /// </summary>
        static int Int(string s, int d) { int v; return int.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : d; }
        /// <summary>
        /// Lower-cases the text and keeps only letters and digits. For example, "Black Forest"
        /// gives "blackforest" and "Mid-morning" gives "midmorning". Lock values and table entries
        /// are both compared in this form.
        /// </summary>
        static string Norm(string s) { return new string((s ?? "").ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray()); }

        // Turn "biome=black forest, time=dusk" into lock words ("biome=blackforest", "time=dusk", ...).
        // A wrong value returns an error naming the options. "mood=" is accepted for ambiance=, "variant=" for site=.
        public static string ResolveLocks(string text, out List<string> words)
        {
            words = new List<string>();
            // Empty or blank text means no locks. The result is success with an empty word list.
            if (string.IsNullOrWhiteSpace(text)) return null;
            // Called before any of the FefRealmData tables below are read.
            FefRealmData.Ensure();
            // Split on commas and semicolons, then on spaces; a word without "=" belongs to the previous one (places have two-word names).
            var pieces = new List<string>();
            // Example: "biome=black forest, time=dusk" splits into "biome=black forest" and "
            // time=dusk". Within one part, "biome=swamp time=midnight" still gives two pieces,
            // because each word that holds "=" starts a new piece. Words that come before the
            // first "=" in a part are dropped.
            foreach (string part in text.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] toks = part.Trim().Split(' ');
                string cur = null;
                foreach (string t in toks)
                {
                    // A word with "=" closes the piece being built and starts a new one. A word
                    // without "=" is added to the current piece, which keeps two-word values such
                    // as "black forest" together.
                    if (t.Contains("=")) { if (cur != null) pieces.Add(cur); cur = t; }
                    else if (cur != null) cur = cur + " " + t;
                }
                if (cur != null) pieces.Add(cur);
            }
            foreach (string p in pieces)
            {
                // The split stops at the first '=', so anything after it stays in the value. A
                // piece with nothing after '=' gets the value "".
                string[] kv = p.Split(new[] { '=' }, 2);
                string k = kv[0].Trim().ToLowerInvariant(), v = Norm(kv.Length > 1 ? kv[1] : "");
                // "mood" and "variant" are turned into their main keys before the lookup, so the
                // word added to the list always uses the main key name.
                if (k == "mood") k = "ambiance";
                if (k == "variant") k = "site";
                IEnumerable<(string id, string name)> offers;
                switch (k)
                {
                    case "kind": offers = FefRealmData.Kinds.Select(x => (x.Id, x.Name)); break;
                    case "site": offers = FefRealmData.Sites.Select(x => (x.Id, x.Name)); break;
                    case "biome": offers = FefRealmData.Biomes.Select(x => (x.Id, x.Name)); break;
                    case "time": offers = FefRealmData.Times.Select(x => (x.Id, x.Name)); break;
                    case "weather": offers = FefRealmData.Weather.Select(x => (x.Id, x.Name)); break;
                    case "ambiance": offers = FefRealmData.Ambiance.Select(x => (x.Id, x.Name)); break;
                    // An unknown lock name returns at once. The error quotes the key as written,
                    // not lower-cased.
                    default: return "unknown lock \"" + kv[0].Trim() + "\" (kind, site, biome, time, weather, ambiance).";
                }
                var offersList = offers.ToList();
                // The first pass looks for an exact match on the normalized id or display name.
                // For example, "Black Forest" and "blackforest" both match an entry whose id or
                // name normalizes to "blackforest".
                var found = offersList.FirstOrDefault(o => Norm(o.id) == v || Norm(o.name) == v);
                // The default tuple has a null id, which is how a miss is detected. The second
                // pass accepts a value of three or more characters that appears inside an id or
                // name. The first such entry in table order wins, so a short value can pick an
                // earlier entry over the one that was meant.
                if (found.id == null) found = offersList.FirstOrDefault(o => v.Length >= 3 && (Norm(o.name).Contains(v) || Norm(o.id).Contains(v)));
                // The error quotes the value as written and lists every id the table offers for
                // that key.
                if (found.id == null) return "no " + k + " called \"" + (kv.Length > 1 ? kv[1].Trim() : "") + "\". Options: " + string.Join(", ", offersList.Select(o => o.id));
                // The word stored is the canonical id from the table, not the text the user wrote.
                words.Add(k + "=" + found.id);
            }
            return null;
        }

        // ---------------- write (used by fef campaign export) ----------------
        public static string Write(CampaignDef c)
        {
            var sb = new StringBuilder();
            sb.AppendLine("# A Fifth Edition Fantasy campaign. Edit it, then: fef campaign load <file name>");
            sb.AppendLine("# Lines starting with # are notes. A line without \"key:\" continues the text above it.");
            // Keys are written in the same order and spelling that Parse reads, so an exported
            // file loads back without edits. Intro and goal are written on one line each, which
            // Parse accepts as they are.
            sb.AppendLine("name: " + c.Name);
            sb.AppendLine("villain: " + c.Villain);
            sb.AppendLine("level: " + c.Level);
            sb.AppendLine("hub: " + c.Hub);
            // The hub lock and intro lines are written only when they have text, so an empty value
            // is left out rather than written as a blank key.
            if (c.HubLocks.Length > 0) sb.AppendLine("hub lock: " + c.HubLocks);
            if (c.Intro.Length > 0) sb.AppendLine("intro: " + c.Intro);
            foreach (var ch in c.Chapters)
            {
                // A blank line before each chapter also resets Parse's lastKey, so a chapter's
                // text can never run on into the previous one.
                sb.AppendLine();
                sb.AppendLine("chapter: " + ch.Title);
                if (ch.Seed.Length > 0) sb.AppendLine("  seed: " + ch.Seed);
                if (ch.Kind.Length > 0) sb.AppendLine("  kind: " + ch.Kind);
                if (ch.Locks.Length > 0) sb.AppendLine("  lock: " + ch.Locks);
                // Level 0 is left out, matching the 0 that Parse stores when a chapter has no
                // level line.
                if (ch.Level > 0) sb.AppendLine("  level: " + ch.Level);
                if (ch.Difficulty.Length > 0) sb.AppendLine("  difficulty: " + ch.Difficulty);
                // When there is no monster list, a note line is written instead. Parse skips it
                // because it starts with '#' once trimmed.
                sb.AppendLine(ch.Monsters.Length > 0 ? "  monsters: " + ch.Monsters : "  # monsters: blank = rolled from the place's biome and level");
                if (ch.Boss) sb.AppendLine("  boss: yes");
                if (ch.Goal.Length > 0) sb.AppendLine("  goal: " + ch.Goal);
                if (ch.Intro.Length > 0) sb.AppendLine("  intro: " + ch.Intro);
                if (ch.If.Length > 0) sb.AppendLine("  if: " + ch.If);
                // One "quest:" line per stored quest, in the QuestLine form that SubsOf reads
                // back.
                foreach (string q in ch.Quests) sb.AppendLine("  quest: " + q);
            }
            return sb.ToString();
        }

        // Roll a campaign (FefRealmPlus.Plan) and turn it into a definition, ready to edit and save.
        public static CampaignDef FromPlan(string seed, int level, int chapters)
        {
            // The rolled plan supplies the name, villain, chapter titles, goals, realm strings and
            // sub-quests. Seed and level are passed on unchanged.
            var r = FefRealmPlus.Plan(seed, level, chapters);
            // The hub seed is the campaign seed plus " hub", so the same seed always names the
            // same hub tavern. The intro is left empty for the user to write.
            var c = new CampaignDef { Name = r.Name, Villain = r.Villain, Level = level, Hub = seed + " hub", Intro = "" };
            for (int i = 0; i < r.Chapters.Count; i++)
            {
                var ch = r.Chapters[i];
                bool last = i == r.Chapters.Count - 1;
                // The kind is taken from the text between the first and second ':' of the
                // chapter's realm string.
                string kind = ch.Realm.Split(':')[1];
                c.Chapters.Add(new CampaignChapterDef
                {
                    Title = ch.Title,
                    Seed = last ? seed + " lair" : seed + " ch" + (i + 1),
                    Kind = kind,
                    Level = FefSubQuests.ChapterLevel(level, i + 1, r.Chapters.Count, PlayerLevel.MaxLevel),
                    Difficulty = last ? "deadly" : (i == 0 ? "medium" : "hard"),
                    Boss = last,
                    Goal = ch.Goal,
                    Quests = ch.Subs.Select(QuestLine).ToList()
                });
            }
            return c;
        }

        // The file form of a sub-quest: "hunt Boar 2 optional".
        public static string QuestLine(RSubQuest s) { return s.Type + (string.IsNullOrEmpty(s.Target) ? "" : " " + s.Target) + (s.Count > 1 ? " " + s.Count : "") + (s.Optional ? " optional" : ""); }

        // The subs a chapter definition asks for, one per quest line. A line given no count
        // gets a default one (clear 6, rescue 4, anything else 1).
        public static List<RSubQuest> SubsOf(CampaignChapterDef ch, string place)
        {
            // Ids are "s0", "s1" and so on, numbered by the subs actually added. Empty lines are
            // skipped and do not use up an id.
            var list = new List<RSubQuest>();
            foreach (string line in ch.Quests)
            {
                var toks = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                if (toks.Count == 0) continue;
                // The type is lower-cased, while the target keeps the case it was written in.
                var s = new RSubQuest { Id = "s" + list.Count, Type = toks[0].ToLowerInvariant() };
                // Removes the first token that is exactly "optional" (case-sensitive) wherever it
                // sits in the line, and records whether it was found. This runs before the type
                // token is removed.
                s.Optional = toks.Remove("optional");
                toks.RemoveAt(0);
                int count = 0, n;
                // Only the last remaining token can be the count. Trace for "hunt Boar 2
                // optional": the tokens become [hunt, Boar, 2] after "optional" is removed, then
                // [Boar, 2] after the type is removed; 2 is the count, leaving [Boar] as the
                // target.
                if (toks.Count > 0 && int.TryParse(toks[toks.Count - 1], out n)) count = n;
                // A count of 0 or less is not removed, so it stays in the target text, and the
                // default count is used.
                if (count > 0) toks.RemoveAt(toks.Count - 1);
                s.Target = string.Join(" ", toks);
                // A missing count becomes 6 for clear, 4 for rescue and 1 for every other type.
                // For example, "rescue the miller's sons" gives Count 4 with the target "the
                // miller's sons".
                s.Count = count > 0 ? count : (s.Type == "clear" ? 6 : s.Type == "rescue" ? 4 : 1);
                // The title is built after the target is final, because TitleOf uses the target
                // when there is one.
                s.Title = TitleOf(s, place);
                list.Add(s);
            }
            return list;
        }
        static string TitleOf(RSubQuest s, string place)
        {
            string t = s.Target.Length > 0 ? s.Target : "";
            // Each type has its own wording, with a fallback when no target is given. Trail,
            // defend and relic ignore the target and name the place. A type outside these cases
            // uses its own name as the title.
            switch (s.Type)
            {
                case "trail": return "Find the trail in " + place;
                case "hunt": return "Hunt " + (t.Length > 0 ? "the " + t : "the beast that prowls here");
                case "clear": return "Clear out " + (t.Length > 0 ? t : "the second camp");
                case "rescue": return "Free " + (t.Length > 0 ? t : "the captives");
                case "escort": return "See " + (t.Length > 0 ? t : "a traveller") + " safely to " + place;
                case "defend": return "Hold " + place + " when the raiders come";
                case "puzzle": return "Solve " + (t.Length > 0 ? t : "the riddle of the warded door");
                case "relic": return "Find the relic piece hidden in " + place;
                case "interrogation": return "Question " + (t.Length > 0 ? t : "a captive");
                case "lieutenant": return "Bring down " + (t.Length > 0 ? "the " + t : "the lieutenant");
                default: return s.Type;
            }
        }

        public static string Export(string seed, int level, int chapters)
        {
            // The file is named after the seed through PathOf. File.WriteAllText replaces any file
            // of that name, including an earlier edited export of the same seed.
            var def = FromPlan(seed, level, chapters);
            string path = PathOf(seed);
            File.WriteAllText(path, Write(def));
            // The load hint uses FileName(seed), the same name PathOf used. For example, seed
            // "Frost Oath" writes frost_oath.campaign.txt and suggests "fef campaign load
            // frost_oath".
            return "Wrote " + path + "\nEdit it, then: fef campaign load " + FileName(seed);
        }

        // Read and parse the file for a campaign name. null + error explains why.
        public static CampaignDef Load(string name, out string error)
        {
            error = null;
            // The name goes through FileName, so "The Ashen Crown", "the_ashen_crown" and
            // "the_ashen_crown.campaign.txt" all point to the same file.
            string path = PathOf(name);
            // When the file is missing, the error lists the files that do exist, to help spot a
            // typo in the name.
            if (!File.Exists(path)) { error = "No campaign file " + Path.GetFileName(path) + " in " + Folder + ". Files: " + string.Join(", ", List()); return null; }
            // Parse sets error itself and returns null on any problem. Otherwise the definition
            // comes back with error still null.
            return Parse(File.ReadAllText(path), out error);
        }

        // ---------------- example file ----------------
        static void WriteExample(string dir)
        {
            // The guide is first brought to plain "\n" and then to "\r\n", so it ends up with CRLF
            // line breaks whatever line breaks the source text had.
            Put(dir, GuideName, Guide.Replace("\r\n", "\n").Replace("\n", "\r\n"));
            Put(dir, "example_ashen_crown.campaign.txt", ExampleAshenCrown);
            Put(dir, "example_full_reference.campaign.txt", ExampleFull);
        }
        static void Put(string dir, string file, string text)
        {
            // A file is written only if none exists, so user edits to the guide or the examples
            // are kept; a deleted file is written again on the next start. An error for one file
            // is logged and does not stop the other files.
            try { string p = Path.Combine(dir, file); if (!File.Exists(p)) File.WriteAllText(p, text); }
            catch (Exception e) { Jotunn.Logger.LogWarning("campaign file " + file + ": " + e.Message); }
        }
    }
}
