/*
 * Runs an in-game check, one creature id at a time, that a spawned melee creature uses an attack
 * animation other than the knife stab, closes to its attack item's reach and hurts the player. For
 * each id it refills the player's health, spawns the prefab in front of the player and logs the
 * equipped weapon data. For the Tarrasque and Wyvern it also audits every attack item the creature
 * could hold, then samples distance, attack state and player health each frame for a fixed window.
 * The steps run in order: the locals go, ai, hum and anim are filled by the spawn step and read by
 * the later steps and the sampling loop.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Self-test for creature melee reach, driven through the runner's Step and Log callbacks.
    /// </summary>
    public static class FefSelfTest437
    {
        /// <summary>
        /// Throws an Exception carrying the message when ok is false, which ends the enclosing step
        /// action at that point; every check below is written as a call to it.
        /// </summary>
        private static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        /// <summary>
        /// Coroutine body of the test; filter is a comma-separated id list, and when it is null or
        /// empty a fixed list of four ids is used.
        /// </summary>
        [FefScope("attackreach", "v437",
            Doc = "huge and folk-body melee creatures (default Tarrasque,PitFiend,Balor; filter = ids): attack animation is not knife_stab, it closes to its attack item's reach and the player takes damage within the window")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            CultureInfo ci = CultureInfo.InvariantCulture;
            string[] ids = (string.IsNullOrEmpty(filter) ? "Tarrasque,PitFiend,Balor,Harpy" : filter)
                .Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => FefBestiaryData.All.FirstOrDefault(b => string.Equals(b.Id, x.Trim(), StringComparison.OrdinalIgnoreCase))?.Id ?? x.Trim()).ToArray();
            foreach (string id in ids)
            {
                GameObject go = null; MonsterAI ai = null; Humanoid hum = null;
                // The Tarrasque starts 16 m away and gets 30 s to close in; every other id starts
                // 7 m away and gets 20 s.
                float start = id == "Tarrasque" ? 16f : 7f, window = id == "Tarrasque" ? 30f : 20f;
                string anim = "";
                yield return Step.Invoke(id + ": spawned with the AI on; weapon data and attack animation logged", () =>
                {
                    FefMonsterDef d = FefBestiaryData.All.FirstOrDefault(b => string.Equals(b.Id, id, StringComparison.OrdinalIgnoreCase));
                    E(d != null, "no bestiary entry " + id);
                    GameObject prefab = ZNetScene.instance.GetPrefab(d.PrefabName);
                    E(prefab != null, d.PrefabName + " not registered");
                    player.SetHealth(player.GetMaxHealth());
                    Vector3 dir = Vector3.ProjectOnPlane(player.transform.forward, Vector3.up).normalized;
                    Vector3 pos = player.transform.position + dir * start;
                    // When ground height is known the spawn may drop at most 2 m below the
                    // player's height; with the player at y 30 and ground at 25, pos.y = max(25,
                    // 28) = 28.
                    float gh; if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(pos, out gh)) pos.y = Mathf.Max(gh, pos.y - 2f);
                    // The rotation faces back along -dir, so the creature spawns looking at the
                    // player.
                    Quaternion rot = Quaternion.LookRotation(-dir, Vector3.up);
                    go = UnityEngine.Object.Instantiate(prefab, pos, rot);
                    ai = go.GetComponent<MonsterAI>(); hum = go.GetComponent<Humanoid>();
                    E(ai != null && hum != null, id + " has no MonsterAI/Humanoid");
                    FefDevLoop.FaceSpawn(go, rot);
                    ItemDrop.ItemData cur = hum.GetCurrentWeapon();
                    // The weapon may not be equipped in the spawn frame; anim then stays empty and
                    // the sampling loop reads it once the creature has run for a second.
                    if (cur == null) { Log("  " + id + ": weapon not equipped yet"); return; }
                    ItemDrop.ItemData.SharedData sh = cur.m_shared;
                    Attack atk = sh.m_attack; anim = atk.m_attackAnimation ?? "";
                    Log("  " + id + ": scale " + go.transform.lossyScale.x.ToString("0.00", ci) + " item '" + sh.m_name + "' unarmed " +
                        (hum.m_unarmedWeapon != null && cur == hum.m_unarmedWeapon.m_itemData) + " anim '" + anim + "' aiRange " + sh.m_aiAttackRange.ToString("0.0", ci) +
                        " aiRangeMin " + sh.m_aiAttackRangeMin.ToString("0.0", ci) + " aiAngle " + sh.m_aiAttackMaxAngle.ToString("0", ci) +
                        " attackRange " + atk.m_attackRange.ToString("0.0", ci) + " height " + atk.m_attackHeight.ToString("0.0", ci) + " rayWidth " + atk.m_attackRayWidth.ToString("0.0", ci) +
                        " angle " + atk.m_attackAngle.ToString("0", ci) + " type " + atk.m_attackType.ToString() + " aiInterval " + sh.m_aiAttackInterval.ToString("0.0", ci) +
                        " dmg " + sh.m_damages.GetTotalDamage().ToString("0") + " walk " + hum.m_walkSpeed.ToString("0.0", ci) + " run " + hum.m_runSpeed.ToString("0.0", ci) +
                        " radius " + hum.GetRadius().ToString("0.0", ci));
                    // Default item prefabs are logged next to the equipped weapon so the two can
                    // be compared in the log.
                    foreach (GameObject defItem in hum.m_defaultItems ?? new GameObject[0])
                    {
                        ItemDrop.ItemData.SharedData dsh = defItem != null ? defItem.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
                        if (dsh != null) Log("    default item " + defItem.name + " anim '" + dsh.m_attack.m_attackAnimation + "' aiRange " + dsh.m_aiAttackRange.ToString("0.0", ci) +
                            " attackRange " + dsh.m_attack.m_attackRange.ToString("0.0", ci) + " height " + dsh.m_attack.m_attackHeight.ToString("0.0", ci));
                    }
                }, 0.2f);
                // the model's attack items form the choice the role picks between: at least one melee attack item,
                // and what it picks first may not be a projectile (the Tarrasque shoots fireballs from 20 m and swipes)
                if (id == "Tarrasque" || id == "Wyvern")
                    yield return Step.Invoke(id + ": no projectile attack item, at least one melee attack item", () =>
                    {
                        List<string> rows = new List<string>(); int proj = 0, melee = 0;
                        Action<string, string, ItemDrop.ItemData.SharedData> addShared = (src, nm, s) =>
                        {
                            // An item with no Attack is counted as Horizontal, so it lands in the
                            // melee count unless it has a projectile.
                            Attack.AttackType t = s.m_attack != null ? s.m_attack.m_attackType : Attack.AttackType.Horizontal;
                            bool projAttack = t == Attack.AttackType.Projectile || t == Attack.AttackType.TriggerProjectile ||
                                (s.m_attack != null && s.m_attack.m_attackProjectile != null);
                            // Each item is counted once per source it appears in, so an item
                            // listed as a default item and also held in the inventory adds to the
                            // count twice.
                            if (projAttack) proj++; else melee++;
                            rows.Add(src + ":" + nm + "/" + s.m_name + " type " + t.ToString() + " anim '" +
                                (s.m_attack != null ? s.m_attack.m_attackAnimation : "?") + "' aiRange " + s.m_aiAttackRange.ToString("0.0", ci) + (projAttack ? " PROJECTILE" : ""));
                        };
                        Action<string, GameObject> add = (src, g) =>
                        {
                            ItemDrop.ItemData.SharedData s = g != null ? g.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
                            if (s == null) return;
                            addShared(src, g.name, s);
                        };
                        foreach (GameObject g in hum.m_defaultItems ?? new GameObject[0]) add("defaultItems", g);
                        foreach (GameObject g in hum.m_randomWeapon ?? new GameObject[0]) add("randomWeapon", g);
                        if (hum.m_randomSets != null) for (int i = 0; i < hum.m_randomSets.Length; i++)
                                foreach (GameObject g in hum.m_randomSets[i]?.m_items ?? new GameObject[0]) add("randomSets[" + i + "]", g);
                        foreach (ItemDrop.ItemData it in hum.GetInventory().GetAllItems())
                            if (it?.m_shared != null) addShared("inventory", it.m_dropPrefab != null ? it.m_dropPrefab.name : "?", it.m_shared);
                        Log("  " + id + " attack items at spawn: " + string.Join(" | ", rows));
                        // Any projectile item, from any source, fails the step; the failure
                        // message lists only the rows tagged PROJECTILE.
                        E(proj == 0, id + " holds a projectile attack: " + string.Join(" | ", rows.Where(r => r.EndsWith("PROJECTILE"))));
                        E(melee > 0, id + " holds no melee attack item");
                    }, 0.1f);
                // minDist starts at 999 so the first sample always replaces it; startHp is read
                // after the spawn step refilled health, so any later drop counts as damage from
                // this creature.
                bool attacked = false; float minDist = 999f, minHp = ((Character)player).GetHealth(), startHp = ((Character)player).GetHealth(), firstAttackDist = 0f;
                float elapsed = 0f, nextLog = 0f;
                // The loop also ends early when the spawned object is gone, since Unity's null
                // check is true for destroyed objects.
                while (go != null && elapsed < window)
                {
                    float dNow = Vector3.Distance(player.transform.position, go.transform.position);
                    minDist = Mathf.Min(minDist, dNow);
                    minHp = Mathf.Min(minHp, player.GetHealth());
                    // Runs once: after it, anim holds the weapon's animation or "?", which is
                    // never empty, so the branch cannot fire again.
                    if (anim == "" && elapsed >= 1f && hum.GetCurrentWeapon() != null)
                    {
                        ItemDrop.ItemData.SharedData sh = hum.GetCurrentWeapon().m_shared;
                        Attack atk = sh.m_attack; anim = atk.m_attackAnimation ?? "?";
                        Log("  " + id + ": equipped '" + sh.m_name + "' anim '" + anim + "' aiRange " + sh.m_aiAttackRange.ToString("0.0", ci) +
                            " attackRange " + atk.m_attackRange.ToString("0.0", ci) + " originJoint '" + atk.m_attackOriginJoint + "' height " + atk.m_attackHeight.ToString("0.0", ci) +
                            " rayWidth " + atk.m_attackRayWidth.ToString("0.0", ci) + " type " + atk.m_attackType.ToString());
                        foreach (ItemDrop.ItemData it in hum.GetInventory().GetAllItems())
                            Log("    inv item " + it.m_shared.m_name + " anim '" + it.m_shared.m_attack.m_attackAnimation + "' aiRange " + it.m_shared.m_aiAttackRange.ToString("0.0", ci) +
                                " attackRange " + it.m_shared.m_attack.m_attackRange.ToString("0.0", ci) + " type " + it.m_shared.m_attack.m_attackType.ToString());
                    }
                    // Records the distance at the first frame the creature is in an attack;
                    // firstAttackDist stays 0 when it never attacks.
                    if (!attacked && hum.InAttack()) { attacked = true; firstAttackDist = dNow; }
                    if (elapsed >= nextLog)
                    {
                        // Adding 2 to nextLog instead of setting it from elapsed keeps the status
                        // lines on a 2 s grid: t 0, 2, 4 and so on.
                        nextLog += 2f;
                        Log("  " + id + " t " + elapsed.ToString("0", ci) + " dist " + dNow.ToString("0.0", ci) + " inAttack " + hum.InAttack() +
                            " alerted " + ai.IsAlerted() + " target " + (ai.m_targetCreature != null ? ai.m_targetCreature.name : "-") + " hp " + player.GetHealth().ToString("0", ci));
                    }
                    yield return null;
                    // Elapsed is counted in scaled game time, added after each frame the coroutine
                    // waits.
                    elapsed += Time.deltaTime;
                }
                yield return Step.Invoke(id + ": attack animation is not the flint knife's", () =>
                {
                    // Any id fails when its animation starts with knife_stab.
                    E(!anim.StartsWith("knife_stab", StringComparison.Ordinal),
                        id + " attacks with '" + anim + "' (the knife stab), not the unarmed attack");
                }, 0.1f);
                yield return Step.Invoke(id + ": closed to its attack's reach and the player took damage", () =>
                {
                    ItemDrop.ItemData atkItem = hum.GetCurrentWeapon();
                    // Reach is the weapon's AI attack range plus the player's radius plus 1.5 m of
                    // slack; an aiRange of 4.5 with a player radius of 0.5 gives 6.5 m.
                    float reach = atkItem.m_shared.m_aiAttackRange + player.GetRadius() + 1.5f;
                    Log("  " + id + ": min dist " + minDist.ToString("0.0", ci) + " reach " + reach.ToString("0.0", ci) +
                        " hp " + startHp.ToString("0") + " -> " + minHp.ToString("0"));
                    E(minDist <= reach, id + " never came within its reach: min dist " + minDist.ToString("0.0", ci) + " > " + reach.ToString("0.0", ci));
                    Log("  " + id + ": first attack started at " + firstAttackDist.ToString("0.0", ci) + " m (the Tarrasque throws its fireballattack projectile from up to 20 m; the melee slaps reach 4.5-5 m)");
                    FefBodyReach.Fit fit;
                    // The swing-distance check applies only to ids with a fitted reach entry; it
                    // also fails them if they never attacked at all.
                    if (FefBodyReach.Fits.TryGetValue(id, out fit))
                        E(attacked && firstAttackDist <= fit.AiRange + player.GetRadius() + 1f,
                            id + " started its swing from " + firstAttackDist.ToString("0.0", ci) + " m, fitted reach " + fit.AiRange.ToString("0.0", ci));
                    E(minHp < startHp, id + " dealt no damage in " + window.ToString("0") + " s (min dist " + minDist.ToString("0.0", ci) + ")");
                }, 0.1f);
                // The creature is removed before the next id spawns, so only one test creature is
                // alive at a time.
                if (go != null) UnityEngine.Object.Destroy(go);
            }
        }
    }
}
