using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace FairyRace
{
  /// <summary>A compact readout of who is with you: name, health, stamina, Eitr, level and class, armour
  /// class, conditions, exhaustion and whether each has Inspiration, plus small cards for your own
  /// companions and summons.
  /// <para>A remote player's stats are read from the synced vars their own game keeps on their object
  /// (<see cref="Mirror"/>). On by default (<see cref="Enabled"/>); it can be turned off in the cfg or on
  /// the window's settings panel (<see cref="FefPartyWindowSettings"/>).</para></summary>
  public static class FefPartyWindow
  {
    public class Card
    {
      public string Name, LevelClass;
      public float   Hp, Dist;
      public int     Exh, Downed;
      public bool    Insp, Self;
      public bool    NoStamina;
      public bool    Summon;            public Character Who;              public string Key;
      public string  Conds   = "";
      /// <summary>
      /// -1 marks a stat that isn't known; HpMax starts at 1 so a health fraction never divides by
      /// zero.
      /// </summary>
      public float   HpMax   = 1f, Sta = -1f, StaMax = -1f, Eitr = -1f, EitrMax = -1f;
      public int     Ac      = -1;
    }

    public const string Section = "1 Party frames";
    public static readonly string[] Details = { "Standard", "Compact", "Full", "Custom" };
    public static readonly string[] Positions = { "Left", "Right", "Top left", "Top right" };
    public static readonly string[] Sources = { "Party", "Everyone nearby" };
    public static ConfigEntry<bool>           Enabled;
    public static ConfigEntry<bool>           ShowSelf;
    public static ConfigEntry<bool>           HideInInventory;
    public static ConfigEntry<bool>           Portraits;
    public static ConfigEntry<string>         Show;
    public static ConfigEntry<string>         Detail;
    public static ConfigEntry<string>         Position;
    public static ConfigEntry<bool>           Health, Stamina, Eitr, LevelClass, ArmorClass,
                                              Conditions, Distance, Inspiration;
    public static ConfigEntry<float>          Scale;
    public static ConfigEntry<int>            MaxShown;
    public static ConfigEntry<int>            SummonBars;
    public static ConfigEntry<float>          MaxDistance;
    public static ConfigEntry<KeyboardShortcut> ToggleKey;
    public static readonly int KSta = "fef_pf_sta".GetStableHashCode();
    public static readonly int KStaMax = "fef_pf_stamax".GetStableHashCode();
    public static readonly int KEitr = "fef_pf_eitr".GetStableHashCode();
    public static readonly int KEitrMax = "fef_pf_eitrmax".GetStableHashCode();
    public static readonly int KAc = "fef_pf_ac".GetStableHashCode();
    public static readonly int KExh = "fef_pf_exh".GetStableHashCode();
    public static readonly int KCond = "fef_pf_cond".GetStableHashCode();

    public static void Init(ConfigFile cfg)
    {
      Enabled         = cfg.Bind(Section, "Enabled", true, "Show the party window (also toggled with the TogglePartyWindow key).");
      Show     = cfg.Bind(Section, "Show", "Party",     new ConfigDescription("Whose cards to show: your party, or every player near you.", new FefChoice(Sources)));
      Detail   = cfg.Bind(Section, "Detail", "Standard",
                          new ConfigDescription("How much each card shows. Compact = name and health. Standard = + stamina, Eitr, level and class. Full = + armor class, conditions, exhaustion, Inspiration and distance. Custom = the Custom toggles.",
                                                new FefChoice(Details)));
      Health           = cfg.Bind(Section, "CustomHealth",      true,  "Custom detail: health bar.");
      Stamina          = cfg.Bind(Section, "CustomStamina",     true,  "Custom detail: stamina bar.");
      Eitr             = cfg.Bind(Section, "CustomEitr",        true,  "Custom detail: Eitr bar (only for players who have Eitr).");
      LevelClass       = cfg.Bind(Section, "CustomLevelClass",  true,  "Custom detail: level and class.");
      ArmorClass       = cfg.Bind(Section, "CustomArmorClass",  false, "Custom detail: armor class.");
      Conditions       = cfg.Bind(Section, "CustomConditions",  true,  "Custom detail: conditions (poisoned, prone...) and exhaustion.");
      Distance         = cfg.Bind(Section, "CustomDistance",    false, "Custom detail: how far away they are.");
      Inspiration      = cfg.Bind(Section, "CustomInspiration", true,  "Custom detail: whether they have Inspiration.");
      ShowSelf         = cfg.Bind(Section, "ShowSelf",          false, "Include your own card.");
      { // a saved Position without a saved Portraits entry is from before portraits; a "Left" there moves to "Top left"
        // The check runs before Portraits is bound, because binding would write that entry and
        // hide an older cfg.
        bool preChangelog = FefHotkeys.OnDisk(cfg, Section + ".Position") && !FefHotkeys.OnDisk(cfg, Section + ".Portraits");
        Position         = cfg.Bind(Section, "Position",          "Top left", new ConfigDescription("Where the window sits. Top left: the top-left corner (below the vanilla item bar while that still shows).", new FefChoice(Positions)));
        Portraits = cfg.Bind(Section, "Portraits", true, "Show a round portrait of each party member, companion and summon on the left of their card (their initial until one is taken).");
        // Only an old saved "Left" moves; a "Left" chosen after portraits existed stays as it is.
        if (preChangelog && Position.Value == "Left") Position.Value = "Top left";
      }
      Scale            = cfg.Bind(Section, "Scale",             1f,    new ConfigDescription("Size of the cards.", new AcceptableValueRange<float>(0.6f, 1.8f)));
      MaxShown         = cfg.Bind(Section, "MaxShown",          8,     new ConfigDescription("Most cards shown (closest first).", new AcceptableValueRange<int>(1, 10)));
      HideInInventory  = cfg.Bind(Section, "HideInInventory",   true,  "Hide the window while the inventory or map is open.");
      SummonBars       = cfg.Bind(Section, "SummonBars",        6,     new ConfigDescription("How many of your own summons (conjured creatures, companions, undead servants, a defender...) get a small health bar under the cards, closest first. 0 = none.", new AcceptableValueRange<int>(0, 16)));
      MaxDistance      = cfg.Bind(Section, "MaxDistance",       0f,    new ConfigDescription("How far away party members still get a card, in metres. 0 = automatic: three times the distance the game keeps other players loaded (about 480 m with default settings). Farther members are sent by their own game once a second.", new AcceptableValueRange<float>(0f, 5000f)));
      ToggleKey        = FefHotkeys.Bind(cfg, "TogglePartyWindow", new KeyboardShortcut(KeyCode.F8), "Show or hide the party window. Shift + this key opens its settings.");
    }

    /// <summary>Whether an item is shown for the current <see cref="Detail"/> value: <paramref name="compact"/>,
    /// <paramref name="standard"/> or <paramref name="full"/> for those presets, and the
    /// <paramref name="custom"/> toggle for "Custom".</summary>
    static bool Pick(bool compact, bool standard, bool full, ConfigEntry<bool> custom)
    {
      // An unbound Detail acts as "Standard".
      switch (Detail?.Value ?? "Standard")
      {
        case "Compact": return compact;
        case "Full":    return full;
        // An unbound Custom toggle counts as off.
        case "Custom":  return custom != null && custom.Value;
        default:        return standard;                      // "Standard", or a Detail value this build doesn't know
      }
    }
    public static bool ShowHealth       => Pick(compact: true,  standard: true,  full: true, Health);
    public static bool ShowStamina      => Pick(compact: false, standard: true,  full: true, Stamina);
    public static bool ShowEitr         => Pick(compact: false, standard: true,  full: true, Eitr);
    public static bool ShowLevelClass   => Pick(compact: false, standard: true,  full: true, LevelClass);
    public static bool ShowArmorClass   => Pick(compact: false, standard: false, full: true, ArmorClass);
    public static bool ShowConditions   => Pick(compact: false, standard: false, full: true, Conditions);
    public static bool ShowDistance     => Pick(compact: false, standard: false, full: true, Distance);
    public static bool ShowInspiration  => Pick(compact: false, standard: false, full: true, Inspiration);

    /// <summary>Adds small health cards for your own non-hostile summons (<see cref="FefSummons.Mine"/>,
    /// closest first) - their health comes from the Character itself.</summary>
    public static void AddSummonCards(Player me, List<Card> cards)
    {
      // The same SummonBars cap (6 when unbound) limits summons and companions separately, so up
      // to twice that many small cards may appear.
      int cap = SummonBars != null ? SummonBars.Value : 6;
      // A cap of 0 turns off summon cards entirely.
      if (me == null || cards == null || cap <= 0) return;
      var summons = FefSummons.Mine(me)
        .Where(c => !FefSummons.IsHostile(c))
        .OrderBy(c => Vector3.Distance(c.transform.position, me.transform.position))
        .Take(cap);
      foreach (var c in summons.Concat(VanillaFollowers(me, cards).Take(cap)).ToList())
        cards.Add(new Card
        {
          Name = c.GetHoverName(), Summon = true,
          Hp = c.GetHealth(), HpMax = Mathf.Max(1f, c.GetMaxHealth()),
          Dist = Vector3.Distance(c.transform.position, me.transform.position), Who = c,
          Key = FefPartyPortraits.KeyOf(c),
        });
    }

    /// <summary>The game's own tamed followers of this player (a tamed wolf told to follow), closest
    /// first: not the mod's summons or hired companions, and none already on a card.</summary>
    public static List<Character> VanillaFollowers(Player me, List<Card> cards = null)
    {
      var res = new List<Character>();
      if (me == null) return res;
      var shown = new HashSet<Character>((cards ?? new List<Card>()).Where(c => c != null && c.Who != null).Select(c => c.Who));
      foreach (Character c in Character.GetAllCharacters())
      {
        if (c == null || c.IsPlayer() || c.IsDead() || !c.IsTamed() || shown.Contains(c)) continue;
        if (FefSummons.IsSummon(c) || c.GetComponent<FefHireling>() != null) continue;
        MonsterAI ai = c.GetComponent<MonsterAI>();
        if (ai != null && ai.GetFollowTarget() == me.gameObject) res.Add(c);
      }
      return res.OrderBy(c => Vector3.Distance(c.transform.position, me.transform.position)).ToList();
    }

    /// <summary>Adds cards for your own living companions (<see cref="FefHire"/> hires) that aren't
    /// already shown, closest first. Their health comes from the creature; downed ones are marked.</summary>
    public static void AddCompanionCards(Player me, List<Card> cards)
    {
      int cap = SummonBars != null ? SummonBars.Value : 6;
      if (me == null || cards == null || cap <= 0) return;
      // Characters already on a card are skipped, so a hire that is also a summon isn't shown
      // twice.
      var shown = new HashSet<Character>(cards.Where(c => c != null && c.Who != null).Select(c => c.Who));
      var hires = FefHire.Mine(me)
        .Where(h => h != null && h.Hum != null && !h.Hum.IsDead() && !shown.Contains(h.Hum))
        .OrderBy(h => Vector3.Distance(h.transform.position, me.transform.position))
        .Take(cap);
      foreach (var h in hires)
        cards.Add(new Card
        {
          Name = h.Name, Summon = true,
          Hp = h.Hum.GetHealth(), HpMax = Mathf.Max(1f, h.Hum.GetMaxHealth()), Downed = h.Downed ? 1 : 0,
          Dist = Vector3.Distance(h.transform.position, me.transform.position), Who = h.Hum,
          Key = FefPartyPortraits.KeyOf(h.Hum),
        });
    }

    /// <summary>Who is with you, from the game's own player list (Player.GetAllPlayers): your party by
    /// default, or everyone when "Show" is Everyone nearby; yourself only with <see cref="ShowSelf"/>.
    /// Closest first, at most <see cref="MaxShown"/>.</summary>
    public static List<Player> Members(Player me)
    {
      var list = new List<Player>();
      if (me == null) return list;
      bool everyone = Show != null && Show.Value == "Everyone nearby";
      string mine = FefParty.PartyOf(me);
      foreach (var o in Player.GetAllPlayers())
      {
        if (o == null) continue;
        // Your own entry skips the party test, so it appears only with ShowSelf and never twice.
        if (o == me) { if (ShowSelf != null && ShowSelf.Value) list.Add(o); continue; }
        // With no party of your own only "Everyone nearby" adds others, since a null party never
        // matches.
        if (everyone || (mine != null && FefParty.PartyOf(o) == mine)) list.Add(o);
      }
      // You sort first with -1 before anyone at distance 0, then the nearest; Take keeps at most
      // MaxShown, 8 when unbound.
      return list.OrderBy(o => o == me ? -1f : Vector3.Distance(o.transform.position, me.transform.position))
                 .Take(MaxShown != null ? MaxShown.Value : 8).ToList();
    }

    /// <summary>The conditions on a character as a readable list - every Cond value is checked, and
    /// each name comes from the enum's own name.</summary>
    static Cond[]    s_conds;
    static string[]  s_condNames;
    static readonly List<string> s_condScratch = new List<string>();
    public static string ConditionText(Character c)
    {
      // The enum values and names are built once on first use and reused, as is the scratch list.
      if (s_conds == null)
      {
        s_conds = (Cond[])Enum.GetValues(typeof(Cond));
        s_condNames = s_conds.Select(k => k.ToString()).ToArray();
      }
      s_condScratch.Clear();
      for (int i = 0; i < s_conds.Length; i++)
        if (FefCond.Has(c, s_conds[i])) s_condScratch.Add(s_condNames[i]);
      // No conditions gives the empty string, which Mirror stores and remote readers treat as
      // none.
      return s_condScratch.Count == 0 ? "" : string.Join(", ", s_condScratch);
    }
    // A player's level and class text, cached per (level, class) so it isn't
    // rebuilt for every card every frame.
    static readonly System.Collections.Generic.Dictionary<(int, string), string> s_levelClass
      = new System.Collections.Generic.Dictionary<(int, string), string>();

    static string LevelClassText(int level, string cls)
    {
      // A null class is keyed as empty, so null and "" share one entry.
      var key = (level, cls ?? "");
      if (!s_levelClass.TryGetValue(key, out var text))
      {
        // Past 256 entries the whole cache is dropped instead of growing without limit.
        if (s_levelClass.Count > 256) s_levelClass.Clear();
        // For example level 3 with class "Rogue" gives "Lv 3 Rogue", and an empty class gives "Lv
        // 3".
        s_levelClass[key] = text = "Lv " + level + (string.IsNullOrEmpty(cls) ? "" : " " + cls);
      }
      return text;
    }

    public static Card Read(Player o, Player me)
    {
      var c = new Card
      {
        Name   = o.GetPlayerName(),
        Self   = o == me,
        Who = o,
      };
      // Keyed by name, so the same player keeps one portrait whether loaded nearby or sent from
      // far away.
      c.Key = FefPartyPortraits.KeyOfPlayer(c.Name);
      c.Hp      = o.GetHealth();
      c.HpMax   = Mathf.Max(1f, o.GetMaxHealth());
      c.Downed  = FifthEdDowned.SharedState(o);
      string cls = PlayerClass.Get(o);
      c.LevelClass = LevelClassText(PlayerLevel.Level(o), cls);
      c.Insp    = FefDm.HasInspirationRemote(o);
      // With no local player the distance reads 0.
      c.Dist    = me != null ? Vector3.Distance(o.transform.position, me.transform.position) : 0;
      // Your own stats read straight off the local player; anyone else's off the synced vars
      // `Mirror` (below) keeps their own game set on their object for the window to read.
      if (o == me)
      {
        c.Sta    = o.GetStamina();      c.StaMax  = o.GetMaxStamina();
        c.Eitr   = o.GetEitr();         c.EitrMax = o.GetMaxEitr();
        c.Ac     = FefArmor.AC(o, null);
        c.Exh    = FefExhaustion.Level(o);
        c.Conds = ConditionText(o);
      }
      else
      {
        var z = o.GetComponent<ZNetView>();
        // A player object with no valid net view keeps the -1 "unknown" stats.
        var d = z != null && z.IsValid() ? z.GetZDO() : null;
        if (d != null)
        {
          // The -1 defaults mean "not sent", so a member whose game doesn't write these vars keeps
          // the Card's -1 values rather than showing zeros.
          c.Sta = d.GetFloat(KSta, -1f);      c.StaMax  = d.GetFloat(KStaMax, -1f);
          c.Eitr = d.GetFloat(KEitr, -1f);    c.EitrMax = d.GetFloat(KEitrMax, -1f);
          // Exhaustion defaults to 0 and conditions to empty, so a missing var reads as none
          // rather than unknown.
          c.Ac = d.GetInt(KAc, -1);           c.Exh = d.GetInt(KExh, 0);       c.Conds = d.GetString(KCond, "");
        }
      }
      return c;
    }

    /// <summary>The cards to draw: who <see cref="Members"/> gives, then - while <see cref="MaxShown"/>
    /// has room and you are in a party - far party members not already shown (<see cref="FefPartyFar"/>),
    /// closest first and within <see cref="FefPartyFar.Range"/>.</summary>
    public static List<Card> Cards(Player me)
    {
      var players = Members(me);
      var cards = players.Select(o => Read(o, me)).ToList();
      try
      {
        int cap = MaxShown != null ? MaxShown.Value : 8;
        if (me != null && cards.Count < cap && FefParty.PartyOf(me) != null)
        {
          float maxM = FefPartyFar.Range();
          // Names are matched case-insensitively, so a far copy of someone already loaded is
          // skipped even if the case differs.
          var have = new HashSet<string>(players.Select(o => o.GetPlayerName()),
                                         StringComparer.OrdinalIgnoreCase);
          foreach (var f in FefPartyFar.Fresh(FefParty.PartyOf(me)).OrderBy(f =>
                     Vector3.Distance(f.Pos, me.transform.position)))
          {
            // Far members only fill what MaxShown leaves after the loaded ones, so a cap of 8 with
            // 6 nearby adds at most 2.
            if (cards.Count >= cap) break;
            if (have.Contains(f.Card.Name)) continue;
            float dist = Vector3.Distance(f.Pos, me.transform.position);
            // Members past FefPartyFar.Range are dropped, but the loop keeps going since the list
            // is ordered by distance from Fresh's positions.
            if (dist > maxM) continue;
            var card = f.Card;
            card.Dist = dist;
            // Nobody the game has loaded for us - never "You", and given the same portrait key
            // a loaded member of that name uses.
            card.Self = false;
            card.Who = null;
            card.Key = FefPartyPortraits.KeyOfPlayer(card.Name);
            cards.Add(card);
          }
        }
      }
      catch { }
      return cards;
    }

    /// <summary>Keeps someone else's game able to show yours: your own stats (stamina, Eitr, armour class,
    /// exhaustion and condition text) written into synced vars their window reads - owner's writes only,
    /// and only when a value has changed.</summary>
    public static void Mirror(Player p)
    {
      var z = p != null ? p.GetComponent<ZNetView>() : null;
      // Only the owning game may write these vars; a remote copy returns here, so each player's
      // values come from their own game.
      if (z == null || !z.IsValid() || !z.IsOwner()) return;
      var d = z.GetZDO();
      // A float stat is rewritten only when it moves by half a point or more, so small regen ticks
      // don't resend the object every frame; the -999 default makes the first write always happen.
      void F(int k, float v) { if (Mathf.Abs(d.GetFloat(k, -999f) - v) >= 0.5f) d.Set(k, v); }
      // Unlike the float and string writes, ints are set with a false third argument.
      void I(int k, int v) { if (d.GetInt(k, -999) != v) d.Set(k, v, false); }
      // Null is stored as the empty string, so a null condition text and no conditions compare
      // equal and cause no write.
      void S(int k, string v) { if (d.GetString(k, "") != (v ?? "")) d.Set(k, v ?? ""); }
      F(KSta, p.GetStamina());      F(KStaMax, p.GetMaxStamina());
      F(KEitr, p.GetEitr());        F(KEitrMax, p.GetMaxEitr());
      I(KAc, FefArmor.AC(p, null)); I(KExh, FefExhaustion.Level(p));
      S(KCond, ConditionText(p));
    }

    /// <summary>Shows or hides the window by flipping <see cref="Enabled"/>, and tells the player.</summary>
    public static void Toggle()
    {
      if (Enabled == null) return;
      Enabled.Value = !Enabled.Value;
      // Nothing is shown when no local player exists, but the toggle still applies.
      Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft,
        FefLoc.L("Party window " + (Enabled.Value ? "on" : "off") + " (Shift+" + ToggleKey.Value.MainKey + " for its settings)."));
    }

    public static void Commands()
    {
      FefAdmin.Add("party window", "Open the party window settings (what each card shows, where, how big).")
        .Local = a => FefPartyWindowSettings.Open();
    }
  }
}
