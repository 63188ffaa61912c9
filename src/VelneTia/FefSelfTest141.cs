/*
 * A Unity coroutine that runs a fixed chain of checks against the live game, yielding one named
 * Step after another with a delegate and a number; a check fails by throwing through E. Several
 * delegates share captured locals (table, t2, from, to, fake, coins), so later steps read what
 * earlier ones set, and the whole travel chain turns into no-ops when the first travel step leaves
 * fake null. Pictures are written as PNGs under FEFCampaign/photos in the BepInEx config folder,
 * and admin commands go through Fef so both the command and its reply land in the log.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
// v14.1 - the round's healing stops, a portal table box that shows the
// campaign on the world map, and a floating 3D die. The pass checks the
// rules and the code, makes a dice and writes a picture, opens and
// closes a portal table, and gives one away and puts it in the world.
// FEFCampaign/photos has the dice and the table seen from the player.
    public static class FefSelfTest141
    {
        /// <summary>
        /// Compared with the build piece's usage cast to int in the icon step, so the check holds
        /// only while the enum member has exactly this value.
        /// </summary>
        private const int TransportationTab = 2048;

        /// <summary>
        /// Every assertion in the run goes through here: a false condition throws a plain exception
        /// carrying the message, which ends the current step's delegate at that point.
        /// </summary>
        private static void E(bool ok, string what)
        {
            if (!ok) { throw new System.Exception(what); }
        }
        /// <summary>
        /// Snapshots the floating die, counts pixels whose alpha is above one half, writes the PNG,
        /// logs the count, frees the texture, and only then asserts more than 2000 such pixels, so
        /// a failing picture is still on disk to look at. A null snapshot only logs a note and
        /// never fails. File.WriteAllBytes throws if the photos folder doesn't exist.
        /// </summary>
        private static void SaveDice(string name, System.Action<string> Log)
        {
            Texture2D t = FefDice3D.Snapshot();
            if (t == null) { Log("  (no dice picture)"); return; }
            int drawn = t.GetPixels().Count(c => c.a > 0.5f);
            File.WriteAllBytes(Path.Combine(BepInEx.Paths.ConfigPath,
                "FEFCampaign", "photos", name), t.EncodeToPNG());
            Log("  " + name + ": " + drawn + " solid pixels");
            // The snapshot texture is destroyed here once its bytes and count are taken, so
            // repeated dice steps don't keep a texture each.
            Object.Destroy(t);
            E(drawn > 2000, "the dice picture is empty");
        }
        /// <summary>
        /// Runs one admin command line, trims the reply, and logs it with every continuation line
        /// indented four spaces under the command; the trimmed reply is returned so callers can
        /// assert on its text.
        /// </summary>
        private static string Fef(string line, System.Action<string> Log)
        {
            string r = FefAdmin.RunForTest(line).Trim();
            Log("  > fef " + line + "\n    " + r.Replace("\n", "\n    "));
            return r;
        }

        public static System.Collections.IEnumerator Run(
            Player player, FefSelfTest120.StepFn Step, System.Action<string> Log)
        {
            // round healing stops
            yield return Step("v141 healing: no natural healing in a fight, once a round for auras", delegate
            {
                // Read as an implication: if Block reports natural healing blocked for the player,
                // the player must also be in a turn-based fight, otherwise the step fails.
                E(!FefRoundHeal.Block(player) || FefRoundHeal.InTbFight(player),
                    "food healing blocked outside a fight");
                // The same key is asked twice in a row: the first call must be let through and the
                // second refused, which is what a once-per-round gate means within one round.
                E(FefRoundHeal.OncePerRound(player, "selftest")
                    && !FefRoundHeal.OncePerRound(player, "selftest"),
                    "once-a-round gate let two through");
                E(FefV137.HealInFight != null && !FefV137.HealInFight.Value,
                    "NaturalHealingInFights should default to off");
                Log("  food regen blocked in fights so far: "
                    + FefRoundHeal.Blocked);
            }, 0.1f);

            // wild encounters come a little more often (v141)
            yield return Step("v141 wild encounters 8% more often", delegate
            {
                Log("  EncounterDistance " + FefWild.Distance.Value
                    + " (default " + FefWild.Distance.DefaultValue + ")");
                // DefaultValue is an object here, so this cast unboxes and throws
                // InvalidCastException unless the stored default is a boxed float.
                E((float)FefWild.Distance.DefaultValue == 415f,
                    "the default isn't 415");
                // The configured value must differ from 450 by more than 0.01; 449.995 would count
                // as still 450.
                E(Mathf.Abs(FefWild.Distance.Value - 450f) > 0.01f,
                    "the old 450 wasn't moved to 415");
            }, 0.1f);

            // chapter counts (v141)
            yield return Step("v141 campaigns: 12 chapters, the hub isn't one, same as the page", delegate
            {
                // Twelve chapters asked for must give exactly twelve, and none of them may have a
                // realm starting with "hub".
                RCampaign c12 = FefRealmPlus.Plan("test1", 3, 12);
                E(c12.Chapters.Count == 12,
                    "12 chapters asked, " + c12.Chapters.Count + " made");
                E(!c12.Chapters.Any(ch => ch.Realm.StartsWith("hub")),
                    "the hub counted as a chapter");
                RCampaign c5 = FefRealmPlus.Plan("test1", 3, 5);
                // Each title is cut after its first colon plus one more character, so a title like
                // "X: Morfall" gives "Morfall"; a title without a colon has IndexOf -1, so only
                // its first character is dropped.
                string titles = string.Join(", ", c5.Chapters.Select(
                    ch => ch.Title.Substring(ch.Title.IndexOf(':') + 2)));
                Log("  test1/3/5: " + titles);
                // The five names for seed test1, 3, 5 must match this exact comma-joined string,
                // order included, so any change to the planner's random draw fails here.
                E(titles == "Dolthrum Camp, Morfall, Aellune Crypt, The Redfield Stones, The Spire of Sigvik",
                    "the chapters differ from the Realm Forge page");
                // Hash01 for test1 and 7 must be within 0.00001 of a fixed value, which pins the
                // map hash to the same numbers the page uses.
                E(Mathf.Abs(FefWorldMap.Hash01("test1", 7) - 0.735021342f) < 0.00001f,
                    "the map hash differs from the page ("
                    + FefWorldMap.Hash01("test1", 7) + ")");
                // A no-op logger is passed so the long roll output isn't logged; only its line
                // count is.
                Log("  " + Fef("campaign roll test1 3 12", s => { }).Split('\n').Length
                    + " lines for a 12-chapter roll");
            }, 0.1f);

            // loot turn number across the party (v141)
            yield return Step("v141 loot turns are shared", delegate
            {
                FefLootTurnNet.Ensure();
                // Applying 5 and then 3 for the same party must leave 5, so a lower incoming turn
                // count never replaces a higher stored one.
                FefLootTurnNet.Apply("selftest_party", 5);
                FefLootTurnNet.Apply("selftest_party", 3);
                E(FefLoot.s_turn["selftest_party"] == 5,
                    "a lower turn count overwrote a higher one");
                // The test key is removed afterwards so the shared turn table keeps no selftest
                // entry.
                FefLoot.s_turn.Remove("selftest_party");
            }, 0.1f);

            // the world map, and a portal table dressed from it
            yield return Step("v141 the world map and the portal table", delegate
            {
                var nodes = FefWorldMap.Layout();
                Log("  " + nodes.Count + " places on the map: "
                    + string.Join(", ", nodes.Take(8).Select(
                        n => n.Rec.Name + " (" + n.Pos.x.ToString("0.00")
                        + "," + n.Pos.y.ToString("0.00") + ")")));
                // Layout must return one node per realm record, and every position must lie in the
                // unit square, edges included.
                E(nodes.Count == FefRealm.Records.Count,
                    "not every place is on the map");
                E(nodes.All(n => n.Pos.x >= 0 && n.Pos.x <= 1
                    && n.Pos.y >= 0 && n.Pos.y <= 1),
                    "a place is off the map");
                Texture2D tex = FefWorldMap.TableTexture();
                E(tex != null && tex.width > 100, "no table map texture");
                // The table texture is only checked for size and then destroyed straight away.
                Object.Destroy(tex);
                FefWorldMap.Open(FefWorldMap.Mode.View);
                E(FefWorldMap.Visible, "the world map didn't open");
                FefWorldMap.Close();
                E(!FefWorldMap.Visible, "the world map didn't close");
                // The admin command opens the map by itself, so it is closed again on the next
                // line before the piece check.
                Fef("realm worldmap", Log);
                FefWorldMap.Close();
                E(FefRealmPortalPiece.Registered
                    && ZNetScene.instance.GetPrefab("FEF_RealmPortal") != null,
                    "the RealmForge Portal piece isn't registered");
            }, 0.5f);
            // Declared outside the delegates so the placing, dressing and removal steps all work
            // on the same spawned table.
            GameObject table = null;
            yield return Step("v141 a portal table: map on top, three candles", delegate
            {
                var prefab = ZNetScene.instance.GetPrefab("FEF_RealmPortal");
                // The table goes 3.2 units in front of the player; its height comes from the
                // ground only when a ZoneSystem exists, otherwise it keeps the player's height.
                Vector3 p = player.transform.position + player.transform.forward * 3.2f;
                p.y = ZoneSystem.instance != null
                    ? ZoneSystem.instance.GetGroundHeight(p) : p.y;
                // LookRotation of the reversed forward vector turns the table to face the player.
                table = Object.Instantiate(prefab, p,
                    Quaternion.LookRotation(-player.transform.forward));
            }, 2.5f);
            yield return Step("v141 the portal table is dressed", delegate
            {
                var t = table.GetComponent<FefRealmPortal>();
                E(t != null, "no portal component");
                Log("  candles " + t.Candles + ", map "
                    + (table.transform.Find("fef_portal/fef_portal_map") != null)
                    + ", hover: " + t.GetHoverText().Replace("\n", " / "));
                E(t.Candles == 3, "not three candles");
                E(table.transform.Find("fef_portal/fef_portal_map") != null,
                    "no map on the table");
                // Interacting as the player must open the world map in Portal mode, unlike the
                // View mode opened directly above.
                t.Interact(player, false, false);
                E(FefWorldMap.Visible
                    && FefWorldMap.Current == FefWorldMap.Mode.Portal,
                    "E didn't open the world map in portal mode");
            }, 1.5f);
            yield return Step("v141 photo of the world map", delegate
            {
                Log("  " + FefPhoto.Take(player));
            }, 1.5f);
            yield return Step("v141 put the table away", delegate
            {
                // The map opened by the interaction is closed before the table is removed.
                FefWorldMap.Close();
                var z = table.GetComponent<ZNetView>();
                // A table with a valid ZNetView is removed through it, otherwise it's destroyed as
                // a plain Unity object.
                if (z != null && z.IsValid()) { z.Destroy(); }
                else { Object.Destroy(table); }
                table = null;
            }, 0.5f);

            // the portal piece's build-menu icon is a photo of the portal
            yield return Step("v141 the portal's build-menu icon is a photo of it, on the Transportation tab", delegate
            {
                var piece = ZNetScene.instance.GetPrefab(
                    "FEF_RealmPortal").GetComponent<Piece>();
                Log("  icon " + (FefPortalIcon.Icon != null)
                    + (FefPortalIcon.LastError.Length > 0
                        ? " (" + FefPortalIcon.LastError + ")" : "")
                    + ", usage " + piece.m_usage);
                // The piece's icon must be the very sprite the icon builder holds, not just some
                // icon.
                E(FefPortalIcon.Icon != null && piece.m_icon == FefPortalIcon.Icon,
                    "the icon wasn't photographed");
                E((int)piece.m_usage == TransportationTab,
                    "not on the Transportation tab");
                // Counts icon pixels with alpha above one half; more than 3000 must be solid for
                // the icon to count as showing the table.
                int drawn = FefPortalIcon.Tex.GetPixels()
                    .Count(c => c.a > 0.5f);
                Log("  " + drawn + " of "
                    + 65536
                    + " pixels show the table");
                E(drawn > 3000, "the icon is (nearly) empty");
                // The icon is written to disk only after the checks pass, unlike SaveDice.
                string path = Path.Combine(BepInEx.Paths.ConfigPath,
                    "FEFCampaign", "photos", "portal_icon.png");
                File.WriteAllBytes(path,
                    FefPortalIcon.Tex.EncodeToPNG());
                Log("  saved " + path);
            }, 0.1f);

            // the realm minimap zoom is clamped in and out
            yield return Step("v141 the realm minimap has its own zoom", delegate
            {
                // The current zoom is kept so it can be put back after both clamp checks.
                float was = FefRealmMiniZoom.Metres;
                FefRealmMiniZoom.Metres = 5f;
                // With 5 metres asked, View(200) must return 12; with 9999 asked it must return
                // 210 to within 0.1.
                E(FefRealmMiniZoom.View(200) == 12,
                    "zoom in isn't clamped");
                FefRealmMiniZoom.Metres = 9999f;
                E(Mathf.Abs(FefRealmMiniZoom.View(200) - 210) < 0.1f,
                    "zoom out isn't clamped to the place");
                FefRealmMiniZoom.Metres = was;
            }, 0.1f);

            // the floating 3D die
            yield return Step("v141 3D dice: roll with advantage", delegate
            {
                // Show is called with Allow set and Allow is cleared right after; the line must
                // parse or the step fails.
                FefDiceFxTest.Allow = true;
                E(FefDiceFx.Show("Athletics 17/4+5 = 22 vs DC 15"),
                    "the dice line didn't parse");
                FefDiceFxTest.Allow = false;
            }, 0.3f);
            yield return Step("v141 3D dice: tumbling", delegate
            {
                // LastError is appended only when it isn't empty, so the log line stays short when
                // the die rendered.
                Log("  ready " + FefDice3D.Ready
                    + (FefDice3D.LastError.Length > 0 ? " (" + FefDice3D.LastError + ")" : "")
                    + ", frames " + FefDice3D.Frames);
                // Ready alone isn't enough: at least one frame must have been drawn.
                E(FefDice3D.Ready && FefDice3D.Frames > 0,
                    "the 3D dice didn't render");
                SaveDice("dice_tumbling.png", Log);
            }, 1.2f);
            yield return Step("v141 3D dice: settled on 17 (and a 4)", delegate
            {
                // Taken after a longer wait than the tumbling shot, so the die has had time to
                // come to rest.
                SaveDice("dice_settled.png", Log);
                Log("  " + FefPhoto.Take(player));
            }, 1.5f);
            yield return Step("v141 3D dice: a natural 20", delegate
            {
                FefDiceFxTest.Allow = true;
                // Unlike the first roll, Show's result isn't checked here; the following step only
                // saves the picture.
                FefDiceFx.Show("Success: Perception 20+3 = 23 vs DC 12");
                FefDiceFxTest.Allow = false;
            }, 1.5f);
            yield return Step("v141 3D dice: the natural 20 is gold", delegate
            {
                SaveDice("dice_nat20.png", Log);
            }, 0.1f);
            yield return Step("v141 3D dice: posed 1 and 20", delegate
            {
                // DebugPose is given 1 and 20 and its text logged before the picture is saved.
                Log("  " + FefDice3D.DebugPose(1, 20));
                SaveDice("dice_pose.png", Log);
            }, 0.1f);
            yield return Step("v141 3D dice: the number sheet", delegate
            {
                // The atlas is saved only when one exists; no atlas is not a failure.
                Texture2D a = FefDice3D.LastAtlas;
                if (a != null)
                {
                    File.WriteAllBytes(Path.Combine(BepInEx.Paths.ConfigPath,
                        "FEFCampaign", "photos", "dice_atlas.png"), a.EncodeToPNG());
                    Log("  saved dice_atlas.png");
                }
            }, 0.1f);

            // realm doors show the real Use key, not a raw token (v141)
            yield return Step("v141 realm doors show the real use key", delegate
            {
                // A bare GameObject with a FefDoor added is enough to ask for hover text; it's
                // destroyed before the assertion so a failure doesn't leave it behind.
                var probe = new GameObject("st141_door");
                string t = probe.AddComponent<FefDoor>().GetHoverText();
                Log("  " + t.Replace("\n", " / "));
                Object.Destroy(probe);
                E(!t.Contains("$KEY"), "the door still shows $KEY_Use");
            }, 0.1f);

            // the starter blow opens a combat (v141)
            yield return Step("v141 a blow starts a turn-based fight (wiring)", delegate
            {
                // Only logs the combat switches and the count of fights started by a hit; nothing
                // here can fail.
                Log("  combat on " + FefCombat.On + ", everywhere "
                    + FefCombat.EverywhereOn + ", fights started by a hit so far "
                    + FefCombat.HitStarts);
            }, 0.1f);

            // companion list and purge (v141); nothing in the test removed
            yield return Step("v141 DM companion list and purge (nothing removed)", delegate
            {
                Fef("companion all", Log);
                // The name given is expected to match no companion, so the reply must say "No
                // companions" and nothing is removed.
                E(Fef("companion purge zz_nobody_141", Log)
                    .Contains("No companions"),
                    "purging nobody removed something");
            }, 0.5f);

            // a hand-tampered character sheet into an overview (v141)
            yield return Step("v141 planner import: preview only", delegate
            {
                // The player's own planner link must preview as matching their character.
                string url = FefPlannerLink.Link(player);
                string blocked = FefSheetImport.Preview(player, url);
                Log("  own link: " + blocked);
                E(blocked.Contains("matches"),
                    "your own link should match your character");
                string[] s = FefPlannerLink.State(player);
                // Index 3 of the state array is parsed as the level, so a non-numeric entry throws
                // here.
                int lv = int.Parse(s[3]);
                // The level is moved by one and kept in range: 10 becomes 11, while a level
                // already at MaxLevel goes down by one instead.
                s[3] = (lv >= PlayerLevel.MaxLevel ? lv - 1 : lv + 1).ToString();
                blocked = FefSheetImport.Preview(player, "https://planner.example/artifact/sheet#"
                    + FefPlannerLink.Encode(s));
                Log("  changed level: " + blocked.Replace("\n", " | "));
                // The changed sheet must mention Level in its preview and leave an import pending,
                // which the cancel command must then clear.
                E(blocked.Contains("Level")
                    && FefSheetImport.Pending != null,
                    "the preview didn't show the level change");
                Fef("sheet import cancel", Log);
                E(FefSheetImport.Pending == null, "cancel didn't drop it");
                // Text that isn't a link must be turned away with a reply containing "isn't".
                E(FefSheetImport.Preview(player, "not a link").Contains("isn't"),
                    "a bad link was accepted");
            }, 0.1f);

            // stronghold upgrades - what fef stronghold shows
            yield return Step("v141 stronghold upgrades (read only)", delegate
            {
                Log("  " + FefStronghold.Text().Replace("\n", " | "));
                // Either an upgrades line or the no-stronghold reply passes, so a world without a
                // stronghold doesn't fail.
                E(FefStronghold.Text().Contains("Upgrades")
                    || FefStronghold.Text().Contains("no stronghold"),
                    "no upgrade line");
                // Walls at level 1 must cost 250, and RaidDays must be at least 7.
                E(FefStrongholdPlus.Cost("walls", 1) == 250
                    && !(FefStrongholdPlus.RaidDays < 7),
                    "upgrade numbers are off");
            }, 0.1f);

            // a job sets out from its posted-from place, free - and the far
            // place's portal still offers the route the party travelled
            string from = null, to = null;
            // fake stays null when the world has fewer than two built places; every later travel
            // step checks this and returns at once.
            RQuest fake = null;
            // Coins are read just before travelling so the later steps can prove neither trip
            // charged anything.
            int coins = 0;
            yield return Step("v141 a job makes the trip free", delegate
            {
                // Only records that currently have a built instance qualify; the first two in list
                // order become the start and the destination.
                var builds = FefRealm.Records.Where(
                    r => FefRealm.Find(r.Key) != null).ToList();
                if (builds.Count < 2)
                {
                    Log("  (fewer than 2 built places on this world - skipping the travel part)");
                    return;
                }
                from = builds[0].Key;
                to = builds[1].Key;
                // A fake accepted job posted from the first place, aimed at the second and
                // accepted by this player, so travel can treat the trip as a job.
                fake = new RQuest
                {
                    Id = "st141", Type = "clear", Status = "accepted",
                    Giver = from, Title = "Selftest job", Realm = to,
                    AcceptedBy = RQuest.E(player.GetPlayerName())
                };
                FefRealmPlus.QuestList.Add(fake);
                E(FefQuestTravel.Dest(fake) == to, "the job has no destination");
                // With a job aimed there, the cost of going to the destination must be zero.
                E(FefRealmTravel.Cost(to, false) == 0,
                    "the job's trip isn't free");
                coins = FenringTalk.CountCoins(player);
                Log("  " + FefRealmTravel.Go(to, true));
            }, 10f);
            yield return Step("v141 arrived; the portal home offers the way back", delegate
            {
                if (fake == null) { return; }
                // The null-conditional gives null when the player stands in no place, which fails
                // the check just like the wrong place.
                E(FefRealm.InstanceAt(player.transform.position)?.Key == to,
                    "didn't arrive");
                E(FenringTalk.CountCoins(player) == coins,
                    "the free trip cost coins");
                E(FefQuestTravel.JobHere(player)?.Id == fake.Id,
                    "the job isn't recognised here");
                // The gate check runs only when a gate for the destination is found; no gate is
                // not a failure.
                var gate = UnityEngine.Object.FindObjectsOfType<FefRealmGate>()
                    .FirstOrDefault(g => g.Key == to);
                if (gate != null)
                {
                    Log("  gate: " + gate.GetHoverText().Replace("\n", " / "));
                    E(gate.GetHoverText().Contains("Back to"),
                        "the way-home portal doesn't offer the tavern");
                }
                // The way back to the posted-from place must also be free while the job is held.
                E(FefRealmTravel.Cost(from, false) == 0, "the way back isn't free");
                Minimap.instance.SetMapMode(Minimap.MapMode.Large);
            }, 1f);
            GameObject t2 = null;
            yield return Step("v141 a portal table in the place (for a photo)", delegate
            {
                if (fake == null) { return; }
                // The map is put back to small before placing, since the previous step left it
                // large.
                Minimap.instance.SetMapMode(Minimap.MapMode.Small);
                var inst = FefRealm.Find(to);
                Vector3 p = player.transform.position
                    + player.transform.forward * 4f + player.transform.right * 2.4f;
                // The spawn point is made relative to the place's anchor, and Ground gives the
                // height for that local x and z, which is added back onto the anchor's height.
                Vector3 l = p - inst.Anchor;
                p.y = inst.Anchor.y + inst.Ground(l.x, l.z);
                t2 = Object.Instantiate(
                    ZNetScene.instance.GetPrefab("FEF_RealmPortal"),
                    p, Quaternion.LookRotation(-player.transform.forward));
            }, 2.5f);
            yield return Step("v141 photo of the portal table", delegate
            {
                if (t2 != null) { Log("  " + FefPhoto.Take(player)); }
            }, 1.5f);

            // the table away, the place's map opened, and a ping at its centre
            yield return Step("v141 portal table away, map open", delegate
            {
                if (t2 != null)
                {
                    var z = t2.GetComponent<ZNetView>();
                    if (z != null && z.IsValid()) { z.Destroy(); }
                    else { Object.Destroy(t2); }
                    t2 = null;
                }
                if (fake != null) { Minimap.instance.SetMapMode(Minimap.MapMode.Large); }
            }, 1f);
            yield return Step("v141 a ping on the place's map lands in the place", delegate
            {
                if (fake == null) { return; }
                var inst = FefRealm.Find(to);
                Vector3 centre;
                // The screen centre is turned into a world point; it must convert and land inside
                // the place, with Contains given 1.15.
                bool on = FefRealmPings.ToWorld(new Vector3(Screen.width / 2f,
                    Screen.height / 2f, 0f), out centre);
                Log("  live " + FefRealmPings.Live
                    + ", screen centre -> " + centre
                    + " (in the place: " + (inst != null && inst.Contains(centre, 1.15f)) + ")");
                E(on && inst.Contains(centre, 1.15f), "the map's centre isn't a point in the place");
                // A real ping is sent at that point so the later step can look for its pin.
                Chat.instance.SendPing(centre);
            }, 1.5f);
            yield return Step("v141 photo of the ping on the place's map", delegate
            {
                if (fake != null) { Log("  " + FefPhoto.Take(player)); }
            }, 1.5f);
            yield return Step("v141 the ping shows", delegate
            {
                if (fake == null) { return; }
                var inst = FefRealm.Find(to);
                // Only Ping pins inside the place, using the same 1.15 value, are counted; at
                // least one must exist.
                var pins = Minimap.instance.m_pins.Where(
                    p => p.m_type == Minimap.PinType.Ping && inst.Contains(p.m_pos, 1.15f)).ToList();
                Log("  ping pins in the place: " + pins.Count);
                E(pins.Count > 0, "no ping pin inside the place");
                Minimap.instance.SetMapMode(Minimap.MapMode.Small);
                // The map is shrunk first, then the quest return command runs and its reply is
                // logged.
                Log("  " + FefQuestTravel.Return(player));
            }, 10f);
            yield return Step("v141 back at the tavern for free", delegate
            {
                if (fake == null) { return; }
                // The player must be back in the posted-from place with the coin count unchanged
                // since before the outward trip.
                E(FefRealm.InstanceAt(player.transform.position)?.Key == from,
                    "fef quest return didn't go back");
                E(FenringTalk.CountCoins(player) == coins,
                    "the way back cost coins");
                // The fake job leaves the quest list only here, after the return checks pass, and
                // then the player is sent home.
                FefRealmPlus.QuestList.Remove(fake);
                Log("  " + FefRealm.ReturnHome(player));
            }, 8f);
        }
    }
}
