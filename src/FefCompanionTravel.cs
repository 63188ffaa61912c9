using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace;

#region M2.29 — companions who follow travel with you
/// <summary>
/// When the local player teleports, the hirelings who were following him closely
/// enough are remembered, and once the arrival has settled (and he has the ground
/// under his feet) they are set beside him.
/// </summary>
public static class FefCompanionTravel
{
    static readonly List<ZDOID> s_ids = new();
    static float s_at;
    /// <summary>Times a companion was carried to a new place since the game loaded.</summary>
    public static int Moved;

    /// <summary>Records the following hirelings within 80 m and settles them a
    /// couple of seconds later, not inside the teleport itself.</summary>
    public static int Queue(Player p)
    {
        // Only the latest teleport's companions are kept; a second Queue before Tick drops the
        // first list.
        s_ids.Clear();
        foreach (var f in FefHire.Mine(p))
        {
            // Brawlers, waiting ones and those set to stay are left behind.
            if (f == null || f.IsBrawler || f.Waiting || f.Settings.Stay) continue;
            if (Vector3.Distance(f.transform.position, p.transform.position) > 80f) continue;
            if (f.Id != ZDOID.None) s_ids.Add(f.Id);
        }
        // Settling is deferred 2 s so the companions are moved after the arrival, not while the
        // teleport is still running.
        s_at = Time.time + 2.0f;
        return s_ids.Count;
    }

    /// <summary>Waits out the teleport and a player still falling, then lines the
    /// companions up beside him — the loaded instance first, the persistent object
    /// for one who is not loaded around here.</summary>
    public static void Tick()
    {
        if (s_ids.Count == 0 || Time.time < s_at) return;
        var p = Player.m_localPlayer;
        if (p == null) { s_ids.Clear(); return; }
        // Still teleporting or in the intro pushes the settle time 0.5 s on rather than dropping
        // the queue.
        if (p.IsTeleporting() || p.InIntro()) { s_at = Time.time + 0.5f; return; }
        // For up to 1.5 s past the settle time the player must be on the ground; after that the
        // companions are placed even if he is still in the air.
        if (Time.time - s_at < 1.5f && !p.IsOnGround()) return; // landing, not arrived
        int i = 0;
        foreach (var id in s_ids)
        {
            // Placed 2 m behind the player, 1.5 m apart sideways, starting one step to the left (i
            // = 0 gives -1.5 m), and lifted 0.3 m so they do not spawn inside the ground.
            Vector3 spot = p.transform.position - p.transform.forward * 2f
                + p.transform.right * ((i - 1) * 1.5f) + Vector3.up * 0.3f;
            var go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
            var f = go != null ? go.GetComponent<FefHireling>() : null;
            if (f != null) f.TeleportTo(spot);
            else
            {
                var z = ZDOMan.instance?.GetZDO(id);
                // An id with no persistent object is skipped without taking a place in the line.
                if (z == null) continue;
                // A companion with no loaded instance is moved through its persistent object; this
                // session takes ownership first so the new position is the one kept.
                z.SetOwner(ZDOMan.GetSessionID());
                z.SetPosition(spot);
            }
            i++; Moved++;
        }
        s_ids.Clear();
    }
}
#endregion

#region M2.27 — fast travel, priced
/// <summary>
/// Passage between places one has already found. A keeper's quest pays the way;
/// otherwise the fare is the configured cost times the realm's level, and a portal
/// has its own configured cost.
/// </summary>
public static class FefRealmTravel
{
    /// <summary>The fare to a realm: free where a quest pays, the portal cost for a
    /// portal, otherwise the per-level cost (at least 10).</summary>
    public static int Cost(string realm, bool portal = false)
    {
        var p = Player.m_localPlayer;
        // A quest that pays the way makes any trip free, portal or not.
        if (p != null && FefQuestTravel.FreeFor(realm, p) != null) return 0;
        if (portal) return Mathf.Max(0, FefV137.PortalCost != null ? FefV137.PortalCost.Value : 0);
        var rec = FefRealm.Records.FirstOrDefault(r => r.Key == realm);
        int a = FefRealmPlus.FastTravelCost != null ? FefRealmPlus.FastTravelCost.Value : 5;
        // Per-level cost defaults to 5; an unknown realm counts as level 1; the fare is never
        // below 10. At cost 5, a level 4 realm is 20 and a level 1 realm is 10.
        return Mathf.Max(10, a * (rec != null ? rec.Level : 1));
    }

