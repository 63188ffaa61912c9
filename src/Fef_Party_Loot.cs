/*
 * Round-robin party loot and fast-travel journeys, plus their config and console commands. When a
 * kill is decided on the client that owns the creature, OnDeath picks the next party member in
 * turn and remembers the kill for 20 s. Each ItemDrop that wakes near a remembered kill is then
 * reserved by writing a name and an expiry into its ZDO, and every client reads those two keys to
 * block other players' pickups, add a hover tag and suspend auto-pickup until the expiry passes.
 * Travel eats a ration or adds exhaustion, then may roll a seeded road event settled by a Survival
 * check.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace;

/// <summary>You + your followers + your fairy = one party, with an optional loot rule.
/// FreeForAll (default, Valheim's own way); RoundRobin: kills near a party turn the drops
/// aside into an exclusive pile for one party member in turn, so co-op runs have a spotlight
/// round instead of whoever is closest.</summary>
public static class FefLoot
{
    const int MinRange = 40;   // metres from the party that still count as "theirs"
    /// <summary>
    /// Kills waiting for their drops to spawn; an entry is ignored after its Until time and is only
    /// pruned when the next kill is added.
    /// </summary>
    static readonly List<Pending> s_pending = new();
    /// <summary>
    /// Each held drop's own m_autoPickup value, kept so Tick can put it back once the reservation
    /// ends.
    /// </summary>
    static readonly Dictionary<ItemDrop, bool> s_autoWas = new();
    /// <summary>
    /// The count keeps growing and is never wrapped; the modulo is taken when a member is picked,
    /// so the party size can change between kills.
    /// </summary>
    internal static readonly Dictionary<string, int> s_turn = new();   // party -> next index
    /// <summary>
    /// Drops whose reservation this client watches in Tick, including ones reserved by someone
    /// else.
    /// </summary>
    static readonly HashSet<ItemDrop> s_held = new();
    public static ConfigEntry<FefLootMode> Rule;
    public static ConfigEntry<int> ReserveSeconds;
    public static int Reserved;                 // test metric

    public static void Init(ConfigFile cfg)
    {
        Rule = cfg.Bind("3 Companions", "LootRule", FefLootMode.FreeForAll, FairyRacePlugin.AdminOnly("FreeForAll: anyone grabs anything. RoundRobin: what a creature drops near a party is set aside for one party member in turn."));
        ReserveSeconds = cfg.Bind("3 Companions", "LootReserveSeconds", 60, FairyRacePlugin.AdminOnly("RoundRobin: how long a drop stays set aside (seconds)."));
    }

    static bool On => Rule != null && Rule.Value == FefLootMode.RoundRobin;
    /// <summary>
    /// Uses ZNet's network time when there is one, so every client compares the ZDO expiry against
    /// the same clock; otherwise it falls back to local Time.time.
    /// </summary>
    static double Now => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;

    /// <summary>A creature that belongs to no one just died near some of your party: who?</summary>
    public static string OnDeath(Character c)
    {
        // Player bodies, tamed creatures and hirelings drop loot normally.
        if (!On || c == null || c is Player || c.IsTamed() || c.GetComponent<FefHireling>() != null) return null;
        var me0 = Player.m_localPlayer;
        if (me0 == null) return null;
        string party = FefParty.PartyOf(me0);
        if (party == null) return null;       // alone: FFA is moot, leave it be
        // Only living members of the killer's party closer than 40 m to the body count, sorted by
        // name with ordinal comparison, so the order does not depend on the order GetAllPlayers
        // returns.
        var members = Player.GetAllPlayers()
            .Where(o => o != null && !o.IsDead() && FefParty.PartyOf(o) == party &&
                        Vector3.Distance(o.transform.position, c.transform.position) < MinRange)
            .Select(o => o.GetPlayerName()).OrderBy(n => n, System.StringComparer.Ordinal).ToList();
        // FefLootTest.Force lets a lone member receive a reservation; the next check still refuses
        // an empty list.
        if (members.Count < 2 && !FefLootTest.Force) return null;   // a party of one
        if (members.Count == 0) return null;
        // Example: with a stored count of 5 and members [A, B], 5 % 2 = 1 picks B, and 6 is stored
        // and sent to the others.
        s_turn.TryGetValue(party, out int t);
        string who = members[t % members.Count];
        s_turn[party] = t + 1;
        FefLootTurnNet.Send(party, t + 1);
        s_pending.RemoveAll(x => Time.time > x.Until);
        // Body lets a drop match the corpse even if it has moved; Pos stays at the death spot.
        s_pending.Add(new Pending { Pos = c.transform.position, Until = Time.time + 20f, For = who, Body = c });
        Last = c.GetHoverName() + "'s drops go to " + who + " (round robin).";
        return who;
    }

    class Pending
    {
        public Vector3 Pos;
        public float Until;
        public string For;
        public Character Body;
    }

    /// <summary>A drop just appeared: reserve it if it sits on a recent kill of someone else's.</summary>
    public static void OnDrop(ItemDrop d)
    {
        // Only the owner of the drop's ZNetView writes the reservation, so the ZDO has one writer.
        if (!On || d == null || s_pending.Count == 0) return;
        var nv = d.GetComponent<ZNetView>();
        if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
        if (nv.GetZDO().GetString(ZFor, "") != "") return;   // already somebody's
        Pending best = null;
        // Only a kill within 8 m can claim the drop, and the nearest one wins; a drop 3 m from
        // kill A and 6 m from kill B goes to A's member.
        float bd = 8f;
        foreach (var x in s_pending)
        {
            if (Time.time > x.Until) continue;
            Vector3 p = x.Body != null ? x.Body.transform.position : x.Pos;
            // Takes the shorter of the distances to the body's current position and to the
            // recorded death spot.
            float dist = Mathf.Min(Vector3.Distance(d.transform.position, p), Vector3.Distance(d.transform.position, x.Pos));
            if (dist < bd) { bd = dist; best = x; }
        }
        if (best != null) Reserve(d, best.For);
    }

    public static void Reserve(ItemDrop d, string who)
    {
        var z = d.GetComponent<ZNetView>()?.GetZDO();
        if (z == null) return;
        z.Set(ZFor, who);
        // The expiry is at least 5 s away: LootReserveSeconds 60 stores Now + 60, and 0 stores Now
        // + 5. The cast to long drops the fraction.
        z.Set(ZUntil, (long)(Now + Mathf.Max(5, ReserveSeconds != null ? ReserveSeconds.Value : 60)));
        s_held.Add(d);
        Reserved++;
    }

    public static string For(ItemDrop d, out int left)
    {
        left = 0;
        var z = d != null ? d.GetComponent<ZNetView>() : null;
        var zdo = z != null && z.IsValid() ? z.GetZDO() : null;
        if (zdo == null) return null;
        string who = zdo.GetString(ZFor, "");
        if (who == "") return null;
        // Whole seconds left; at zero or below the reservation counts as expired and null is
        // returned, although both keys stay in the ZDO.
        left = (int)(zdo.GetLong(ZUntil, 0) - Now);
        if (left <= 0) return null;
        return who;
    }

    /// <summary>True if this drop is someone else's right now.</summary>
    public static bool BlockedFor(ItemDrop d, Player p, out string why)
    {
        why = null;
        string who = For(d, out int left);
        // The comparison is by player name, so the named player and anyone sharing that name are
        // never blocked.
        if (who == null || p == null || who == p.GetPlayerName()) return false;
        why = "Set aside for " + who + " (round robin) for " + left + " s.";
        return true;
    }

    /// <summary>
    /// Stable hashes of the ZDO keys, so every client looks up the same fields.
    /// </summary>
    public static readonly int ZFor = "fef_loot_for".GetStableHashCode();
    public static readonly int ZUntil = "fef_loot_until".GetStableHashCode();

    /// <summary>Per-frame: a dropped item's auto-pickup is turned off while it is someone
    /// else's round-robin drop, and restored once it expires. Held drops are released when
    /// the reservation ends.</summary>
    public static void Tick(Player p)
    {
        if (p == null) return;
        // Iterates over a copy because the loop removes entries from s_held.
        foreach (var d in s_held.ToList())
        {
            // A destroyed drop compares equal to null and is dropped from both collections.
            if (d == null) { s_held.Remove(d); s_autoWas.Remove(d); continue; }
            if (!s_autoWas.ContainsKey(d)) s_autoWas[d] = d.m_autoPickup;
            bool blocked = BlockedFor(d, p, out _);
            // Auto-pickup stays off only while the drop belongs to someone other than this player,
            // and is never turned on if it was off to begin with.
            d.m_autoPickup = !blocked && s_autoWas[d];
            // Once expired, the original setting is restored and the drop is no longer watched.
            if (For(d, out _) == null) { d.m_autoPickup = s_autoWas[d]; s_autoWas.Remove(d); s_held.Remove(d); }
        }
    }
    public static void Track(ItemDrop d)
    {
        // A drop that wakes already carrying a live reservation, for example one reserved by
        // another client, is watched as well.
        if (d != null && For(d, out _) != null) s_held.Add(d);
    }

    public static string Last = "";
    /// <summary>
    /// A one-line status used by the party loot command, naming the rule, the reserve time when
    /// RoundRobin is on, and the last assignment.
    /// </summary>
    public static string Text() =>
        "Loot rule: " + (Rule != null ? Rule.Value.ToString() : "FreeForAll") + (On ? " (drops set aside " + ReserveSeconds.Value + " s)" : "") + "." + (Last != "" ? " Last: " + Last : "");
}

[HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
public static class FefLoot_Death_Patch
{
    static void Prefix(Character __instance)
    {
        // Only the creature's owner runs OnDeath, so each kill advances the turn once.
        try { if (__instance.m_nview != null && __instance.m_nview.IsOwner()) FefLoot.OnDeath(__instance); } catch { }
    }
}

[HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.Awake))]
public static class FefLoot_Drop_Patch
{
    static void Postfix(ItemDrop __instance)
    {
        try { FefLoot.OnDrop(__instance); FefLoot.Track(__instance); } catch { }
    }
}

/// <summary>Another player may not pick up a reserved drop.</summary>
[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.Pickup))]
public static class FefLoot_Pickup_Patch
{
    static float s_msg;
    [HarmonyPriority(Priority.High)]
    static bool Prefix(Humanoid __instance, GameObject go, ref bool __result)
    {
        // Returning false skips the game's Pickup and reports failure through __result; if
        // anything throws, the pickup goes ahead.
        try
        {
            if (!(__instance is Player p) || go == null) return true;
            var d = go.GetComponent<ItemDrop>();
            if (d == null || !FefLoot.BlockedFor(d, p, out string why)) return true;
            // The blocking message is shown to the local player at most once every 2 s, however
            // often pickup is attempted.
            if (p == Player.m_localPlayer && Time.time > s_msg)
            { s_msg = Time.time + 2f; p.Message(MessageHud.MessageType.Center, FefLoc.L(why)); }
            __result = false;
            return false;
        }
        catch { return true; }
    }
}

[HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.GetHoverText))]
public static class FefLoot_Hover_Patch
{
    static void Postfix(ItemDrop __instance, ref string __result)
    {
        try
        {
            string who = FefLoot.For(__instance, out int left);
            // Appends the owner and the seconds left to the item's hover text while the
            // reservation is live.
            if (who != null) __result += FefLoc.L("\n<color=#ffcc66>For " + who + " (" + left + " s)</color>");
        }
        catch { }
    }
}

/// <summary>Fast travel as a journey: a day's rations are eaten on the way (none = a level
/// of exhaustion), and one trip in four meets something on the road, settled by a
/// Survival check.</summary>
public static class FefJourney
{
    public static ConfigEntry<bool> On;
    public static string Last = "";
    public static int TestRoll = -1;
    public static int TestEvent = -1;

    public static void Init(ConfigFile cfg)
    {
        On = cfg.Bind("3 Realm Forge", "Journeys", true, FairyRacePlugin.AdminOnly("Fast travel is a journey: you eat a day's rations (any food in your bag; none = a level of exhaustion), and one trip in four meets something on the road (a Survival check)."));
    }

    /// <summary>The least filling food in the bag.</summary>
    public static ItemDrop.ItemData Ration(Player p)
    {
        var inv = ((Humanoid)p)?.GetInventory();
        if (inv == null) return null;
        // Takes the consumable food with the lowest food plus stamina value; OrderBy is stable, so
        // a tie goes to the item listed first.
        return inv.GetAllItems()
            .Where(i => i != null && i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable && i.m_shared.m_food > 0f)
            .OrderBy(i => i.m_shared.m_food + i.m_shared.m_foodStamina)
            .FirstOrDefault();
    }

    /// <summary>Runs a journey to <paramref name="to"/>; with dry set, only tells what would happen.</summary>
    public static string Travel(Player p, string to, bool dry = false)
    {
        if (On == null || !On.Value || p == null) return null;
        var lines = new List<string>();
        var food = Ration(p);
        if (food != null)
        {
            lines.Add("You eat " + Localization.instance.Localize(food.m_shared.m_name) + " on the road.");
            if (!dry) p.GetInventory().RemoveItem(food, 1);
        }
        else if (FefExhaustion.On)
        {
            if (!dry) FefExhaustion.Set(p, FefExhaustion.Level(p) + 1, "no rations");
            // After a real Set the level already includes the new point; a dry run adds one to
            // show the level it would reach.
            lines.Add("No rations: you arrive hungry and worn (exhaustion " + (FefExhaustion.Level(p) + (dry ? 1 : 0)) + "). Pack some food next time.");
        }
        else lines.Add("No rations: you arrive hungry.");

        var rec = FefRealm.Records.FirstOrDefault(r => r.Key == to);
        int level = rec != null ? rec.Level : 1;
        // Per-player trip count, raised only on a real trip.
        int trips = CD.GetInt(p, "fef_trips");
        if (!dry) CD.Set(p, "fef_trips", (trips + 1).ToString(CultureInfo.InvariantCulture));
        // The seed comes from the destination, the trip count and the player's name, so a dry run
        // followed by the real trip picks the same event; the Survival check itself is not seeded.
        var rng = new System.Random((to + "/road/" + trips + "/" + p.GetPlayerName()).GetStableHashCode());
        // One draw in four gives an event, then 1 to 3 picks which one; TestEvent overrides both.
        int ev = TestEvent >= 0 ? TestEvent : rng.Next(4) == 0 ? 1 + rng.Next(3) : 0;
        if (ev > 0)
        {
            // Integer division: a level 5 destination gives DC 10 + 2 = 12.
            int dc = 10 + level / 2;
            bool ok;
            string roll;
            if (TestRoll >= 0) { ok = TestRoll >= dc; roll = "Survival " + TestRoll + " vs DC " + dc; }
            else ok = FefSkills.Check(p, Skill.Survival, dc, "Road", out roll, 0);
            string what;
            switch (ev)
            {
                case 1:
                    what = ok ? "You spot an abandoned camp off the road and pick through it" : "A toll-keeper with a crossbow wants paying";
                    if (ok)
                    {
                        // Example: level 2 gives 5 + 6 = 11 coins. A dry run always reports the
                        // gain, since AddItem is skipped.
                        int gain = 5 + level * 3;
                        if (!dry && p.GetInventory().AddItem("Coins", gain, 1, 0, 0L, "", false, false) == null) what += " (no room in your bag - left behind)";
                        else what += " (+" + gain + " coins)";
                    }
                    else
                    {
                        // The toll is capped at what the player carries: with 4 coins and a toll
                        // of 9 at level 2, 4 are paid.
                        int toll = Mathf.Min(FenringTalk.CountCoins(p), 5 + level * 2);
                        if (toll > 0 && !dry) FenringTalk.SpendCoins(p, toll);
                        what += " (-" + toll + " coins)";
                    }
                    break;
                case 2:
                    what = ok ? "You find a patch of healing herbs by a stream" : "The road washes out and you scramble over the rocks";
                    if (ok)
                    {
                        try
                        {
                            if (!dry && p.GetInventory().AddItem("Dandelion", 3, 1, 0, 0L, "", false, false) == null) what += " (no room in your bag)";
                            else what += " (+3 dandelions)";
                        }
                        catch { }
                    }
                    else
                    {
                        // Loses 10% of max health but never drops below 1.
                        float hurt = p.GetMaxHealth() * 0.1f;
                        if (!dry) p.SetHealth(Mathf.Max(1f, p.GetHealth() - hurt));
                        what += " (-" + Mathf.RoundToInt(hurt) + " health)";
                    }
                    break;
                // Event 3, and any TestEvent value above 3, lands here.
                default:
                    what = ok ? "You read the tracks and steer around a pack of wolves" : "Wolves dog your steps for a mile; you lose your nerve and a little coin in the scramble";
                    if (!ok)
                    {
                        int lost = Mathf.Min(FenringTalk.CountCoins(p), 3 + level);
                        if (lost > 0 && !dry) FenringTalk.SpendCoins(p, lost);
                        what += " (-" + lost + " coins)";
                    }
                    break;
            }
            lines.Add("On the road: " + what + ". (" + roll + (ok ? ", success" : ", failure") + ")");
        }
        Last = string.Join(" ", lines);
        // A dry run returns before anything is written to the dice log or the journal.
        if (dry) return Last;
        FefDiceLog.Add(Last);
        try { FairyJournal.Log(p, Last); } catch { }
        return Last;
    }
}

/// <summary>Config, tick and console commands for the round-robin party loot and journeys.</summary>
public static class FefV136Loot
{
    /// <summary>
    /// Throttles the loot tick to twice a second.
    /// </summary>
    static float s_next;

    /// <summary>
    /// Binds config for loot, journeys and several other systems from one entry point.
    /// </summary>
    public static void Init(BepInEx.Configuration.ConfigFile cfg)
    {
        FefLoot.Init(cfg);
        FefJourney.Init(cfg);
        FefDoor.Init(cfg);
        FefServerCheck.Init(cfg);
        FefMounted.Init(cfg);
        FefSpellCardWindow.Init(cfg);
    }

    public static void Tick(Player p)
    {
        if (Time.time < s_next) return;
        s_next = Time.time + 0.5f;
        FefLoot.Tick(p);
    }

    public static void Commands()
    {
        FefAdmin.Add("party loot", "Party loot rule: fef party loot free|roundrobin (admin), or with nothing to show it.", admin: false).With(FefArg.Text, "free|roundrobin", false).Local = a =>
        {
            if (a.Length == 0 || string.IsNullOrEmpty(a[0])) { FefAdmin.Out(FefLoot.Text()); return; }
            if (!FefAdmin.IsAdmin()) { FefAdmin.Out("Only an admin can change the loot rule."); return; }
            // Any argument that starts with r, in any case, picks RoundRobin; anything else picks
            // FreeForAll.
            FefLoot.Rule.Value = a[0].StartsWith("r", System.StringComparison.OrdinalIgnoreCase) ? FefLootMode.RoundRobin : FefLootMode.FreeForAll;
            FefAdmin.Out(FefLoot.Text());
        };
        // Reports the last journey text, or notes that journeys are off when no trip has happened
        // yet.
        FefAdmin.Add("journey", "What happened on your last journey (fast travel).", admin: false).Local = a =>
            FefAdmin.Out(FefJourney.Last == "" ? "No journeys yet." + (FefJourney.On != null && !FefJourney.On.Value ? " ([3 Realm Forge] Journeys is off.)" : "") : FefJourney.Last);
    }
}
