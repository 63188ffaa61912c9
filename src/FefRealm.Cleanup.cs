using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// A campaign leaves its places behind — the tavern it started in stays (and what was left there), and so does
    /// every realm it raised, while the world goes on around them. Stale ones can be taken down, and what's in
    /// them with them: <c>fef campaign cleanup …</c> on a schedule after the last chapter is won, or on demand —
    /// players inside are brought home first. Containers in the places are emptied into the hub's chest
    /// before they go, so nothing that survived the climb is lost with them; player-built pieces standing on a
    /// place block the cleanup (move them, or force). Server-authoritative; the schedule is saved in the
    /// campaign memory, and a restart resumes it.
    /// </summary>
    public static class FefRealmCleanup
    {
        public static ConfigEntry<float> AfterMinutes;   // minutes after the last chapter is won; <= 0 → only on demand
        public static ConfigEntry<string> Keep;          // hub | hub,lair | none — which of the campaign's places stay

        /// <summary>
        /// All cleanup state lives under this one memory key, so removing the key both finishes and
        /// cancels a cleanup, and the name, hub and place list go with it.
        /// </summary>
        public const string MemKey = "_cleanup";
        public const string RpcEvacuate = "FEF_RealmEvacuate";

        public static int LastRemoved, LastMoved;
        public static string LastResult = "";
        static float s_next;
        /// <summary>
        /// These are the hashed names of the strings the mod stamps on world objects. fef_realm
        /// holds the key of the place that owns the object, and an empty value means the object has
        /// no owner.
        /// </summary>
        static readonly int ZRealm = "fef_realm".GetStableHashCode();
        static readonly int ZPen = "fef_pen".GetStableHashCode();
        static readonly int ZObj = "fef_obj".GetStableHashCode();
        static readonly int ZCache = "fef_cache".GetStableHashCode();

        public static void Init(ConfigFile cfg)
        {
            AfterMinutes = cfg.Bind("3 Realm Forge", "CleanupAfterCampaignMinutes", 30f,
                FairyRacePlugin.AdminOnly("Minutes after a campaign's last chapter is won before its places are taken down " +
                    "(players inside are sent home first). 0 = never on its own (fef campaign cleanup now).",
                    new AcceptableValueRange<float>(0f, 1440f)));
            Keep = cfg.Bind("3 Realm Forge", "CleanupKeep", "hub",
                FairyRacePlugin.AdminOnly("Which of a finished campaign's places stay: hub (the tavern where it started), hub,lair (and the villain's lair), or none.",
                    new AcceptableValueList<string>("hub", "hub,lair", "none")));
        }

        static Dictionary<string, string> M => FefRealmPlus.Mem(MemKey);
        /// <summary>
        /// Network time is used so that a saved due time still compares correctly after a restart.
        /// Time.time is used only when there is no network.
        /// </summary>
        static double Now => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
        /// <summary>
        /// Text that is missing or can't be parsed reads as 0, so a broken due time counts as
        /// already due.
        /// </summary>
        static double D(string s) => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0;
        /// <summary>
        /// Writes with the invariant culture and up to three decimals, e.g. 1234.56789 →
        /// "1234.568".
        /// </summary>
        static string S(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

        /// <summary>Which places a campaign should take down: every chapter's realm (but the last one, the villain's lair,
        /// if <paramref name="keep"/> names it), and the hub only when nothing is kept.</summary>
        public static List<string> RealmsToClean(RCampaign c, string keep)
        {
            // Example: chapters A, B, C with hub H. "hub" gives A,B,C; "hub,lair" gives A,B;
            // "none" gives A,B,C,H. A null campaign gives an empty list.
            var r = new List<string>();
            if (c == null) return r;
            keep = (keep ?? "hub").ToLowerInvariant();
            for (int i = 0; i < c.Chapters.Count; i++)
            {
                if (i == c.Chapters.Count - 1 && keep.Contains("lair")) continue;
                if (!string.IsNullOrEmpty(c.Chapters[i].Realm)) r.Add(c.Chapters[i].Realm);
            }
            // The hub is taken down only when keep is exactly "none". Any other value keeps it.
            if (keep == "none" && !string.IsNullOrEmpty(c.Hub)) r.Add(c.Hub);
            return r.Distinct().ToList();
        }

        /// <summary>Schedule the cleanup of a won campaign (restart-safe).</summary>
        public static void Schedule(RCampaign c, float minutes)
        {
            if (c == null) return;
            var m = M;
            m["seed"] = c.Seed ?? "";
            m["name"] = c.Name ?? "";
            m["hub"] = c.Hub ?? "";
            // The list of places is fixed when the cleanup is scheduled. A later change to
            // CleanupKeep doesn't affect a cleanup that is already waiting.
            m["realms"] = string.Join(",", RealmsToClean(c, Keep?.Value ?? "hub"));
            // Negative minutes are clamped to 0, which makes the cleanup due at once.
            m["due"] = S(Now + Mathf.Max(0, minutes) * 60d);
            m["phase"] = "wait";                          // wait → evacuated (→ done: realms forgotten)
            FefRealmPlus.Dirty();
            FefCampaign.Log("DM", $"{c.Name}: its places will be taken down {(minutes <= 0 ? "now" : "in " + Mathf.RoundToInt(minutes) + " minutes")} (fef campaign cleanup status).");
        }

        public static bool Pending
        {
            // Any non-empty phase counts as waiting, whether it is "wait" or "evacuated".
            get { return M.TryGetValue("phase", out var p) && !string.IsNullOrEmpty(p); }
        }

        public static string Cancel()
        {
            if (!Pending) return "No cleanup is waiting.";
            FefRealmPlus.Memory.Remove(MemKey);
            FefRealmPlus.Dirty();
            return "Cleanup cancelled; the places stay.";
        }

        public static void OnCampaignWon(RCampaign c)
        {
            float after = AfterMinutes != null ? AfterMinutes.Value : 30f;
            // With 0 minutes nothing is scheduled; the places come down only through the admin
            // command.
            if (after <= 0) return;
            Schedule(c, after);
        }

        public static void ServerTick()
        {
            // The check runs at most every two seconds of local time, and only on the server.
            if (!FefRealmPlus.IsServer || Time.time < s_next || !Pending) return;
            s_next = Time.time + 2f;
            var m = M;
            // A missing due time reads as "0", so the cleanup runs on the next check.
            if (Now < D(m.TryGetValue("due", out var d) ? d : "0")) return;
            Step(force: false);
        }

        /// <summary>
        /// Step the cleanup: refuses while player-built pieces stand on the places (unless forced / re-asked).
        /// First pass: everyone inside is told and sent home. Once they are (a few seconds on), second pass:
        /// items in the places' containers go to the hub's chest, the places' world objects and anything the mod
        /// spawned there are removed, and the places are forgotten.
        /// </summary>
        public static string Step(bool force)
        {
            var m = M;
            var realms = Realms();
            // Places whose records are already gone are filtered out. When none are left, the
            // state is cleared instead of waiting forever.
            if (realms.Count == 0) { FefRealmPlus.Memory.Remove(MemKey); FefRealmPlus.Dirty(); return LastResult = "Nothing to clean."; }
            // The piece check runs on both passes, so a piece built during the eight-second gap
            // blocks the second pass too.
            if (!force)
            {
                var pen = PlayerPiecesOn(realms);
                if (pen.Count > 0)
                {
                    m["due"] = S(Now + 600);             // ask again in ten minutes
                    m["phase"] = "wait";                 // players may walk back in meanwhile: evacuate again
                    m["blocked"] = pen.Count.ToString(CultureInfo.InvariantCulture);
                    FefRealmPlus.Dirty();
                    return LastResult = pen.Count + " player-built piece(s) stand on these places (" +
                        string.Join(", ", pen.Take(5)) + "). Move them, or fef campaign cleanup force.";
                }
            }
            // A fight in turns delays both passes by 30 seconds, even when forced.
            if (FefCombat.Active && realms.Contains(FefCombat.Realm))
            { m["due"] = S(Now + 30); m["phase"] = "wait"; FefRealmPlus.Dirty(); return LastResult = "A fight in turns is going on there - the cleanup waits for it."; }
            // The second pass starts only once the first has marked the phase; a fresh start
            // always evacuates first.
            if (m.TryGetValue("phase", out var ph) && ph == "evacuated")
                return LastResult = TakeDown(realms, m.TryGetValue("hub", out var h) ? h : null, force);
            var name = m.TryGetValue("name", out var n) ? n : "the campaign";
            Banner("The tale of " + name + " is told", "Its places fade from the world. Anyone still there is going home.");
            foreach (var key in realms) Evacuate(key);
            m["phase"] = "evacuated";
            m["due"] = S(Now + 8);                        // give them a moment to leave
            FefRealmPlus.Dirty();
            // Resetting the throttle makes the next tick check right away; the eight-second due
            // time still holds the second pass back.
            s_next = 0;
            return LastResult = "Everyone inside is going home; the places come down in a few seconds.";
        }

        static List<string> Realms()
        {
            var raw = M.TryGetValue("realms", out var v) ? v : "";
            // Only keys that still have a realm record are kept, so a place removed in some other
            // way is not counted or touched.
            return raw.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(k => FefRealm.Records.Any(r => r.Key == k)).ToList();
        }

        static string TakeDown(List<string> realms, string hub, bool force)
        {
            int removed = 0, moved = 0;
            // Loot is moved before the containers are destroyed, because the items would be lost
            // with them. A failure here is only logged and the takedown goes on.
            try { moved = MoveLoot(realms, hub); } catch (Exception e) { Jotunn.Logger.LogWarning("Realm cleanup: loot: " + e.Message); }
            foreach (var key in realms)
            {
                removed += DestroyRealmObjects(key);
                try { FefRealm.ServerRemove(key); } catch (Exception e) { Jotunn.Logger.LogWarning("Realm cleanup: remove " + key + ": " + e.Message); }
            }
            // State is cleared even when single removals failed, so a failed place is not retried.
            FefRealmPlus.Memory.Remove(MemKey);
            FefRealmPlus.Dirty();
            LastRemoved = removed; LastMoved = moved;
            var res = realms.Count + " place(s) taken down, " + removed + " thing(s) in them removed" +
                (moved > 0 ? ", " + moved + " unclaimed item stack(s) moved to the hub's chest" : "") + ".";
            FefCampaign.Log("DM", res);
            return res;
        }

        /// <summary>Where a place lies and how far it reaches: from its built instance if it's up, else from its record.</summary>
        public static bool Shape(string key, out Vector3 anchor, out float radius)
        {
            anchor = Vector3.zero;
            radius = 0f;
            var inst = FefRealm.Find(key);
            if (inst != null)
            {
                anchor = inst.Anchor;
                radius = inst.Radius;
                return true;
            }
            var rec = FefRealm.Records.FirstOrDefault(r => r.Key == key);
            if (rec == null) return false;
            anchor = rec.HasAnchor ? rec.Anchor : FefRealmBuild.AnchorFor(rec.Slot, FefRealm.ModeOf(rec));
            // Example: a layout R of 100 gives a reach of 125. If generation fails, the reach
            // falls back to 120.
            try { radius = (float)FefRealm.Gen(rec).Layout.R * 1.25f; }
            catch { radius = 120f; }
            // Returns false only when there is neither an instance nor a record. Anchor and radius
            // then stay zero, and the callers skip radius 0.
            return true;
        }

        static bool Inside(Vector3 p, Vector3 anchor, float radius)
        {
            var d = p - anchor;
            // The test is horizontal distance against 1.15 × radius (radius 125 → 143.75), within
            // 80 below and 260 above the anchor.
            return new Vector2(d.x, d.z).magnitude < radius * 1.15f && d.y > -80 && d.y < 260;
        }

        /// <summary>The world object table is private; it is read through reflection.</summary>
        static IDictionary Zdos()
        {
            // Returns null if the field can't be found; every caller then does nothing.
            return AccessTools.Field(typeof(ZDOMan), "m_objectsByID")?.GetValue(ZDOMan.instance) as IDictionary;
        }

        static string PrefabName(ZDO z)
        {
            var pf = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(z.GetPrefab()) : null;
            // Gives an empty name when there is no scene or the prefab is unknown.
            return pf != null ? pf.name : "";
        }

        /// <summary>Player-built pieces (a creator set, not stamped by the mod, no owning realm) standing on the places.</summary>
        public static List<string> PlayerPiecesOn(List<string> realms)
        {
            var out_ = new List<string>();
            IDictionary zdos = Zdos();
            if (zdos == null) return out_;
            var shapes = realms.Select(k =>
            {
                Shape(k, out var a, out var r);
                return (key: k, anchor: a, radius: r);
            }).Where(s => s.radius > 0).ToList();
            foreach (var obj in zdos.Values)
            {
                // Only objects with a creator count as player-built.
                if (!(obj is ZDO z) || z.GetLong(ZDOVars.s_creator, 0L) == 0) continue;
                if (!string.IsNullOrEmpty(z.GetString(ZRealm, ""))) continue;                       // the mod's own piece
                Vector3 p = z.GetPosition();
                foreach (var (k, anchor, radius) in shapes)
                    if (Inside(p, anchor, radius)) { out_.Add(PrefabName(z) + " in " + FefRealmPlus.RealmName(k)); break; }
            }
            return out_;
        }

        /// <summary>World objects standing inside the place, removed — except player pieces (creator set).</summary>
        public static int DestroyRealmObjects(string key)
        {
            IDictionary zdos = Zdos();
            if (zdos == null) return 0;
            Shape(key, out var anchor, out var radius);
            var kill = new List<ZDO>();
            foreach (var obj in zdos.Values)
            {
                if (!(obj is ZDO z)) continue;
                var realm = z.GetString(ZRealm, "");
                // Objects stamped with this place are removed wherever they stand, creator or not.
                if (realm == key) { kill.Add(z); continue; }                                          // the mod's own pieces there
                if (realm.Length > 0) continue;                                                      // another place's piece
                if (z.GetLong(ZDOVars.s_creator, 0L) != 0) continue;                                 // a player's piece: theirs to keep
                var pen = z.GetString(ZPen, ""); var obj2 = z.GetString(ZObj, "");
                if (pen == key || obj2 == key) { kill.Add(z); continue; }                            // a penned beast / placed object of this place
                if (pen.Length > 0 || obj2.Length > 0) continue;                                     // belongs to something else
                // Without a known reach, only stamped, penned or placed objects of this place are
                // removed.
                if (radius <= 0 || !Inside(z.GetPosition(), anchor, radius)) continue;
                // Tombstones are left alone, so a death's items are never swept up.
                if (PrefabName(z).StartsWith("Player_tombstone", StringComparison.Ordinal)) continue; // someone's death might be here
                if (z.GetBool(ZDOVars.s_tamed, false)) continue;                                     // a tame creature is a player's companion, not the place's
                // spawned props, loot caches and loose items only
                bool propStamp = z.GetBool(FefDm.ZSpawn, false), cache = z.GetBool(ZCache, false);
                var pf = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(z.GetPrefab()) : null;
                bool item = pf != null && pf.GetComponent<ItemDrop>() != null;
                if (propStamp || cache || item) kill.Add(z);
            }
            foreach (var z in kill)
            {
                try
                {
                    // The server takes ownership first, so the destroy isn't overridden by the
                    // peer that owned the object.
                    if (!z.IsOwner()) z.SetOwner(ZDOMan.GetSessionID());
                    var nv = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(z) : null;
                    // A loaded object is destroyed through the scene; one that isn't loaded is
                    // removed as data only.
                    if (nv != null) ZNetScene.instance.Destroy(nv.gameObject);
                    else ZDOMan.instance.DestroyZDO(z);
                }
                catch (Exception e) { Jotunn.Logger.LogWarning("Realm cleanup: " + e.Message); }
            }
            // Counts every object chosen, including any whose removal threw.
            return kill.Count;
        }

        /// <summary>Items in the removed places' containers go into the hub's chest (and fresh chests beside it when it's full) before they're destroyed.</summary>
        public static int MoveLoot(List<string> realms, string hub)
        {
            if (string.IsNullOrEmpty(hub) || realms.Contains(hub)) return 0;    // hub also being taken down → nowhere to put it
            IDictionary zdos = Zdos();
            if (zdos == null) return 0;
            var items = new List<ItemDrop.ItemData>();
            ZDO home = null;
            foreach (var obj in zdos.Values)
            {
                if (!(obj is ZDO z)) continue;
                var k = z.GetString(ZRealm, "");
                // Only containers stamped with the hub or one of these places are read. Unstamped
                // containers inside a place are not emptied.
                if (k != hub && !realms.Contains(k)) continue;
                var pf = ZNetScene.instance.GetPrefab(z.GetPrefab());
                var cont = pf != null ? pf.GetComponent<Container>() : null;
                if (cont == null) continue;
                // The first hub container met becomes the target. The table's enumeration order
                // decides which one that is.
                if (k == hub) { if (home == null) home = z; continue; }
                var inv = Load(z, cont);
                // Clones are taken because the originals go with their containers.
                if (inv != null) items.AddRange(inv.GetAllItems().Select(i => i.Clone()));
            }
            // With no hub chest, nothing is moved and the items go with the places.
            if (items.Count == 0 || home == null) return 0;
            var prefab = ZNetScene.instance.GetPrefab(home.GetPrefab());
            var hubCont = prefab.GetComponent<Container>();
            int placed = 0, spill = 0;
            var target = home;
            var inv2 = Load(target, hubCont) ?? new Inventory("hub", null, hubCont.m_width, hubCont.m_height);
            foreach (var it in items)
            {
                if (!inv2.AddItem(it))
                {
                    Save(target, inv2);     // container full → a fresh chest beside the hub's for the rest
                    spill++;
                    // Each extra chest is set 1.2 m further along the hub chest's own x axis: 1.2,
                    // 2.4, and so on.
                    target = ZDOMan.instance.CreateNewZDO(home.GetPosition() + home.GetRotation() * new Vector3(1.2f * spill, 0, 0), home.GetPrefab());
                    target.Persistent = true;
                    target.SetPrefab(home.GetPrefab());
                    target.SetRotation(home.GetRotation());
                    // Extra chests are stamped as the hub's, so a later cleanup that keeps the hub
                    // leaves them in place.
                    target.Set(ZRealm, hub);
                    inv2 = new Inventory("hub", null, hubCont.m_width, hubCont.m_height);
                    // An item that doesn't fit even an empty chest is skipped and not counted.
                    if (!inv2.AddItem(it)) continue;
                }
                placed++;
            }
            // The last chest in use is written here; earlier full ones were written when they
            // overflowed.
            Save(target, inv2);
            return placed;
        }

        static Inventory Load(ZDO z, Container cont)
        {
            var b = z.GetByteArray(ZDOVars.s_items, null);
            var inv = new Inventory("realm", null, cont.m_width, cont.m_height);
            // No stored data gives an empty inventory of the container's size.
            if (b == null || b.Length == 0) return inv;
            inv.Load(new ZPackage(b));
            return inv;
        }

        static void Save(ZDO z, Inventory inv)
        {
            var pkg = new ZPackage();
            inv.Save(pkg);
            if (!z.IsOwner()) z.SetOwner(ZDOMan.GetSessionID());
            z.Set(ZDOVars.s_items, pkg.GetArray());
            var nv = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(z) : null;   // live chest → push the change
            var c = nv != null ? nv.GetComponent<Container>() : null;
            if (c != null)
            {
                // A live chest is made to re-read the data that was just written; if that fails,
                // the written data stays and the error is ignored.
                try { AccessTools.Method(typeof(Container), "Load")?.Invoke(c, null); }
                catch { }
            }
        }

        static void Banner(string title, string sub)
        {
            // The payload is split on '|', so a pipe inside the texts would shift the fields.
            var payload = "banner|" + title.Replace("|", "/") + "|" + sub.Replace("|", "/");
            if (ZRoutedRpc.instance == null) FefRealmPlusRunner.OnBanner(payload);
            else ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "FEF_RealmPlusBanner", payload);
        }

        static void Evacuate(string key)
        {
            if (ZRoutedRpc.instance == null) { OnEvacuate(0, key); return; }
            // Sent to every peer; each one decides for its own player.
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcEvacuate, key);
        }

        public static void OnEvacuate(long sender, string key)
        {
            var me = Player.m_localPlayer;
            if (me == null) return;
            var place = FefRealm.InstanceAt(me.transform.position);
            // Only a local player standing in the place with this key is sent home.
            if (place == null || place.Key != key) return;
            me.Message(MessageHud.MessageType.Center, FefLoc.L("The place fades around you - you're going home."));
            FefRealm.ReturnHome(me);
        }

        public static string Status()
        {
            if (!Pending) return "No cleanup is waiting." + (FefRealmPlus.Campaign != null ? " (" + FefRealmPlus.Campaign.Name + " is still running.)" : "");
            var m = M;
            double wait = D(m.TryGetValue("due", out var d) ? d : "0") - Now;
            var realms = Realms();
            var pen = PlayerPiecesOn(realms);
            return "Cleanup of " + (m.TryGetValue("name", out var n) ? n : "a campaign") + ": " + realms.Count + " place(s) (" +
                string.Join(", ", realms.Select(FefRealmPlus.RealmName)) + ")" + (wait > 0 ? " in " + Mathf.CeilToInt((float)(wait / 60)) + " min" : " now") +
                (pen.Count > 0 ? "; blocked by " + pen.Count + " player-built piece(s): " + string.Join(", ", pen.Take(5)) + " (force cleans anyway)" : "") + ".";
        }

        /// <summary>Admin commands — registered at startup.</summary>
        public static void Commands()
        {
            var cl = FefAdmin.With(FefAdmin.Add("campaign cleanup", "DM: take a finished campaign's places down: now, cancel, status, or force (even with player pieces on them).", true),
                FefArg.Text, "now|cancel|status|force", false);
            cl.Local = a => FefAdmin.ServerLocal(cl, a);
            cl.Server = a =>
            {
                // Memory is loaded first, so the command sees the saved schedule after a restart.
                FefRealmPlus.ServerLoad();
                var mode = a.Length > 0 ? a[0].ToLowerInvariant() : "status";
                switch (mode)
                {
                    case "cancel": return Cancel();
                    case "now": case "force":
                    {
                        // With nothing waiting, the running campaign is scheduled to go now,
                        // whatever the CleanupKeep delay is.
                        if (!Pending) { var c = FefRealmPlus.Campaign; if (c == null) return "No campaign to clean up."; Schedule(c, 0); }
                        // Forces the step to run now, even if the ten-minute block wait is still
                        // ahead.
                        M["due"] = "0";
                        var r = Step(force: mode == "force");
                        // After the first pass, the players get eight seconds before the second.
                        if (M.TryGetValue("phase", out var ph2) && ph2 == "evacuated") M["due"] = S(Now + 8);
                        return r;
                    }
                    default: return Status();
                }
            };
        }
    }

    [HarmonyPatch(typeof(FefRealmPlusRunner), "Ensure")]
    public static class FefRealmCleanup_Rpc_Patch
    {
        static void Postfix()
        {
            if (ZRoutedRpc.instance == null) return;
            // A repeat registration of the same name throws and is ignored, so Ensure can run more
            // than once.
            try { ZRoutedRpc.instance.Register<string>(FefRealmCleanup.RpcEvacuate, FefRealmCleanup.OnEvacuate); }
            catch (ArgumentException) { }
        }
    }
}