    /// <summary>Pay and go. The cost is taken from the character's carried coins.</summary>
    public static string Go(string realm, bool portal = false)
    {
        var p = Player.m_localPlayer;
        if (p == null) return "fef: no character loaded.";
        if (realm == null) return "No built realm by that name (fef realm list).";
        // Only an explicit false turns travel off; an absent setting leaves it on. Portals ignore
        // the setting.
        if (FefRealmPlus.FastTravel?.Value == false && !portal)
            return "Fast travel is off on this world.";
        var quest = FefQuestTravel.FreeFor(realm, p);
        // A paid trip must start from inside a realm place; a portal can be used from anywhere.
        if (!portal && FefRealm.InstanceAt(p.transform.position) == null)
            return "Find an inn or tavern in a Realm Forge place first.";
        // It must be found first; a quest's destination or a portal to a place
        // known on the world map will do as well.
        if (quest == null && !FefRealmPlus.Discovered(realm))
        {
            // A portal also reaches a place not yet discovered here if the world map already knows
            // it.
            if (!portal || !FefWorldMap.Known(FefRealm.Records.FirstOrDefault(r => r.Key == realm)))
                return "You haven't found " + FefRealmPlus.RealmName(realm) + " yet.";
        }
        if (FefCombat.Active && FefCombat.InFight(p.transform.position))
            return "Not in the middle of a fight!";
        var here = FefRealm.InstanceAt(p.transform.position);
        if (here != null && here.Key == realm) return "You're already in " + FefRealmPlus.RealmName(realm) + ".";
        int gold = Cost(realm, portal);
        if (gold > 0 && FenringTalk.CountCoins(p) < gold)
            return "Passage to " + FefRealmPlus.RealmName(realm) + " costs " + gold + " coins.";
        // Coins are taken before the move, and are not returned if GoTo does not arrive.
        if (gold > 0) FenringTalk.SpendCoins(p, gold);
        if (!portal)
            try { FefDoom.OnJourney(FefRealm.InstanceAt(p.transform.position)?.Key, realm); } catch { }
        string arrival = FefRealm.GoTo(p, realm);
        // M2.29-A: the journey between, for a paid trip that did arrive.
        string jd = null;
        // The journey is only for a paid non-portal trip whose arrival text reports the player was
        // sent.
        if (!portal && quest == null && arrival != null && arrival.StartsWith("sent to"))
            try { jd = FefJourney.Travel(p, realm, false); }
            catch (System.Exception ex) { Jotunn.Logger.LogWarning("fef journey: " + ex.Message); }
        return (quest != null ? "The keeper pays your way (" + quest.Title + "): "
              : portal ? (gold > 0 ? "You pay " + gold + " coins and step through the portal: " : "You step through the portal: ")
              : "You pay " + gold + " coins: ")
              + arrival + (jd != null ? "\n" + jd : "");
    }

    /// <summary>Destinations for the World Map window.</summary>
    public static string Pane(string here, Player p)
    {
        string msg = null;
        var found = FefRealm.Records.Where(r => r.Key != here && FefRealmPlus.Discovered(r.Key)).ToList();
        if (found.Count == 0)
            GUILayout.Label(FefLoc.L("\"Where to? You'll have to find somewhere first - I only sell passage to places you know.\""), FefImgui.Small);
        foreach (var r in found)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(FefLoc.L(r.Name + "  (level " + r.Level + ")"), FefImgui.Body, GUILayout.Width(380));
            int c = Cost(r.Key);
            // The cost shown is worked out each frame, so it can differ from what Go charges if a
            // quest changes in between.
            if (GUILayout.Button(FefLoc.L(c <= 0 ? "Go (free)" : "Go (" + c + ")"), FefImgui.Button)) msg = Go(r.Key);
            GUILayout.EndHorizontal();
        }
        return msg;
    }
}
#endregion

