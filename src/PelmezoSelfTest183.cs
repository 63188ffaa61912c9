using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Checks that every potion and scroll in the pack carries its new model and icon, writes the icons out and
    /// photographs the models laid out on the ground.
    ///
    /// Then a wand and a staff are carried in turn: the focus has to show in the off-hand, glow and light its tip,
    /// fade again and go when it leaves the pack - and give the hand up to a shield.
    /// </summary>
    public static class FefSelfTest183
    {
        private static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        private static string Dir
        {
            get { return Path.Combine(Path.Combine(Paths.BepInExRootPath, "pelmezo-photos"), "potions"); }
        }

        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            foreach (var s in Steps(player, Step, Log)) yield return s;
        }

        private static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            Directory.CreateDirectory(Dir);
            var tf = player.transform;
            bool dbg0 = EnvMan.instance != null && EnvMan.instance.m_debugTimeOfDay;
            float t0 = EnvMan.instance != null ? EnvMan.instance.m_debugTime : 0.5f;

            var potions = FefSrdItemsData.Items.Where(d => d.Kind == SrdKind.Consumable && FefPotionModels.IsPotion(d.Id)).Select(d => d.Id).ToList();
            var scrolls = FairyMagicItems.ScrollSpells.Select(FairyMagicItems.ScrollPrefab).Concat(new[] { FairyMagicItems.RevivifyScroll }).ToList();

            var placed = new List<GameObject>();
            var kept = new List<ItemDrop.ItemData>();

            yield return Step("v183 setup", () =>
            {
                if (EnvMan.instance != null) { EnvMan.instance.m_debugTimeOfDay = true; EnvMan.instance.m_debugTime = 0.5f; }
                foreach (var g in new[] { player.LeftItem, player.RightItem })
                    if (g != null) { kept.Add(g); player.UnequipItem(g, false); }
            }, 0.5f);

            yield return Step("v183 every potion and scroll has its new model", () =>
            {
                var missing = new List<string>();
                foreach (var id in potions)
                {
                    var prefab = ObjectDB.instance.GetItemPrefab("PELMEZO_SRD_" + id);
                    if (prefab == null) { missing.Add(id + " (no prefab)"); continue; }

                    if (prefab.transform.Find("pelmezo_potion_model") == null) missing.Add(id + " (no model)");

                    // Particles stay; every other visual but the new model has to be gone.
                    foreach (var r in prefab.GetComponentsInChildren<Renderer>(true))
                        if (r.enabled && !(r is ParticleSystemRenderer) && r.name != "pelmezo_potion_model")
                            missing.Add(id + " (old " + r.name + " still shows)");

                    if (!FefPotionModels.Icons.TryGetValue(id, out var icon) || icon == null) { missing.Add(id + " (no icon)"); continue; }
                    if (prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons[0] != icon) missing.Add(id + " (icon not on the item)");

                    File.WriteAllBytes(Path.Combine(Dir, "icon_" + id + ".png"), icon.texture.EncodeToPNG());
                }
                foreach (var id in scrolls)
                    if (ObjectDB.instance.GetItemPrefab(id) == null) missing.Add(id + " (no prefab)");
                    else if (ObjectDB.instance.GetItemPrefab(id).transform.Find("pelmezo_potion_model") == null) missing.Add(id + " (no model)");

                Log("  " + potions.Count + " potions, " + scrolls.Count + " scrolls; " + FefPotionModels.Applied.Count
                    + " models, " + FefPotionModels.Icons.Count + "/" + FefPotionModels.IconsQueued + " icons");
                E(missing.Count == 0, string.Join("; ", missing.Take(20).ToArray()));
            }, 0.1f);

            // Every model at once, so the colours can be told apart in one photo.
            yield return Step("v183 potions on the ground", () =>
            {
                Vector3 fwd = tf.forward, right = tf.right;
                var centre = tf.position + fwd * 1.6f;
                int n = potions.Count, per = 8;
                for (int i = 0; i < n; i++)
                {
                    var pm = ObjectDB.instance.GetItemPrefab("PELMEZO_SRD_" + potions[i]).transform.Find("pelmezo_potion_model");
                    var potion = UnityEngine.Object.Instantiate(pm.gameObject);
                    potion.transform.localScale = pm.lossyScale;

                    int row = i / per, col = i % per;
                    var pos = centre + right * ((col - (per - 1) * 0.5f) * 0.32f) + fwd * (row * 0.38f);
                    pos.y = ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(pos, out float h) ? h : tf.position.y;
                    potion.transform.position = pos;
                    potion.transform.rotation = Quaternion.LookRotation(-fwd, Vector3.up);
                    placed.Add(potion);
                }
            }, 0.4f);

            yield return Step("v183 photo the potions", () =>
            {
                Vector3 fwd = tf.forward, right = tf.right, up = Vector3.up;
                var look = tf.position + fwd * 2.0f + up * 0.1f;
                FefSelfTest180.Shot("potions_all.jpg", look - fwd * 1.3f + up * 1.1f, look, 48f, 1100, Dir);

                var look2 = tf.position + fwd * 1.6f + up * 0.08f;
                FefSelfTest180.Shot("potions_front_row.jpg", look2 - fwd * 0.75f + up * 0.35f, look2, 40f, 1100, Dir);
                foreach (var p in placed) if (p != null) UnityEngine.Object.Destroy(p);
                placed.Clear();
            }, 0.3f);

            yield return Step("v183 scrolls on the ground", () =>
            {
                Vector3 fwd = tf.forward, right = tf.right;
                var centre = tf.position + fwd * 1.5f;
                int n = Mathf.Min(scrolls.Count, 16), per = 4;
                for (int i = 0; i < n; i++)
                {
                    var sm = ObjectDB.instance.GetItemPrefab(scrolls[i]).transform.Find("pelmezo_potion_model");
                    var scroll = UnityEngine.Object.Instantiate(sm.gameObject);
                    scroll.transform.localScale = sm.lossyScale;

                    int row = i / per, col = i % per;
                    var pos = centre + right * ((col - (per - 1) * 0.5f) * 0.45f) + fwd * (row * 0.32f);
                    pos.y = ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(pos, out float h) ? h : tf.position.y;
                    scroll.transform.position = pos;
                    scroll.transform.rotation = Quaternion.LookRotation(-fwd, Vector3.up) * Quaternion.Euler(0, 15f * (i % 3 - 1), 0);
                    placed.Add(scroll);
                }
            }, 0.4f);

            yield return Step("v183 photo the scrolls", () =>
            {
                Vector3 fwd = tf.forward, up = Vector3.up;
                var look = tf.position + fwd * 1.95f + up * 0.05f;
                FefSelfTest180.Shot("scrolls.jpg", look - fwd * 1.1f + up * 1.0f, look, 46f, 1100, Dir);
                foreach (var p in placed) if (p != null) UnityEngine.Object.Destroy(p);
                placed.Clear();
            }, 0.3f);

            // The model comes out of the off-hand visuals, the held charge lights it, and the tip carries a light.
            foreach (var id in new[] { "WandFireballs", "StaffFrost" })
            {
                ItemDrop.ItemData item = null;
                yield return Step("v183 carry " + id, () =>
                {
                    item = player.GetInventory().AddItem("PELMEZO_SRD_" + id, 1, 1, 0, 0L, "", false, false);
                    E(item != null, "couldn't add " + id);
                    FefFocus.Used(player, item);
                }, 1.3f);

                yield return Step("v183 " + id + " held in the off-hand", () =>
                {
                    var model = player.m_visEquipment.m_leftHand.Find("pelmezo_focus_model");
                    E(model != null, "nothing in the off-hand");
                    E(player.m_nview.GetZDO().GetInt(FefFocus.ZFocus, 0) == item.m_dropPrefab.name.GetStableHashCode(), "the ZDO holds a different focus");

                    Vector3 f = tf.forward, r = tf.right, u = Vector3.up;
                    Vector3 s = model.position + model.forward * (id.StartsWith("Staff") ? 0.35f : 0.10f);
                    FefSelfTest180.Shot(id + "_held.jpg", s + f * 1.2f - r * 0.9f + u * 0.2f, s, 38f, 800, Dir);

                    // And in frame with the body, the way the player meets it.
                    var chest = P(player, "Spine1");
                    FefSelfTest180.Shot(id + "_body.jpg", chest + f * 2.4f - r * 1.1f + u * 0.3f, chest, 42f, 800, Dir);

                    FefFocus.Pulse(player);
                }, 0.15f);

                yield return Step("v183 " + id + " tip flares", () =>
                {
                    E(FefFocus.LocalGlow > 0.5f, "the glow is " + FefFocus.LocalGlow.ToString("0.00"));
                    var light = player.m_visEquipment.m_leftHand.Find("pelmezo_focus_model").GetComponentInChildren<Light>();
                    E(light != null && light.enabled && light.intensity > 1f, "the tip light isn't on");

                    Vector3 f = tf.forward, r = tf.right, u = Vector3.up;
                    var tip = light.transform.position;
                    FefSelfTest180.Shot(id + "_glow.jpg", tip + f * 0.7f - r * 0.5f + u * 0.1f, tip, 34f, 800, Dir);
                    Log("  " + id + ": held, glow " + FefFocus.LocalGlow.ToString("0.00") + ", light " + light.intensity.ToString("0.0"));
                }, 1.6f);

                yield return Step("v183 " + id + " glow fades", () =>
                {
                    E(FefFocus.LocalGlow < 0.05f, "still glowing " + FefFocus.LocalGlow.ToString("0.00"));
                    player.GetInventory().RemoveItem(item);
                }, 1.6f);

                yield return Step("v183 " + id + " put away", () =>
                {
                    E(player.m_visEquipment.m_leftHand.Find("pelmezo_focus_model") == null, "the focus is still held after it left the pack");
                }, 0.1f);
            }

            ItemDrop.ItemData wand = null;
            ItemDrop.ItemData shield = null;
            yield return Step("v183 a shield takes the off-hand", () =>
            {
                wand = player.GetInventory().AddItem("PELMEZO_SRD_WandLightningBolts", 1, 1, 0, 0L, "", false, false);
                shield = player.GetInventory().AddItem("ShieldWood", 1, 1, 0, 0L, "", false, false);
                E(wand != null && shield != null, "couldn't add them");

                player.EquipItem(shield, false);
            }, 1.4f);

            yield return Step("v183 no focus beside a shield", () =>
            {
                E(player.m_visEquipment.m_leftHand.Find("pelmezo_focus_model") == null, "a focus is held beside the shield");
                player.UnequipItem(shield, false);
            }, 1.4f);

            yield return Step("v183 the focus comes back", () =>
            {
                E(player.m_visEquipment.m_leftHand.Find("pelmezo_focus_model") != null, "the wand didn't return to the off-hand");
                player.GetInventory().RemoveItem(wand);
                player.GetInventory().RemoveItem(shield);
            }, 0.6f);

            yield return Step("v183 restore", () =>
            {
                foreach (var p in placed) if (p != null) UnityEngine.Object.Destroy(p);
                foreach (var it in kept) if (player.GetInventory().ContainsItem(it)) player.EquipItem(it, false);
                if (player.m_customData != null) player.m_customData.Remove("pelmezo_focus");

                if (EnvMan.instance != null) { EnvMan.instance.m_debugTimeOfDay = dbg0; EnvMan.instance.m_debugTime = t0; }
                Log("  photos and icons in " + Dir);
            }, 0.6f);
        }

        private static float GearSecondsAfter() { return 0.25f; }

        private static Vector3 P(Player p, string bone)   // the chest from where the body is
        {
            var anchor = GearBody.Of(p.m_visEquipment).Bone(bone);
            return anchor != null ? anchor.position : p.transform.position + Vector3.up * 1.2f;
        }
    }
}
