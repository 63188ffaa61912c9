/*
 * Drives a staged duel test between the player and one boar, with a second boar as an onlooker.
 * Run walks the yielded steps in order, and each step hands Step a name, a delegate and a number.
 * The delegates capture shared locals: foe and onlooker are set by the first step and read by
 * every later one, and the player's starting god mode is put back by the last. Checks compare the
 * FefDuel counters (Started, Blocked, Pot) before and after an action, so they test what that
 * action changed rather than absolute totals. E turns any failed check into an exception carrying
 * the message.
 */
using System;
using System.Collections;

namespace FairyRace
{
    /// <summary>v240 — "fef selftest duels": a duel between the player and a
    /// boar, tested where it fails:
    ///  - the duel is on for both fighters and nobody else;
    ///  - the first blow waits on the drawn initiative;
    ///  - a duellist and an onlooker can't hurt one another;
    ///  - a killing blow stops at one health and ends the duel;
    ///  - bets on the winner are paid double.</summary>
    public static class FefSelfTest240
    {
        private static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        { foreach (var s in Steps(player, Step, Log)) yield return s; }

        /// <summary>
        /// Runs one admin line and logs it with its reply. Each newline in the reply becomes a
        /// newline plus four spaces, so a two-line reply "a\nb" is logged as "    a" and "    b"
        /// under the command.
        /// </summary>
        private static string Fef(string line, Action<string> Log)
        {
            var r = FefAdmin.RunForTest(line).Trim();
            Log("  > fef " + line + "\n    " + r.Replace("\n", "\n    "));
            return r;
        }

        /// <summary>
        /// Builds a plain blunt hit aimed at the target's centre. Its direction points from
        /// attacker to target, and the attacker is recorded so FefDuel.Allows can tell who is
        /// striking whom.
        /// </summary>
        private static HitData Blow(Character from, Character to, float dmg)
        {
            var h = new HitData { m_point = to.GetCenterPoint(),
                                  m_dir = (to.transform.position - from.transform.position).normalized };
            h.m_damage.m_blunt = dmg;
            h.SetAttacker(from);
            return h;
        }

        private static System.Collections.Generic.IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            // God mode is switched on for the test and restored to this value at clean up.
            bool god0 = player.InGodMode();
            Character foe = null;
            Character onlooker = null;

            yield return Step("v240 a boar takes up the challenge", delegate
            {
                player.SetGodMode(true);
                var prefab = ZNetScene.instance.GetPrefab("Boar");
                // The opponent stands 3 m ahead and the onlooker 9 m behind, so the two boars are
                // well apart.
                foe = UnityEngine.Object.Instantiate(prefab, player.transform.position + player.transform.forward * 3f,
                                                     UnityEngine.Quaternion.identity).GetComponent<Character>();
                onlooker = UnityEngine.Object.Instantiate(prefab, player.transform.position - player.transform.forward * 9f,
                                                          UnityEngine.Quaternion.identity).GetComponent<Character>();
                foreach (Character c in new[] { foe, onlooker })
                {
                    c.SetMaxHealth(300f);
                    c.SetHealth(300f);
                    // GetBaseAI may return null, hence the null-conditional call.
                    c.GetBaseAI()?.SetHuntPlayer(false);
                }
            }, 0.5f);

            yield return Step("v240 ... the duel is on", delegate
            {
                int started = FefDuel.Started;
                var r = Fef("duel boar", Log);
                // Started must rise by exactly one, and the duel must read as mutual from both
                // sides.
                E(FefDuel.Started == started + 1 && FefDuel.Duelling(player, foe)
                  && FefDuel.Duelling(foe, player), "no duel: " + r);
                E(!FefDuel.InDuel(onlooker), "the onlooker was dragged in");
                E(r.Contains("initiative"), "no initiative rolled: " + r);
                // The drawn initiative is read from the player's ZDO, falling back to false when
                // unset. A 1-damage blow struck at once must land exactly when the player won it;
                // otherwise the opening wait must block it.
                var youFirst = player.m_nview.GetZDO().GetBool("fef_duel_first", false);
                var r1 = FefDuel.Allows(foe, Blow(player, foe, 1f));
                Log("  you strike first: " + youFirst + "; a blow at once lands: " + r1);
                E(r1 == youFirst, "the first blow's wait is wrong (first " + youFirst + ", landed " + r1 + ")");
                E(Fef("duel status", Log).Contains("against"), "the status doesn't show the duel");
            }, 3.5f);