#region M2.27 — shops
/// <summary>
/// Merchants who stock level-appropriate gear and buy back your own. Prices rise
/// with the tier and fall with Charisma; a realm that has been cleared gives the
/// heroes who saved it a discount. Stock is drawn deterministically per keeper and
/// day from the game's own item database by tier (the prefab names below are the
/// Valheim world's), so a missing item loses a line, not the shop.
/// </summary>
public static class FefShop
{
    public class Ware { public string Prefab; public int Tier; public int Price; public string Kind; public bool Ammo; public int Qty = 1; }
    /// <summary>
    /// Items by tier, each tagged with its kind: w weapon, a ammo, s shield, r armour,
    /// p potion, m material, t tool.
    /// </summary>
    static readonly string[][] ByTier = new[] {
      new[]{  "w:AxeFlint", "w:SpearFlint", "w:Bow", "w:KnifeFlint", "a:ArrowFlint", "a:ArrowWood",
              "s:ShieldWood", "r:ArmorLeatherChest", "r:ArmorLeatherLegs", "r:HelmetLeather",
              "p:MeadHealthMinor", "p:MeadStaminaMinor", "t:Torch" },
      new[]{  "w:SwordBronze", "w:AxeBronze", "w:MaceBronze", "w:AtgeirBronze", "w:BowFineWood",
              "a:ArrowBronze", "s:ShieldBronzeBuckler", "r:ArmorBronzeChest", "r:ArmorBronzeLegs",
              "r:HelmetBronze", "r:ArmorTrollLeatherChest", "p:MeadPoisonResist", "m:Bronze" },
      new[]{  "w:SwordIron", "w:AxeIron", "w:MaceIron", "w:Battleaxe", "w:SledgeIron",
              "a:ArrowIron", "s:ShieldBanded", "r:ArmorIronChest", "r:ArmorIronLegs", "r:HelmetIron",
              "p:MeadHealthMedium", "p:MeadStaminaMedium", "m:Iron" },
      new[]{  "w:SwordSilver", "w:SpearWolfFang", "w:KnifeSilver", "w:BowDraugrFang",
              "a:ArrowObsidian", "a:ArrowFrost", "s:ShieldSilver", "r:ArmorWolfChest",
              "r:ArmorWolfLegs", "r:HelmetDrake", "p:MeadFrostResist", "m:Silver" },
      new[]{  "w:SwordBlackmetal", "w:AxeBlackMetal", "w:AtgeirBlackmetal", "w:MaceNeedle",
              "w:KnifeBlackMetal", "a:ArrowNeedle", "s:ShieldBlackmetal", "r:ArmorPaddedCuirass",
              "r:ArmorPaddedGreaves", "r:HelmetPadded", "p:MeadHealthMajor", "m:BlackMetal" },
      new[]{  "w:SwordMistwalker", "w:CrossbowArbalest", "w:THSwordKrom", "a:BoltCarapace",
              "a:ArrowCarapace", "s:ShieldCarapace", "r:ArmorCarapaceChest", "r:ArmorCarapaceLegs",
              "r:HelmetCarapace", "p:MeadEitrMinor", "m:Eitr" },
    };
    static readonly Dictionary<int, List<Ware>> s_pool = new();

