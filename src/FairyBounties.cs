/*
 * Runs a player's vendor bounties. Offers rolls each vendor's daily board of kill and gather
 * tasks, using pools picked by boss tier. Accept copies an offer into the active list, OnKill
 * advances kill counts, and TurnIn checks the goal, takes the gathered items, marks the offer done
 * for the day and pays coins, sometimes with a magic item. The active list and the done-today
 * record are both strings in character data, reloaded through Active and written back through Save
 * on every change. DrawTab shows turn-in and offers only while CurrentVendor is set; OpenBoard
 * sets it and a Player.Update patch clears it.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Jotunn.Managers;

namespace FairyRace
{
    // Vendor chores: bounties to kill N of a creature or bring N of a material.
    // The offers are refreshed daily and paid in coins, sometimes with a magic item.
    // Offers can be accepted from the board of any vendor, and any vendor takes
    // them in. The active list is stored in the character data.
    public static class FairyBounties
    {
        /// <summary>
        /// Holds the active bounties as Serialize strings joined by ';'. Active splits on ';' and
        /// Parse splits each part on '|'.
        /// </summary>
        private const string ActiveKey = "fef_bounties";
        private const string DoneTodayKey = "fef_bounties_day"; // "day;|id||id|" completed offers
        /// <summary>
        /// Caps the active list in Accept, and is also the number of offers Offers tries to roll
        /// for each board.
        /// </summary>
        public const int MaxActive = 3;

        // Kill pools per boss-progression tier.
        private static readonly string[][] KillTargets = new[]
        {
            new[] { "Boar", "Neck", "Greyling", "Deer" },
            new[] { "Greydwarf", "Greydwarf_Elite", "Skeleton", "Troll", "Greydwarf_Shaman" },
            new[] { "Draugr", "Blob", "Leech", "Wraith", "Surtling", "Draugr_Elite" },
            new[] { "Wolf", "Hatchling", "Fenring", "StoneGolem", "Ulv" },
            new[] { "Goblin", "GoblinBrute", "Deathsquito", "GoblinShaman", "BlobTar" },
            new[] { "Seeker", "SeekerBrute", "Tick", "Gjall", "Dverger" },
            new[] { "Charred_Melee", "Charred_Archer", "Asksvin", "Morgen", "Volture" },
            new[] { "Charred_Melee", "Charred_Mage", "Morgen", "FallenValkyrie" },
        };
        // matching gather pools
        private static readonly string[][] GatherTargets = new[]
        {
            new[] { "Wood", "Stone", "Resin", "DeerHide", "LeatherScraps", "Flint" },
            new[] { "FineWood", "CopperOre", "TinOre", "TrollHide", "GreydwarfEye", "Coal" },
            new[] { "IronScrap", "Guck", "Bloodbag", "Ooze", "ElderBark", "Chitin" },
            new[] { "SilverOre", "WolfPelt", "Obsidian", "FreezeGland", "Crystal", "WolfFang" },
            new[] { "BlackMetalScrap", "Barley", "Flax", "Needle", "Tar", "LoxPelt" },
            new[] { "Sap", "Carapace", "RoyalJelly", "YggdrasilWood", "Mandible", "Softtissue" },
            new[] { "Blackwood", "SulfurStone", "CharredBone", "AskHide", "Grausten", "MoltenCore" },
            new[] { "Blackwood", "SulfurStone", "Grausten", "AskHide" },
        };

        /// <summary>
        /// One task, stored only as text. Serialize and Parse round-trip the six fields in this
        /// order. Type decides whether Target names a creature prefab (kill) or an item prefab
        /// (gather).
        /// </summary>
        public class Bounty
        {
            public string Type;     // "kill" | "gather"
            public string Target;   // prefab name
            public int Needed;
            public int Progress;
            public int Reward;      // coins
            public int Tier;        // display only

            public string Serialize() => Type + "|" + Target + "|" + Needed + "|" + Progress + "|" + Reward + "|" + Tier;
            public static Bounty Parse(string s)
            {
                string[] f = s.Split('|');
                // Fewer than six fields gives null. A non-numeric field throws from int.Parse,
                // which Active catches and drops.
                if (f.Length < 6) return null;
                return new Bounty
                {
                    Type = f[0], Target = f[1],
                    Needed = int.Parse(f[2]), Progress = int.Parse(f[3]), Reward = int.Parse(f[4]), Tier = int.Parse(f[5])
                };
            }

            /// <summary>
            /// Looks up a readable name, localized: for kills the Character name on the creature
            /// prefab, otherwise the item's shared name. When the scene, database or component is
            /// missing, it falls back to the raw prefab name.
            /// </summary>
            public string TargetName()
            {
                if (Type == "kill")
                {
                    GameObject p = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(Target) : null;
                    Character c = p != null ? p.GetComponent<Character>() : null;
                    return c != null ? Localization.instance.Localize(c.m_name) : Target;
                }
                GameObject ip = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Target) : null;
                ItemDrop id = ip != null ? ip.GetComponent<ItemDrop>() : null;
                return id != null ? Localization.instance.Localize(id.m_itemData.m_shared.m_name) : Target;
            }

            // Shared-name key to count in inventories (null when the item is unknown).
            public string ItemToken()
            {
                // GatherHave and TurnIn count and remove items by this shared name, not by prefab
                // name, so an unknown prefab yields null and counts as zero.
                GameObject ip = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Target) : null;
                ItemDrop id = ip != null ? ip.GetComponent<ItemDrop>() : null;
                return id != null ? id.m_itemData.m_shared.m_name : null;
            }

            public string Describe()
            {
                // Kill progress is clamped for display, so 7 of 5 still reads 5/5. Gather text
                // shows no count because the amount held is checked live by GatherHave.
                return Type == "kill"
                    ? "Hunt " + Needed + " " + TargetName() + " (" + Mathf.Min(Progress, Needed) + "/" + Needed + ")"
                    : "Bring " + Needed + " " + TargetName();
            }
        }

        public static List<Bounty> Active(Player p)
        {
            string data = CD.Get(p, ActiveKey, "");
            if (string.IsNullOrEmpty(data)) return new List<Bounty>();
            // A malformed entry becomes null through Parse or the try/catch and is filtered out,
            // so one bad entry does not lose the rest.
            return data.Split(';').Select(x => { try { return Bounty.Parse(x); } catch { return null; } })
                       .Where(b => b != null).ToList();
        }
        private static void Save(Player p, List<Bounty> list)
        {
            // An empty list is stored as null rather than as an empty string.
            CD.Set(p, ActiveKey, list.Count == 0 ? null : string.Join(";", list.Select(b => b.Serialize())));
        }

        // Today's rotating board for a given vendor: the seed stays the same across
        // the day, so reopening the board doesn't roll new offers.
        public static List<Bounty> Offers(Player p, string vendor)
        {
            int day = EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;
            // PrefabNames.Tier counts defeated bosses (0 to 7 with the shown list), and the clamp
            // keeps the index inside the eight pools.
            int tier = Mathf.Clamp(PrefabNames.Tier(p), 0, KillTargets.Length - 1);
            // The seed depends only on the day, the vendor name's stable hash and the player id.
            // Within one day the same vendor shows the same offers to the same player, while
            // different vendors or players usually differ.
            System.Random rnd = new System.Random(day * 7919 + (vendor ?? "").GetStableHashCode() + (int)p.GetPlayerID());
            var list = new List<Bounty>();
            // Pools are filtered to prefabs that exist in the loaded scene or item database, so
            // either filtered list may be empty.
            string[] kills = KillTargets[tier].Where(n => ZNetScene.instance != null && ZNetScene.instance.GetPrefab(n) != null).ToArray();
            string[] gathers = GatherTargets[tier].Where(n => ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab(n) != null).ToArray();
            for (int i = 0; i < MaxActive; i++)
            {
                // Slots 0 and 1 are kills and slot 2 is a gather. With no gather targets all three
                // are kills, with no kill targets all are gathers, and with neither the board is
                // empty. Duplicates can be rolled, but Accept refuses a second bounty with the
                // same type and target.
                bool wantKill = kills.Length > 0 && (i < 2 || gathers.Length == 0);
                if (wantKill)
                {
                    string t = kills[rnd.Next(kills.Length)];
                    // Kill count is 3 to 8. At tier 2 the reward is (8 + 24) * n, so 5 kills pay
                    // 160 coins.
                    int n = 3 + rnd.Next(6);
                    list.Add(new Bounty { Type = "kill", Target = t, Needed = n, Reward = (8 + tier * 12) * n, Tier = tier });
                }
                else if (gathers.Length > 0)
                {
                    string t = gathers[rnd.Next(gathers.Length)];
                    // Gather count is 10 to 30. At tier 2 the reward is 3 * n * 2, so 20 items pay
                    // 120 coins.
                    int n = 10 + rnd.Next(21);
                    list.Add(new Bounty { Type = "gather", Target = t, Needed = n, Reward = (1 + tier) * n * 2, Tier = tier });
                }
            }
            return list;
        }

        private static int Today => EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;
        /// <summary>
        /// Identifies an offer by type, target and amount; Tier and Reward are not part of it. Ids
        /// are stored wrapped in '|' so that Contains matches a whole id.
        /// </summary>
        private static string DoneId(Bounty b) => b.Type + ":" + b.Target + ":" + b.Needed;
        public static bool DoneToday(Player p, Bounty b)
        {
            string d = CD.Get(p, DoneTodayKey, "");
            // The record counts only if its day prefix matches today, so ids from a previous day
            // are ignored. For example, "12;|kill:Troll:5|" counts as done on day 12 only.
            return d.StartsWith(Today + ";") && d.Contains("|" + DoneId(b) + "|");
        }
        private static void MarkDone(Player p, Bounty b)
        {
            string d = CD.Get(p, DoneTodayKey, "");
            // On a new day the old ids are discarded, and the record restarts with today's prefix
            // before the id is appended.
            if (!d.StartsWith(Today + ";")) d = Today + ";";
            CD.Set(p, DoneTodayKey, d + "|" + DoneId(b) + "|");
        }

        // Give coins etc. - full inventory drops it at the player's feet.
        internal static void GiveOrDrop(Player p, GameObject prefab, int amount)
        {
            // Nothing happens for a null prefab or a non-positive amount.
            if (prefab == null || amount <= 0) return;
            // Tries the inventory first. Only when AddItem reports failure is a copy of the item
            // data dropped 0.6 units in front of and one unit above the player.
            if (p.GetInventory().AddItem(prefab, amount)) return;
            ItemDrop id = prefab.GetComponent<ItemDrop>();
            if (id == null) return;
            ItemDrop.ItemData data = id.m_itemData.Clone();
            data.m_dropPrefab = prefab;
            ItemDrop.DropItem(data, amount, p.transform.position + p.transform.forward * 0.6f + Vector3.up, Quaternion.identity);
            p.Message(MessageHud.MessageType.TopLeft, FefLoc.L("Inventory full - your reward is on the ground."));
        }

        public static bool Accept(Player p, Bounty b)
        {
            // Checks run in this order: done today, then the MaxActive cap, then an active bounty
            // with the same type and target regardless of amount. Each refusal shows a message and
            // returns false.
            if (DoneToday(p, b)) { p.Message(MessageHud.MessageType.Center, FefLoc.L("You've already done that one today.")); return false; }
            List<Bounty> list = Active(p);
            if (list.Count >= MaxActive) { p.Message(MessageHud.MessageType.Center, FefLoc.L("You already have " + MaxActive + " bounties.")); return false; }
            if (list.Any(x => x.Type == b.Type && x.Target == b.Target)) { p.Message(MessageHud.MessageType.Center, FefLoc.L("You already have that bounty.")); return false; }
            list.Add(b);
            Save(p, list);
            p.Message(MessageHud.MessageType.Center, FefLoc.L("Bounty accepted: " + b.Describe()));
            FairyJournal.Log(p, "Accepted a bounty: " + b.Describe());
            return true;
        }

        public static void Abandon(Player p, int index)
        {
            List<Bounty> list = Active(p);
            // Out-of-range indexes are ignored. DrawTab passes the row index of the list it loaded
            // in the same frame.
            if (index < 0 || index >= list.Count) return;
            list.RemoveAt(index);
            Save(p, list);
        }

        // Counts a kill of the named creature toward matching bounties.
        public static void OnKill(Player p, string name)
        {
            List<Bounty> list = Active(p);
            if (list.Count == 0 || string.IsNullOrEmpty(name)) return;
            bool dirty = false;
            // Only unfinished kill bounties whose target equals the killed prefab name advance,
            // one step each. The list is saved only if one of them changed.
            foreach (Bounty b in list.Where(b => b.Type == "kill" && b.Target == name && b.Progress < b.Needed))
            {
                b.Progress++;
                dirty = true;
                // The message fires on the kill that reaches Needed. Later kills are skipped by
                // the Progress filter above.
                if (b.Progress >= b.Needed)
                    p.Message(MessageHud.MessageType.Center, FefLoc.L("Bounty complete! Turn it in at any vendor."));
            }
            if (dirty) Save(p, list);
        }

        // Gather mode counts inventory + the Bag of Holding.
        public static int GatherHave(Player p, Bounty b)
        {
            string token = b.ItemToken();
            if (token == null) return 0;
            // Counts by shared name in the player's inventory, and adds the Bag of Holding's count
            // when a bag exists.
            int n = FairyBagOfHolding.RawCount(p.GetInventory(), token);
            BagBox bag = FairyBagOfHolding.Bag;
            if (bag != null) n += FairyBagOfHolding.RawCount(bag, token);
            return n;
        }

        public static bool CanTurnIn(Player p, Bounty b)
        {
            // Kill bounties need recorded progress. Gather bounties are judged on the items held
            // right now, including the bag.
            return b.Type == "kill" ? b.Progress >= b.Needed : GatherHave(p, b) >= b.Needed;
        }

        public static void TurnIn(Player p, int index)
        {
            List<Bounty> list = Active(p);
            if (index < 0 || index >= list.Count) return;
            Bounty b = list[index];
            // The goal is checked again here, so a stale button cannot pay for an unfinished
            // bounty.
            if (!CanTurnIn(p, b)) return;
            if (b.Type == "gather")
            {
                string token = b.ItemToken();
                // CraftScope is raised only around the removal and lowered in finally, so it
                // returns to its previous value even if RemoveItem throws.
                FairyBagOfHolding.CraftScope++;
                try { p.GetInventory().RemoveItem(token, b.Needed, -1, false); }
                finally { FairyBagOfHolding.CraftScope--; }
            }
            // The bounty is removed, the list saved and the offer marked done before any reward is
            // given.
            list.RemoveAt(index);
            Save(p, list);
            MarkDone(p, b);
            // Pays the stored Reward in Coins, dropping them on the ground when the inventory is
            // full.
            GiveOrDrop(p, ObjectDB.instance.GetItemPrefab("Coins"), b.Reward);
            string bonus = "";
            // Occasionally sweeten the deal with a magic item.
            if (UnityEngine.Random.value < 0.3f)
            {
                // Runs only on the 30 percent roll. It then gives a scroll 60 percent of the time
                // and a wondrous item otherwise, about 18 and 12 percent overall. A null prefab or
                // an unknown item gives no bonus.
                string prefab = UnityEngine.Random.value < 0.6f ? FairyMagicItems.RandomScrollPrefab() : FairyMagicItems.RandomWondrousPrefab();
                GameObject itemPrefab = prefab != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
                if (itemPrefab != null)
                {
                    GiveOrDrop(p, itemPrefab, 1);
                    bonus = " and " + Localization.instance.Localize(itemPrefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
                }
            }
            // Adds one to a running count of turned-in bounties in character data.
            CD.Add(p, "fef_bounties_done", 1);
            p.Message(MessageHud.MessageType.Center, FefLoc.L("Bounty rewarded: " + b.Reward + " coins" + bonus + "!"));
            FairyJournal.Log(p, "Completed a bounty: " + b.Describe() + " (" + b.Reward + " coins" + bonus + ")");
        }

        // ---------- adventurers log tab ----------
        public static string CurrentVendor;     // set when an offer board is opened

        /// <summary>
        /// Immediate-mode GUI redrawn every frame: the active bounties with Turn in and Abandon
        /// buttons, plus today's offers when a vendor board is open.
        /// </summary>
        public static void DrawTab(Player p, GUIStyle h, GUIStyle txt, GUIStyle small, GUIStyle btn)
        {
            GUILayout.Label(FefLoc.L("Your bounties"), h);
            List<Bounty> active = Active(p);
            if (active.Count == 0)
                GUILayout.Label(FefLoc.L("None. Ask any vendor (Haldor, Hildir...) for work: \"Bounties\" in their dialogue."), txt);
            // Turning in and accepting are offered only while a vendor board is open. Otherwise
            // the tab is a list with Abandon buttons only.
            bool turnInHere = !string.IsNullOrEmpty(CurrentVendor);
            for (int i = 0; i < active.Count; i++)
            {
                Bounty b = active[i];
                GUILayout.BeginHorizontal();
                string progress = b.Type == "gather" ? " (you have " + GatherHave(p, b) + ")" : "";
                GUILayout.Label(FefLoc.L(b.Describe() + progress + " - reward " + b.Reward + " coins"), txt);
                // Turn in is greyed out away from vendors or until CanTurnIn passes. GUI.enabled
                // is restored right after, so later controls stay clickable.
                GUI.enabled = turnInHere && CanTurnIn(p, b);
                if (GUILayout.Button(FefLoc.L("Turn in"), btn, GUILayout.Width(90f)))
                {
                    TurnIn(p, i);
                    GUI.enabled = true;
                    GUILayout.EndHorizontal();
                    // After a turn-in, the loaded list no longer matches the saved one, so the
                    // loop stops. EndHorizontal is called first to keep the layout groups
                    // balanced.
                    break;
                }
                GUI.enabled = true;
                if (GUILayout.Button(FefLoc.L("Abandon"), btn, GUILayout.Width(90f)))
                {
                    Abandon(p, i);
                    GUILayout.EndHorizontal();
                    // Abandon also shifts the indexes, so the remaining rows wait for the next
                    // frame.
                    break;
                }
                GUILayout.EndHorizontal();
            }
            if (!turnInHere && active.Count > 0)
                GUILayout.Label(FefLoc.L("Turn bounties in at any vendor."), small);

            if (turnInHere)
            {
                GUILayout.Space(12f);
                GUILayout.Label(FefLoc.L("Today's offers"), h);
                // Offers are rolled again every frame with the same seed, so the board stays the
                // same without a stored copy.
                foreach (Bounty b in Offers(p, CurrentVendor))
                {
                    GUILayout.BeginHorizontal();
                    GUILayout.Label(FefLoc.L(b.Describe() + " - reward " + b.Reward + " coins"), txt);
                    // An offer already turned in today shows a label instead of Accept. For the
                    // other offers, Accept's own checks still apply.
                    if (DoneToday(p, b))
                        GUILayout.Label(FefLoc.L("Done today"), small, GUILayout.Width(90f));
                    else if (GUILayout.Button(FefLoc.L("Accept"), btn, GUILayout.Width(90f)))
                        Accept(p, b);
                    GUILayout.EndHorizontal();
                }
                GUILayout.Label(FefLoc.L("Offers change every day. Rewards: coins, and sometimes a spell scroll or magic item."), small);
            }
        }

        public static void OpenBoard(string vendorName)
        {
            // A null vendor name becomes "vendor", so the board still counts as open.
            CurrentVendor = vendorName ?? "vendor";
            FairyAdventurersLog.Open(FairyAdventurersLog.Tab.Bounties);
        }
    }

    // Clear the offer board's vendor state when the log is not open.
    [HarmonyPatch(typeof(Player), nameof(Player.Update))]
    public static class FairyBounties_VendorState_Patch
    {
        private static void Postfix(Player __instance)
        {
            // Runs after every Player.Update for the local player only. Once the log is closed it
            // clears the vendor, so opening the log from elsewhere later shows no turn-in or
            // offers.
            if (ReferenceEquals(__instance, Player.m_localPlayer) && !FairyAdventurersLog.IsOpen)
                FairyBounties.CurrentVendor = null;
        }
    }

}
