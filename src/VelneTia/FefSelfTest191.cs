/*
 * Runs an unattended check of every bow and crossbow: the two vanilla ones plus each registered
 * armory weapon, writing side and front photographs of each stage to a folder under the BepInEx
 * root. Steps builds one long sequence of named stages, each handed to Step with an action and a
 * number, and Run forwards that sequence as a coroutine. The stages share captured locals, so a
 * value set by one stage's action, such as the item data, the added weapon, its ammo or an
 * ammunition count, is read by later stages, and the stages must run in the order they are
 * yielded. Setup saves the time-of-day settings and the equipped items and unequips them; the
 * final stage puts both back. The attack button is simulated through FefAnimFixes.TestAttackHold,
 * which several stages clear again so that a failed check does not leave it held.
 */
using BepInEx;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// The bows, checked without a hand on the mouse.
    ///
    /// The attack button is held down by flag (FefAnimFixes.TestAttackHold), not by the
    /// cursor, so a window that takes the mouse cannot stop it. Everything is checked in
    /// daylight, and each stage is photographed from the side and from the front.
    /// </summary>
    public static class FefSelfTest191
    {
        /// <summary>
        /// Assertion helper: throws an Exception carrying the message whenever the condition is
        /// false, which ends the current stage's action with that message.
        /// </summary>
        private static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        /// <summary>
        /// Photo folder: BepInEx root, then "fef-photos", then "bows". It is created at the start
        /// of Steps and logged at the end.
        /// </summary>
        private static string Dir =>
            Path.Combine(Path.Combine(Paths.BepInExRootPath, "fef-photos"), "bows");

        /// <summary>
        /// Forwards each object from Steps unchanged, so the whole sequence can be driven as a
        /// Unity coroutine through an IEnumerator.
        /// </summary>
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            foreach (var b in Steps(player, Step, Log))
                yield return b;
        }

        /// <summary>
        /// Yields, for each weapon, the stages: check its animation set, add and equip it, check
        /// the hand and stance, then either the draw-and-loose path for bows or the reload-and-fire
        /// path for crossbows, and finally put it away.
        /// </summary>
        private static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            // Creates the photo folder up front, before any stage takes a picture.
            Directory.CreateDirectory(Dir);
            var tf = player.transform;
            // Items that were equipped before the test, unequipped in setup and re-equipped in the
            // restore stage.
            var kept = new List<ItemDrop.ItemData>();
            // Time-of-day debug settings saved before setup overrides them, so the restore stage
            // can put them back. Without an EnvMan instance they default to off and 0.5.
            var dbg0 = EnvMan.instance != null && EnvMan.instance.m_debugTimeOfDay;
            var t0 = EnvMan.instance != null ? EnvMan.instance.m_debugTime : 0.5f;
            var anim = player.m_animator;
            // Hash of the animator's integer "statei" parameter, which is compared with the
            // AnimationState each weapon expects.
            var statei = Animator.StringToHash("statei");

            // CAMERA. A side view and a front view of the body.
            float BodyW() => player.m_head != null
                ? Mathf.Max(0.4f, player.m_head.position.y - tf.position.y) : 1.6f;
            // Aim point at 0.72 of the body height above the feet. The body height is the head's
            // height over the feet, at least 0.4, or 1.6 when there is no head.
            Vector3 Body() => tf.position + Vector3.up * BodyW() * 0.72f;
            // Takes two pictures aimed at the body point. For a head 1.8 above the feet, w = 1.8,
            // d = max(1.4, 2.88) = 2.88, the aim point is 1.296 up, and the lift is 0.144. The
            // side shot sits 2.88 out to the side and 0.432 forward; the front shot sits 2.88
            // forward and 0.72 to the side. leftSide chooses -right over right for the side.
            void Cam(string tag, bool leftSide)
            {
                float w = BodyW(), d = Mathf.Max(1.4f, w * 1.6f);
                Vector3 at = Body();
                Vector3 lift = Vector3.up * w * 0.08f;
                Vector3 o = leftSide ? -tf.right : tf.right;
                FefSelfTest180.Shot(tag + "_side.jpg", at + o * d + tf.forward * d * 0.15f + lift, at, 46, 800, Dir);
                FefSelfTest180.Shot(tag + "_front.jpg", at + tf.forward * d + o * d * 0.25f + lift, at, 46, 800, Dir);
            }
            // Counts every stack in the inventory that has the item's shared name, not just the
            // stack that was added. Returns 0 for a null item.
            int Ammo(ItemDrop.ItemData it) => it == null
                ? 0 : player.GetInventory().CountItems(it.m_shared.m_name);
            // Returns the first FefBowFlex found under the visible left hand, then the right hand,
            // or null if neither hand holds one.
            FefBowFlex FlexOnModel(ItemDrop.ItemData w)
            {
                foreach (var hand in new[] { player.m_visEquipment.m_leftHand, player.m_visEquipment.m_rightHand })
                {
                    if (hand == null) continue;
                    var f = hand.GetComponentInChildren<FefBowFlex>();
                    if (f != null) return f;
                }
                return null;
            }

            // ---- everything checked in daylight ---
            yield return Step("v191 setup", () =>
            {
                // Forces noon through the debug time-of-day so every photo is taken in daylight.
                if (EnvMan.instance != null)
                {
                    EnvMan.instance.m_debugTimeOfDay = true;
                    EnvMan.instance.m_debugTime = 0.5f;
                }
                // Iterates over a snapshot from ToList, so unequipping inside the loop cannot
                // disturb the enumeration.
                foreach (var e in player.GetInventory().GetEquippedItems().ToList())
                {
                    kept.Add(e);
                    player.UnequipItem(e, false);
                }
                // Starts with the simulated attack button released.
                FefAnimFixes.TestAttackHold = false;
                E(anim != null, "the player has no animator");
            }, 0.6f);

            // SHARED -- the attack button held, whichever window holds the mouse, and a
            // reload queued when the weapon is empty.
            void Press()
            {
                // Sets the held-button flag after filling stamina. The flag stays set until a
                // later stage clears it.
                player.AddStamina(player.GetMaxStamina());
                FefAnimFixes.TestAttackHold = true;
            }
            // Fills stamina and queues a reload only when the weapon is empty and no reload is
            // already queued, so repeated calls never stack reloads.
            void ShootOnce()
            {
                player.AddStamina(player.GetMaxStamina());
                // The reload stage relies on this queuing to start a reload without any input.
                if (!player.IsWeaponLoaded() && !player.IsReloadActionQueued())
                    player.QueueReloadAction();
            }

            // ---- ONE PICTURE A STANCE -------------------------------------------------
            // For each bow: its animation set, the model in hand, drawn or reloaded, shot --
            // and the photographs to look at.
            var vbow = Shared("BowFineWood");
            // Reference data for the vanilla bow and crossbow. When found, other bows must use the
            // same fire and draw animations as the bow, two-handed crossbows the same as this one,
            // and hand crossbows different ones.
            var vxbow = Shared("CrossbowArbalest");
            // The two vanilla weapons come first, followed by whatever the armory loop below
            // appends.
            var cases = new List<(string prefab, K kind, string tag)>
            {
                ("BowFineWood", K.Bow, "vanilla_bow"),
                ("CrossbowArbalest", K.Crossbow, "vanilla_crossbow"),
            };
            foreach (var d in FefArmory.Defs)
            {
                // Only armory definitions of the Weapon kind that were actually registered are
                // added, each classed by its skill and, for crossbows, by whether it is
                // one-handed.
                if (d.Kind != FefArmory.Kind.Weapon || !FefArmory.Registered.Contains(d.Id)) continue;
                var sh = Shared(d.Prefab);
                if (sh == null) continue;
                // Definitions with any other skill are skipped. A crossbow is a HandCrossbow only
                // when its item type is OneHandedWeapon.
                if (sh.m_skillType == Skills.SkillType.Bows) cases.Add((d.Prefab, K.Bow, d.Id));
                else if (sh.m_skillType == Skills.SkillType.Crossbows)
                    cases.Add((d.Prefab, sh.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon ? K.HandCrossbow : K.Crossbow, d.Id));
            }

            // Each pass declares fresh sh, w and ammo variables, so the lambdas of one weapon
            // never see another weapon's values.
            foreach (var (prefab, kind, tag) in cases)
            {
                ItemDrop.ItemData.SharedData sh = null;
                ItemDrop.ItemData w = null, ammo = null;
                // Expected stance: Bow for bows, Crossbow for two-handed crossbows, OneHanded for
                // hand crossbows.
                var want = kind == K.Bow ? ItemDrop.ItemData.AnimationState.Bow
                    : kind == K.Crossbow ? ItemDrop.ItemData.AnimationState.Crossbow
                    : ItemDrop.ItemData.AnimationState.OneHanded;
                yield return Step("v191 " + tag + ": animation set", () =>
                {
                    // Sets sh for every later stage of this weapon. The clamp for the draw time
                    // reads it outside any lambda, so this action must have run before the
                    // iterator resumes.
                    sh = Shared(prefab);
                    E(sh != null && sh.m_attack != null, "no item " + prefab);
                    var a = sh.m_attack;
                    Log("  " + tag + ": type " + sh.m_itemType + ", stance " + sh.m_animationState
                        + ", skill " + sh.m_skillType
                        + ", attack '" + a.m_attackAnimation + "', draw '" + a.m_drawAnimationState
                        + "' (bowDraw " + a.m_bowDraw + "), reload '" + a.m_reloadAnimation
                        + "' (" + (a.m_requiresReload ? "needs reloading" : "no reload") + "), origin '"
                        + a.m_attackOriginJoint + "', back attach " + sh.m_attachOverride);
                    // The stance is checked for every kind before the kind-specific rules below.
                    E(sh.m_animationState == want, "stance " + sh.m_animationState + ", should be " + want);
                    switch (kind)
                    {
                        case K.Bow:
                            E(sh.m_itemType == ItemDrop.ItemData.ItemType.Bow, "item type " + sh.m_itemType
                                + " (a bow goes in the left hand as a Bow)");
                            E(a.m_bowDraw && !string.IsNullOrEmpty(a.m_drawAnimationState),
                                "no draw (bowDraw " + a.m_bowDraw + ", draw state '" + a.m_drawAnimationState + "')");
                            E(!a.m_requiresReload, "a bow that needs reloading");
                            E(!a.m_attackAnimation.StartsWith("crossbow"), "a bow with the crossbow's '" + a.m_attackAnimation + "'");
                            // Animation names other than the usual ones are only logged. The hard
                            // rule is the comparison with the vanilla bow that follows.
                            if (a.m_attackAnimation != "bow_fire" || a.m_drawAnimationState != "bow_aim")
                                Log("  note: not the usual bow_fire / bow_aim");
                            // Reference comparison: Shared returns the same data object for a
                            // given prefab, so the vanilla bow is never compared with itself.
                            if (vbow != null && sh != vbow)
                            {
                                E(a.m_attackAnimation == vbow.m_attack.m_attackAnimation, "fires with '" + a.m_attackAnimation
                                    + "', the vanilla bow with '" + vbow.m_attack.m_attackAnimation + "'");
                                E(a.m_drawAnimationState == vbow.m_attack.m_drawAnimationState, "draws with '" + a.m_drawAnimationState
                                    + "', the vanilla bow with '" + vbow.m_attack.m_drawAnimationState + "'");
                            }
                            break;
                        case K.Crossbow:
                            // Two-handed crossbows must reload with a named animation and must not
                            // use bow drawing or a "bow" attack animation.
                            E(sh.m_skillType == Skills.SkillType.Crossbows, "skill " + sh.m_skillType);
                            E(a.m_requiresReload && !string.IsNullOrEmpty(a.m_reloadAnimation),
                                "no reload ('" + a.m_reloadAnimation + "')");
                            E(!a.m_bowDraw, "a crossbow drawn like a bow");
                            E(!a.m_attackAnimation.StartsWith("bow"), "a crossbow with the bow's '" + a.m_attackAnimation + "'");
                            if (a.m_attackAnimation != "crossbow_fire" || a.m_reloadAnimation != "reload_crossbow")
                                Log("  note: not the usual crossbow_fire / reload_crossbow");
                            // Reference comparison, as above, so the arbalest is not compared with
                            // itself.
                            if (vxbow != null && sh != vxbow)
                            {
                                E(a.m_attackAnimation == vxbow.m_attack.m_attackAnimation, "fires with '" + a.m_attackAnimation
                                    + "', the arbalest with '" + vxbow.m_attack.m_attackAnimation + "'");
                                E(a.m_reloadAnimation == vxbow.m_attack.m_reloadAnimation, "reloads with '" + a.m_reloadAnimation
                                    + "', the arbalest with '" + vxbow.m_attack.m_reloadAnimation + "'");
                            }
                            break;
                        case K.HandCrossbow:
                            E(sh.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon, "item type " + sh.m_itemType);
                            E(sh.m_skillType == Skills.SkillType.Crossbows, "skill " + sh.m_skillType);
                            E(a.m_requiresReload, "it doesn't need reloading");
                            E(!a.m_bowDraw, "drawn like a bow");
                            // not the two-handed animations
                            E(vxbow == null || a.m_attackAnimation != vxbow.m_attack.m_attackAnimation,
                                "still fires with the two-handed '" + a.m_attackAnimation + "'");
                            E(vxbow == null || a.m_reloadAnimation != vxbow.m_attack.m_reloadAnimation,
                                "still reloads with the two-handed '" + a.m_reloadAnimation + "'");
                            // An empty origin joint is accepted. Otherwise the joint name must not
                            // contain "Left", meaning the bolt leaves from the right side.
                            E(string.IsNullOrEmpty(a.m_attackOriginJoint) || !a.m_attackOriginJoint.Contains("Left"),
                                "the bolt leaves from '" + a.m_attackOriginJoint + "', not the right hand");
                            break;
                    }
                }, 0.05f);

                yield return Step("v191 " + tag + ": take it up", () =>
                {
                    E(sh != null, "no item");
                    // Ammunition is picked by the weapon's ammo type. See AmmoFor.
                    var ammoName = AmmoFor(sh);
                    E(ammoName != null, "no ammunition for " + sh.m_ammoType);
                    // Adds 20 rounds and then one weapon. Both must be created, and the weapon
                    // must equip, or the stage fails.
                    ammo = player.GetInventory().AddItem(ammoName, 20, 1, 0, 0L, "", false, false);
                    w = player.GetInventory().AddItem(prefab, 1, 1, 0, 0L, "", false, false);
                    E(ammo != null && w != null, "couldn't add " + prefab + " and " + ammoName);
                    E(player.EquipItem(w, false), "couldn't take up " + prefab);
                    player.AddStamina(player.GetMaxStamina());
                }, 1.6f);

                yield return Step("v191 " + tag + ": held, in its stance", () =>
                {
                    E(player.GetCurrentWeapon() == w, "it isn't the weapon in hand");
                    // Bows must sit in the left hand and hand crossbows in the right. For
                    // two-handed crossbows the hand is only logged.
                    if (kind == K.Bow) E(player.LeftItem == w, "a bow belongs in the left hand");
                    if (kind == K.HandCrossbow)
                        E(player.RightItem == w, "the hand crossbow belongs in the right hand");
                    if (kind == K.Crossbow)
                        Log("  " + tag + " held in the " + (player.LeftItem == w
                            ? "left" : player.RightItem == w ? "right" : "?") + " hand");
                    // Compares the animator's stance integer with the expected enum value and logs
                    // the integer cast back to its name.
                    var got = anim.GetInteger(statei);
                    Log("  " + tag + ": animator stance " + got + " ("
                        + (ItemDrop.ItemData.AnimationState)got + ")");
                    E(got == (int)want, "the animator's stance is "
                        + (ItemDrop.ItemData.AnimationState)got + ", not " + want);
                    // Armory prefabs also need their own mesh, active in the expected hand, plus a
                    // FefBowFlex component.
                    if (prefab.StartsWith("FEF_ARM_"))
                    {
                        var hand = kind == K.HandCrossbow
                            ? player.m_visEquipment.m_rightHand : player.m_visEquipment.m_leftHand;
                        E(hand != null && hand.GetComponentsInChildren<MeshRenderer>()
                            .Any(r => r.name == "fef_arm_model" && r.gameObject.activeInHierarchy),
                            "no armory model in the " + (kind == K.HandCrossbow ? "right" : "left") + " hand");
                        E(FlexOnModel(w) != null, "no FefBowFlex on the held model");
                    }
                    // The camera goes on the left side, except for hand crossbows, which are held
                    // in the right hand.
                    Cam(tag + "_hold", kind != K.HandCrossbow);
                }, 0.1f);

                if (kind == K.Bow)
                {
                    // THE DRAW: the attack button held, then let go.
                    var before = 0;
                    // Draw time is the weapon's minimum draw duration clamped to 0.3–3 s. A value
                    // of 0 becomes 0.3, so the draw stage receives 0.9.
                    var drawH = Mathf.Clamp(sh.m_attack.m_drawDurationMin, 0.3f, 3f);
                    yield return Step("v191 " + tag + ": draw", Press, drawH + 0.6f);
                    yield return Step("v191 " + tag + ": fully drawn", () =>
                    {
                        // Ammo count taken while still drawn, before any arrow leaves. The loosed
                        // stage compares against it.
                        before = Ammo(ammo);
                        try
                        {
                            var dp = player.GetAttackDrawPercentage();
                            var drawn = anim.GetBool(sh.m_attack.m_drawAnimationState);
                            Log("  " + tag + ": drawing " + player.IsDrawingBow() + ", draw " + dp.ToString("0.00")
                                + ", animator '" + sh.m_attack.m_drawAnimationState + "' " + drawn
                                + ", drawpercent " + anim.GetFloat("drawpercent").ToString("0.00"));
                            Cam(tag + "_drawn", true);
                            E(player.IsDrawingBow(), "not drawing with the attack button held");
                            E(drawn, "the animator isn't in '" + sh.m_attack.m_drawAnimationState + "'");
                            // More than half drawn counts as drawn. Checking the stance here
                            // confirms that drawing does not switch it.
                            E(dp > 0.5f, "only drawn to " + dp.ToString("0.00"));
                            E(anim.GetInteger(statei) == (int)ItemDrop.ItemData.AnimationState.Bow, "the stance left Bow while drawing");
                            var f = prefab.StartsWith("FEF_ARM_") ? FlexOnModel(w) : null;
                            if (f != null)
                            {
                                // Flex Shown above 0.6 means the model's string is visibly pulled
                                // back.
                                E(f.Shown > 0.6f, "the string isn't pulled back (" + f.Shown.ToString("0.00") + ")");
                                var rh = player.m_visEquipment.m_rightHand;
                                if (rh != null)
                                {
                                    var mt = f.transform;
                                    var near = Vector3.Distance(mt.position, rh.position);
                                    // The drawn string must end up nearer the drawing hand
                                    // than the grip.
                                    var drawEnd = mt.TransformPoint(new Vector3(0f,
                                        0f, -0.11f - 0.5f * f.Shown));
                                    var far = Vector3.Distance(drawEnd, rh.position);
                                    Log("  " + tag + ": string " + far.ToString("0.00") + " m from the right hand, grip "
                                        + near.ToString("0.00") + " m; turned over " + f.Flipped
                                        + " (" + FefBowFlex.StringCheck + ")");
                                    E(far < near, "the string is on the far side of the bow from the drawing hand");
                                }
                            }
                        }
                        finally
                        {
                            // Releasing the button in finally means a failed check above still
                            // lets go, so no later stage starts with the button held.
                            FefAnimFixes.TestAttackHold = false;
                        }
                    }, 0.2f);

                    yield return Step("v191 " + tag + ": loosed", () =>
                    {
                        Cam(tag + "_loose", true);
                        var drawState = sh.m_attack.m_drawAnimationState;
                        var left = Ammo(ammo);
                        Log("  " + tag + ": arrows " + before + " -> " + left + ", in attack "
                            + player.InAttack());
                        E(!anim.GetBool(drawState), "still in '" + drawState + "' after letting go");
                        // Passes if one arrow was spent or the attack is still running at this
                        // moment.
                        E(left == before - 1 || player.InAttack(), "letting go didn't shoot (arrows "
                            + before + " -> " + left + ")");
                    }, 0.8f);
                    if (prefab.StartsWith("FEF_ARM_"))
                        yield return Step("v191 " + tag + ": string back at rest", () =>
                        {
                            // After the shot the armory string must relax to below 0.1.
                            var f = FlexOnModel(w);
                            E(f != null && f.Shown < 0.1f, "the string stayed drawn ("
                                + (f != null ? f.Shown.ToString("0.00") : "no flex") + ")");
                        }, 0.05f);
                }
                else
                {
                    // THE LOAD: a reload queued, waited out, then one shot.
                    var before = 0;
                    // Queues the reload only; the shot comes after loading.
                    yield return Step("v191 " + tag + ": reload", ShootOnce, 0.6f);

                    yield return Step("v191 " + tag + ": reloading", () =>
                    {
                        var reloadState = sh.m_attack.m_reloadAnimation;
                        // Treated as false when the weapon has no reload animation name, so the
                        // animator is never asked for an empty parameter.
                        var anim2 = !string.IsNullOrEmpty(reloadState) && anim.GetBool(reloadState);
                        Log("  " + tag + ": loaded " + player.IsWeaponLoaded()
                            + ", reload queued " + player.IsReloadActionQueued()
                            + ", animator '" + reloadState + "' " + anim2
                            + ", " + sh.m_attack.m_reloadTime.ToString("0.0") + " s");
                        // The reload photo is taken only while a reload is still in progress.
                        if (!player.IsWeaponLoaded()) Cam(tag + "_reload", kind != K.HandCrossbow);
                        E(player.IsWeaponLoaded() || player.IsReloadActionQueued(), "no reload under way");
                        // If a Reload action is at the head of the action queue, the animator must
                        // show the reload animation.
                        E(!(player.m_actionQueue.Count > 0
                                && player.m_actionQueue[0].m_type == Player.MinorActionData.ActionType.Reload) || anim2,
                            "reloading without the '" + reloadState + "' animation");
                    }, 0.05f);

                    // Polls every 0.25 s for at most 10 s (40 waits), leaving early once loaded.
                    // The next stage fails if loading never finished.
                    for (float waited2 = 0f; waited2 < 10f && !player.IsWeaponLoaded(); waited2 += 0.25f)
                        yield return new WaitForSeconds(0.25f);

                    yield return Step("v191 " + tag + ": loaded", () =>
                    {
                        E(player.IsWeaponLoaded(), "it never finished reloading");
                        var reloadState = sh.m_attack.m_reloadAnimation;
                        E(string.IsNullOrEmpty(reloadState) || !anim.GetBool(reloadState),
                            "still in '" + reloadState + "' once loaded");
                        E(anim.GetInteger(statei) == (int)want, "the stance left " + want + " after reloading");
                        // A loaded armory crossbow must show its bolt, with Shown above 0.9.
                        var f = prefab.StartsWith("FEF_ARM_") ? FlexOnModel(w) : null;
                        if (f != null) E(f.Shown > 0.9f, "the model doesn't show it loaded (" + f.Shown.ToString("0.00") + ")");
                        Cam(tag + "_loaded", kind != K.HandCrossbow);
                        // Ammo counted after loading, so the fired stage measures only the shot.
                        before = Ammo(ammo);
                        player.AddStamina(player.GetMaxStamina());
                    }, 0.05f);

                    // The shot, tried each frame for up to two seconds.
                    var fired = false;
                    // Retries StartAttack once per frame, adding each frame's deltaTime, and stops
                    // at the first success or after 2 s of accumulated time.
                    for (float waited = 0f; waited < 2f && !fired; waited += Time.deltaTime)
                    {
                        player.AddStamina(player.GetMaxStamina());
                        fired = player.StartAttack(null, false);
                        // Yields a frame only after a failure, so a success ends the loop without
                        // waiting.
                        if (!fired) yield return null;
                    }

                    yield return Step("v191 " + tag + ": fire", () =>
                    {
                        E(fired, "couldn't fire (minor action " + player.InMinorAction()
                            + ", in attack " + player.InAttack() + ")");
                    }, 0.2f);

                    yield return Step("v191 " + tag + ": firing", () =>
                    {
                        Log("  " + tag + ": in attack " + player.InAttack() + ", attack '"
                            + sh.m_attack.m_attackAnimation + "'");
                        Cam(tag + "_fire", kind != K.HandCrossbow);
                    }, 1.2f);

                    yield return Step("v191 " + tag + ": fired", () =>
                    {
                        var left = Ammo(ammo);
                        Log("  " + tag + ": bolts " + before + " -> " + left + ", loaded " + player.IsWeaponLoaded());
                        // Exactly one bolt must be spent by the shot.
                        E(left == before - 1, "bolts " + before + " -> " + left);
                        var f = prefab.StartsWith("FEF_ARM_") ? FlexOnModel(w) : null;
                        // The unloaded look is checked only when the weapon has not already
                        // reloaded.
                        if (f != null && !player.IsWeaponLoaded())
                            E(f.Shown < 0.5f, "the model still shows a bolt after the shot (" + f.Shown.ToString("0.00") + ")");
                    }, 0.05f);
                }

                yield return Step("v191 " + tag + ": put away", () =>
                {
                    // Clears the button again, since a bow whose draw stage failed early may never
                    // have reached the finally.
                    FefAnimFixes.TestAttackHold = false;
                    if (w != null)
                    {
                        player.UnequipItem(w, false);
                        // Both removals check ContainsItem first, so an item already gone from the
                        // inventory is skipped.
                        if (player.GetInventory().ContainsItem(w)) player.GetInventory().RemoveItem(w);
                    }
                    if (ammo != null && player.GetInventory().ContainsItem(ammo))
                    {
                        player.UnequipItem(ammo, false);
                        player.GetInventory().RemoveItem(ammo);
                    }
                }, 0.6f);
            }

            yield return Step("v191 restore", () =>
            {
                FefAnimFixes.TestAttackHold = false;
                // Re-equips only kept items still in the inventory, then restores the saved
                // time-of-day settings.
                foreach (var k in kept)
                    if (k != null && player.GetInventory().ContainsItem(k)) player.EquipItem(k, false);
                if (EnvMan.instance != null)
                {
                    EnvMan.instance.m_debugTimeOfDay = dbg0;
                    EnvMan.instance.m_debugTime = t0;
                }
                Log("  photos in " + Dir);
            }, 0.4f);
        }

        /// <summary>
        /// The three weapon classes the test distinguishes, each with its own expected stance and
        /// checks.
        /// </summary>
        private enum K { Bow, Crossbow, HandCrossbow }

        /// <summary>
        /// Follows ObjectDB, the prefab, its ItemDrop and the item data with null checks at each
        /// step, so a missing link yields null rather than an exception.
        /// </summary>
        private static ItemDrop.ItemData.SharedData Shared(string prefab) =>
            ObjectDB.instance?.GetItemPrefab(prefab)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared;

        /// <summary>
        /// Returns a prefab name for ammunition matching the weapon's ammo type. The four listed
        /// names are tried first, in order, and the first match wins. After that, any Ammo-type
        /// item in ObjectDB with the same ammo type is accepted. Returns null if nothing matches.
        /// </summary>
        private static string AmmoFor(ItemDrop.ItemData.SharedData s)
        {
            foreach (var c in new[] { "ArrowWood", "ArrowFlint", "BoltBone", "BoltIron" })
            {
                var d = Shared(c);
                if (d != null && d.m_ammoType == s.m_ammoType) return c;
            }
            foreach (var o in ObjectDB.instance.m_items)
            {
                var d = o != null ? o.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
                // In this scan, unlike the preferred list, an item must also be of the Ammo type.
                if (d != null && d.m_itemType == ItemDrop.ItemData.ItemType.Ammo && d.m_ammoType == s.m_ammoType)
                    return o.name;
            }
            return null;
        }
    }
}