    /// <summary>Every ware up to the given tier (1..6) that the item database knows,
    /// priced by kind and tier. Cached once the database is loaded.</summary>
    public static List<Ware> Pool(int tier)
    {
        tier = Mathf.Clamp(tier, 1, 6);
        List<Ware> cached;
        // An empty cached entry is treated as missing, so a pool built while no item prefabs were
        // found is rebuilt later.
        if (s_pool.TryGetValue(tier, out cached) && cached.Count > 0) return cached;
        cached = new List<Ware>();
        // M2.27-H: the tier sells every step up to it, with the step moving the price.
        for (int t = 1; t <= tier; t++)
            foreach (var s in ByTier[t - 1])
            {
                string kind = s.Substring(0, 1), pf = s.Substring(2);
                if (ObjectDB.instance == null || ObjectDB.instance.GetItemPrefab(pf) == null) continue;
                // Tier t scales prices by t^1.5: tier 1 ×1, tier 2 ×2.83, tier 3 ×5.2, so a tier 3
                // weapon costs round(45 × 5.196) = 234.
                float amp = Mathf.Pow(t, 1.5f);
                var w = new Ware { Prefab = pf, Tier = t, Kind = kind };
                switch (kind)
                {
                    case "w": w.Price = Mathf.RoundToInt(45 * amp); break;
                    case "s": w.Price = Mathf.RoundToInt(35 * amp); break;
                    case "r": w.Price = Mathf.RoundToInt(40 * amp); break;
                    case "a": w.Price = Mathf.RoundToInt(10 * amp); w.Qty = 20; w.Ammo = true; break;
                    case "p": w.Price = Mathf.RoundToInt(12 * amp); w.Qty = 3; break;
                    case "m": w.Price = Mathf.RoundToInt(8 * amp); w.Qty = 5; break;
                    default: w.Price = 3; w.Qty = 5; break;
                }
                cached.Add(w);
            }
        // The list is cached only when the item database exists; before that an empty list is
        // returned and rebuilt next call, so an early call does not leave an empty shop for the
        // session.
        if (ObjectDB.instance != null) s_pool[tier] = cached;
        return cached;
    }

    public static bool Trades(FefRealmNpc npc)
    {
        return npc != null && npc.Npc != null && FefRealmPlus.Shops?.Value == true && (Sells(npc.Npc.Role) || (npc.Keeper && npc.Realm != null && npc.Realm.Tavern != null));
    }

    public static bool Sells(string role)
    {
        role = (role ?? "").ToLowerInvariant();
        return Smith.Contains(role) || Bows.Contains(role) || Herbs.Contains(role) || General.Contains(role);
    }

    /// <summary>The keeper's shelf for the day: smiths stock weapons, shields, armour
    /// and metal; bowyers ammunition and bows, crossbows and spears; herbalists meads
    /// and torches; everyone else the whole pool. Wares near the tier come first, the
    /// rest in a shuffle seeded by realm, keeper and day, and 8 are kept.</summary>
    public static List<Ware> Stock(FefRealmNpc npc, int tier)
    {
        string role = (npc.Npc.Role ?? "").ToLowerInvariant();
        var pool = Pool(tier).Where(w =>
            Smith.Contains(role)
                ? (w.Kind == "w" || w.Kind == "s" || w.Kind == "r" || w.Kind == "m")
            : Bows.Contains(role)
                ? (w.Kind == "a" || (w.Kind == "w" && (w.Prefab.Contains("Bow") || w.Prefab.Contains("Crossbow") || w.Prefab.Contains("Spear"))))
            : Herbs.Contains(role)
                ? (w.Kind == "p" || w.Kind == "t")
                : true).ToList();
        // The seed mixes realm seed, keeper index and day, so the same keeper shows the same shelf
        // all day and a new one the next day. GetStableHashCode keeps it the same across runs,
        // where string.GetHashCode need not be.
        int seed = (npc.Realm.Seed + "/" + npc.Index + "/" + FefRealmPlus.Day).GetStableHashCode();
        var rng = new System.Random(seed);
        // Wares at the tier or one below sort ahead of older ones; the random key only orders
        // within each group. Taking 8 then fills the shelf with current gear first.
        return pool.OrderByDescending(w => w.Tier >= tier - 1 ? 1 : 0)
                   .ThenBy(w => rng.Next()).Take(8).ToList();
    }

