using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Quest hand-ins count items in the bag too, and a hand-in takes them from
    /// the inventory and the bag of the local player.
    ///
    /// The count: the inventory (equipped items left out) plus the bag.
    ///
    /// The taking: the server answers a hand-in with "take|id|prefab|count"; the
    /// client takes the items and reports back with "taken|id|name|count".
    /// Only items matching the prefab or its shared name are counted and taken.
    /// </summary>
    public static class FefQuestItems
    {
        /// <summary>
        /// Stack counts of matching items, split between the inventory and the bag, so the labels
        /// can show both parts.
        /// </summary>
        public struct Have
        {
            public int Inv, Bag;
            public int Total { get { return Inv + Bag; } }
        }

        /// <summary>
        /// While set, OnTake queues incoming take requests in Held instead of acting on them;
        /// ReleaseHeld clears it and replays them.
        /// </summary>
        internal static bool HoldReplies;

        static string Shared(string prefab) { return FefRealmPlus.ItemSharedName(prefab); }

        /// <summary>
        /// An item matches by its shared name or by its drop prefab's name, so either form of the
        /// id finds it.
        /// </summary>
        static bool Matches(ItemDrop.ItemData it, string prefab, string shared)
        {
            return it != null && it.m_shared != null && (it.m_shared.m_name == shared
                || (it.m_dropPrefab != null && it.m_dropPrefab.name == prefab));
        }

        static bool Equipped(Player p, ItemDrop.ItemData it)
        {
            // Checks both the item's own flag and the player's equip state, so an item counts as
            // equipped if either says so.
            return (it.m_equipped) || (p != null && p.IsItemEquiped(it));
        }

        // Items in grid row 0 and favorites are kept: a hand-in takes them last.
        static bool Kept(ItemDrop.ItemData it)
        {
            return it.m_gridPos.y == 0 || FairyBagOfHolding.IsFavorite(it);
        }

        static BagBox BagOf(Player p)
        {
            // Only the local player has a bag here; for anyone else the bag counts as empty and
            // nothing is taken from it.
            if (p == null || p != Player.m_localPlayer) return null;
            return FairyBagOfHolding.Bag;
        }

        public static Have CountSplit(Player p, string prefab)
        {
            // A null player or an empty prefab gives zero in both parts.
            var h = new Have();
            if (p == null || string.IsNullOrEmpty(prefab)) return h;
            string shared = Shared(prefab);
            // Equipped items are left out, so a worn or held item is never counted toward a
            // hand-in.
            foreach (var it in p.GetInventory().GetAllItems())
                if (Matches(it, prefab, shared) && !Equipped(p, it))
                    h.Inv += it.m_stack;
            var bag = BagOf(p);
            if (bag != null)
                foreach (var it in bag.GetAllItems())
                    if (Matches(it, prefab, shared))
                        h.Bag += it.m_stack;
            return h;
        }

        public static int Count(Player p, string prefab)
        {
            return CountSplit(p, prefab).Total;
        }

        /// Removes n when at least that many are there; returns the number
        /// removed, or 0 when there wasn't enough to take.
        // Order: loose inventory items first, then the bag, then kept items.
        public static int Take(Player p, string prefab, int n)
        {
            // The full count is checked before anything is removed, so a short player loses
            // nothing.
            if (p == null || n <= 0 || Count(p, prefab) < n) return 0;
            string shared = Shared(prefab);
            var inv = p.GetInventory();
            var held = inv.GetAllItems().Where(it => Matches(it, prefab, shared) && !Equipped(p, it)).ToList();
            int left = n;
            // Within each group the lowest quality goes first, then the smallest stacks. Needing 5
            // from loose stacks of 2 and 10 takes all 2, then 3 from the 10.
            foreach (var it in held.Where(it => !Kept(it)).OrderBy(it => it.m_quality).ThenBy(it => it.m_stack).ToList())
                left -= TakeFrom(inv, it, left);
            var bag = BagOf(p);
            if (left > 0 && bag != null)
                foreach (var it in bag.GetAllItems().Where(it => Matches(it, prefab, shared))
                    .OrderBy(it => it.m_quality).ThenBy(it => it.m_stack).ToList())
                    left -= TakeFrom(bag, it, left);
            // Kept items are touched only when the loose inventory and the bag together fall
            // short.
            if (left > 0)
                foreach (var it in held.Where(it => Kept(it)).OrderBy(it => it.m_quality).ThenBy(it => it.m_stack).ToList())
                    left -= TakeFrom(inv, it, left);
            // Reached only when a removal took less than asked even though the count check passed.
            if (left > 0) Jotunn.Logger.LogWarning("PelmezoQuestItems: took " + (n - left) + "/" + n + " " + prefab);
            return n - left;
        }

        static int TakeFrom(BagBox bag, ItemDrop.ItemData it, int want)
        {
            if (want <= 0 || it == null) return 0;
            int take = UnityEngine.Mathf.Min(want, it.m_stack);
            if (take <= 0) return 0;
            // Returns what the bag reports as removed, which can be less than take.
            return bag.RemoveItem(it, take);
        }

        static int TakeFrom(Inventory inv, ItemDrop.ItemData it, int want)
        {
            if (want <= 0 || it == null) return 0;
            int take = Mathf.Min(want, it.m_stack);
            if (take <= 0) return 0;
            // A whole stack is removed as an item, a part by amount; the return assumes the
            // removal took all of take.
            if (take >= it.m_stack) inv.RemoveItem(it); else inv.RemoveItem(it, take);
            return take;
        }
        /// <summary>
        /// The bag part is shown only when the bag holds some; with 3 in the inventory and 2 in the
        /// bag this reads "Hand over (3 + 2 in your bag)".
        /// </summary>
        public static string HandLabel(Have h)
        {
            return h.Bag > 0
                ? FefLoc.F("Hand over ({0} + {1} in your bag)", h.Inv, h.Bag)
                : FefLoc.F("Hand over ({0})", h.Inv);
        }

        public static string NeedLine(int need, string item, Have h)
        {
            return h.Bag > 0
                ? FefLoc.F("You need {0} {1} - you have {2} ({3} more in your bag).", need, item, h.Inv, h.Bag)
                : FefLoc.F("You need {0} {1} - you have {2}.", need, item, h.Inv);
        }

        /// Hand-ins sent from the board, with the time they were sent: a second
        /// click does not send the same request again until the answer arrives
        /// or the flight times out.
        static readonly Dictionary<string, float> s_inFlight = new Dictionary<string, float>();
        /// <summary>
        /// In seconds of real time, so a paused or slowed game does not stretch it.
        /// </summary>
        const float FlightTimeout = 10f;

        public static bool InFlight(string id)
        {
            float t;
            if (id == null || !s_inFlight.TryGetValue(id, out t)) return false;
            // An expired entry is dropped on the first query after it runs out, so a new hand-in
            // can be sent.
            if (Time.realtimeSinceStartup - t > FlightTimeout) { s_inFlight.Remove(id); return false; }
            return true;
        }

        /// The board's hand-in: when the items are on hand and no hand-in for this
        /// job is already out, sends the turn-in and returns the reply line;
        /// null otherwise.
        public static string BoardHandIn(RQuest q, Player p)
        {
            if (q == null || p == null) return null;
            if (InFlight(q.Id)) return null;
            // The count is checked here only to avoid a pointless request; the items are taken
            // later, when the server's take request arrives.
            if (Count(p, q.Target) < q.Count) return null;
            // Marked before sending, so a click in the same frame already sees the job in flight.
            s_inFlight[q.Id] = Time.realtimeSinceStartup;
            FefRealmPlus.Send("turnin|" + q.Id + "|" + p.GetPlayerName() + "|1|" + q.Count);
            return "\"Just what I needed.\"";
        }

        /// Take requests that arrived while replies were held; they are
        /// replayed by ReleaseHeld.
        internal static readonly System.Collections.Generic.List<string> Held = new System.Collections.Generic.List<string>();

        /// On the client: take what the server asked for and report how many
        /// were taken.
        internal static void OnTake(string id, string prefab, int count)
        {
            if (HoldReplies) { Held.Add(id + "|" + prefab + "|" + count); return; }
            var p = Player.m_localPlayer;
            // Clears this job's in-flight mark. Without a mark and without a local player there is
            // nobody to answer for; with a mark, a missing player still answers with 0 taken.
            if (!s_inFlight.Remove(id ?? "") && p == null) return;
            int got = p != null ? Take(p, prefab, count) : 0;
            FefRealmPlus.Send("taken|" + id + "|" + (p != null ? p.GetPlayerName() : "") + "|" + got);
        }

        /// Stops holding replies and replays the held take requests in order.
        internal static void ReleaseHeld()
        {
            HoldReplies = false;
            // Copied first so the replay walks a fixed list even if OnTake adds to Held again.
            var list = new System.Collections.Generic.List<string>(Held);
            Held.Clear();
            // Entries with fewer than three parts are dropped without an answer.
            foreach (var h in list) { var h2 = h.Split('|'); if (h2.Length >= 3) OnTake(h2[0], h2[1], RQuest.I(h2[2])); }
        }

        internal static void ClearInFlight() { s_inFlight.Clear(); }

        /// On the server: hand-ins waiting for the client's answer, by job id,
        /// with the sender and the time the request went out.
        static readonly Dictionary<string, Pending> s_pending = new Dictionary<string, Pending>();
        struct Pending { public long Sender; public float Time; }

        internal static void ServerAsk(long sender, RQuest q, Action<long, string> to)
        {
            // Only a job with status "accepted" can be handed in; any other status or a missing
            // job gets a refusal.
            if (q == null || q.Status != "accepted")
            {
                to.Invoke(sender, "msg|That job isn't open any more.|0||0");
                return;
            }
            // One request per job until it is answered or times out: someone else
            // asking meanwhile gets a refusal, a repeat from the same sender is ignored.
            Pending cur;
            // An entry older than FlightTimeout no longer blocks and is overwritten below.
            if (s_pending.TryGetValue(q.Id, out cur) && Time.realtimeSinceStartup - cur.Time < FlightTimeout)
            {
                if (cur.Sender != sender) to.Invoke(sender, "msg|Someone is already handing that in.|0||0");
                return;
            }
            s_pending[q.Id] = new Pending { Sender = sender, Time = Time.realtimeSinceStartup };
            to.Invoke(sender, "take|" + q.Id + "|" + q.Target + "|" + q.Count);
        }

        /// The client's answer: true when the full count was taken for an open job
        /// this sender was asked about; otherwise the sender is told why and the
        /// taken items are named in the reply.
        internal static bool ServerTaken(long sender, RQuest q, int n, Action<long, string> to)
        {
            if (q == null) return false;
            Pending pend;
            // Only an answer from the sender that was asked counts, and it ends that pending
            // entry. An entry found here counts even when older than FlightTimeout.
            bool pended = s_pending.TryGetValue(q.Id, out pend) && pend.Sender == sender;
            if (pended) s_pending.Remove(q.Id);
            if (!pended || q.Status != "accepted")
            {
                // When the job can't be completed, items already taken are still named in the
                // reply so the sender knows what they lost.
                if (n > 0) to.Invoke(sender, "msg|That job isn't open any more.|0|" + q.Target + "|" + n);
                return false;
            }
            // A short answer fails the hand-in even though those items are gone; they are named in
            // the reply, then the refusal follows.
            if (n < q.Count)
            {
                if (n > 0) to.Invoke(sender, "msg||0|" + q.Target + "|" + n);
                to.Invoke(sender, "msg|You don't have enough to hand over.|0||0");
                return false;
            }
            return true;
        }

        internal static bool Pended(string id) { return id != null && s_pending.ContainsKey(id); }

        internal static void ResetForTest() { s_pending.Clear(); s_inFlight.Clear(); Held.Clear(); HoldReplies = false; }
    }
}
