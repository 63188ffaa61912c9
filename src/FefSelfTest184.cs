/*
 * Runs an in-game check of the visible item effects on the local player: weapon enchantment
 * particles, a displaced image from a cloak and its burst when hit, a speed trail from boots, and
 * the invisibility fade. Run hands out, one by one, the objects that Steps gets back from the
 * caller's Step function, passing it a name, an action and a number of seconds each time. The
 * actions share captured locals (the FefItemFx component, the current item, the start position,
 * the renderer count), so setup must run first, and each equip step must come before the step that
 * checks it. Photos are taken through FefSelfTest180.Shot into the itemfx folder. The last step
 * re-equips what setup took off and restores the saved debug time-of-day settings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace FairyRace;

/// <summary>
/// v1.8.4: the per-weapon effects.
/// </summary>
public static class FefSelfTest184
{
    /// <summary>
    /// A failed check becomes an exception carrying the given text, so the first false check ends
    /// that step's action there.
    /// </summary>
    static void E(bool ok, string what) { if (!ok) throw new Exception(what); }
    /// <summary>
    /// The path is rebuilt on each use: the BepInEx root, then fef-photos, then itemfx.
    /// </summary>
    static string Dir => Path.Combine(Path.Combine(BepInEx.Paths.BepInExRootPath, "fef-photos"), "itemfx");

    /// <summary>
    /// Steps is an iterator, so none of its code runs until this enumerator is advanced; its items
    /// are passed on in the same order.
    /// </summary>
    public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
    {
        foreach (object b in Steps(player, Step, Log)) yield return b;
    }

    static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
    {
        // Created before any photo is written into it; an existing folder is left as it is.
        Directory.CreateDirectory(Dir);

        var tf = player.transform;
        // Both values are read before setup changes them, so the restore step can put them back;
        // without EnvMan, t0 falls back to 0.5 and nothing is written back.
        bool dbg0 = EnvMan.instance != null && EnvMan.instance.m_debugTimeOfDay;
        float t0 = EnvMan.instance != null ? EnvMan.instance.m_debugTime : 0.5f;

        // Clear hands and shoulder, so the body is bare arms.
        var kept = new List<ItemDrop.ItemData>();
        // Assigned inside the setup action and read by every later step, so it stays null until
        // that action has run.
        FefItemFx fx = null;
        yield return Step("v184 setup", () =>
        {
            if (EnvMan.instance != null)
            {
                EnvMan.instance.m_debugTimeOfDay = true;
                EnvMan.instance.m_debugTime = 0.5f;
            }
            // ToList takes a snapshot, so the loop walks a fixed list while items are being
            // unequipped; kept records them for the restore step.
            foreach (var it in player.GetInventory().GetEquippedItems().ToList())
            { kept.Add(it); player.UnequipItem(it, false); }
            fx = player.GetComponent<FefItemFx>();
            E(fx != null, "no FefItemFx on the player");
            Log("  particle materials: " + FefParticles.Report());
            // Every particle kind must resolve to a material, or setup fails.
            foreach (var k in FefParticles.Kinds) E(FefParticles.Get(k) != null, "no particle material at all");
        }, 0.6f);

        // Every enchantment, each on a weapon that can carry it.
        var combos = new[]
        {
            ("SwordIron", "FlameTongue"), ("SwordIron", "FrostBrand"), ("MaceIron", "Lightning"),
            ("KnifeFlint", "Venom"), ("SwordIron", "HolyAvenger"), ("FEF_ARM_Scimitar", "Vorpal"),
            ("AxeIron", "LifeStealing"), ("FEF_ARM_Glaive", "Weapon3"), ("BowFineWood", "FlameTongue"),
        };

        // Each pair goes through hold, check, put away and gone. Only SwordIron with FlameTongue
        // also gets a night photo.
        foreach (var (prefab, ench) in combos)
        {
            ItemDrop.ItemData w = null;
            yield return Step($"v184 hold {prefab} ({ench})", () =>
            {
                w = player.GetInventory().AddItem(prefab, 1, 1, 0, 0, "", false, false);
                E(w != null, "couldn't add " + prefab);
                // The enchantment and attuned entries are written before EquipItem, so they are
                // already on the item when it is equipped.
                w.m_customData["fef_ench"] = ench;
                w.m_customData["fef_attuned"] = "1";
                player.EquipItem(w, false);
            }, 1.2f);

            yield return Step($"v184 {ench} on {prefab} shows", () =>
            {
                // The networked value is checked, not just the local effect: the ZDO int must
                // equal the stable hash of the enchantment name.
                E(player.m_nview.GetZDO().GetInt(FefItemFx.ZEnch, 0) == ench.GetStableHashCode(),
                    "the ZDO doesn't carry " + ench);
                var go = fx.EnchFx;
                // The effect object must be named after the enchantment, for example
                // fef_ench_Vorpal. EnchShown only feeds the failure text.
                E(go != null && go.name == "fef_ench_" + ench, "no effect on the weapon (" + (fx.EnchShown ?? "none") + ")");
                // Sums the live particles over every child system, so zero means none of them has
                // emitted yet.
                int n = go.GetComponentsInChildren<ParticleSystem>().Sum(p => p.particleCount);
                E(n > 0, "the effect has no particles");

                Vector3 pos = go.transform.position;
                Vector3 fwd = tf.forward, right = tf.right, up = Vector3.up;
                // Drops the prefix for the file name: FEF_ARM_Glaive with Weapon3 gives
                // Glaive_Weapon3.
                string tag = prefab.Replace("FEF_ARM_", "") + "_" + ench;
                // The camera sits 1.1 m in front of the effect, 0.5 m to the right and 0.15 m up,
                // aimed at the effect.
                FefSelfTest180.Shot(tag + ".jpg", pos + fwd * 1.1f + right * 0.5f + up * 0.15f, pos, 40, 800, Dir);
                Log($"  {tag}: {n} particles, light {(go.GetComponentInChildren<Light>() != null ? "on" : "none")}, box at {go.transform.localPosition.ToString("0.00")}");

                // At night, where they are bright.
                if (ench == "FlameTongue" && prefab == "SwordIron")
                    if (EnvMan.instance != null) EnvMan.instance.m_debugTime = 0.02f;
            }, (prefab == "SwordIron" && ench == "FlameTongue") ? 1.5f : 0.1f);

            // This pair's check step set the debug time to 0.02 and was given 1.5 seconds instead
            // of 0.1. BowFineWood with FlameTongue does not match here.
            if (prefab == "SwordIron" && ench == "FlameTongue")
            {
                yield return Step("v184 Flame Tongue at night", () =>
                {
                    Vector3 pos = fx.EnchFx.transform.position;
                    Vector3 fwd = tf.forward, right = tf.right, up = Vector3.up;
                    FefSelfTest180.Shot("SwordIron_FlameTongue_night.jpg", pos + fwd * 2.2f + right * 0.8f + up * 0.4f,
                        pos - up * 0.4f, 46, 900, Dir);
                    // Sets the time back to 0.5, the same value setup used, for all the remaining
                    // photos.
                    if (EnvMan.instance != null) EnvMan.instance.m_debugTime = 0.5f;
                }, 0.6f);
            }

            yield return Step($"v184 put {prefab} away", () =>
            {
                // The item is unequipped before it is removed from the inventory.
                player.UnequipItem(w, false);
                player.GetInventory().RemoveItem(w);
            }, 0.6f);

            yield return Step($"v184 {ench} gone with it", () =>
            {
                // After the 0.6 seconds given to putting the weapon away, the enchantment effect
                // must be gone.
                E(fx.EnchFx == null, "the effect stayed after the weapon left the hand");
            }, 0.05f);
        }

        // A plain weapon carries nothing.
        yield return Step("v184 a plain weapon shows nothing", () =>
        {
            // Equips a SwordIron with no fef_ench entry on it.
            var w = player.GetInventory().AddItem("SwordIron", 1, 1, 0, 0, "", false, false);
            player.EquipItem(w, false);
        }, 0.9f);

        yield return Step("v184 nothing on a plain sword", () =>
        {
            E(fx.EnchFx == null, "a plain sword has an effect");
            // The sword is found again through RightItem, because the earlier w was local to the
            // previous action; it is removed only if the hand holds something.
            var w = player.RightItem;
            if (w != null) { player.UnequipItem(w, false); player.GetInventory().RemoveItem(w); }
        }, 0.4f);

        // The Cloak of Displacement.
        ItemDrop.ItemData cloak = null;
        yield return Step("v184 wear the Cloak of Displacement", () =>
        {
            cloak = player.GetInventory().AddItem("FEF_SRD_CloakDisplacement", 1, 1, 0, 0, "", false, false);
            E(cloak != null, "couldn't add the cloak");
            player.EquipItem(cloak, false);
        }, 1.2f);

        yield return Step("v184 the displaced image", () =>
        {
            // Bit 1 of WornShown stands for displacement here, and bit 2 for the boots later on.
            E((fx.WornShown & 1) != 0, "the ZDO doesn't show displacement");
            E(fx.Image != null && fx.Image.particleCount > 0, "no displaced image");
            Vector3 ppos = tf.position + Vector3.up * 1.0f;
            FefSelfTest180.Shot("displacement.jpg", ppos + tf.forward * 3f + Vector3.up * 0.3f, ppos, 46, 900, Dir);

            // And what it does when you are hit.
            FefItemFx.DisplaceHit(player);
        }, 0.12f);

        yield return Step("v184 the image bursts when struck", () =>
        {
            // The burst needs more than 10 particles. In the message, -1 means there was no burst
            // system at all.
            E(fx.ImageBurst != null && fx.ImageBurst.particleCount > 10,
                "no burst (" + (fx.ImageBurst != null ? fx.ImageBurst.particleCount : -1) + ")");
            Vector3 ppos = tf.position + Vector3.up * 1.0f;
            FefSelfTest180.Shot("displacement_hit.jpg", ppos + tf.forward * 3f + Vector3.up * 0.3f, ppos, 46, 900, Dir);
            // The cloak is taken off only after the hit photo, so the next step can check that the
            // image left with it.
            player.UnequipItem(cloak, false);
            player.GetInventory().RemoveItem(cloak);
        }, 0.8f);

        yield return Step("v184 the image goes with the cloak", () =>
        {
            E(fx.Image == null, "the image stayed");
        }, 0.05f);

        // The Boots of Speed.
        ItemDrop.ItemData boots = null;
        // Recorded when the boots go on, so the take-off step can return the player to this point
        // after the run.
        Vector3 start = Vector3.zero;
        yield return Step("v184 wear the Boots of Speed", () =>
        {
            boots = player.GetInventory().AddItem("FEF_SRD_BootsSpeed", 1, 1, 0, 0, "", false, false);
            E(boots != null, "couldn't add the boots");
            player.EquipItem(boots, false);
            start = tf.position;
        }, 1.0f);

        // Running flat out for a second or so puts the trail up.
        yield return Step("v184 run", () =>
        {
            E((fx.WornShown & 2) != 0, "the ZDO doesn't show the boots");
            // The run covers 1.3 s at 8 m/s, about 10.4 m, along the player's facing.
            player.StartCoroutine(Run(player, 1.3f, 8f));
        }, 1.1f);

        yield return Step("v184 a trail at the heels", () =>
        {
            E(fx.Trail != null && fx.Trail.particleCount > 5,
                "no trail (" + (fx.Trail != null ? fx.Trail.particleCount : -1) + ", speed " + fx.Speed_.ToString("0.0") + ")");
            Vector3 ppos = tf.position + Vector3.up * 0.6f;
            FefSelfTest180.Shot("speed_trail.jpg", ppos - tf.forward * 2.6f + tf.right * 0.9f + Vector3.up * 1.3f,
                ppos - tf.forward * 0.6f, 55, 900, Dir);
            Log($"  running at {fx.Speed_:0.0} m/s, {fx.Trail.particleCount} trail particles");
        }, 0.5f);

        yield return Step("v184 take the boots off", () =>
        {
            player.UnequipItem(boots, false);
            player.GetInventory().RemoveItem(boots);
            // Both the transform and the body position are set back to the start.
            player.transform.position = start;
            if (player.m_body != null) player.m_body.position = start;
        }, 0.8f);

        // Invisibility: the body goes, shimmer comes.
        int bodyR = 0;
        yield return Step("v184 turn invisible", () =>
        {
            // The baseline counts enabled renderers but not particle renderers, so effect
            // particles such as the shimmer do not count as body.
            bodyR = player.GetComponentsInChildren<Renderer>().Count(r => r.enabled && !(r is ParticleSystemRenderer));
            // Invisible is applied for 30 seconds, and a false result fails the step.
            E(FefCond.Apply(player, Cond.Invisible, 30f),
                "couldn't make you invisible");
        }, 0.55f);

        // The fade takes a moment, so you see yourself going.
        yield return Step("v184 flickering out of sight", () =>
        {
            // Partway through the fade, this count is only logged, not checked.
            int mid = player.GetComponentsInChildren<Renderer>().Count(r => r.enabled && !(r is ParticleSystemRenderer));
            Vector3 ppos = tf.position + Vector3.up * 0.9f;
            FefSelfTest180.Shot("invisible_fading.jpg", ppos + tf.forward * 2.6f + Vector3.up * 0.2f, ppos, 46, 900, Dir);
            Log($"  fading: {mid} of {bodyR} still showing, {fx.HiddenCount} hidden");
            E(fx.Invis, "the ZDO doesn't show invisibility");
        }, 0.9f);

        yield return Step("v184 invisible", () =>
        {
            int visible = player.GetComponentsInChildren<Renderer>().Count(r => r.enabled && !(r is ParticleSystemRenderer));
            // Once the fade is done, every non-particle renderer must be off.
            E(visible == 0, visible + " renderers still show");
            E(fx.ShimmerPs != null && fx.ShimmerPs.particleCount > 0, "no shimmer for yourself");

            Vector3 ppos = tf.position + Vector3.up * 0.9f;
            FefSelfTest180.Shot("invisible.jpg", ppos + tf.forward * 2.6f + Vector3.up * 0.2f, ppos, 46, 900, Dir);

            // The condition is removed at the end of this step, so the next step checks that the
            // body has come back.
            FefCond.Remove(player, Cond.Invisible);
        }, 1.0f);

        yield return Step("v184 visible again", () =>
        {
            int visible = player.GetComponentsInChildren<Renderer>().Count(r => r.enabled && !(r is ParticleSystemRenderer));
            // All hidden renderers must be released, and at least as many must show as before;
            // more is allowed.
            E(fx.HiddenCount == 0 && visible >= bodyR, "only " + visible + " of " + bodyR + " came back");
        }, 0.1f);

        // Put everything back.
        yield return Step("v184 restore", () =>
        {
            // Only items still in the inventory are equipped again.
            foreach (var it in kept)
                if (it != null && player.GetInventory().ContainsItem(it)) player.EquipItem(it, false);
            if (EnvMan.instance != null)
            {
                EnvMan.instance.m_debugTimeOfDay = dbg0;
                EnvMan.instance.m_debugTime = t0;
            }
            Log("  photos in " + Dir);
        }, 0.4f);
    }

    /// <summary>
    /// Moves the player along its forward direction at the given speed, once per frame, until the
    /// time is up or the player is gone.
    /// </summary>
    static IEnumerator Run(Player p, float seconds, float speed)
    {
        float end = Time.time + seconds;
        while (Time.time < end && p != null)
        {
            // At 8 m/s and a 0.02 s frame, each step is 0.16 m.
            Vector3 step = p.transform.forward * speed * Time.deltaTime;
            Vector3 next = p.transform.position + step;
            // When ZoneSystem finds solid ground under the next point, the height is snapped to
            // it.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(next, out var h, 1000)) next.y = h;
            p.transform.position = next;
            // The body's velocity is zeroed, so it carries none of its own motion into the next
            // frame.
            if (p.m_body != null) { p.m_body.position = next; p.m_body.velocity = Vector3.zero; }
            yield return null;
        }
    }
}