    /// <summary>Charisma is the till: 5% per modifier, capped at 75 / 125.</summary>
    public static int PriceFor(Player p, int basePrice, bool selling, string realm = null)
    {
        int cha = FifthEd.Mod(p, Abil.CHA);
        // Each modifier point moves the price 5%, clamped so a modifier beyond ±5 changes nothing
        // more: +5 or higher gives 0.75, -5 or lower gives 1.25.
        float mul = Mathf.Clamp(1f - 0.05f * cha, 0.75f, 1.25f);
        if (HeroDiscount(realm)) mul *= 0.9f;
        // Selling divides by the multiplier and buying multiplies, so a good Charisma raises what
        // the keeper pays and lowers what he asks. With CHA +2 the multiplier is 0.9: a 100 base
        // sells for 90 and buys for 111. The hero discount only lowers the multiplier further,
        // which also lifts sell prices. Never below 1.
        return Mathf.Max(1, Mathf.RoundToInt(selling ? basePrice / mul : basePrice * mul));
    }

    public static bool IsCoins(ItemDrop.ItemData it)
    {
        return it != null && (FenringTalk.IsCoinStack(it) || it.m_shared.m_name == "$item_coins");
    }

    public class SellOffer { public string Name; public int Count; public int Each; public List<ItemDrop.ItemData> Items = new(); public int Total => Each * Count; }

    /// <summary>What this keeper will take off your hands: every unequipped item
    /// with a known value (the item's own, or its shop price back at 40 % and a
    /// little more for quality), grouped by name and quality.</summary>
    public static List<SellOffer> SellOffers(Player p, string realm = null)
    {
        var offers = new List<SellOffer>();
        var inv = p != null ? p.GetInventory() : null;
        if (inv == null) return offers;
        var byName = new Dictionary<string, SellOffer>();
        foreach (var it in inv.GetAllItems())
        {
            if (it == null || it.m_shared == null || IsCoins(it) || p.IsItemEquiped(it)) continue;
            int value = it.m_shared.m_value;
            if (value <= 0
                && it.m_dropPrefab != null
                && BuyBack().TryGetValue(it.m_dropPrefab.name, out var w))
                value = Mathf.Max(1, Mathf.RoundToInt(0.4f * w.Price / Mathf.Max(1, w.Qty) * (1f + 0.5f * Mathf.Max(0, it.m_quality - 1))));
            if (value <= 0) continue;
            string key = it.m_shared.m_name + "/" + it.m_quality;
            if (!byName.TryGetValue(key, out var o))
            {
                string nm = Localization.instance != null ? Localization.instance.Localize(it.m_shared.m_name) : it.m_shared.m_name;
                if (it.m_quality > 1) nm += " (" + it.m_quality + ")";
                byName[key] = o = new SellOffer { Name = nm, Each = PriceFor(p, value, true, realm) };
                offers.Add(o);
            }
            o.Items.Add(it);
            o.Count += it.m_stack;
        }
        return offers;
    }

    static Dictionary<string, Ware> s_buyBack;
    static Dictionary<string, Ware> BuyBack()
    {
        // Same rule as the pool cache: an empty map is never kept, and it is stored only once the
        // item database is loaded. The first ware per prefab wins, which is the lowest tier since
        // Pool adds tiers in rising order.
        if (s_buyBack != null && s_buyBack.Count > 0) return s_buyBack;
        var d = new Dictionary<string, Ware>();
        foreach (var w in Pool(6)) if (!d.ContainsKey(w.Prefab)) d[w.Prefab] = w;
        if (ObjectDB.instance != null) s_buyBack = d;
        return d;
    }

    /// <summary>M2.27-H: the heroes who cleared a realm shop a touch cheaper there.</summary>
    public static bool HeroDiscount(string realm)
    {
        return !string.IsNullOrEmpty(realm) && FefRealmPlus.Has(realm, "cleared");
    }

