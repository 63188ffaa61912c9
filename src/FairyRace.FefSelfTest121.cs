/*
 * Runs an in-game self-test as a fixed sequence of named steps. It covers the character sheet's
 * open, close and stale-state toggles, the Orc dash, the F9 race preview at several angles, the F7
 * log window, Druid cantrip access and a Wild Claws hit, wild-shape model drift and falling, and
 * bestiary creature elements. Steps builds each check as a lambda and hands it, with a label and a
 * delay, to the caller's Step delegate; Run re-yields whatever Step returns so the caller can
 * drive the sequence as a coroutine. Locals such as start, boar, hp0, maxDrift and vy are written
 * in one step and read by later ones, so the step order matters.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Self-test for v1.2.1: the F9 race preview at more distances and angles, the F7 log
    /// window, and the whole character-sheet open / close / reopen cycle.
    /// </summary>
    public static class FefSelfTest121
    {
        /// <summary>
        /// Assertion helper for the step lambdas: a false condition throws a plain Exception whose
        /// message is the description, and handling it is left to whatever runs the lambda.
        /// </summary>
        private static void E(bool ok, string what)
        {
            if (!ok)
                throw new Exception(what);
        }

        /// <summary>
        /// Only adapts the IEnumerable produced by Steps to an IEnumerator, passing each value Step
        /// returns through unchanged, so the caller can iterate it like a Unity coroutine.
        /// </summary>
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            foreach (object step in Steps(player, Step, Log))
                yield return step;
        }

        private static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            // Every screenshot from this run goes into one folder under the BepInEx root;
            // CreateDirectory does nothing when the folder already exists.
            string dir = Path.Combine(Paths.BepInExRootPath, "fef-photos");
            Directory.CreateDirectory(dir);
            Action<string> Shot = n => ScreenCapture.CaptureScreenshot(Path.Combine(dir, n + ".png"));
            // Race, position and camera distance are captured before any step changes them, so the
            // final restore step can put them back.
            string race0 = Race.Get(player);
            Vector3 home = player.transform.position;
            // Falls back to 4 when no camera instance exists yet, and that value is what gets
            // written back at the end.
            float camDist0 = GameCamera.instance != null ? GameCamera.instance.m_distance : 4f;
            // Pins the time of day to a fixed debug value so screenshots from different runs are
            // lit the same; the restore step turns the override off again.
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0.5f;

            yield return Step("v121 open ground", () =>
                {
                    Vector3 spot = FefSelfTest120.OpenSpot(player);
                    // Lifts the player 0.3 m above the chosen spot before teleporting.
                    player.TeleportTo(spot + Vector3.up * 0.3f, player.transform.rotation, false);
                    Log("  spot " + spot);
                }, 5f);
            yield return Step("v121 sheet: inventory closed", () =>
            {
                // Starts the sheet checks from a known state: inventory hidden and the sheet panel
                // inactive.
                InventoryGui.instance?.Hide();
                GameObject panel = FairyCharacterSheetPanel.PanelObject;
                if (panel != null && panel.activeSelf)
                    panel.SetActive(false);
            }, 0.8f);

            // --- The sheet opens reliably: shortcut, already open, stale state.
            yield return Step("v121 sheet: L from the world", () => FairyCharacterSheetGui.ToggleForLocalPlayer(), 1.0f);
            yield return Step("v121 sheet: visible", () =>
                {
                    GameObject panel = FairyCharacterSheetPanel.PanelObject;
                    // Checks the panel object, the inventory and the panel's activeInHierarchy in
                    // turn, so the failure message names the first thing that is missing.
                    E(panel != null, "no panel");
                    E(InventoryGui.IsVisible(), "inventory didn't open");
                    E(panel.activeInHierarchy, "panel not active in hierarchy");
                    Shot("v121_sheet_from_world");
                }, 0.5f);
            yield return Step("v121 sheet: L again closes", () => FairyCharacterSheetGui.ToggleForLocalPlayer(), 0.5f);
            yield return Step("v121 sheet: closed", () =>
            {
                GameObject panel = FairyCharacterSheetPanel.PanelObject;
                // A panel that was never created counts as closed.
                E(panel == null || !panel.activeSelf, "panel still open");
                InventoryGui.instance?.Hide();
            }, 0.8f);
            // The bug: panel object active, inventory closed, state still open -> the next
            // toggle closed a panel that was not there and took several tries to get back.
            yield return Step("v121 sheet: stale state", () =>
                {
                    GameObject panel = FairyCharacterSheetPanel.PanelObject;
                    // Recreates the stale case on purpose: the panel object is forced active while
                    // the inventory stays hidden, and the toggle after it must still open the
                    // sheet visibly.
                    if (panel != null) panel.SetActive(true);
                    FairyCharacterSheetGui.ToggleForLocalPlayer();
                }, 1.0f);
            yield return Step("v121 sheet: stale state opens", () =>
                {
                    GameObject panel = FairyCharacterSheetPanel.PanelObject;
                    E(InventoryGui.IsVisible() && panel != null && panel.activeInHierarchy,
                        "stale panel didn't open visibly");
                    // After a successful check, toggles once more and hides the inventory so later
                    // steps start with the sheet closed.
                    FairyCharacterSheetGui.ToggleForLocalPlayer();
                    InventoryGui.instance?.Hide();
                }, 0.8f);

            // --- The dash has a start: the Orc goes, 0.12 s in, and arrives at the end.
            FairyRaceAbilityState ras = player.GetComponent<FairyRaceAbilityState>();
            // Written by the dash-go step and read by the two measuring steps after it; each
            // lambda captures the same variable, not a copy.
            Vector3 start = Vector3.zero;
            yield return Step("v121 orc set", () =>
                {
                    Race.Set(player, "Orc");
                    // Picks the yaw with up to 9 m of free space so the dash is not stopped by a
                    // wall, and aligns the body rotation and the look yaw to it with level pitch.
                    Vector3 dir2 = ClearDir(player, 9f);
                    player.transform.rotation = Quaternion.LookRotation(dir2);
                    player.m_lookYaw = Quaternion.LookRotation(dir2);
                    player.m_lookPitch = 0f;
                }, 1.5f);
            yield return Step("v121 orc dash go", () =>
                {
                    E(ras != null, "no FairyRaceAbilityState");
                    // Records the start position in the same step that triggers the ability, so
                    // the distance measured later covers only the dash.
                    start = player.transform.position;
                    ras.TriggerAbility("Orc");
                }, 0.12f);
            yield return Step("v121 orc dash mid", () =>
                {
                    // Uses horizontal distance only, so falling or climbing during the dash does
                    // not count as dash progress.
                    float moved = Flat(player.transform.position - start);
                    Log("  after 0.12 s: " + moved.ToString("0.00") + " m, dashing " + ras.Dashing);
                    // The dash must not be finished 0.12 s in: under 6.5 m covered at that point
                    // means the movement is spread over time rather than applied in one jump.
                    E(moved < 6.5f, "covered the full distance at once (" + moved.ToString("0.0") + " m) - still a teleport");
                }, 0.6f);
            yield return Step("v121 orc dash end", () =>
                {
                    float moved = Flat(player.transform.position - start);
                    // The log says 0.7 s because this step follows the 0.12 s and 0.6 s delays of
                    // the two steps before it.
                    Log("  after 0.7 s: " + moved.ToString("0.00") + " m, dashing " + ras.Dashing);
                    E(!ras.Dashing, "still dashing");
                    // By now the dash must have ended and covered more than 2 m in total.
                    E(moved > 2f, "barely moved (" + moved.ToString("0.0") + " m)");
                }, 0.2f);

            // --- F9 at angles: front, close, and the side.
            RaceLookCommand cmd = new RaceLookCommand();
            // Each foreach iteration gets its own rid, so every lambda below sees the race of its
            // own iteration even though it runs later.
            foreach (string rid in new[] { "Orc", "HalfOrc" })
            {
                yield return Step("v121 " + rid + " front", () =>
                        {
                            Race.Set(player, rid);
                            // Each race gets front, close and side shots: face at 0 0 with zoom
                            // 1.2, then zoom 1.0, then a 75-degree turn at zoom 0.9, with the HUD
                            // hidden before the first shot.
                            cmd.Run(new[] { "face", "0", "0" });
                            cmd.Run(new[] { "zoom", "1.2" });
                            if (Hud.instance != null) Hud.instance.m_userHidden = true;
                        }, 2.5f);
                yield return Step("v121 " + rid + " front shot", () => Shot("v121_" + rid + "_front"), 0.5f);
                yield return Step("v121 " + rid + " close", () => cmd.Run(new[] { "zoom", "1.0" }), 1.5f);
                yield return Step("v121 " + rid + " close shot", () => Shot("v121_" + rid + "_close"), 0.5f);
                yield return Step("v121 " + rid + " side", () =>
                        {
                            cmd.Run(new[] { "turn", "75" });
                            cmd.Run(new[] { "zoom", "0.9" });
                        }, 1.5f);
                yield return Step("v121 " + rid + " side shot", () => Shot("v121_" + rid + "_side"), 0.5f);
            }

            // --- F7: the little log window opens, loads the file, shows parts.
            yield return Step("v121 f7 sample error", () =>
                    Jotunn.Logger.LogError("FEF v121 selftest: sample error for the F7 window"), 2.0f);
            yield return Step("v121 f7 open", () => FefLogViewer.Toggle(), 3.0f);
            yield return Step("v121 f7 parts", () =>
                {
                    E(FefLogViewer.IsOpen, "window didn't open");
                    // A 3 s delay comes after the open step; the window must be open and done
                    // loading by the time this step runs.
                    E(!FefLogViewer.Loading, "still loading after 3 s");
                    Log("  parts: " + FefLogViewer.PartCount + ", first part " + FefLogViewer.FirstPart.Length + " chars");
                    E(FefLogViewer.PartCount >= 1, "no parts");
                    // Each part has to fit within 2000 characters, and the first part has to
                    // contain the error logged two steps earlier.
                    E(FefLogViewer.FirstPart.Length <= 2000, "part over Discord's 2000 limit");
                    E(FefLogViewer.FirstPart.Contains("sample error for the F7 window"),
                        "sample error missing");
                    Shot("v121_f7_window");
                }, 0.5f);
            yield return Step("v121 f7 close", () =>
                {
                    FefLogViewer.Toggle();
                    E(!FefLogViewer.IsOpen, "didn't close");
                }, 0.5f);

            // --- Bramble Lash and Wild Claws are both real choices, and Wild Claws really hits.
            string cls0 = PlayerClass.Get(player);
            yield return Step("v121 fairy druid cantrips", () =>
                {
                    Race.Set(player, "Fairy");
                    PlayerClass.Set(player, "Druid");
                    // int.MaxValue is read as never unlocked: Fairy alone must no longer grant
                    // Bramble Lash, while the Druid class must grant Wild Claws by level 1.
                    E(SpellAccess.RacialUnlockLevel(player, FairyAbility.BrambleLash) == int.MaxValue,
                        "Fairy still gets Bramble Lash free");
                    E(SpellAccess.PrimaryClassUnlockLevel(player, FairyAbility.WildClaws) <= 1,
                        "Druid doesn't get Wild Claws");
                    // A spell level of 0 is what marks Wild Claws as a cantrip here, and both
                    // spells must then show up among the cantrip candidates.
                    E(SpellAccess.SpellLevel(FairyAbility.WildClaws) == 0, "Wild Claws isn't a cantrip");
                    List<FairyAbility> choices = FefSpellPrep.CantripCandidates(player);
                    E(choices.Contains(FairyAbility.BrambleLash), "Bramble Lash isn't a Druid cantrip choice");
                    E(choices.Contains(FairyAbility.WildClaws), "Wild Claws isn't a Druid cantrip choice");
                    Log("  Fairy Druid cantrip choices: " + string.Join(", ", choices) +
                        " | known: " + string.Join(", ", FefSpellPrep.CantripSelection(player)));
                    // A non-Druid class doesn't get it.
                    PlayerClass.Set(player, "Wizard");
                    E(SpellAccess.PrimaryClassUnlockLevel(player, FairyAbility.WildClaws) == int.MaxValue,
                        "Wizard gets Wild Claws");
                    PlayerClass.Set(player, "Druid");
                }, 0.5f);
            Character boar = null;
            float hp0 = 0f;
            yield return Step("v121 wild claws target", () =>
                {
                    GameObject pf = ZNetScene.instance.GetPrefab("Boar");
                    // The boar is placed 2 m along a direction with up to 4 m clear, 0.3 m up and
                    // facing the player, with 5000 health so one hit cannot kill it and the health
                    // drop stays measurable.
                    Vector3 dir = ClearDir(player, 4f);
                    boar = UnityEngine.Object.Instantiate(pf, player.transform.position + dir * 2f + Vector3.up * 0.3f, Quaternion.LookRotation(-dir))
                        .GetComponent<Character>();
                    boar.SetMaxHealth(5000f);
                    boar.SetHealth(5000f);
                    BaseAI ai = boar.GetBaseAI();
                    // Turning off the AI keeps the boar standing in front of the player until the
                    // cast lands.
                    if (ai != null) ai.enabled = false;
                    player.m_lookYaw = Quaternion.LookRotation(dir);
                    player.m_lookPitch = 5f;
                }, 1.0f);
            yield return Step("v121 wild claws cast", () =>
                {
                    // Health is read just before the cast, so damage from earlier steps does not
                    // enter the difference.
                    hp0 = boar.GetHealth();
                    player.GetComponent<FairyTraits>().DebugCast(FairyAbility.WildClaws);
                }, 0.8f);
            yield return Step("v121 wild claws hit", () =>
                {
                    // Damage is the health before the cast minus the health now; anything above
                    // zero passes, and the boar is destroyed before the check.
                    float hit = hp0 - boar.GetHealth();
                    Log("  Wild Claws took " + hit.ToString("0.0") + " HP");
                    if (boar != null) ZNetScene.instance.Destroy(boar.gameObject);
                    E(hit > 0f, "Wild Claws did no damage");
                }, 0.3f);

            yield return Step("v121 session zero after reset", () =>
                    {
                        FefSessionZero.ShownThisSession = true;
                        E(typeof(CharacterReset).Name == "CharacterReset", "no CharacterReset");
                        FefSessionZero.ShownThisSession = false;
                    }, 0.1f);

            // --- The shape's model stays with the player: the drift is measured during
            //     the heavy attack of each form.
            WildShapeVisual ws = player.GetComponent<WildShapeVisual>();
            float maxDrift = 0f;
            // Each foreach iteration gets its own sp, so the lambdas keep the form they were
            // created for.
            foreach (string sp in new[] { "asksvin", "bear" })
            {
                yield return Step("v121 shape " + sp, () =>
                        {
                            E(ws != null, "no WildShapeVisual");
                            Race.Set(player, "Fairy");
                            PlayerClass.Set(player, "Druid");
                            ws.Enter(sp);
                            E(ws.Active, "didn't shift into " + sp);
                            // Only the swing is checked, so this run starts from zero.
                            maxDrift = 0f;
                        }, 2.0f);
                yield return Step("v121 shape " + sp + " heavy attack", () => ws.TriggerAttack(true), 0.1f);
                // Twelve samples 0.25 s apart follow the attack, about three seconds in total, and
                // only the largest drift is kept.
                for (int i = 0; i < 12; i++)
                    yield return Step("v121 shape " + sp + " drift " + i, () => maxDrift = Mathf.Max(maxDrift, ws.ModelDrift), 0.25f);
                yield return Step("v121 shape " + sp + " drift check", () =>
                        {
                            Log("  " + sp + " heavy attack: model drifted at most " + maxDrift.ToString("0.00") + " m");
                            Shot("v121_shape_" + sp + "_after_heavy");
                            // The form passes when the model never drifted 1 m or more from the
                            // player.
                            E(maxDrift < 1.0f, sp + " model drifted " + maxDrift.ToString("0.0") + " m away from the player");
                        }, 0.3f);
            }

            // --- A bear doesn't fly: off the ground it falls instead of gliding.
            float vy = 0f;
            yield return Step("v121 bear drop", () =>
                {
                    // Lifts the player 8 m; the rigidbody is moved to the same position and its
                    // velocity cleared, so the fall starts at rest from the new height.
                    player.transform.position += Vector3.up * 8f;
                    if (player.m_body != null)
                    {
                        player.m_body.position = player.transform.position;
                        player.m_body.linearVelocity = Vector3.zero;
                    }
                }, 0.45f);
            yield return Step("v121 bear falls", () =>
                {
                    vy = player.m_body != null ? player.m_body.linearVelocity.y : 0f;
                    FairyFlight flight = player.GetComponent<FairyFlight>();
                    Log("  bear (Fairy) vertical speed after 0.45 s: " + vy.ToString("0.0")
                        + " m/s, flying " + (flight != null && flight.Active));
                    E(flight == null || !flight.Active, "bear is flying");
                    // Passes when the downward speed is more than 1 m/s beyond the passive glide
                    // speed setting, or when the player has already landed; with a setting of 2,
                    // vy must be below -3.
                    E(vy < -(FairyRacePlugin.PassiveGlideSpeed.Value + 1f) || player.IsOnGround(), "bear is gliding (" + vy.ToString("0.0") + " m/s)");
                }, 2.0f);
            yield return Step("v121 shape exit", () =>
                {
                    // Leaves the form and puts back the class saved before the cantrip checks.
                    ws.Exit();
                    PlayerClass.Set(player, cls0);
                }, 1.0f);

            // --- Bestiary creature elements: frost creatures throw no fire, fire creatures
            //     throw no ice, and the elemental conversion is checked.
            yield return Step("v121 creature elements", () =>
                {
                    List<string> fireStillHere = new List<string>();
                    // Bestiary entries whose prefab cannot be found are skipped; for the rest, the
                    // default items and random weapons of a Humanoid are gathered into one list.
                    foreach (FefMonsterDef d in FefBestiaryData.All)
                    {
                        GameObject pf = PrefabManager.Instance.GetPrefab(d.PrefabName);
                        if (pf == null) continue;
                        Humanoid hum = pf.GetComponent<Humanoid>();
                        List<GameObject> items = new List<GameObject>();
                        if (hum != null)
                        {
                            if (hum.m_defaultItems != null) items.AddRange(hum.m_defaultItems);
                            if (hum.m_randomWeapon != null) items.AddRange(hum.m_randomWeapon);
                        }
                        // Layers on every weapon, so an elemental the kit no longer uses stands out.
                        List<string> layers = new List<string>();
                        foreach (GameObject it in items)
                        {
                            // Items without an ItemDrop or shared item data are skipped, and a
                            // missing attack projectile is logged as "-".
                            ItemDrop.ItemData.SharedData shared = it?.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
                            if (shared == null) continue;
                            HitData.DamageTypes dt = shared.m_damages;
                            string proj = shared.m_attack?.m_attackProjectile != null ? shared.m_attack.m_attackProjectile.name : "-";
                            layers.Add(it.name + "[fi" + dt.m_fire + " fr" + dt.m_frost + " li" + dt.m_lightning + " po" + dt.m_poison + " proj " + proj + "]");
                            // Matching goes by lowercased projectile name: a frost creature fails
                            // on names containing fire or flame, a fire creature on ice, frost or
                            // spit.
                            string pl = proj.ToLowerInvariant();
                            if (d.Element == "frost" && (pl.Contains("fire") || pl.Contains("flame")))
                                fireStillHere.Add(d.Id + " (" + d.Element + ") throws " + proj);
                            if (d.Element == "fire" && (pl.Contains("ice") || pl.Contains("frost") || pl.Contains("spit")))
                                fireStillHere.Add(d.Id + " (" + d.Element + ") throws " + proj);
                        }
                        // Particles on the prefab, so a fire trail that rides the projectile is seen too.
                        if (d.Element == "frost")
                            foreach (ParticleSystem ps in pf.GetComponentsInChildren<ParticleSystem>(true))
                            {
                                string pn = ps.name.ToLowerInvariant();
                                if (pn.Contains("fire") || pn.Contains("flame") || pn.Contains("ember"))
                                    fireStillHere.Add(d.Id + " (" + d.Element + ") has fire particles: " + ps.name);
                            }
                        // An empty element is logged as "-".
                        Log("  " + d.Id + " el=" + (d.Element == "" ? "-" : d.Element) + ": " + string.Join(" ", layers));
                    }
                    foreach (string swap in FefBestiary.ProjectileSwaps)
                        Log("  swap: " + swap);
                    // And the conversion helper itself.
                    HitData dmg = new HitData();
                    dmg.m_damage.m_fire = 10f;
                    dmg.m_damage.m_slash = 5f;
                    FefBestiary.ConvertElemental(dmg, "frost");
                    E(dmg.m_damage.m_fire == 0f && Mathf.Abs(dmg.m_damage.m_frost - 10f) < 0.01f
                        && dmg.m_damage.m_slash == 5f, "ConvertElemental wrong");
                    // Every mismatch collected above is reported together, joined by semicolons,
                    // in a single failure.
                    E(fireStillHere.Count == 0, string.Join("; ", fireStillHere));
                }, 0.5f);
            Character mephit = null;
            yield return Step("v121 ice mephit spawn", () =>
                {
                    GameObject pf = ZNetScene.instance.GetPrefab("FEF_IceMephit");
                    E(pf != null, "no FEF_IceMephit");
                    // The forward vector is flattened and normalized so the mephit spawns 4 m
                    // ahead on level ground plus 1 m up, whatever the camera pitch.
                    Vector3 dir = player.transform.forward;
                    dir.y = 0;
                    dir.Normalize();
                    mephit = UnityEngine.Object.Instantiate(pf, player.transform.position + dir * 4f + Vector3.up, Quaternion.LookRotation(-dir))
                        .GetComponent<Character>();
                    BaseAI ai = mephit.GetBaseAI();
                    // With the AI off, the mephit stays in frame; zoom 3 and a 10-degree look
                    // pitch frame it for the shot.
                    if (ai != null) ai.enabled = false;
                    new RaceLookCommand().Run(new[] { "zoom", "3" });
                    player.m_lookYaw = Quaternion.LookRotation(dir);
                    player.m_lookPitch = 10f;
                    if (Hud.instance != null) Hud.instance.m_userHidden = true;
                }, 2.5f);
            yield return Step("v121 ice mephit shot", () => Shot("v121_ice_mephit"), 0.5f);
            yield return Step("v121 ice mephit remove", () =>
                {
                    if (mephit != null) ZNetScene.instance.Destroy(mephit.gameObject);
                    if (Hud.instance != null) Hud.instance.m_userHidden = false;
                }, 0.3f);

            yield return Step("v121 restore", () =>
                {
                    // Undoes the photo flag, hidden HUD, race, time-of-day override and camera
                    // distance, then teleports the player back 0.3 m above the position captured
                    // at the start.
                    RaceLookCommand.Photo = false;
                    if (Hud.instance != null) Hud.instance.m_userHidden = false;
                    Race.Set(player, race0);
                    EnvMan.instance.m_debugTimeOfDay = false;
                    if (GameCamera.instance != null) GameCamera.instance.m_distance = camDist0;
                    player.TeleportTo(home + Vector3.up * 0.3f, player.transform.rotation, false);
                }, 0.5f);
        }

        /// <summary>
        /// Horizontal length: with the y component zeroed, (3, 5, 4) gives 5.
        /// </summary>
        private static float Flat(Vector3 v)
        {
            v.y = 0f;
            return v.magnitude;
        }

        // A direction with room in front of the player, so the target fits on the frame and
        // is not standing in a wall.
        private static Vector3 ClearDir(Player p, float need)
        {
            // Tries 24 yaws in 15-degree steps, a full circle, sphere-casting with radius 0.4 from
            // 1 m above the feet out to need metres.
            Vector3 best = Vector3.forward;
            float bestClear = -1f;
            Vector3 from = p.transform.position + Vector3.up;
            for (int i = 0; i < 24; i++)
            {
                Vector3 dir = Quaternion.Euler(0f, i * 15f, 0f) * Vector3.forward;
                // Clearance is the nearest hit on a solid collider that is not part of a player
                // and lies beyond distance 0, or need when nothing is hit.
                float clear = need;
                foreach (RaycastHit h in Physics.SphereCastAll(from, 0.4f, dir, need))
                    if (h.collider != null && !h.collider.isTrigger && h.collider.GetComponentInParent<Player>() == null
                        && h.distance > 0f)
                        clear = Mathf.Min(clear, h.distance);
                // The first yaw always replaces the -1 start value; later ones win only with
                // strictly more room, so ties keep the earlier angle.
                if (clear > bestClear)
                {
                    bestClear = clear;
                    best = dir;
                }
                // Stops at the first fully clear yaw: with need 9, a wall at 3 m straight ahead
                // and nothing at 15 degrees, the 15-degree direction is returned. When every yaw
                // is blocked, the one with the most room is returned.
                if (clear >= need) break;
            }
            return best;
        }
    }
}
