/*
 * Tests underwater fighting as ordered steps that share the player's starting race, god mode and
 * position, plus a spawned greydwarf. The test checks the land case first, then finds deep sea by
 * sampling terrain heights on rings around the start. It teleports the player there and waits with
 * Settle before checking which weapons get the underwater reason. It also checks that a
 * fast-swimming race escapes the disadvantage, that fire is halved and that a swimming greydwarf
 * is hampered. The last steps teleport the player home, wait again and restore race and god mode;
 * Settle's enumerator is yielded between Step calls as a step of its own.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace FairyRace
{
    /// <summary>Fighting underwater (an optional rule): walk into the sea, a sword and
    /// a bow and a greydwarf are all at a disadvantage, a knife, spear or crossbow
    /// isn't, and fire is halved. Run via <c>fef selftest243</c>.</summary>
    public static class FefSelfTest243
    {
        /// <summary>
        /// A false check throws with the given text, and that exception is each step's failure.
        /// </summary>
        private static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            foreach (object s in Steps(player, Step, Log)) yield return s;
        }

        /// <summary>A hit with this skill, optionally ranged.</summary>
        private static HitData H(Skills.SkillType sk, bool ranged = false) { return new HitData { m_skill = sk, m_ranged = ranged }; }

        /// <summary>Wait for the teleport to settle (swim depth is measured after).</summary>
        private static IEnumerator Settle(Player p, float max = 30f)
        {
            // The deadline caps the wait at max seconds, 30 by default, even if teleporting never
            // ends. One frame is skipped before IsTeleporting is first polled.
            float until = Time.time + max;
            yield return null;
            while (Time.time < until && p.IsTeleporting()) yield return null;
            // After teleporting stops, 2.5 s more pass before the next step reads the swimming
            // state.
            yield return new WaitForSeconds(2.5f);
        }

        /// <summary>Open sea near a spot, at least 6 m deep, at the water's surface.</summary>
        private static Vector3? Sea(Vector3 from)
        {
            WorldGenerator wg = WorldGenerator.instance;
            // With no world generator there is nothing to sample, and the caller's "no sea" check
            // fails.
            if (wg == null) return null;
            float sea = ZoneSystem.instance.m_waterLevel;
            // Searches rings 40 m apart out to 2400 m, 24 points each at 15° steps, and returns
            // the first point whose ground lies more than 6 m below the water level. For example,
            // at r = 40 and i = 6 the angle is 90°, so the point is 40 m along +z.
            for (float r = 40f; r <= 2400f; r += 40f)
                for (int i = 0; i < 24; i++)
                {
                    float a = i / 24f * Mathf.PI * 2f;
                    Vector3 c = from + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * r;
                    // The point is returned at the water level, so the caller places the player
                    // relative to the surface.
                    if (wg.GetHeight(c.x, c.z) < sea - 6f) return new Vector3(c.x, sea, c.z);
                }
            // Null when every sampled point out to 2400 m is land or shallower water.
            return null;
        }

        private static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            // Recorded before anything changes, so the last steps can restore god mode, race and
            // position.
            bool god0 = player.InGodMode();
            string race0 = Race.Get(player);
            Vector3 home = player.transform.position;
            Character gd = null;
            yield return Step("v243 on land: no change", () =>
            {
                // On land, a sword hit must get no underwater reason at all.
                E(!player.IsSwimming() && FefUnderwater.Why(player, H(Skills.SkillType.Swords)) == null, "underwater on land");
                Vector3? sea = Sea(home);
                E(sea.HasValue, "no sea near the spawn");
                player.SetGodMode(true);
                // The player is made Human because, as the Tidekin step shows, a swimming race
                // would escape the disadvantage.
                if (race0 != "Human") Race.Set(player, "Human");
                // The player is sent 1.5 m below the found surface, and the next step then
                // requires swimming.
                player.TeleportTo(sea.Value - Vector3.up * 1.5f, player.transform.rotation, true);
            }, 0.5f);

            yield return Settle(player);
            yield return Step("v243 in the sea", () =>
            {
                Log("  swimming " + player.IsSwimming() + ", in liquid " + player.InLiquidSwimDepth() + " at " + player.transform.position.ToString("0.0"));
                E(player.IsSwimming(), "not swimming");
                gd = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Greydwarf"),
                    player.transform.position + player.transform.forward * 4f, Quaternion.identity).GetComponent<Character>();
                // If the greydwarf has a base AI, hunting the player is turned off; the greydwarf
                // only serves as the target of the advantage check.
                gd.GetBaseAI()?.SetHuntPlayer(false);
            }, 2f);

            yield return Step("v243 a sword and a bow struggle, a knife, spear and crossbow don't", () =>
            {
                string sw = FefUnderwater.Why(player, H(Skills.SkillType.Swords));
                string bw = FefUnderwater.Why(player, H(Skills.SkillType.Bows, ranged: true));
                Log("  sword: " + (sw ?? "-") + ", bow: " + (bw ?? "-"));
                // A sword gets the plain reason and a bow its own text. Knives, spears and the
                // ranged crossbow must get none.
                E(sw == "underwater" && bw == "underwater (a bow)", "no disadvantage for a sword or bow");
                E(FefUnderwater.Why(player, H(Skills.SkillType.Knives)) == null && FefUnderwater.Why(player, H(Skills.SkillType.Spears)) == null
                    && FefUnderwater.Why(player, H(Skills.SkillType.Crossbows, ranged: true)) == null, "a piercing weapon or crossbow suffers");
                /* And the roll itself says so. */
                List<string> line = new List<string>();
                // The sword hit is given the player as attacker, and the full advantage
                // calculation against the greydwarf must list the underwater reason.
                HitData hit = H(Skills.SkillType.Swords);
                hit.SetAttacker(player);
                int adv = FifthEdCombat.Advantage(player, gd, hit, line);
                Log("  the attack roll: " + adv + " (" + string.Join(", ", line.ToArray()) + ")");
                E(line.Contains("underwater"), "the attack roll doesn't know");
            }, 0.2f);

            yield return Step("v243 a swimming race fights freely", () =>
            {
                /* "Tidekin" swims fast, so it ignores the disadvantage. */
                Race.Set(player, "Tidekin");
                // Tidekin must have a swim speed; the starting race is set back within the same
                // step.
                E(FefRaceBody.HasSwimSpeed("Tidekin"), "the Tidekin can't swim?");
                E(FefUnderwater.Why(player, H(Skills.SkillType.Swords)) == null, "a Tidekin's sword struggles underwater");
                Race.Set(player, race0);
            }, 0.2f);

            yield return Step("v243 the water halves fire", () =>
            {
                // Soaked counts halvings, so one hit must raise it by exactly one. The same
                // HitData is read back after Damage, where 20 fire must have become 10.
                int soaked0 = FefUnderwater.Soaked;
                HitData h = new HitData { m_point = player.GetCenterPoint() };
                h.m_damage.m_fire = 20f;
                player.Damage(h);
                Log("  fire " + h.m_damage.m_fire + " (from 20)");
                E(FefUnderwater.Soaked == soaked0 + 1 && Mathf.Approximately(h.m_damage.m_fire, 10f), "fire wasn't halved");
            }, 0.2f);

            yield return Step("v243 a greydwarf in the water swings with disadvantage", () =>
            {
                Log("  greydwarf swimming " + gd.IsSwimming());
                // The first check applies only while the greydwarf swims. The second then requires
                // that it does, so a greydwarf out of the water fails here instead of passing.
                E(!gd.IsSwimming() || FefUnderwater.MonsterHampered(gd), "a swimming greydwarf isn't hampered");
                E(gd.IsSwimming(), "the greydwarf isn't in the water");
            }, 0.2f);

            yield return Step("v243 home", () =>
            {
                if (gd != null && gd.m_nview != null && gd.m_nview.IsValid()) ZNetScene.instance.Destroy(gd.gameObject);
                // The player is sent 0.5 m above the recorded start, and Settle runs again before
                // the final check.
                player.TeleportTo(home + Vector3.up * 0.5f, player.transform.rotation, true);
            }, 0.3f);

            yield return Settle(player);
            yield return Step("v243 ... back on land", () =>
            {
                // Race and god mode are restored only after the return trip has settled; the
                // player must no longer be swimming.
                Race.Set(player, race0);
                player.SetGodMode(god0);
                E(!player.IsSwimming(), "still swimming");
            }, 0.2f);
        }
    }
}