    /// <summary>Window body: the keeper's stock to buy, then your kit to sell.</summary>
    public static string Pane(FefRealmNpc npc, string realm, Player p)
    {
        string msg = null;
        int tier = 0;
        var rec = FefRealm.Records.FirstOrDefault(r => r.Key == realm);

        // A realm with no record is priced as level 3.
        tier = FefRealmPlus.TierOf(rec?.Level ?? 3);

        GUILayout.Label(FefLoc.L("Coins: " + FenringTalk.CountCoins(p) + "   (prices by your Charisma" + (HeroDiscount(realm) ? ", and 10% off for the heroes who saved this place" : "") + ")"), FefImgui.Small);

        foreach (var w in Stock(npc, tier))
        {
            int price = PriceFor(p, w.Price, false, realm);
            GUILayout.BeginHorizontal();
            GUILayout.Label(FefLoc.L(FefRealmPlus.ItemName(w.Prefab) + (w.Qty > 1 ? " x" + w.Qty : "")), FefImgui.Body, GUILayout.Width(330));
            if (GUILayout.Button(FefLoc.L("Buy (" + price + ")"), FefImgui.Button))
            {
                if (FenringTalk.CountCoins(p) < price) msg = "\"That's " + price + " coins. Come back when you have them.\"";
                else
                {
                    FenringTalk.SpendCoins(p, price);
                    FefRealmPlus.GiveItem(p, w.Prefab, w.Qty);
                    msg = "\"A fine choice.\" (" + FefRealmPlus.ItemName(w.Prefab) + " for " + price + " coins)";
                }
            }
            GUILayout.EndHorizontal();
        }

        var offers = SellOffers(p, realm);
        if (offers.Count > 0) GUILayout.Label(FefLoc.L("They buy:"), FefImgui.Small);
        foreach (var o in offers)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(FefLoc.L(o.Name + " x" + o.Count), FefImgui.Body, GUILayout.Width(330));
            if (GUILayout.Button(FefLoc.L("Sell all (" + o.Total + ")"), FefImgui.Button))
            {
                int gold = 0;
                foreach (var it in o.Items)
                    if (p.GetInventory().ContainsItem(it))
                    {
                        // Paid at the price fixed when the offer was built, times the actual stack
                        // still held, so the payout may differ from the Total shown on the button.
                        gold += o.Each * it.m_stack;
                        p.GetInventory().RemoveItem(it);
                    }
                if (gold > 0) FefGames.GiveCoins(p, gold);
                msg = "\"Pleasure doing business.\" (" + gold + " coins)";
            }
            GUILayout.EndHorizontal();
        }
        return msg;
    }

    static readonly string[] Smith = { "smith", "master smith", "runesmith", "ore trader", "quartermaster", "armourer", "blacksmith", "smelter", "assayer", "master-at-arms", "miner", "prospector", "foreman" };
    /// <summary>M2.29-G: the bow keepers, who also stock the arrows (and a spear where
    /// the pool has one).</summary>
    static readonly string[] Bows = { "fletcher", "hunter", "trapper", "old hunter", "archer captain", "tracker", "poacher", "master of the hunt", "bounty hunter", "woodcutter", "scout" };
    static readonly string[] Herbs = { "herbalist", "healer", "bog witch", "druid", "alewife", "brewer", "brewmaster", "mead-wife", "camp healer", "völva", "midwife", "beekeeper", "vintner", "sommelier", "shaman", "hermit", "cook", "gnome cook", "rival brewer", "monk", "lay brother", "hosteller monk" };
    /// <summary>M2.29-G: the general traders, who sell from the whole pool.</summary>
    static readonly string[] General = { "merchant", "trader", "shopkeeper", "pedlar", "black marketeer", "fence", "relic seller", "caravan master", "smuggler", "moneylender", "fishmonger", "fishwife", "tanner", "cooper", "miller", "farmer", "shipwright", "boat-builder", "rope-maker", "carter", "steward", "harbour master", "scavenger", "treasure hunter", "relic forger", "settler", "salamander-tamer", "scribe", "inkmaker", "librarian", "innkeeper" };
}
#endregion
