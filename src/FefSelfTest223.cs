/*
 * Checks how pet scaling changes a tamed wolf owned by a level 10 player. The wolf and a Lox are
 * spawned with their AI off, and the wolf is tamed and tied to the player. Then each scaling mode
 * is applied and the wolf's max health, scale and the damage of one standard hit on the Lox are
 * measured. The Off step stores the baselines h0, s0 and d0 in captured locals, which later steps
 * divide by, so it must run before them. Cleanup restores the config mode and level bonus and
 * destroys both creatures.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using SE = FairyRace.FefSelfTest120;

namespace FairyRace
{
    public static class FefSelfTest223
    {
        static void E(bool ok, string what) { if (!ok) throw new System.Exception(what); }

        public static IEnumerator Run(Player player, SE.StepFn Step, System.Action<string> Log)
        {
            foreach (object _ in Steps(player, Step, Log)) yield return _;
        }

        /// <summary>
        /// Measures one hit: the target is refilled to max health first, so earlier hits can't
        /// leave too little health to show the full damage, then 20 slash is dealt with the wolf as
        /// attacker and the health lost is returned.
        /// </summary>
        static float Bite(Character wolf, Character target)
        {
            target.SetHealth(target.GetMaxHealth());
            float before = target.GetHealth();
            var h = new HitData { m_point = target.GetCenterPoint() };
            h.m_damage.m_slash = 20f;
            h.SetAttacker(wolf);
            target.Damage(h);
            return before - target.GetHealth();
        }

        static IEnumerable<object> Steps(Player player, SE.StepFn Step, System.Action<string> Log)
        {
            // The configured mode is saved so cleanup can restore it after the steps switch it
            // between Off, Grow and Generous.
            string mode0 = FefPetScaling.Mode.Value;
            int bonus0 = PlayerLevel.Bonus(player);
            Character wolf = null, boar = null;
            // Baselines written by the Off step; every later ratio divides by them.
            float h0 = 0f, s0 = 0f, d0 = 0f;

            yield return Step("v223 a tamed wolf of a level 10 owner", delegate
            {
                FefDm.Frozen = true;
                PlayerLevel.SetLevel(player, 10);
                Vector3 at = player.transform.position + player.transform.forward * 6f;
                wolf = Object.Instantiate(ZNetScene.instance.GetPrefab("Wolf"), at, Quaternion.identity).GetComponent<Character>();
                // Named boar but spawned from the Lox prefab; it serves only as the target for
                // Bite.
                boar = Object.Instantiate(ZNetScene.instance.GetPrefab("Lox"), at + player.transform.right * 6f, Quaternion.identity).GetComponent<Character>();
                foreach (Character c in new[] { wolf, boar })
                {
                    var ai = c.GetComponent<BaseAI>();
                    if (ai != null) ai.enabled = false;   // no agro while we hit it
                }
                // makes it the player's beast
                wolf.SetTamed(true);
                // Tames the wolf and records the player's ID under FefPetScaling.ZOwner on its
                // ZDO; the next step's IsPet check must pass for the later measurements to mean
                // anything.
                wolf.m_nview.GetZDO().Set(FefPetScaling.ZOwner, player.GetPlayerID());
            }, 1f);

            yield return Step("v223 Off", delegate
            {
                E(FefPetScaling.IsPet(wolf), "the tamed wolf isn't a pet");
                FefPetScaling.Mode.Value = "Off";
                // Applying Off at level 10 gives the unscaled numbers that the Grow and Generous
                // steps compare against.
                FefPetScaling.Apply(wolf, 10);
                h0 = wolf.GetMaxHealth();
                s0 = wolf.transform.localScale.x;
                d0 = Bite(wolf, boar);
                Log("  Off: health " + h0.ToString("0") + ", scale " + s0.ToString("0.00")
                    + ", a bite " + d0.ToString("0.0"));
            }, 0.2f);

            yield return Step("v223 Grow: about twice as tough, a little bigger, harder bites", delegate
            {
                FefPetScaling.Mode.Value = "Grow";
                FefPetScaling.Apply(wolf, 10);
                float h1 = wolf.GetMaxHealth(), s1 = wolf.transform.localScale.x;
                float d1 = Bite(wolf, boar);
                Log("  Grow: health " + h1.ToString("0") + " (x" + (h1 / h0).ToString("0.00")
                    + "), scale x" + (s1 / s0).ToString("0.00") + ", a bite " + d1.ToString("0.0")
                    + " (x" + (d1 / Mathf.Max(0.01f, d0)).ToString("0.00") + ")");
                // With a baseline of 80 health, Grow must give between 152 and 168. The scale
                // bound 1.2001 leaves room for float error at exactly 1.2, and d0 is clamped to
                // 0.01 so a zero baseline bite can't divide by zero.
                E(h1 / h0 > 1.9f && h1 / h0 < 2.1f, "health x" + (h1 / h0).ToString("0.00") + ", want about 2");
                E(s1 / s0 > 1.01f && s1 / s0 <= 1.2001f, "scale x" + (s1 / s0).ToString("0.00"));
                E(d1 / Mathf.Max(0.01f, d0) > 1.35f && d1 / Mathf.Max(0.01f, d0) < 1.55f,
                    "a bite x" + (d1 / Mathf.Max(0.01f, d0)).ToString("0.00") + ", want about 1.45");
                // The Warden's CR at level 10 must stay 0.25 under Grow.
                E(FefPetScaling.WardenCr(10) == 0.25f, "Grow changed the Warden's beasts");
            }, 0.2f);

            yield return Step("v223 Generous at level 11", delegate
            {
                // Grow and Generous are applied one after the other at level 11 and the wolf's
                // scale is read after each.
                FefPetScaling.Mode.Value = "Grow";
                FefPetScaling.Apply(wolf, 11);
                float s1 = wolf.transform.localScale.x;
                FefPetScaling.Mode.Value = "Generous";
                FefPetScaling.Apply(wolf, 11);
                float s2 = wolf.transform.localScale.x;
                Log("  scale: Grow x" + (s1 / s0).ToString("0.00") + ", Generous x" + (s2 / s0).ToString("0.00")
                    + "; Warden CR at 7 / 11 / 15: " + FefPetScaling.WardenCr(7) + " / "
                    + FefPetScaling.WardenCr(11) + " / " + FefPetScaling.WardenCr(15));
                // Both scales are ratios to the Off baseline; if Grow gives x1.10, Generous must
                // give more than x1.24.
                E(s2 / s0 > s1 / s0 + 0.14f, "Generous isn't a step bigger");
                // Exact float equality works here because 0.5, 1 and 2 are exactly representable.
                E(FefPetScaling.WardenCr(7) == 0.5f && FefPetScaling.WardenCr(11) == 1f && FefPetScaling.WardenCr(15) == 2f,
                    "the Warden's CR steps");
            }, 0.2f);

            yield return Step("v223 cleanup", delegate
            {
                FefDm.Frozen = false;
                FefPetScaling.Mode.Value = mode0;
                PlayerLevel.SetBonus(player, bonus0);
                foreach (Character c in new[] { wolf, boar })
                    if (c != null) ZNetScene.instance.Destroy(c.gameObject);
            }, 0.3f);
        }
    }
}
