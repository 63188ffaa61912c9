using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    // Wizard subclass feature for the School of Change (Transmutation): turn one carried material into another at
    // a workbench, forge or galdr table.
    //
    // Use is a deliberate act: stand still near a station and let the alchemical focus work. Moving away, dying or
    // being unable to act breaks it, and the cost stays spent.
    //
    // Cost: the first use after each long rest is free; after that it's a first-level spell slot (shown as Eitr on
    // Eitr frames). A Major Transformation makes the next use free and the change permanent.
    //
    // The return is carried on the items themselves: converted units carry a custom-data tag (material + expiry)
    // that stacks and splits with them, so they go back to what they were after RevertMinutes — in the inventory,
    // in an open container, or on the ground.
    //
    // Allowed pairs are configured as "A=B" prefab pairs, both directions usable. Boss-gated materials are refused
    // outright.
    public static class FefMinorAlchemy
    {
        public const string SubclassId = "Transmutation"; // School of Change
        public const string LedgerKey = "fef_alchemy";     // "From|To|Count|Expires;..." — expired rows change back
        public const string FreeKey = "fef_alchemy_free";  // per-rest-period free use (cleared on a long rest)
        public const int EitrCost = 25;                    // cost on Eitr frames

        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<string> Pairs;           // "Wood=Stone, Resin=Coal, ..." — "From=To", comma-separated
        public static ConfigEntry<int> MaxPerCast;         // most units changed by one use
        public static ConfigEntry<float> AlchemySeconds;   // the alchemical-focus cast length
        public static ConfigEntry<float> RevertMinutes;    // tagged material changes back after this (5e: 60)

        public const string DefaultPairs =
            "Wood=Stone, FineWood=RoundLog, Resin=Coal, Copper=Tin, CopperOre=TinOre";

        public static readonly HashSet<string> Forbidden = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Silver", "SilverOre", "BlackMetal", "BlackMetalScrap", "Iron", "IronScrap", "IronOre",
            "Bronze", "Flametal", "FlametalOre", "FlametalNew", "FlametalOreNew",
            "Eitr", "BlackCore", "DragonEgg", "Coins", "Ruby", "Amber", "AmberPearl", "Crystal", "Obsidian",
            "YggdrasilWood", "Blackwood", "ElderBark", "BlackMarble", "Carapace", "Mandible", "Thunderstone",
        };

        public const string TagKey = "fef_alch"; // custom-data key on swapped stacks: "From" + '|' + expiry
        private static readonly string[] Stations = { "$piece_workbench", "$piece_forge", "$piece_magetable" };

        public struct Swap { public string From; public string To; }

        public static void Init(ConfigFile cfg)
        {
            Enabled = cfg.Bind("3 Items", "MinorAlchemy", true, FairyRacePlugin.AdminOnly("Transmutation wizards (School of Change) can turn one material into another at a workbench, forge or galdr table (class feature key G)."));
            Pairs = cfg.Bind("3 Items", "Pairs", DefaultPairs, FairyRacePlugin.AdminOnly("Which materials can be swapped, as prefab pairs \"A=B\" separated by commas (both directions). Keep each pair in the same tier. Silver, black metal, iron, bronze, flametal and other boss-gated materials are always refused."));
            MaxPerCast = cfg.Bind("3 Items", "MaxPerCast", 20, FairyRacePlugin.AdminOnly("Most units changed by one use.", new AcceptableValueRange<int>(1, 100)));
            AlchemySeconds = cfg.Bind("3 Items", "AlchemySeconds", 6f, FairyRacePlugin.AdminOnly("How long you stand still focusing on one transmutation.", new AcceptableValueRange<float>(0f, 60f)));
            RevertMinutes = cfg.Bind("3 Items", "RevertMinutes", 60f, FairyRacePlugin.AdminOnly("After this many minutes, transmuted material you still carry changes back (the 5e one-hour rule). 0 = the change is permanent.", new AcceptableValueRange<float>(0f, 1440f)));
        }

        public static bool Has(Player p)
        {
            return p != null && Enabled != null && Enabled.Value && PlayerClass.Get(p) == "Wizard" && Subclass.Get(p) == SubclassId;
        }

        public static List<Swap> Swaps()
        {
            var l = new List<Swap>();
            string s = Pairs?.Value ?? DefaultPairs;
            foreach (string item in s.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // An entry needs exactly one '='; "A=B=C" is ignored.
                var halves = item.Split(new[] { '=' });
                if (halves.Length != 2) continue;
                string a = halves[0].Trim(), b = halves[1].Trim();
                // An entry whose two halves are the same material is skipped.
                if (a.Length == 0 || b.Length == 0 || a.Equals(b, StringComparison.OrdinalIgnoreCase)) continue;
                if (Forbidden.Contains(a) || Forbidden.Contains(b)) continue;
                // A pair is kept only if both prefabs exist in ObjectDB. Before ObjectDB is
                // loaded, the list is empty.
                if (Prefab(a) == null || Prefab(b) == null) continue;
                // Each pair adds both directions, skipping any already present; a pair repeated in
                // the config adds nothing new. The duplicate test is case-sensitive, while Allowed
                // compares without case.
                if (!l.Any(s2 => s2.From == a && s2.To == b)) l.Add(new Swap { From = a, To = b });
                if (!l.Any(s2 => s2.From == b && s2.To == a)) l.Add(new Swap { From = b, To = a });
            }
            return l;
        }

        public static bool Allowed(string from, string to) => Swaps().Any(s => s.From.Equals(from, StringComparison.OrdinalIgnoreCase) && s.To.Equals(to, StringComparison.OrdinalIgnoreCase));

        public static ItemDrop Prefab(string name)
        {
            var go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
            return go != null ? go.GetComponent<ItemDrop>() : null;
        }

        public static string Token(string prefab) => Prefab(prefab)?.m_itemData?.m_shared?.m_name;
        public static string Display(string prefab) { string t = Token(prefab); return t != null && Localization.instance != null ? Localization.instance.Localize(t) : prefab; }
        /// <summary>
        /// Counts by the shared name token, so every stack with that token is counted, tagged or
        /// not.
        /// </summary>
        public static int Count(Player p, string prefab) { var t = Token(prefab); return p != null && t != null ? p.GetInventory().CountItems(t) : 0; }

        public static bool NearStation(Player p)
        {
            if (p == null) return false;
            foreach (string s in Stations)
                if (CraftingStation.HaveBuildStationInRange(s, p.transform.position) != null) return true;
            return false;
        }

        // The first use after each long rest is free and sets FreeKey; later ones spend a 1st-level slot.
        // A long rest clears it (FefMinorAlchemy.OnLongRest).
        public static bool FreeUseReady(Player p) => CD.Get(p, FreeKey) != "1";

        public static string CostText(Player p)
        {
            if (Major(p)) return "free and permanent (Major Transformation)";
            if (!FreeUseReady(p)) return FifthEd.UsesEitr(p) ? FefEitrCasting.Cost(1) + " Eitr" : "a 1st-level spell slot";
            return "free (first use since your last long rest)";
        }

        public static bool Major(Player p) => CD.Get(p, "fef_major") == "1";
        public static void SetMajor(Player p, bool on) => CD.Set(p, "fef_major", on ? "1" : null);

        /// <summary>
        /// Under a Major Transformation the cap is five times larger. Example: MaxPerCast 20 gives
        /// 100 units.
        /// </summary>
        public static int MaxCast(Player p) => (MaxPerCast != null ? MaxPerCast.Value : 20) * (Major(p) ? 5 : 1);

        private static bool PayCost(Player p)
        {
            if (Major(p)) return true; // Major Transformation: free
            // The free use is marked as taken before anything else happens, so it is spent even if
            // the focus later breaks.
            if (FreeUseReady(p)) { CD.Set(p, FreeKey, "1"); return true; }
            int used;
            if (FifthEd.TrySpendSlot(p, 1, out used)) return true;
            p.Message(MessageHud.MessageType.Center, FefLoc.L(FifthEd.NoSlotMessage(p, 1)));
            return false;
        }

        public static void OnLongRest(Player p) => CD.Set(p, FreeKey, null);

        public static string Check(Player p, string from, string to, ref int n)
        {
            if (p == null) return "no player.";
            if (!Allowed(from, to)) return Display(from) + " can't be turned into " + Display(to) + ".";
            int have = Count(p, from);
            // n is narrowed in place to the smallest of the request, the units carried and the
            // per-cast cap. Callers pass it by ref and use the narrowed value.
            n = Mathf.Min(new[] { n, have, MaxCast(p) });
            if (n <= 0) return "You don't carry any " + Display(from) + ".";
            return null;
        }

        // Makes the swap happen: removes the From units and adds the To units. With ledger set the new units carry
        // the revert tag (changes back after RevertMinutes); a Major Transformation drops the tag, once.
        public static int Apply(Player p, string from, string to, int n, bool ledger = true)
        {
            if (Check(p, from, to, ref n) != null) return 0;
            // The Major flag is cleared here, at the moment of the swap, not when the cost is
            // paid. A focus that is broken off leaves Major set for the next use.
            if (ledger && Major(p)) { ledger = false; SetMajor(p, false); } // Major Transformation: no revert tag, once
            var inv = p.GetInventory();
            inv.RemoveItem(Token(from), n);
            // RevertMinutes is in minutes and Now() in seconds. Example: at 1000 s with 60
            // minutes, the tag expires at 1000 + 3600 = 4600 s.
            string tag = ledger && RevertMinutes != null && RevertMinutes.Value > 0f ? MakeTag(from, Now() + RevertMinutes.Value * 60.0) : null;
            return AddUnits(inv, to, n, tag, p.transform.position + p.transform.forward * 0.6f + Vector3.up);
        }

        // Adds n units of prefab into inv, stacked to the item's stack size, carrying the revert tag; overflow is
        // dropped at dropAt. Returns n.
        private static int AddUnits(Inventory inv, string prefab, int n, string tag, Vector3 dropAt)
        {
            var it = Prefab(prefab);
            if (it == null || inv == null || n <= 0) return 0;
            int left = n;
            while (left > 0)
            {
                // Each pass adds at most one full stack; the Max(1, ...) keeps a zero or negative
                // stack size from turning this into an endless loop. Example: 45 units with a
                // stack size of 20 go in as 20, 20 and 5.
                int st = Mathf.Min(left, Mathf.Max(1, it.m_itemData.m_shared.m_maxStackSize));
                var stack = NewStack(it, st, tag);
                // CanAddItem is asked before AddItem so that, once the inventory fills, everything
                // still left goes to the ground in one batch instead of being lost.
                if (!inv.CanAddItem(stack, st)) { Drop(prefab, left, tag, dropAt); break; }
                if (!inv.AddItem(stack)) { Drop(prefab, (stack.m_stack) + (left - st), tag, dropAt); break; }
                left -= st;
            }
            // Returns the full n even when some units were dropped rather than stored, so callers
            // count dropped units as done.
            return n;
        }

        private static ItemDrop.ItemData NewStack(ItemDrop it, int n, string tag)
        {
            var d = it.m_itemData.Clone();
            d.m_dropPrefab = it.gameObject;
            d.m_stack = n;
            d.m_worldLevel = (byte)Game.m_worldLevel;
            // Clone copies the prefab's custom data, so any tag there is removed first; a new
            // stack carries a revert tag only when one is passed in.
            d.m_customData.Remove(TagKey);
            if (tag != null) d.m_customData[TagKey] = tag;
            return d;
        }

        private static void Drop(string prefab, int n, string tag, Vector3 at)
        {
            var it = Prefab(prefab);
            if (it == null || n <= 0) return;
            int left = n;
            while (left > 0)
            {
                int st = Mathf.Min(left, Mathf.Max(1, it.m_itemData.m_shared.m_maxStackSize));
                ItemDrop.DropItem(NewStack(it, st, tag), st, at, Quaternion.identity);
                left -= st;
            }
        }

        private static void DropAtFeet(Player p, string prefab, int n) =>
            Drop(prefab, n, null, p.transform.position + p.transform.forward * 0.6f + Vector3.up);

        // ----- the revert (5e: returns to its original form after an hour) ----------------------------
        // A tag rides on the swapped unit itself, so the revert works for anything left in a chest or dropped on
        // the ground, not just for what the player carries.
        public static string MakeTag(string from, double expires) => from + "|" + expires.ToString("R", CultureInfo.InvariantCulture);

        public static string Tag(ItemDrop.ItemData it)
        {
            return it != null && it.m_customData != null && it.m_customData.TryGetValue(TagKey, out string t) && !string.IsNullOrEmpty(t) ? t : null;
        }

        public static bool ParseTag(string tag, out string from, out double expires)
        {
            from = null;
            expires = 0d;
            if (string.IsNullOrEmpty(tag)) return false;
            int bar = tag.IndexOf('|');
            if (bar <= 0) return false;
            from = tag.Substring(0, bar);
            return double.TryParse(tag.Substring(bar + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out expires);
        }

        public static bool Due(ItemDrop.ItemData it, double now, out string from)
        {
            from = null;
            string tag = Tag(it);
            if (tag == null) return false;
            // ParseTag sets from before it tries the number, so a tag with a material but an
            // unreadable expiry still yields a name and counts as due, while a tag with no '|' or
            // an empty material leaves from null and is kept as it is.
            if (!ParseTag(tag, out from, out double t)) return from != null; // torn tag: revert now rather than keep it forever
            return t <= now;
        }

        // Reverts every tagged stack in inv that is due (to "now"), adding the original material back into inv
        // (overflow is dropped at dropAt). Returns the units changed back.
        public static int RevertIn(Inventory inv, double now, Vector3 dropAt, Player tell = null)
        {
            if (inv == null) return 0;
            int n = 0;
            // The item list is copied first because RemoveItem and AddUnits change the inventory
            // while it is being walked.
            foreach (var it in inv.GetAllItems().ToList())
            {
                if (!Due(it, now, out string from)) continue;
                int st = it.m_stack;
                // The name is read before RemoveItem, while the item is still whole.
                string disp = it.m_dropPrefab != null ? Display(it.m_dropPrefab.name) : it.m_shared.m_name;
                inv.RemoveItem(it);
                // The restored units carry no tag, so once material has changed back it never
                // reverts again.
                AddUnits(inv, from, st, null, dropAt);
                n += st;
                if (tell != null) tell.Message(MessageHud.MessageType.TopLeft, FefLoc.L("Minor Alchemy fades: " + st + " " + disp + " turn back into " + Display(from) + "."));
            }
            return n;
        }

        // A loose stack dropped on the ground whose time is up: change it back where it lies. Only the item's owner
        // may touch the ZNetView. Returns true if it reverted.
        public static bool RevertDrop(ItemDrop drop, double now)
        {
            // Only the owner of the ZNetView may destroy the drop. Other clients leave it alone,
            // so a drop reverts exactly once, on its owner.
            if (drop == null || drop.m_nview == null || !drop.m_nview.IsValid() || !drop.m_nview.IsOwner()) return false;
            if (!Due(drop.m_itemData, now, out string from)) return false;
            Vector3 at = drop.transform.position;
            // The replacement is spawned before the old drop is destroyed, at the spot where the
            // old drop lay.
            Drop(from, drop.m_itemData.m_stack, null, at);
            drop.m_nview.Destroy();
            return true;
        }

        /// <summary>
        /// Falls back to local Time.time when ZNet is missing. That clock is a different one, so
        /// expiries saved under one will not line up with the other.
        /// </summary>
        public static double Now() => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : (double)Time.time;

        // ----- ledger (per-player custom data "From|To|Count|Expires;...") --------
        public class Entry { public string From; public string To; public int Count; public double Expires; }

        public static List<Entry> Ledger(Player p)
        {
            var r = new List<Entry>();
            string raw = CD.Get(p, LedgerKey, "") ?? "";
            // Rows that do not have exactly four fields, or whose count or expiry will not parse,
            // are skipped. They are lost the next time the ledger is saved.
            foreach (var part in raw.Split(';'))
            {
                var f = part.Split('|');
                if (f.Length != 4) continue;
                if (!int.TryParse(f[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int c)) continue;
                if (!double.TryParse(f[3], NumberStyles.Float, CultureInfo.InvariantCulture, out double e)) continue;
                r.Add(new Entry { From = f[0], To = f[1], Count = c, Expires = e });
            }
            return r;
        }

        private static void SaveLedger(Player p, List<Entry> l)
        {
            CD.Set(p, LedgerKey, l.Count == 0 ? null : string.Join(";", l.Select(e => e.From + "|" + e.To + "|" + e.Count.ToString(CultureInfo.InvariantCulture) + "|" + e.Expires.ToString("R", CultureInfo.InvariantCulture)).ToArray()));
        }

        // Changes due tagged stacks and expired ledger rows back to their From-material. force=true reverts everything now.
        public static int RevertDue(Player p, bool force = false)
        {
            if (p == null) return 0;
            double now = Now();
            var inv = p.GetInventory();
            // force passes double.MaxValue as "now", so every tagged stack counts as due whatever
            // its expiry.
            var changedBack = RevertIn(inv, force ? double.MaxValue : now, p.transform.position + p.transform.forward * 0.6f + Vector3.up, p);
            var l = Ledger(p);
            // Tagged stacks are already handled above; the ledger is only for rows kept under
            // LedgerKey.
            if (l.Count == 0) return changedBack;
            var keep = new List<Entry>();
            foreach (var e in l)
            {
                if (!force && e.Expires > now) { keep.Add(e); continue; }
                // A row changes back no more than the player still carries of its To material.
                // Anything sold, used or stored since then is not reclaimed, and the row is
                // dropped all the same.
                int take = Mathf.Min(e.Count, Count(p, e.To));
                if (take > 0)
                {
                    inv.RemoveItem(Token(e.To), take);
                    // give the From-material back
                    var pref = Prefab(e.From);
                    if (pref != null)
                    {
                        var go = pref.gameObject;
                        int left = take;
                        while (left > 0)
                        {
                            int st = Mathf.Min(left, Mathf.Max(1, pref.m_itemData.m_shared.m_maxStackSize));
                            if (!inv.AddItem(go, st)) { DropAtFeet(p, e.From, left); break; }
                            left -= st;
                        }
                    }
                    changedBack += take;
                    p.Message(MessageHud.MessageType.TopLeft, FefLoc.L("Minor Alchemy fades: " + take + " " + Display(e.To) + " turn back into " + Display(e.From) + "."));
                }
                // expired — drop from ledger
            }
            // Every expired row is left out of the saved ledger, whether or not anything was taken
            // back for it. An empty list removes the key entirely.
            SaveLedger(p, keep);
            return changedBack;
        }

        // Opens the palette when a workbench, forge or galdr table is near.
        public static bool UseFeature(Player p)
        {
            if (!Has(p)) return false;
            if (!NearStation(p)) { p.Message(MessageHud.MessageType.Center, FefLoc.L("Minor Alchemy needs a workbench, forge or galdr table nearby.")); return false; }
            FefMinorAlchemyWindow.Open();
            // Returns false even on success; the window runs the cast itself when the player
            // starts a change.
            return false; // the window works the ability itself when you start a change
        }

        // Validate, pay the cost, then start the alchemical focus.
        public static void Start(Player p, Swap s, int n)
        {
            string err = Check(p, s.From, s.To, ref n);
            if (err != null) { p.Message(MessageHud.MessageType.Center, FefLoc.L(err)); return; }
            if (!NearStation(p)) { p.Message(MessageHud.MessageType.Center, FefLoc.L("Minor Alchemy needs a workbench, forge or galdr table nearby.")); return; }
            // This is checked before PayCost, so a second start while a focus runs is refused
            // without spending anything.
            if (FefMinorAlchemyDriver.Busy) return;
            // The cost is paid before the focus begins, which is why a focus that breaks keeps it
            // spent.
            if (!PayCost(p)) return;
            FefMinorAlchemyDriver.Begin(p, s, n);
        }
    }

    // Runs the alchemical focus: a stationary channel that ends in the swap (moving, dying or being unable to act
    // breaks it — the cost is already spent). Lives on its own always-active object, so it finishes on its own.
    public class FefMinorAlchemyDriver : MonoBehaviour
    {
        private static FefMinorAlchemyDriver s_i;

        private Player _p;
        private FefMinorAlchemy.Swap _swap;
        private int _n;
        private float _until;
        private float _nextRevert;
        private Vector3 _start;

        public static bool Busy => s_i != null && s_i._busy;
        /// <summary>
        /// Progress is the fraction of the cast already done. Example: a 6 s cast with 1.5 s left
        /// gives 1 - 1.5/6 = 0.75. The 0.01 floor keeps an AlchemySeconds of 0 from dividing by
        /// zero.
        /// </summary>
        public static float Progress { get { if (s_i == null || !s_i._busy) return 0f; return Mathf.Clamp01(1f - (s_i._until - Time.time) / Mathf.Max(0.01f, FefMinorAlchemy.AlchemySeconds.Value)); } }

        private static FefMinorAlchemyDriver Get()
        {
            // One driver lives for the whole session; DontDestroyOnLoad keeps it, and the revert
            // ticker, running through scene loads.
            if (s_i == null) { var go = new GameObject("FefMinorAlchemy"); DontDestroyOnLoad(go); s_i = go.AddComponent<FefMinorAlchemyDriver>(); }
            return s_i;
        }

        public static void Begin(Player p, FefMinorAlchemy.Swap s, int n)
        {
            var d = Get();
            d._p = p; d._swap = s; d._n = n; d._busy = true;
            d._start = p.transform.position;
            d._until = Time.time + (FefMinorAlchemy.AlchemySeconds != null ? FefMinorAlchemy.AlchemySeconds.Value : 6f);
            p.Message(MessageHud.MessageType.Center, FefLoc.L("Minor Alchemy: hold still..."));
            FefVisuals.CastPose(p, FairyAbility.Mending);
        }

        public static void EnsureTicker() => Get();

        private bool _busy;

        private void Update()
        {
            var me = Player.m_localPlayer;
            if (_busy)
            {
                // The focus breaks if the player moves more than 1.5 m from where it started,
                // dies, can't act, or if the local player is no longer the caster. The cost has
                // already been paid at this point and is not refunded.
                if (me == null || me != _p || me.IsDead() || FefDownedLock.CantAct(me) || Vector3.Distance(me.transform.position, _start) > 1.5f)
                {
                    _busy = false;
                    if (me != null) me.Message(MessageHud.MessageType.Center, FefLoc.L("Minor Alchemy broken off - the cost is spent."));
                }
                else if (Time.time >= _until)
                {
                    _busy = false;
                    // Major is read before Apply, because Apply clears it; the message needs to
                    // know whether this use was permanent.
                    bool weWereMajor = FefMinorAlchemy.Major(me);
                    int done = FefMinorAlchemy.Apply(me, _swap.From, _swap.To, _n);
                    float revertMin = weWereMajor ? 0f : (FefMinorAlchemy.RevertMinutes != null ? FefMinorAlchemy.RevertMinutes.Value : 0f);
                    me.Message(MessageHud.MessageType.Center, FefLoc.L(done > 0 ? ("Minor Alchemy: " + done + " " + FefMinorAlchemy.Display(_swap.From) + " -> " + FefMinorAlchemy.Display(_swap.To) + (weWereMajor ? " - Major Transformation: permanent" : (revertMin > 0f ? " (changes back in " + revertMin.ToString("0") + " min if still carried)" : ""))) : "Minor Alchemy failed."));
                }
            }
            // reverts run regardless (so lapsed stock reverts without casting)
            if (me != null && Time.time >= _nextRevert)
            {
                // Reverts are checked every 5 seconds, not every frame; each check walks the
                // inventory and the ledger.
                _nextRevert = Time.time + 5f;
                try
                {
                    FefMinorAlchemy.RevertDue(me);
                    double now = FefMinorAlchemy.Now();
                    // tagged stacks in an open container this client owns
                    var cont = (InventoryGui.instance != null && InventoryGui.IsVisible()) ? InventoryGui.instance.m_currentContainer : null;
                    // Only a container this client owns is changed, so two clients never rewrite
                    // the same container's inventory.
                    if (cont != null && cont.m_nview != null && cont.m_nview.IsValid() && cont.m_nview.IsOwner())
                        FefMinorAlchemy.RevertIn(cont.GetInventory(), now, cont.transform.position + Vector3.up, null);
                }
                catch (Exception e) { Jotunn.Logger.LogWarning("Minor Alchemy revert: " + e.Message); }
            }
        }

        private void Awake() { useGUILayout = false; }

        private void OnGUI()
        {
            // The bar is drawn only on Repaint events, so it is drawn once per frame instead of
            // once for each GUI event.
            if (!_busy || Event.current == null || Event.current.type != EventType.Repaint) return;
            FefImgui.Ensure();
            var saved = FefImgui.Begin();
            float w = 320f, x = (FefImgui.W - w) / 2f, y = FefImgui.H * 0.62f;
            GUI.color = new Color(0f, 0f, 0f, 0.6f);
            GUI.DrawTexture(new Rect(x, y, w, 14f), FefImgui.White);
            GUI.color = FefImgui.Orange;
            GUI.DrawTexture(new Rect(x + 2f, y + 2f, (w - 4f) * Progress, 10f), FefImgui.White);
            GUI.color = Color.white;
            FefImgui.End(saved);
        }
    }
}