            yield return Step("v240 no one else joins in", delegate
            {
                // This is the same blow that may have been refused a step earlier, so this check
                // relies on the initiative wait having passed by now.
                E(FefDuel.Allows(foe, Blow(player, foe, 1f)), "after the wait the blow still didn't land");
                int blocked = FefDuel.Blocked;
                E(!FefDuel.Allows(onlooker, Blow(player, onlooker, 1f)), "a duellist hurt an onlooker");
                E(!FefDuel.Allows(player, Blow(onlooker, player, 1f)), "an onlooker hurt a duellist");
                // Only the two cross blows above are counted. The boar-to-onlooker blow with zero
                // damage comes after this count and is checked on its own.
                E(FefDuel.Blocked == blocked + 2, "blocked " + (FefDuel.Blocked - blocked));
                E(!FefDuel.Allows(onlooker, Blow(foe, onlooker, 0f)), "the duelling boar hurt the onlooker");
            }, 0.2f);

            yield return Step("v240 bets pay double", delegate
            {
                // The player is a duellist, so a bet from the player on the fight must be refused.
                E(Fef("duel bet boar 10", Log).Contains("don't bet on their own"), "a duellist bet on their own fight");
                FefDuel.AddBet("Astrid", player.GetPlayerName(), 30, 0L);
                FefDuel.AddBet("Bjorn", "Boar", 20, 0L);
                // The bets are 30 on the player and 20 on the boar, so the pot is 30 + 20 = 50.
                E(FefDuel.Pot == 50, "the pot is " + FefDuel.Pot);
            }, 0.2f);

            yield return Step("v240 a killing blow: the boar yields at 1 health", delegate
            {
                FefDuel.Yields.ToString();
                // A 5000 blunt blow against 300 health would kill outright. The next step expects
                // the boar left alive near 1 health instead.
                foe.Damage(Blow(player, foe, 5000f));
            }, 0.5f);

            yield return Step("v240 ... the winner, and the bets settled", delegate
            {
                Log("  " + FefDuel.LastLine + "; boar health " + foe.GetHealth().ToString("0.0")
                  + ", dead " + foe.IsDead());
                // The 1.5 ceiling allows slack around a health of exactly 1.
                E(!foe.IsDead() && foe.GetHealth() <= 1.5f && foe.GetHealth() > 0f,
                  "the boar wasn't left at 1 health");
                E(FefDuel.LastWinner == player.GetPlayerName(), "the winner is " + FefDuel.LastWinner);
                E(!FefDuel.InDuel(player) && !FefDuel.InDuel(foe), "the duel didn't end");
                // Ending the duel must also settle the bets and empty the pot.
                E(FefDuel.Pot == 0, "the pot wasn't settled");
                E(FefDuel.Allows(onlooker, Blow(player, onlooker, 1f)),
                  "after the duel, ordinary fighting is still blocked");
            }, 0.2f);

            yield return Step("v240 ... the settlement pays the winners' backers double", delegate
            {
                FefDuel.AddBet("Astrid", player.GetPlayerName(), 30, 0L);
                FefDuel.AddBet("Bjorn", "Boar", 20, 0L);
                var s = FefDuel.Settle(player.GetPlayerName());
                Log("  paid: " + string.Join(", ",
                    System.Linq.Enumerable.Select(s, kv => kv.Key + " " + kv.Value)));
                // Only Astrid backed the winner, so a single payout of 30 × 2 = 60 is expected.
                // Bjorn, who backed the boar, gets no entry.
                E(s.Count == 1 && s.TryGetValue("Astrid", out int a) && a == 60,
                  "the payout is wrong");
            }, 0.2f);

            yield return Step("v240 clean up", delegate
            {
                // A boar is destroyed only while its net view is still valid, so clean up doesn't
                // act on one that is already gone.
                foreach (Character c in new[] { foe, onlooker })
                    if (c != null && c.m_nview != null && c.m_nview.IsValid())
                        ZNetScene.instance.Destroy(c.gameObject);
                // Writes an empty string over the player's duel key on the ZDO.
                player.m_nview.GetZDO().Set("fef_duel_vs", "");
                player.SetGodMode(god0);
            }, 0.2f);
        }
    }
}
