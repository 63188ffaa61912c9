/*
 * Connects the story features to the game loop and the console. Init binds the Graves and story
 * settings. Tick runs the story tick on every call and the companion-arc tick at most once every
 * four seconds. Commands registers read-only console commands, each of which passes text from
 * another class to FefAdmin.Out. Each tick sits in its own try block, so an exception in one is
 * logged as a warning and does not stop the other.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;

namespace FairyRace
{
  /// <summary>
  /// Wires the story features together: config, the periodic tick (companion arcs every 4 seconds)
  /// and the console commands, plus the "what's new" text.
  /// </summary>
  public static class FefV136Companion
  {
    /// <summary>
    /// Time.time at or after which the next arc tick may run; it starts at 0, so the first call
    /// runs the arc tick at once. It is a single static timer whatever Player is passed, so if Tick
    /// were called for several players, only the first call after it expires would advance arcs.
    /// </summary>
    private static float s_next;

    /// <summary>
    /// Plain text returned unchanged by the "new" command, newest entries first. Lines indented by
    /// two spaces are items under a heading line, and lines indented by four spaces continue the
    /// item above them, so keep that layout when adding an entry.
    /// </summary>
    public const string WhatsNew =
      "1.7.2 - gear you can see, creatures with character, one interface:\n" +
      "  Open any menu: the ribbon across the top switches between every section (each shows its key); the X closes it all.\n" +
      "  Spells (ribbon): a tab per unlocked spell level, a count of picks - click a spell, then again to learn or forget it.\n" +
      "  Bestiary (ribbon): a tab per region; click a creature you've slain to read its page.\n" +
      "  The HUD: bars beside the food slots, and the item row (1-8) on top of the ability bar. [1 Interface] Ribbon / CompactHud turn it off.\n" +
      "  New weapons (rapier, glaive, hand crossbow, whip...), armour sets, heraldic shields - and every magic item has its own model.\n" +
      "  Shape your race parts and height at Fenring's. New feathered, dragon and fairy wings that others see open.\n" +
      "  Party frames in the top left with portraits; a companion's pack shows what it wears (right-click to equip).\n" +
      "  Join a friend: fef join, or the buttons in the World Map, the campaign list and the Party window.\n" +
      "1.7.0 - the Dungeon Master comes alive (fef autodm start):\n" +
      "  Every campaign has a theme, a villain with a reason, a relic in pieces and people who matter: press E on townsfolk to talk\n" +
      "    (choices show their checks and their nature - [Persuasion 14], [Mercy], [Pay 20]); the [!] and [?] marks show who to find.\n" +
      "  Talk to the DM in the F10 window (or @dm in chat): ask what you see, who's here, for a hint; speak in character; try anything -\n" +
      "    \"I swing from the chandelier\" gets a roll. Ask for rulings, \"what am I missing?\", \"interview me\" (your backstory).\n" +
      "  Your deeds come back: mercy, cruelty, greed and courage change how the world names you, who returns, and how the tale ends.\n" +
      "  Scenes: chases, interrogations (one statement is a lie), riddles at sealed doors, the road between chapters, aftermaths, table votes.\n" +
      "  The world moves: dreams at dawn, letters by raven (fef letters), the villain raids places you've been - go back and help.\n" +
      "  The DM's style: fef autodm style storyteller|bard|sage|menace|gritty. End a session with fef autodm wrapup (awards + a vote).\n" +
      "  The DM speaks aloud: fef voice on (English: install \"Fifth Edition Fantasy - Voices\"; other languages: Windows' voices).\n" +
      "  Discord recaps: fef discord webhook <url> (the host) - a recap after each session and chapter.\n" +
      "1.6.0 - try these:\n" +
      "  Groundwright's Rod (workbench: 4 wood, 1 bronze, 2 leather scraps): plan earthworks with the hoe's own build menu - dig, raise,\n" +
      "    level, slope, set terrain and clear debris. Mouse wheel: radius or height. Middle click: cancel a plan.\n" +
      "  Give a companion the Earthwork job: they carry the plans out (a pickaxe, a hoe, a cultivator, an axe; stone only for raising).\n" +
      "  Build a companion their own chest from their window (Work tab): what's in it is never lost, and it comes to your Bag of Holding if they leave.\n" +
      "  Two companions on one job share it - they split the trees, stones and patches of ground instead of both going for the same one.\n" +
      "  Companions climb steep ground the way you do, jumping up it ([3 Companions] ClimbSteepGround).\n" +
      "  Jumping on the spot with Boots of Striding, a Ring of Jumping, the Jump spell or a racial leap no longer hurts when you land.\n" +
      "  Bag of Holding: Put in everything leaves your worn gear and pouches alone and keeps one stack of what you use; Restock tops you back up.\n" +
      "1.5.3 - try these:\n" +
      "  Stairs: companions walk up and down wooden stairs to their work (each step was taken for a fence rail).\n" +
      "  Hillside bases: companions find the way up and down stairs and over rises (the planner looked only 6 m up).\n" +
      "  Berry bushes are in reach: companions pick from up to 2.2 m (a bush is solid - they aimed for its middle).\n" +
      "  Companions in a base keep walking the long way round a house or fence instead of stopping to think and giving up.\n" +
      "  Companions keep working: work they couldn't reach isn't 'area clear' (it's tried again later), an emptied chest puts them back to work,\n" +
      "    and they don't call the area clear while part of it is too far from you to be loaded.\n" +
      "  fef companion watch: an overlay of what each companion is doing and why, and a live log in BepInEx/fef-companion-watch.log.\n" +
      "1.5.2 - try these:\n" +
      "  fef announce and fef npc show a narration card: long narration wraps, pages at sentence ends and stays up as long as it takes to read.\n" +
      "  fef spells reset <player>: pick spells and cantrips again (no swap or rest limits until Confirm) - the class and a Wizard's spellbook stay.\n" +
      "  Companions take the long way round: you're close, but the only way to you loops far out - they plan it (160 m) instead of waiting to be teleported.\n" +
      "1.5.1 - try these:\n" +
      "  Companions get through mazes: big labyrinths, leaps along a real jump arc (through windows, under beams), ledges, moats, airlocks.\n" +
      "  Flying companions: hire a Fairy, Skyfolk, Owlkin or Glidefolk (or a level 12 Sorcerer) - they fly after you when the way is long and land beside you.\n" +
      "  fef autodm start: an automated DM runs a campaign for your group. Talk to it with @dm in chat (@dm where now?, @dm I search the room).\n" +
      "    Free and offline by default; [3 Campaign and DM] Brain = AI lets Claude talk, with the host's own API key and a spending cap.\n" +
      "  Turn-based: timers count in rounds, one free object interaction a turn, combat delay / combat reroll.\n" +
      "  New: Green Hag, Adult White Dragon, Genie and Undead patrons, Reincarnate, Wild Magic Surge, Forge Defender (Runesmith, X), Undead Thralls.\n" +
      "  Story and world: undercroft, rebuild, rival fight|ally, mystery question, caravan, sites, seasons, night markets. spellcard <spell>.\n" +
      "  [1 Interface] TextScale and ColorblindMode; controller tabs and panels in the inventory (LT/RT, LB/RB).\n" +
      "1.5.0 - try these:\n" +
      "  The mod speaks your language: French, Italian, German, Spanish (Spain and Latin America), Russian, Brazilian Portuguese, Polish,\n" +
      "    Simplified and Traditional Chinese, Japanese and Korean. It follows Valheim's language setting; [1 Language] Language overrides it.\n" +
      "  Fix any wording yourself: feflang export writes the table, edit BepInEx/config/FifthEditionFantasy/Translations/<code>.json, then feflang reload.\n" +
      "  DM window command names stay in English, because they are what you type.\n" +
      "1.4.0 - try these:\n" +
      "  The new inventory (Tab): one window with a live 3D preview of you, equipment and food slots, worn items off the grid, the Bag of Holding under it,\n" +
      "    and tabs for Crafting, Companions, Party and DM. Drop food on a food slot and right-click it to eat.\n" +
      "  F6: the companion menu, from anywhere - orders, work, their pack, Rename. A far-away companion keeps working while you change its orders.\n" +
      "  Chests: pick an item up and click a chest's name to assign it there (painted on the chest's front); click the name to rename the chest.\n" +
      "    Stash (inventory footer) puts your assigned items in their chests nearby. A companion's work chest is named after it.\n" +
      "  Maintain base: stock levels per raw ingredient - keep at least N raw boar meat, cook up to M. Companions' gear wears, and they repair it at a workbench below 40%.\n" +
      "  Smarter paths: they won't drop into a pit next to you, skip work they can't get back from, jump ledges, leap gaps and open doors when that's the shorter way.\n" +
      "1.3.9 - try these:\n" +
      "  Companions join turn-based fights: their own initiative, movement, Extra Attacks, healing, help-ups and death saves. Opportunity attacks both ways.\n" +
      "  Work tab: Guard (night patrol, wakes sleepers when the base is attacked), day and night shifts, Fetch & craft lists (\"Wood x20\" for you or a chest), presets.\n" +
      "  Companions find their way: moats, jumps at the edge of their reach, switchbacks, doors, ponds. Stuck? companion recall (or [1 Hotkeys] RecallCompanions).\n" +
      "  Downed in a turn-based fight: one death save at the start of each turn. Helping someone up or stabilizing costs your action.\n" +
      "  Darkvision follows how dark it is around you, not where you look. Cleaner DM and companion windows with working search boxes.\n" +
      "1.3.8 - try these:\n" +
      "  Companions work: E on your companion > Work. Farm around a chest (trees, rocks and ore, pickables - berry bushes are kept - bushes, hunting) or Maintain base\n" +
      "    (fires, kilns with plain wood only, smelters, cooking, mead, honey, sap, crops harvested and replanted, sorting, repairs) with min/max stock levels.\n" +
      "  Companions help downed players and each other back up. Darkvision fades in and out smoothly instead of flickering.\n" +
      "  DM: F9 opens the DM window - campaign, encounters, players, world and every fef command in one place. New: heal <player|all>, revive <player|all>.\n" +
      "1.3.7 - try these (fef ...):\n" +
      "  Build a RealmForge Portal (hammer, Furniture): a map table with candles - E opens the world map; pick a place and step through.\n" +
      "  realm worldmap (or [1 Hotkeys] RealmWorldMap): every Realm Forge place, campaign or not. Jobs travel free there and back (quest return, or Shift+E at the way-home portal).\n" +
      "  Pings (middle-click) and pins work on a place's own map. No food healing in turn-based fights. sheet import <planner link>. stronghold upgrade walls|steward|hall|shrine.\n" +
      "  DM: companion all, companion purge <owner|name|offline>. Campaigns up to 12 chapters.\n" +
      "1.3.6 - try these (fef ...):\n" +
      "  Turn-based wilds: with combat mode everywhere, the wild has no wandering monsters - encounters find you as you travel. wild, wild encounter, wild clear.\n" +
      "  Campaign: campaign choice (#good/#evil, @Name), campaign outcome, campaign dilemma, campaign doom, campaign prophecy, backstory, mystery/clue/accuse, rival, campaign legacy, campaign graves.\n" +
      "  Towns: reputation, faction, secret (expose|keep); crime, handoff choices, wanted posters, banners, caravans, festivals, chatter, rain shelter, animals.\n" +
      "  Places: riddle stones, hidden caches, the undercroft trapdoor, stronghold claim|collect, siege start (DM).\n" +
      "  You: language, tools, downtime, challenge, medicine, artifact bind, attune, companion story, photo, classemote, sheet, party split, season.\n" +
      "  Party: party loot (free|roundrobin, admin), journey (rations and the road on fast travel), sheet planner (a planner link; paste it into the Discord bot's /sheet).\n" +
      "  Also: mounted lox checks, dice on screen ([UI] DiceRolls), [UI] ColorblindSafe, doors on Realm Forge houses, townsfolk keep the time of day (morning errands, an evening crowd at the tavern).";

    /// <summary>
    /// Binds the Graves setting and the story settings on the given config file. Until this runs
    /// FefGraves.On stays null, which OnDeath treats as off and which makes Text leave out its
    /// "Graves is off" note.
    /// </summary>
    public static void Init(ConfigFile cfg)
    {
      FefGraves.Init(cfg);
      FefV171Story.Init(cfg);
    }

    /// <summary>
    /// Meant to be called repeatedly with the player. The story tick runs on every call, and the
    /// arc tick is throttled. For example, a call at time 10.0 runs the arcs and sets s_next to
    /// 14.0; calls at 11.0 and 13.9 skip them; a call at exactly 14.0 runs them again because the
    /// comparison is strict.
    /// </summary>
    public static void Tick(Player p)
    {
      // Only the exception message is logged, not its stack trace, so the warning names the
      // failing feature but not the failing line.
      try { FefV171Story.Tick(p); }
      catch (Exception e) { Jotunn.Logger.LogWarning("fef 1.7.1: " + e.Message); }
      // The throttle check comes after the story tick so that the four-second wait applies to
      // companion arcs only.
      if (Time.time < s_next) return;
      // The next time is set before the arc tick runs, so if that tick throws, it still waits a
      // full four seconds before trying again rather than failing on every call.
      s_next = Time.time + 4f;
      // Each arc tick walks every companion the player owns and moves its stored state forward
      // where conditions are met: from "since" to "asked", from "asked" to "choice" at a matching
      // place, and from "chose" to resolved and Loyal.
      try { FefCompanionArc.Tick(p); }
      catch (Exception e) { Jotunn.Logger.LogWarning("fef arc: " + e.Message); }
    }

    /// <summary>
    /// Each Add call returns a command object whose Local delegate is assigned here, and the
    /// delegates read Player.m_localPlayer when the command is typed, not when it is registered.
    /// All five commands only report text and change no state.
    /// </summary>
    public static void Commands()
    {
      // Prints one line per owned companion: Loyal, the reason it asked for, the pending choice,
      // the choice made, or days together out of FefCompanionArc.Days.
      FefAdmin.Add("companion story", "Your companions' stories: days together, what they've asked of you, who is Loyal.", false).Local =
        a => FefAdmin.Out(FefCompanionArc.Text(Player.m_localPlayer));
      // FefAdmin.With adds a free-text argument that suggests help, race, fight or ally, and the
      // whole argument array is handed to FefRival.Do, which chooses the action and builds the
      // reply.
      FefAdmin.With(FefAdmin.Add("rival", "The campaign's rival party: who they are, your standing and the score; when they're here first: fef rival help, race, fight or ally.", false),
        FefArg.Text, "help|race|fight|ally", false).Local =
        a => FefAdmin.Out(FefRival.Do(Player.m_localPlayer, a));
      // Prints the WhatsNew text exactly as written above.
      FefAdmin.Add("new", "What the latest versions add, and the commands to try it.", false).Local =
        a => FefAdmin.Out(WhatsNew);
      // Prints whatever FefSeason.Text returns for the current season.
      FefAdmin.Add("season", "The season, and what it means for the roads.", false).Local =
        a => FefAdmin.Out(FefSeason.Text());
      // Prints the list of the fallen in numeric order, or "No one has fallen", followed by a note
      // when the Graves setting has been bound and is off.
      FefAdmin.Add("campaign graves", "The list of the fallen ([3 Realm Forge] Graves).", false).Local =
        a => FefAdmin.Out(FefGraves.Text());
    }
  }
}
