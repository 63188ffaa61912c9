/*
 * Builds a three-chapter campaign and tags objects in and around its places, then completes every
 * chapter through reflection. It then drives the realm cleanup through its stages: scheduled,
 * blocked by a player wall, evacuation, and takedown. All steps share the locals declared in Steps
 * through their closures, so they must run in order. The final check looks through ZDOMan's object
 * table to see what was removed and what was kept, and HubCoins compares the coins in the hub's
 * chests before and after. The last step destroys any test object still present, removes any
 * remaining realm records, and restores the saved settings and campaign.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    /// <summary>Self-test of v213: "the journey is over, take everything down". Builds a campaign of three chapters with all three themes, puts things in their places, fast-forwards it to done, and checks that the chapters come down, the hub and player things stay, and the hub's chests got the loot. Records left behind report it, so the places are taken down by hand here too.</summary>
    public static class FefSelfTest213
    {
        /// <summary>
        /// Throws with the given message when a check fails, so the step's body stops at that
        /// check.
        /// </summary>
        private static void E(bool ok, string what) { if (!ok) throw new System.Exception(what); }

        /// <summary>
        /// Runs an admin command line, logs the command and its trimmed output with each output
        /// line indented, and returns that output.
        /// </summary>
        private static string Fef(string line, System.Action<string> Log)
        {
            string o = FefAdmin.RunForTest(line).Trim();
            Log("  > fef " + line + "\n    " + o.Replace("\n", "\n    "));
            return o;
        }

        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, System.Action<string> Log)
        {
            foreach (var x in Steps(player, Step, Log)) yield return x;
        }

        /// <summary>
        /// Creates a persistent ZDO at the given point for the prefab's stable hash, with identity
        /// rotation. The optional tag callback sets extra fields on it before it is returned.
        /// </summary>
        private static ZDO Make(string prefab, Vector3 at, System.Action<ZDO> tag)
        {
            int h = StringExtensionMethods.GetStableHashCode(prefab);
            ZDO z = ZDOMan.instance.CreateNewZDO(at, h);
            z.Persistent = true;
            z.SetPrefab(h);
            z.SetRotation(Quaternion.identity);
            if (tag != null) tag(z);
            return z;
        }

        /// <summary>How many coins the hub's chests hold now.</summary>
        private static int HubCoins(string hub)
        {
            int coins = 0;
            int key = StringExtensionMethods.GetStableHashCode("fef_realm");
            // ZDOMan's object table is private, so it is read through reflection, and each value
            // is cast back to a ZDO.
            var all = (System.Collections.IDictionary)AccessTools.Field(typeof(ZDOMan), "m_objectsByID").GetValue(ZDOMan.instance);
            foreach (var o in all.Values)
            {
                var z = o as ZDO;
                // Only objects whose fef_realm string equals the hub key are counted.
                if (z == null || z.GetString(key, "") != hub) continue;
                var prefab = ZNetScene.instance.GetPrefab(z.GetPrefab());
                var container = prefab != null ? prefab.GetComponent<Container>() : null;
                // Only prefabs with a Container have an item blob read. An object with no blob or
                // an empty blob holds nothing and is skipped.
                byte[] raw = container != null ? z.GetByteArray(ZDOVars.s_items, null) : null;
                if (raw == null || raw.Length == 0) continue;
                // The inventory is rebuilt at the container's own size before loading, then its
                // coins are counted.
                var inv = new Inventory("h", null, container.m_width, container.m_height);
                inv.Load(new ZPackage(raw));
                coins += inv.CountItems("$item_coins", -1, true);
            }
            return coins;
        }

        /// <summary>
        /// A held ZDO reference does not mean the object still exists, so this asks ZDOMan for the
        /// uid again.
        /// </summary>
        private static bool Alive(ZDO z) { return z != null && ZDOMan.instance.GetZDO(z.m_uid) != null; }

        private static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, System.Action<string> Log)
        {
            // The campaign and cleanup settings are saved here so the last step can restore them.
            var saved = FefRealmPlus.Campaign;
            float after0 = FefRealmCleanup.AfterMinutes.Value;
            string keep0 = FefRealmCleanup.Keep.Value;
            RCampaign camp = null;
            var made = new List<ZDO>();
            ZDO chest = null;
            ZDO hubChest = null;
            ZDO pen = null;
            ZDO obj = null;
            ZDO drop = null;
            ZDO spawn = null;
            ZDO wolf = null;
            ZDO wallIn = null;   // a player wall inside the chapter
            ZDO wallOut = null;  // a player wall outside the chapter
            List<string> chapterKeys = new List<string>();
            string hub = null;
            int coins0 = 0;

            yield return Step("v213 a 3-chapter campaign and things in its places", () =>
            {
                // Clears any current campaign and pending cleanup, and sets a 30-minute delay that
                // keeps only the hub.
                FefRealmPlus.Campaign = null;
                FefRealmPlus.Dirty();
                FefRealmPlus.Memory.Remove("_cleanup");
                FefRealmCleanup.AfterMinutes.Value = 30f;
                FefRealmCleanup.Keep.Value = "hub";
                string r = Fef("campaign build selftest_cleanup 2 3", Log);
                camp = FefRealmPlus.Campaign;
                E(camp != null && camp.Chapters.Count == 3, "no campaign: " + r);
                hub = camp.Hub;
                chapterKeys = camp.Chapters.Select(c => c.Realm).ToList();
                Vector3 c1; float r1;
                // Only chapter 1's shape is checked. The chapter 2 and hub shapes are used just to
                // place objects.
                E(FefRealmCleanup.Shape(chapterKeys[0], out c1, out r1) && r1 > 0f, "no shape for chapter 1");
                Vector3 c2; float r2;
                FefRealmCleanup.Shape(chapterKeys[1], out c2, out r2);
                Vector3 ch; float rh;
                FefRealmCleanup.Shape(hub, out ch, out rh);
                Log("  hub " + hub + ", chapters " + string.Join(", ", chapterKeys) + "; chapter 1 at " + c1.ToString("0") + " r " + r1.ToString("0"));

                int rka = StringExtensionMethods.GetStableHashCode("fef_realm");
                // This chest in chapter 1 holds 77 coins, which the final step expects to find
                // moved into the hub's chests.
                chest = Make("piece_chest_wood", c1 + new Vector3(3, 1, 3), z =>
                {
                    z.Set(rka, chapterKeys[0]);
                    var inv = new Inventory("t", null, 5, 2);
                    inv.AddItem(ObjectDB.instance.GetItemPrefab("Coins"), 77);
                    var zp = new ZPackage();
                    inv.Save(zp);
                    z.Set(ZDOVars.s_items, zp.GetArray());
                });
                hubChest = Make("piece_chest_wood", ch + new Vector3(2, 1, 2), z => z.Set(rka, hub));
                // A tamed boar tagged with fef_pen for chapter 1, expected to be removed even
                // though it is tamed.
                pen = Make("Boar", c1 + new Vector3(5, 1, 0), z =>
                {
                    z.Set("fef_pen", chapterKeys[0]);
                    z.Set(ZDOVars.s_tamed, true);
                });
                obj = Make("Greydwarf", c2 + new Vector3(4, 1, 4), z => z.Set("fef_obj", chapterKeys[1]));
                // An untagged drop inside chapter 1, expected to be removed by its position alone.
                drop = Make("Wood", c1 + new Vector3(-6, 1, 2), null);
                spawn = Make("Neck", c2 + new Vector3(-5, 1, -5), z => z.Set(FefDm.ZSpawn, true));
                // A tamed wolf with no chapter tag, expected to survive the cleanup.
                wolf = Make("Wolf", c1 + new Vector3(0, 1, -7), z => z.Set(ZDOVars.s_tamed, true));
                // A player wall inside chapter 1 keeps the places up.
                wallIn = Make("wood_wall_half", c1 + new Vector3(8, 1, 8), z => z.Set(ZDOVars.s_creator, player.GetPlayerID()));
                // And one outside it, three radii from chapter 1's centre.
                wallOut = Make("wood_wall_half", c1 + new Vector3(r1 * 3f, 1, 0), z => z.Set(ZDOVars.s_creator, player.GetPlayerID()));
                // Every object made here is kept in this list so the last step can destroy
                // whatever survives.
                made.AddRange(new[] { chest, hubChest, pen, obj, drop, spawn, wolf, wallIn, wallOut });
            }, 0.5f);

            yield return Step("v213 winning the last chapter schedules the cleanup", () =>
            {
                // CompleteChapter is not public, so it is called through reflection for chapters
                // 0, 1 and 2 in order.
                var m = AccessTools.Method(typeof(FefRealmPlus), "CompleteChapter");
                for (int i = 0; i < camp.Chapters.Count; i++) m.Invoke(null, new object[] { i });
                string s = FefRealmCleanup.Status();
                Log("  " + s);
                E(FefRealmCleanup.Pending, "no cleanup scheduled");
                // The status must show minutes and not " now", which matches the 30-minute delay
                // set in step 1.
                E(s.Contains("min") && !s.Contains(" now"), "not 30 minutes ahead: " + s);
                E(!s.Contains(FefRealmPlus.RealmName(hub)), "the hub is on the list");
            }, 0.2f);

            yield return Step("v213 fast-forwarded: the player wall inside blocks it", () =>
            {
                // Setting the due value to "0" makes the cleanup due at once, without waiting 30
                // minutes.
                FefRealmPlus.Mem("_cleanup")["due"] = "0";
                // An unforced step is expected to stop because the player wall stands inside
                // chapter 1, leaving that chapter's record in place.
                string s = FefRealmCleanup.Step(false);
                Log("  " + s);
                E(s.Contains("player-built"), "the wall didn't block: " + s);
                E(FefRealm.Records.Any(x => x.Key == chapterKeys[0]), "chapter 1 came down anyway");
                Fef("campaign cleanup status", Log);
            }, 0.2f);

            yield return Step("v213 force: everyone home, then the places come down", () =>
            {
                // The first forced step is expected only to send everyone home. The second one
                // takes the places down.
                string e = FefRealmCleanup.Step(true);
                Log("  " + e);
                E(e.Contains("going home"), "no evacuation first: " + e);
                // The coin baseline is taken after the evacuation and before the takedown, so the
                // difference comes from the takedown.
                coins0 = HubCoins(hub);
                string d = FefRealmCleanup.Step(true);
                Log("  " + d);
                E(d.Contains("taken down"), "not taken down: " + d);
            }, 1f);

            yield return Step("v213 after: the chapters are gone, the hub and player things stay, the loot is at the hub", () =>
            {
                foreach (var k in chapterKeys)
                    E(!FefRealm.Records.Any(x => x.Key == k), "record " + k + " is still there");
                E(FefRealm.Records.Any(x => x.Key == hub), "the hub was removed");
                var all = (System.Collections.IDictionary)AccessTools.Field(typeof(ZDOMan), "m_objectsByID").GetValue(ZDOMan.instance);
                int kr = StringExtensionMethods.GetStableHashCode("fef_realm");
                int kp = StringExtensionMethods.GetStableHashCode("fef_pen");
                int ko = StringExtensionMethods.GetStableHashCode("fef_obj");
                int left = 0;
                foreach (var o in all.Values)
                {
                    var z = o as ZDO;
                    if (z == null) continue;
                    // Counts objects that still carry any chapter key in fef_realm, fef_pen or
                    // fef_obj. Step 1 tagged its chest, pen and objective this way.
                    if (chapterKeys.Contains(z.GetString(kr, "")) || chapterKeys.Contains(z.GetString(kp, "")) || chapterKeys.Contains(z.GetString(ko, ""))) left++;
                }
                Log("  objects still tagged with a chapter: " + left + "; removed " + FefRealmCleanup.LastRemoved + ", moved " + FefRealmCleanup.LastMoved);
                E(left == 0, left + " objects still carry a chapter's key");
                E(!Alive(chest) && !Alive(pen) && !Alive(obj) && !Alive(drop) && !Alive(spawn),
                    "something of the places is left: chest " + Alive(chest) + ", pen " + Alive(pen) + ", objective " + Alive(obj) + ", drop " + Alive(drop) + ", spawn " + Alive(spawn));
                E(Alive(wolf), "the tamed wolf was removed");
                E(Alive(wallIn) && Alive(wallOut), "a player wall was removed");
                E(Alive(hubChest), "the hub's chest was removed");
                int coins1 = HubCoins(hub);
                Log("  coins in the hub's chests: " + coins0 + " -> " + coins1);
                // The check is at least 77 rather than exactly 77, so extra coins moved from
                // elsewhere do not fail it.
                E(coins1 >= coins0 + 77, "the hub's chests gained " + (coins1 - coins0) + " coins, want at least 77");
                E(!FefRealmCleanup.Pending, "the cleanup is still waiting");
            }, 0.2f);

            yield return Step("v213 cleanup", () =>
            {
                foreach (var z in made)
                    if (Alive(z))
                    {
                        var zz = ZDOMan.instance.GetZDO(z.m_uid);
                        // Ownership is taken first if another peer owns the object, and only then
                        // is it destroyed.
                        if (!zz.IsOwner()) zz.SetOwner(ZDOMan.GetSessionID());
                        ZDOMan.instance.DestroyZDO(zz);
                    }
                // Records still present are removed through the admin command, the hub's too,
                // since the takedown keeps the hub.
                if (hub != null && FefRealm.Records.Any(x => x.Key == hub)) Fef("realm remove " + hub, Log);
                foreach (var k in chapterKeys)
                    if (FefRealm.Records.Any(x => x.Key == k)) Fef("realm remove " + k, Log);
                FefRealmPlus.Memory.Remove("_cleanup");
                FefRealmCleanup.AfterMinutes.Value = after0;
                FefRealmCleanup.Keep.Value = keep0;
                FefRealmPlus.Campaign = saved;
                // Dirty is called after the saved campaign is put back, just as it was after the
                // campaign was cleared in step 1.
                FefRealmPlus.Dirty();
            }, 0.5f);
        }
    }
}
