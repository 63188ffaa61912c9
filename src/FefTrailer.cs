/*
 * Runs a scripted sequence of staged scenes as a lazy enumerator. Run passes on every object that
 * Steps yields, and Steps yields the result of each Step call, giving it a label, an action and a
 * delay in seconds. Local functions capture shared locals such as the spawned and hidden lists and
 * the saved settings. That means Setup and HideHud must run before any scene and Restore must run
 * last, where it writes the saved settings back and throws when FefTrailerRec.Frames is zero. Each
 * scene sets a pose with Race.Set and Place, sets a camera function with FefTrailerRec.Cam, and
 * records between FefTrailerRec.Start and Stop.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    public static class FefTrailer
    {
        /// <summary>
        /// When true, Steps runs only setup, the planting-grid scene and restore. It is read when
        /// enumeration reaches each of its two branches, not once at the start.
        /// </summary>
        public static bool GridOnly;
        /// <summary>
        /// Throws a plain exception with the given message when the condition is false. It is used
        /// for the sapling check and the final frame-count check.
        /// </summary>
        static void E(bool ok, string what) { if (!ok) throw new System.Exception(what); }

        /// <summary>
        /// Wraps the lazy Steps sequence in a non-generic IEnumerator so a caller can drive it as a
        /// coroutine. Nothing in Steps runs until the first MoveNext.
        /// </summary>
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, System.Action<string> Log)
        {
            foreach (object o in Steps(player, Step, Log)) yield return o;
        }

        /// <summary>
        /// Local functions are only passed to Step, so they run when that step executes. Captured
        /// locals such as bear, pack or target are therefore filled by a setup step before later
        /// steps read them.
        /// </summary>
        private static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, System.Action<string> Log)
        {
            var traits = player.GetComponent<FairyTraits>();
            var inv = player.GetInventory();
            var @field = new Vector3(-21f, 0f, -10f);
            var spawned = new List<GameObject>();
            // These values are captured before Setup overrides them so Restore can write them
            // back. The fallbacks are 4 for the camera distance, false for the two flags, null for
            // the indicator setting and 2 for the ward interval.
            float camDist0 = GameCamera.instance != null ? GameCamera.instance.m_distance : 4f;
            bool hotbar0 = FefHotbar.Enabled != null && FefHotbar.Enabled.Value;
            bool tiles0 = FefAbilityCd.ShowTiles != null && FefAbilityCd.ShowTiles.Value;
            string ind0 = FefVisuals.TargetIndicators != null ? FefVisuals.TargetIndicators.Value : null;
            float wardSec0 = FefWardRepair.Interval != null ? FefWardRepair.Interval.Value : 2f;
            // Holds the panels that HideHud switched off, so Restore re-enables exactly those.
            var hidden = new List<GameObject>();

            // Uses a fixed 1.6 above the feet, whereas LookAt measures from player.GetEyePoint.
            Vector3 EyePoint() => player.transform.position + Vector3.up * 1.6f;

            Vector3 Forward()
            {
                // Flattened to the horizontal plane so scene offsets stay level. A forward
                // pointing straight up or down would normalize to zero.
                Vector3 f = player.transform.forward;
                f.y = 0f;
                return f.normalized;
            }

            // Up crossed with forward gives the horizontal right-hand direction. For forward
            // (0,0,1) it is (1,0,0).
            Vector3 Right() => Vector3.Cross(Vector3.up, Forward());

            // Despawns everything added to spawned by Spawn and WardSetup, then clears the list so
            // a later Cleanup starts empty.
            void Cleanup()
            {
                foreach (var g in spawned) Despawn(g);
                spawned.Clear();
            }

            void StopAndClean()
            {
                FefTrailerRec.Stop();
                Cleanup();
            }

            void LookAt(Vector3 at)
            {
                // Yaw is atan2(x, z), so +z is 0 degrees. Pitch is negated and clamped to ±80.
                // Example: a target 3 ahead and 3 above gives yaw 0 and pitch -45, so a point
                // above the eye yields a negative pitch.
                Vector3 d = at - player.GetEyePoint();
                player.m_lookYaw = Quaternion.Euler(0f, Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg, 0f);
                player.m_lookPitch = Mathf.Clamp(-Mathf.Atan2(d.y, new Vector2(d.x, d.z).magnitude) * Mathf.Rad2Deg, -80f, 80f);
                player.SetMouseLook(Vector2.zero);
            }

            void Place(Vector3 at, Vector3 facing)
            {
                // Snaps to terrain height plus 0.05 so the body starts just above the ground.
                at = Ground(at) + Vector3.up * 0.05f;
                facing.y = 0f;
                Quaternion rot = Quaternion.LookRotation(facing.normalized);
                // Sets the rigidbody pose, zeroes its velocity, sets the transform and calls
                // Physics.SyncTransforms. Physics then reads the new pose at once and carries no
                // momentum over from the previous scene.
                if (player.m_body != null)
                {
                    player.m_body.position = at;
                    player.m_body.rotation = rot;
                    player.m_body.linearVelocity = Vector3.zero;
                }
                player.transform.SetPositionAndRotation(at, rot);
                Physics.SyncTransforms();
                // View yaw follows the new facing and pitch is fixed at 5 degrees.
                player.m_lookYaw = Quaternion.LookRotation(facing.normalized);
                player.m_lookPitch = 5f;
            }

            // Returns null for an unknown prefab, and callers check for that. The object joins
            // spawned before any component check, so Cleanup removes it even without a Character.
            // Health is raised to 50000. With ai false, the BaseAI is disabled and the rigidbody
            // made kinematic so the creature stays where it was placed.
            Character Spawn(string prefab, Vector3 at, Vector3 face, bool ai)
            {
                GameObject source = ZNetScene.instance.GetPrefab(prefab);
                if (source == null)
                {
                    Log("  no prefab " + prefab);
                    return null;
                }
                at = Ground(at) + Vector3.up * 0.1f;
                GameObject go = Object.Instantiate(source, at, Quaternion.LookRotation(face));
                spawned.Add(go);
                Character c = go.GetComponent<Character>();
                if (c != null)
                {
                    c.SetMaxHealth(50000f);
                    c.SetHealth(50000f);
                    if (!ai && c.GetBaseAI() != null) c.GetBaseAI().enabled = false;
                    Rigidbody body = c.GetComponent<Rigidbody>();
                    if (!ai && body != null)
                    {
                        body.isKinematic = true;
                        body.position = at;
                    }
                    c.transform.rotation = Quaternion.LookRotation(face);
                }
                return c;
            }

            // Yields two steps. The first starts recording under the name and waits the given
            // seconds, and the second stops it and logs the running frame total. The clip length
            // therefore comes from the seconds argument.
            IEnumerable<object> Rec(string name, float seconds)
            {
                yield return Step("rec " + name, () => FefTrailerRec.Start(name), seconds);
                yield return Step("rec " + name + " stop", () =>
                {
                    FefTrailerRec.Stop();
                    Log("  frames so far " + FefTrailerRec.Frames);
                }, 0.05f);
            }

            void Setup()
            {
                FefTrailerRec.Ensure();
                // Deletes existing .mjpg files in the output folder first, so the folder holds
                // only this run's clips.
                foreach (string file in System.IO.Directory.GetFiles(FefTrailerRec.Dir, "*.mjpg")) System.IO.File.Delete(file);
                Screen.SetResolution(1920, 1080, FullScreenMode.Windowed);
                if (FefHotbar.Enabled != null) FefHotbar.Enabled.Value = false;
                if (FefAbilityCd.ShowTiles != null) FefAbilityCd.ShowTiles.Value = false;
                if (FefVisuals.TargetIndicators != null) FefVisuals.TargetIndicators.Value = "Off";
                if (FefWardRepair.Interval != null) FefWardRepair.Interval.Value = 0.8f;
                // Time of day is pinned at 0.47 through the debug flag. The finale moves it to
                // 0.58 and Restore turns the flag off.
                EnvMan.instance.m_debugTimeOfDay = true;
                EnvMan.instance.m_debugTime = 0.47f;
                // Any exception from forcing the environment is swallowed so setup continues.
                try { EnvMan.instance.SetForceEnvironment("Clear"); } catch { }
                // A capture frame rate of 30 makes Unity advance game time by 1/30 s per rendered
                // frame whatever the real speed. Restore sets it back to 0.
                Time.captureFramerate = 30;
                player.m_maxCarryWeight = 100000f;
            }

            // Besides hiding the HUD root, it scans every active component whose type name is Text
            // or contains TextMeshPro. It reads the text property by reflection, so any such type
            // exposing a string text works. It disables the parent of any text that mentions
            // Altitude or DebugMode, or the object itself when there is no parent.
            void HideHud()
            {
                FefTrailerRec.CleanScreen = true;
                Hud.instance.m_rootObject.SetActive(false);
                foreach (Component c in Object.FindObjectsByType<Component>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
                {
                    if (c == null) continue;
                    string type = c.GetType().Name;
                    if (type != "Text" && !type.Contains("TextMeshPro")) continue;
                    string text = c.GetType().GetProperty("text")?.GetValue(c, null) as string;
                    if (text == null) continue;
                    if (!text.Contains("Altitude") && !text.Contains("DebugMode")) continue;
                    GameObject panel = c.transform.parent != null ? c.transform.parent.gameObject : c.gameObject;
                    // Only panels that are active now are disabled and recorded, so Restore never
                    // switches on a panel that was already off.
                    if (panel.activeSelf)
                    {
                        panel.SetActive(false);
                        hidden.Add(panel);
                    }
                }
                Log("  hid " + hidden.Count + " debug panels");
            }

            // Undoes Setup and HideHud: stops recording, clears the camera pose and Photo, resets
            // the capture rate, despawns leftovers, re-shows the HUD and hidden panels, and writes
            // back saved settings. The frame check comes last, so everything is restored before it
            // can throw.
            void Restore()
            {
                FefTrailerRec.Stop();
                FefTrailerRec.CamPose = null;
                RaceLookCommand.Photo = false;
                Time.captureFramerate = 0;
                Cleanup();
                FefTrailerRec.CleanScreen = false;
                Hud.instance.m_rootObject.SetActive(true);
                Hud.instance.m_userHidden = false;
                foreach (GameObject g in hidden)
                    if (g != null) g.SetActive(true);
                if (FefHotbar.Enabled != null) FefHotbar.Enabled.Value = hotbar0;
                if (FefAbilityCd.ShowTiles != null) FefAbilityCd.ShowTiles.Value = tiles0;
                // The indicator setting is written back only if a value was read at the start.
                if (FefVisuals.TargetIndicators != null && ind0 != null) FefVisuals.TargetIndicators.Value = ind0;
                if (FefWardRepair.Interval != null) FefWardRepair.Interval.Value = wardSec0;
                if (GameCamera.instance != null) GameCamera.instance.m_distance = camDist0;
                EnvMan.instance.m_debugTimeOfDay = false;
                try { EnvMan.instance.SetForceEnvironment(""); } catch { }
                Log("  trailer: " + FefTrailerRec.Shots + " shots, " + FefTrailerRec.Frames + " frames in " + FefTrailerRec.Dir);
                E(FefTrailerRec.Frames > 0, "no frames recorded");
            }

            yield return Step("trailer setup", Setup, 2f);
            yield return Step("trailer hide HUD and debug text", HideHud, 0.5f);

            // Every scene that returns home uses this point, 14 behind the anchor on z, which is
            // (-21, 0, -24).
            Vector3 home = @field + new Vector3(0f, 0f, -14f);

            if (!GridOnly)
            {
                yield return Step("s01 setup", () =>
                {
                    Race.Set(player, "Fairy");
                    Place(home, Vector3.forward);
                    // Photo is switched on for the opening vista and switched off again in TakeOff
                    // and Restore.
                    RaceLookCommand.Photo = true;
                }, 2.5f);
                yield return Step("s01 cam", () =>
                {
                    // The camera eases from an offset of (9, 11, 24) from the eye to (1.1, 0.15,
                    // 2.7), while its aim rises from 0.6 below the eye to the eye. Time is divided
                    // by 6, the same length given to Rec for this clip.
                    Vector3 h = EyePoint();
                    Vector3 from = h + new Vector3(9f, 11f, 24f);
                    Vector3 to = h + new Vector3(1.1f, 0.15f, 2.7f);
                    FefTrailerRec.Cam(t =>
                    {
                        float e = FefTrailerRec.Ease(t / 6f);
                        return FefTrailerRec.Look(Vector3.Lerp(from, to, e), Vector3.Lerp(h - Vector3.up * 0.6f, h, e));
                    });
                }, 0.05f);
                foreach (object o in Rec("s01_vista", 6f)) yield return o;

                // Each foreach iteration gets a fresh r, so each lambda sees its own race name.
                foreach (string r in new[] { "DragonbornRed", "Minotaur", "Tiefling", "Owlkin", "Fairy" })
                {
                    yield return Step("s02 race " + r, () =>
                    {
                        Race.Set(player, r);
                        Place(home, Vector3.forward);
                        // Clears the previous scene's camera pose while the new race settles for
                        // 1.6.
                        FefTrailerRec.CamPose = null;
                    }, 1.6f);
                    yield return Step("s02 cam " + r, () =>
                    {
                        Vector3 p = player.transform.position + Vector3.up * 1.45f;
                        // The camera height above the feet is 1.75 for Minotaur, 1.25 for Fairy
                        // and 1.5 otherwise. It replaces the 1.45 set on the line before.
                        float fy = (r == "Minotaur") ? 1.75f : (r == "Fairy") ? 1.25f : 1.5f;
                        p.y = player.transform.position.y + fy;
                        // Orbits 1.9 from the head point and 0.05 up, with yaw easing from -28 to
                        // 28 degrees over 2.4, the clip length. It aims 0.25 below the head point.
                        FefTrailerRec.Cam(t => { float a = Mathf.Lerp(-28f, 28f, FefTrailerRec.Ease(t / 2.4f)); Vector3 off = Quaternion.Euler(0f, a, 0f) * (Vector3.forward * 1.9f) + Vector3.up * 0.05f; return FefTrailerRec.Look(p + off, p - Vector3.up * 0.25f); });
                    }, 0.05f);
                    foreach (object o in Rec("s02_race_" + r, 2.4f)) yield return o;
                }

                var flight = player.GetComponent<FairyFlight>();

                // Unequips chest, legs, helmet and shoulder items while iterating a ToList copy,
                // so equipment changes do not disturb the loop. It then switches flight on and
                // gives the body an upward speed of 7. The camera follows the body on each
                // evaluation, drifting 0.6 sideways and 0.25 down per unit of t.
                void TakeOff()
                {
                    RaceLookCommand.Photo = false;
                    foreach (var it in inv.GetEquippedItems().ToList())
                        if (it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Chest || it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Legs || it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Helmet || it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shoulder)
                            player.UnequipItem(it, false);
                    Place(home, Vector3.forward);
                    flight.DebugSetActive(true);
                    player.m_body.linearVelocity = Vector3.up * 7f;
                    FefTrailerRec.Cam(t => { Vector3 p = player.transform.position + Vector3.up * 1.2f; return FefTrailerRec.Look(p + new Vector3(-4.5f + t * 0.6f, 0.6f - t * 0.25f, -3.5f), p); });
                    Log($"  flying {flight.Active}");
                }

                // Does nothing unless flight is active. Each of the six climb steps, 0.55 apart,
                // resets velocity to 2.5 up and 3.5 along +z, the facing set by Place.
                void Climb()
                {
                    if (flight.Active) player.m_body.linearVelocity = new Vector3(0f, 2.5f, 3.5f);
                }

                // Stops recording before forcing the landing and returning home, so the landing is
                // not in the clip.
                void Land()
                {
                    FefTrailerRec.Stop();
                    flight.ForceLand();
                    FefTrailerRec.CamPose = null;
                    Place(home, Vector3.forward);
                }

                yield return Step("s03 take off", TakeOff, 0.3f);
                yield return Step("rec s03 start", () => FefTrailerRec.Start("s03_flight"), 1.2f);
                for (int i = 0; i < 6; i++)
                    yield return Step("s03 climb " + i, Climb, 0.55f);
                yield return Step("rec s03 stop", Land, 2f);

                yield return Step("s04 open sheet", () =>
                {
                    // The HUD root is switched on for this scene only and switched off again in
                    // the close-sheet step.
                    Hud.instance.m_rootObject.SetActive(true);
                    FairyCharacterSheetGui.ToggleForLocalPlayer();
                }, 1.2f);
                foreach (object o in Rec("s04_sheet", 3f)) yield return o;
                yield return Step("s04 close sheet", () =>
                {
                    FairyCharacterSheetGui.ToggleForLocalPlayer();
                    InventoryGui.instance?.Hide();
                    Hud.instance.m_rootObject.SetActive(false);
                }, 0.8f);

                // Set by DuelSetup and read by the later swing and cleanup steps.
                Character bear = null;
                ItemDrop.ItemData sword = null;

                void DuelSetup()
                {
                    Race.Set(player, "Goliath");
                    PlayerClass.Set(player, "Fighter");
                    Place(home, Vector3.forward);
                    // Falls back to the bronze sword when the iron one is not added. If both fail,
                    // sword stays null and equipping is skipped.
                    sword = inv.AddItem("SwordIron", 1, 3, 0, 0, "", false, false) ?? inv.AddItem("SwordBronze", 1, 2, 0, 0, "", false, false);
                    if (sword != null) player.EquipItem(sword, true);
                    bear = Spawn("FEF_Owlbear", player.transform.position + Forward() * 3f, -Forward(), false);
                    Vector3 mid = player.transform.position + Forward() * 1.6f + Vector3.up * 1.4f;
                    Vector3 side = Right();
                    // The camera sits 5.2 to the right of the midpoint between player and bear,
                    // closing by 0.2 per unit of t, and aims 0.3 above that midpoint.
                    FefTrailerRec.Cam(t => FefTrailerRec.Look(mid + side * (5.2f - t * 0.2f) + Forward() * 0.6f + Vector3.up * 0.5f, mid + Vector3.up * 0.3f));
                }

                // Closes the log, removes the duel sword from equipment and inventory, and
                // despawns the bear.
                void DuelCleanup()
                {
                    FairyAdventurersLog.Close();
                    if (sword != null) { player.UnequipItem(sword, false); inv.RemoveItem(sword); }
                    Cleanup();
                }

                yield return Step("s05 setup", DuelSetup, 1.5f);
                yield return Step("rec s05 start", () => FefTrailerRec.Start("s05_dice"), 0.2f);
                for (int atk = 0; atk < 6; atk++)
                {
                    // k copies the loop counter because a for loop variable is shared by all
                    // iterations. Without the copy, every lambda would see the final value, 6.
                    int k = atk;
                    yield return Step($"s05 swing {k}", () =>
                    {
                        if (bear != null) LookAt(bear.GetCenterPoint());
                        // Only the third swing, k == 2, applies Paralyzed to the bear, with the
                        // value 10.
                        if (k == 2 && bear != null) FefCond.Apply(bear, Cond.Paralyzed, 10f);
                        player.StartAttack(null, false);
                    }, 1.15f);
                }
                yield return Step("rec s05 stop", () => FefTrailerRec.Stop(), 0.1f);
                yield return Step("s05b dice log", () =>
                {
                    // Drops the scripted camera before the dice log opens.
                    FefTrailerRec.CamPose = null;
                    FairyAdventurersLog.Open(FairyAdventurersLog.Tab.Dice);
                }, 0.8f);
                foreach (object o in Rec("s05b_dicelog", 2.5f)) yield return o;
                yield return Step("s05 cleanup", DuelCleanup, 0.5f);

                // The ground point 11 ahead where the goblins stand. Fireball aims and places its
                // area there.
                Vector3 pack = Vector3.zero;

                void FireballSetup()
                {
                    Race.Set(player, "Tiefling");
                    PlayerClass.Set(player, "Wizard");
                    Place(home, Vector3.forward);
                    pack = Ground(player.transform.position + Forward() * 11f);
                    // Four goblins are spread about 1.1 to 1.4 around the pack point, all facing
                    // the player with AI off.
                    foreach (var off in new[] { new Vector3(-1.4f, 0f, 0f), new Vector3(1.4f, 0f, 0.3f), new Vector3(0f, 0f, 1.4f), new Vector3(0.2f, 0f, -1.1f) })
                        Spawn("FEF_Goblin", pack + off, -Forward(), false);
                    LookAt(pack + Vector3.up * 0.5f);
                    Vector3 behind = player.transform.position - Forward() * 2.6f + Right() * 1.1f + Vector3.up * 2.1f;
                    FefTrailerRec.Cam(t => FefTrailerRec.Look(behind + Forward() * t * 0.3f, pack + Vector3.up * 0.8f));
                }

                // Adds 1000 eitr before casting. DebugAreaPoint is set only for this cast and
                // cleared in finally, so it is null again even if the cast throws.
                void Fireball()
                {
                    player.AddEitr(1000f);
                    LookAt(pack + Vector3.up * 0.4f);
                    FairyRace.FefSpellData.DebugAreaPoint = pack;
                    try { traits.DebugCast(FairyAbility.Fireball); }
                    finally { FairyRace.FefSpellData.DebugAreaPoint = null; }
                }

                yield return Step("s06 setup", FireballSetup, 1.5f);
                yield return Step("rec s06 start", () => FefTrailerRec.Start("s06_fireball"), 0.6f);
                yield return Step("s06 fireball", Fireball, 3.6f);
                // StopAndClean also despawns the goblins spawned for this scene.
                yield return Step("rec s06 stop", StopAndClean, 0.3f);

                Character target = null;

                void BlastSetup()
                {
                    Race.Set(player, "DragonbornBlue");
                    PlayerClass.Set(player, "Sorcerer");
                    Place(home, Vector3.forward);
                    // The troll stands 12 ahead, facing the player.
                    target = Spawn("FEF_Troll", player.transform.position + Forward() * 12f, -Forward(), false);
                    Vector3 side = player.transform.position + Right() * 3.2f - Forward() * 1.5f + Vector3.up * 1.6f;
                    Vector3 mid = player.transform.position + Forward() * 6f + Vector3.up * 1.6f;
                    FefTrailerRec.Cam(t => FefTrailerRec.Look(side + Forward() * t * 0.5f, mid));
                }

                yield return Step("s07 setup", BlastSetup, 1.5f);
                yield return Step("rec s07 start", () => FefTrailerRec.Start("s07_eldritch"), 0.3f);
                for (int i = 0; i < 3; i++)
                {
                    int k = i;
                    yield return Step($"s07 blast {k}", () =>
                    {
                        if (target != null) LookAt(target.GetCenterPoint());
                        // Even blasts, 0 and 2, cast WarCaster and the odd one casts Acidic.
                        traits.DebugCast(k % 2 == 0 ? FairyAbility.WarCaster : FairyAbility.Acidic);
                    }, 1.3f);
                }
                yield return Step("rec s07 stop", StopAndClean, 0.3f);

                WildShapeVisual ws = null;

                // Exits wild shape only if it is still active, after recording has stopped.
                void ShapeStop()
                {
                    FefTrailerRec.Stop();
                    if (ws != null && ws.Active) ws.Exit();
                    FefTrailerRec.CamPose = null;
                }

                yield return Step("s08 setup", () =>
                {
                    Race.Set(player, "Firbolg");
                    PlayerClass.Set(player, "Druid");
                    Place(home, Vector3.forward);
                    FefTrailerRec.CamPose = null;
                }, 1.0f);
                yield return Step("s08 cam", () =>
                {
                    Vector3 c = player.transform.position + Vector3.up * 1.2f;
                    FefTrailerRec.Cam(t =>
                    {
                        float a = Mathf.Lerp(-40f, 35f, FefTrailerRec.Ease(t / 4.5f));
                        return FefTrailerRec.Look(c + Quaternion.Euler(0f, a, 0f) * (Vector3.forward * 4.8f) + Vector3.up * 0.6f, c);
                    });
                }, 0.05f);
                yield return Step("rec s08 start", () => FefTrailerRec.Start("s08_wildshape"), 1.0f);
                yield return Step("s08 shift", () =>
                {
                    ws = player.GetComponent<WildShapeVisual>();
                    // Skipped when the player has no WildShapeVisual, and ws then stays null for
                    // the swipe and stop steps.
                    ws?.Enter("owlbear");
                }, 1.8f);
                yield return Step("s08 swipe", () => ws?.TriggerAttack(false), 1.7f);
                yield return Step("rec s08 stop", ShapeStop, 1.0f);

                Character boss = null;

                void BossSetup()
                {
                    Race.Set(player, "Aesborn");
                    PlayerClass.Set(player, "Paladin");
                    Place(home, Vector3.forward);
                    boss = Spawn("Eikthyr", player.transform.position + Forward() * 9f, -Forward(), false);
                    Vector3 from = player.transform.position - Forward() * 3f + Right() * 1.3f + Vector3.up * 1.5f;
                    // If the boss failed to spawn, the camera aims at a point 13 ahead instead.
                    FefTrailerRec.Cam(t => FefTrailerRec.Look(from + Forward() * t * 0.6f, boss != null ? boss.GetCenterPoint() : player.transform.position + Forward() * 13f));
                }

                void Smite()
                {
                    if (boss != null)
                    {
                        LookAt(boss.GetCenterPoint());
                        traits.DebugCast(FairyAbility.GuidingBolt);
                    }
                }

                yield return Step("s09 setup", BossSetup, 1.5f);
                // The banner is shown in the same step that starts recording, then held for 2.4.
                yield return Step("rec s09 start", () => { FefTrailerRec.Start("s09_legendary"); FefLegendaryHud.Banner("Roll for Initiative!", "Eikthyr - Legendary Resistance 3, Legendary Actions 3"); }, 2.4f);
                yield return Step("s09 smite", Smite, 1.8f);
                yield return Step("rec s09 stop", StopAndClean, 0.3f);
            }

            // Grid settings and the background are read before GridSetup changes them, and
            // GridStop writes them back. This block runs whether or not GridOnly is set.
            ItemDrop.ItemData cultivator = null;
            Piece sap = null;
            string grid0 = CD.Get(player, "fef_bg_grid", null);
            string size0 = CD.Get(player, "fef_bg_gridsize", null);
            string bg0 = FairyBackgrounds.Get(player);
            // Records the plants that exist before planting, so GridStop removes only new ones.
            var before = new HashSet<Plant>();
            Vector3 gridO = Vector3.zero;

            void GridSetup()
            {
                Race.Set(player, "Harefolk");
                PlayerClass.Set(player, "Ranger");
                CD.Set(player, "fef_background", "FolkHero");
                CD.Mirror(player, "fef_background", "FolkHero");
                CD.Set(player, "fef_bg_grid", "1");
                FefPlantGrid.SetSize(player, 5, 3);
                Place(@field + new Vector3(6f, 0f, -8f), Vector3.forward);
                inv.AddItem(ObjectDB.instance.GetItemPrefab("Blueberries"), 40);
                cultivator = inv.AddItem("Cultivator", 1, 1, 0, 0, "", false, false);
                if (cultivator != null) player.EquipItem(cultivator, true);
                sap = ZNetScene.instance.GetPrefab("FEF_Sapling_Blueberry")?.GetComponent<Piece>();
                if (sap != null) player.AddKnownPiece(sap);
                foreach (Plant plant in Object.FindObjectsByType<Plant>(FindObjectsSortMode.None))
                    before.Add(plant);
            }

            void GridCam()
            {
                // The view is fixed to yaw 0, along +z, with pitch 30.
                player.m_lookYaw = Quaternion.identity;
                player.m_lookPitch = 30f;
                player.SetMouseLook(Vector2.zero);
                // The grid origin is the ground point 2.5 ahead and 1 to the left of the player.
                gridO = FefPlantGrid.Ground(player.transform.position + Vector3.forward * 2.5f + Vector3.right * -1f);
                float spacing = sap != null ? FefPlantGrid.Step(sap) : 1f;
                // The camera target is two steps right and one step forward of the origin, 0.3 up.
                // With spacing 1 that is the origin plus (2, 0.3, 1).
                Vector3 c = gridO + Vector3.right * (2f * spacing) + Vector3.forward * (1f * spacing) + Vector3.up * 0.3f;
                Log("  grid origin " + gridO.ToString("F1") + " step " + spacing);
                FefTrailerRec.Cam(t => FefTrailerRec.Look(c + new Vector3(-5.5f + t * 0.35f, 3.4f - t * 0.1f, -5.5f), c));
            }

            // Places the first sapling directly at the origin and plays its place effect, then
            // PlantRest places the rest and returns their count. The ground-only flag and
            // placement cost are overridden during planting and restored in finally, even if
            // planting throws.
            void GridPlant()
            {
                E(sap != null, "no blueberry sapling prefab");
                bool groundOnly = sap.m_cultivatedGroundOnly;
                bool noCost = player.m_noPlacementCost;
                try
                {
                    sap.m_cultivatedGroundOnly = false;
                    player.m_noPlacementCost = true;
                    // If the instance has no Piece, the null-conditional skips the place effect.
                    Object.Instantiate(sap.gameObject, gridO, Quaternion.identity).GetComponent<Piece>()?.m_placeEffect.Create(gridO, Quaternion.identity, null, 1f, -1, default(ZDOID));
                    int rest = FefPlantGrid.PlantRest(player, sap, gridO, Quaternion.identity);
                    Log("  planted 1 + " + rest);
                }
                finally
                {
                    sap.m_cultivatedGroundOnly = groundOnly;
                    player.m_noPlacementCost = noCost;
                }
            }

            // Stops recording, despawns plants not present before, removes the cultivator and
            // restores the saved grid and background values.
            void GridStop()
            {
                FefTrailerRec.Stop();
                foreach (Plant plant in Object.FindObjectsByType<Plant>(FindObjectsSortMode.None))
                    if (plant != null && !before.Contains(plant)) Despawn(plant.gameObject);
                if (cultivator != null)
                {
                    player.UnequipItem(cultivator, false);
                    inv.RemoveItem(cultivator);
                }
                // Removes every counted blueberry, not only the 40 added in GridSetup.
                inv.RemoveItem("$item_blueberries", inv.CountItems("$item_blueberries", -1, true), -1, true);
                CD.Set(player, "fef_bg_grid", grid0);
                CD.Set(player, "fef_bg_gridsize", size0);
                CD.Set(player, "fef_background", bg0);
                CD.Mirror(player, "fef_background", bg0);
            }

            yield return Step("s10 setup", GridSetup, 1.2f);
            yield return Step("s10 cam", GridCam, 0.6f);
            yield return Step("rec s10 start", () => FefTrailerRec.Start("s10_grid"), 1.2f);
            yield return Step("s10 plant", GridPlant, 3.2f);
            yield return Step("rec s10 stop", GridStop, 0.5f);

            if (!GridOnly) {
            // --- Stronghold -------------------------------------------------
            PrivateArea ward = null;
            var walls = new List<WearNTear>();

            // Places the ward on the ground 6 left and 8 forward of the anchor, with the player 4
            // behind it. The creator is set on both the Piece and its ZDO, so both name the
            // player. Five walls stand 3 ahead of the ward at x offsets -4, -2, 0, 2 and 4, all in
            // spawned for Cleanup.
            void WardSetup()
            {
                Race.Set(player, "Dwarf");
                var at = Ground(@field + new Vector3(-6f, 0f, 8f));
                Place(at - Vector3.forward * 4f, Vector3.forward);
                GameObject g = Object.Instantiate(ZNetScene.instance.GetPrefab("guard_stone"), at, Quaternion.identity);
                spawned.Add(g);
                var p = g.GetComponent<Piece>();
                p.m_creator = player.GetPlayerID();
                p.m_nview.GetZDO().Set(ZDOVars.s_creator, p.m_creator);
                ward = g.GetComponent<PrivateArea>();
                for (int i = 0; i < 5; i++)
                {
                    GameObject w = Object.Instantiate(ZNetScene.instance.GetPrefab("woodwall"), Ground(at + new Vector3(-4f + 2f * i, 0f, 3f)), Quaternion.identity);
                    spawned.Add(w);
                    walls.Add(w.GetComponent<WearNTear>());
                }
                Vector3 mid = at + new Vector3(0f, 1.2f, 3f);
                FefTrailerRec.Cam(t => FefTrailerRec.Look(at + new Vector3(-3.5f + t * 0.5f, 2.2f, -4.5f), mid));
            }

            // Writes a quarter of each wall's m_health into its ZDO health and sets
            // m_healthPercentage to 0.25 to match.
            void WardDamage()
            {
                foreach (var w in walls) w.m_nview.GetZDO().Set(ZDOVars.s_health, w.m_health * 0.25f);
                foreach (var w in walls) w.m_healthPercentage = 0.25f;
            }

            // Interacts with the ward after recording begins, so the start of the repair is
            // captured. Setup lowered FefWardRepair.Interval to 0.8 before this.
            void WardStart()
            {
                FefTrailerRec.Start("s11_ward");
                if (ward != null) ward.Interact(player, false, true);
            }

            void WardStop()
            {
                FefTrailerRec.Stop();
                // Stops the repair only if it is still running, then despawns the ward and walls.
                if (FefWardRepair.Running) FefWardRepair.Stop(player, null);
                Cleanup();
            }

            yield return Step("s11 setup", WardSetup, 1.0f);
            yield return Step("s11 damage", WardDamage, 0.6f);
            yield return Step("rec s11 start", WardStart, 4.6f);
            yield return Step("rec s11 stop", WardStop, 0.5f);

            // --- Finale -----------------------------------------------------
            yield return Step("s12 setup", () =>
            {
                EnvMan.instance.m_debugTime = 0.58f;
                Race.Set(player, "Fairy");
                PlayerClass.Set(player, "Druid");
                Place(home, Vector3.forward);
                RaceLookCommand.Photo = true;
                FefTrailerRec.CamPose = null;
            }, 2.0f);
            yield return Step("s12 cam", () =>
            {
                Vector3 c = EyePoint() - Vector3.up * 0.3f;
                FefTrailerRec.Cam(t =>
                {
                    // Eases over 5, the clip length. Yaw goes from 20 to 80 degrees, distance from
                    // 1.8 to 7 and height from 0.1 to 2.5. At an eased value of 0.5 that is yaw
                    // 50, distance 4.4 and height 1.3.
                    float e = FefTrailerRec.Ease(t / 5f);
                    float yaw = Mathf.Lerp(20f, 80f, e);
                    float dist = Mathf.Lerp(1.8f, 7f, e);
                    return FefTrailerRec.Look(c + Quaternion.Euler(0f, yaw, 0f) * (Vector3.forward * dist) + Vector3.up * Mathf.Lerp(0.1f, 2.5f, e), c);
                });
            }, 0.05f);
            foreach (object o in Rec("s12_finale", 5f)) yield return o;
            }

            // Restore runs last in both modes, but only if enumeration reaches this point.
            yield return Step("trailer restore", Restore, 0.5f);
        }

        /// <summary>
        /// Replaces y with the ZoneSystem ground height at that x and z. The input y is ignored.
        /// </summary>
        internal static Vector3 Ground(Vector3 v) { v.y = ZoneSystem.instance.GetGroundHeight(v); return v; }
        /// <summary>
        /// Ignores null. An object with a valid ZNetView has its ownership claimed and is destroyed
        /// through the view, and any other object is destroyed with Object.Destroy.
        /// </summary>
        internal static void Despawn(GameObject g)
        {
            if (g == null) return;
            var znv = g.GetComponent<ZNetView>();
            if (znv != null && znv.IsValid()) { znv.ClaimOwnership(); znv.Destroy(); } else Object.Destroy(g);
        }
    }
}
