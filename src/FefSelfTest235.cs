/*
 * Three in-game self-test sequences for ships, warlock familiars and wilderness hazards, each
 * driven as a coroutine by a caller-supplied StepFn and log. Each Run forwards what its Steps
 * iterator yields: the result of Step for a named check, or a nested wait such as Settle. A failed
 * check throws from E, and the message describes what went wrong. Before the first step, each
 * sequence saves the player's state (god mode, placement cost, class, pact, familiar, race,
 * exhaustion, position) in locals, and its last steps put it back. The steps share locals such as
 * ship, foe and boarders through their lambdas, so they only work in the order they are yielded.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    /// v235's sea: a Karve with a hull sheet, AC 13, and a crew.
    ///
    /// The karve is built on open water near the player, who is put aboard: the
    /// sheet prints its kind, AC and crew. Two Boars are dropped on the deck,
    /// tamed, and with the player make a crew of three that rows and sails faster;
    /// alone again, the oars are back at full strength. `ship upgrade` fits a hull
    /// and sails and refuses the second helping. Creature blows roll against the
    /// hull's AC, raiders board and stand hostile on the deck, and at the end the
    /// player goes home and the karve is scuttled.
    public static class FefSelfTest235
    {
        /// <summary>
        /// Turns a false condition into an exception carrying `what`, which is how every step
        /// reports failure.
        /// </summary>
        static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        /// <summary>
        /// Photos go to &lt;BepInEx root&gt;/fef-photos/naval; Steps creates the folder before
        /// anything is shot.
        /// </summary>
        static string Dir => Path.Combine(Path.Combine(BepInEx.Paths.BepInExRootPath, "fef-photos"), "naval");

        /// <summary>
        /// Runs an admin command through FefAdmin.RunForTest, logs the command and its reply with
        /// every reply line indented four spaces, and returns the trimmed reply so callers can test
        /// it with Contains or Split.
        /// </summary>
        static string Fef(string line, Action<string> Log)
        {
            string o = FefAdmin.RunForTest(line).Trim();
            Log("  > fef " + line + "\n    " + o.Replace("\n", "\n    "));
            return o;
        }

        /// <summary>
        /// Wraps the Steps sequence as an IEnumerator so the caller can run it as a coroutine; each
        /// yielded object is passed on unchanged.
        /// </summary>
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            foreach (var x in Steps(player, Step, Log)) yield return x;
        }

        /// <summary>
        /// The deadline is taken at the call, so with max 30 a teleport that never finishes is
        /// abandoned 30 s later; the 2.5 s pause that follows happens either way.
        /// </summary>
        static IEnumerator Settle(Player p, float max = 30f)
        {
            float until = Time.time + max;
            // One frame first, so a teleport begun just before this call is already reported by
            // IsTeleporting.
            yield return null;
            while (Time.time < until && p.IsTeleporting()) yield return null;
            yield return new WaitForSeconds(2.5f);
        }

        /// <summary>A patch of open water near `from`, deep and in the open.</summary>
        static Vector3? Sea(Vector3 from)
        {
            // Without a world generator there is no terrain to sample, and null makes the first
            // step fail.
            var wg = WorldGenerator.instance;
            if (wg == null) return null;
            float sl = ZoneSystem.instance.m_waterLevel;
            // Rings from 40 m to 2400 m in 40 m steps, each sampled at 24 bearings 15 degrees
            // apart, so the nearest qualifying point wins: 60 rings times 24 gives 1440 candidates
            // at most.
            for (float r = 40f; r <= 2400f; r += 40f)
                for (int k = 0; k < 24; k++)
                {
                    float a = k / 24f * Mathf.PI * 2f;
                    Vector3 p = from + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * r;
                    // The point itself must lie more than 6 m below the water level and the
                    // terrain 15 m east and west more than 4 m below, so the karve has room along
                    // the x axis; the returned point sits at the water level.
                    if (wg.GetHeight(p.x, p.z) < sl - 6f && wg.GetHeight(p.x + 15f, p.z) < sl - 4f
                        && wg.GetHeight(p.x - 15f, p.z) < sl - 4f)
                        return new Vector3(p.x, sl, p.z);
                }
            // Null here becomes the "no open water within 2.4 km" failure in the first step.
            return null;
        }

        static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            Directory.CreateDirectory(Dir);
            // Captured before any teleport; the clean-up step sends the player back here.
            var home = player.transform.position;
            Vector3 sea = Vector3.zero;
            bool god0 = player.InGodMode();
            bool free0 = player.m_noPlacementCost;
            // Set by the karve step and read by every later step; it stays null if that step
            // fails.
            Ship ship = null;
            var hands = new List<Character>();
            var boarders = new List<Character>();
            yield return Step("v235 find open water and go there", () =>
            {
                var w = Sea(home);
                E(w.HasValue, "no open water within 2.4 km of the spawn");
                sea = w.Value;
                Log("  sea at " + sea.ToString("0") + ", " + Vector3.Distance(home, sea).ToString("0") + " m from the spawn");
                // God mode stays on from here until the last step restores god0.
                player.SetGodMode(true);
                // Lands 2 m above the water; the Settle yielded next waits for the teleport to
                // finish.
                player.TeleportTo(sea + Vector3.up * 2f, player.transform.rotation, true);
            }, 0.5f);
            yield return Settle(player);
            yield return Step("v235 a karve: its sheet", () =>
            {
                var prefab = ZNetScene.instance.GetPrefab("Karve");
                E(prefab != null, "no Karve prefab");
                // Spawned half a metre above the water level, turned to the player's heading.
                var go = UnityEngine.Object.Instantiate(prefab, sea + Vector3.up * 0.5f,
                    Quaternion.Euler(0, player.transform.eulerAngles.y, 0));
                ship = go.GetComponent<Ship>();
                E(ship != null, "the karve has no Ship");
                // The rigidbody gets the same position and a zero velocity, so body and transform
                // agree and the player is not carried off by earlier motion.
                player.transform.position = ship.transform.position + Vector3.up * 1.5f;
                if (player.m_body != null) { player.m_body.position = player.transform.position; player.m_body.velocity = Vector3.zero; }
            }, 3f);
            yield return Step("v235 ... aboard: AC 13, crew of one", () =>
            {
                // Only the first line of the `ship` reply is logged, next to the ship the player
                // is standing on.
                Log("  standing on " + (player.GetStandingOnShip()?.name ?? "nothing") + ", " + Fef("ship", Log).Split('\n')[0]);
                E(FefNaval.ShipOf(player) == ship, "not aboard the karve");
                E(FefNaval.Kind(ship) == "Karve" && FefNaval.Ac(ship) == 13, "karve AC " + FefNaval.Ac(ship));
                // With only the player aboard the crew is one and the rowing multiplier must be
                // exactly 1.
                E(FefNaval.Crew(ship) == 1 && Mathf.Approximately(FefNaval.RowMult(ship), 1f), "crew " + FefNaval.Crew(ship));
                var boar = ZNetScene.instance.GetPrefab("Boar");
                // Two boars, 1.2 m ahead of and behind the ship's centre and 1.2 m up, tamed when
                // they carry a Tameable; hands keeps them for the next step and clean-up.
                for (int i = 0; i < 2; i++)
                {
                    var c = UnityEngine.Object.Instantiate(boar, ship.transform.position
                                + ship.transform.forward * (i == 0 ? 1.2f : -1.2f) + Vector3.up * 1.2f,
                                ship.transform.rotation).GetComponent<Character>();
                    c.GetComponent<Tameable>()?.Tame();
                    hands.Add(c);
                }
                Shot(ship, "karve.jpg");
            }, 3f);
            yield return Step("v235 a crew of three rows and sails faster", () =>
            {
                int crew = FefNaval.Crew(ship);
                float row = FefNaval.RowMult(ship), sail = FefNaval.SailMult(ship);
                Log("  crew " + crew + " (" + string.Join(", ", hands.Select(h =>
                    h.m_name + (h.GetStandingOnShip() == ship ? " aboard" : " in the water")).ToArray()) + "): rowing x"
                    + row.ToString("0.00") + ", sailing x" + sail.ToString("0.00")
                    + ", oar force " + ship.m_backwardForce.ToString("0.0"));
                // Three is the player plus the two boars, so both must count as standing on this
                // ship.
                E(crew == 3, "crew " + crew);
                // A crew of three must give rowing x1.2 and sailing x1.1, each within 0.01.
                E(Mathf.Abs(row - 1.2f) < 0.01f && Mathf.Abs(sail - 1.1f) < 0.01f, "rowing x" + row + ", sailing x" + sail);
                // Base is the oar force without the bonus; the live force must be 1.2 times it
                // within 2%, e.g. a base of 10 expects 12 plus or minus 0.2.
                float one = FefNaval_Row_Patch.Base(ship);
                E(one > 0 && Mathf.Abs(ship.m_backwardForce - one * 1.2f) < one * 0.02f,
                    "the oars didn't speed up: " + ship.m_backwardForce + " from " + one);
                // The boars go here and the list is emptied, so the next step sees a crew of one
                // and clean-up finds no hands left.
                foreach (var c in hands) if (c != null) ZNetScene.instance.Destroy(c.gameObject);
                hands.Clear();
            }, 1f);
            yield return Step("v235 ... and alone, slower", () =>
            {
                Log("  alone: rowing x" + FefNaval.RowMult(ship).ToString("0.00") + ", sailing x"
                    + FefNaval.SailMult(ship).ToString("0.00") + ", oars " + ship.m_backwardForce.ToString("0.00"));
                // Alone, the oar force must be back at the base within 0.01.
                E(FefNaval.Crew(ship) == 1 && Mathf.Abs(ship.m_backwardForce - FefNaval_Row_Patch.Base(ship)) < 0.01f,
                    "the oars kept the crew's bonus");
                // The sail bonus is not measured as a force here; instead Harmony's patch info
                // must show a postfix from FefNaval_Sail_Patch on Ship.GetSailForce.
                var info = Harmony.GetPatchInfo(AccessTools.Method(typeof(Ship), "GetSailForce"));
                E(info != null && info.Postfixes.Any(px => px.PatchMethod.DeclaringType == typeof(FefNaval_Sail_Patch)),
                    "the sail force isn't patched");
            }, 0.5f);
            yield return Step("v235 upgrades: a reinforced hull and fine sails", () =>
            {
                // With m_noPlacementCost set, the upgrades below are tested apart from their
                // materials.
                player.m_noPlacementCost = true;
                // `masts` is not an upgrade, so the reply must be the list headed "Upgrades:"
                // rather than a fitting.
                E(Fef("ship upgrade masts", Log).Contains("Upgrades:"), "a bad upgrade was accepted");
                E(Fef("ship upgrade hull", Log).Contains("reinforced"), "hull upgrade failed");
                // The hull raises the karve from AC 13 to 15 and leaves the fef_ship_hull flag on
                // the ship.
                E(FefNaval.Ac(ship) == 15 && FefNaval.Has(ship, "fef_ship_hull"), "hull AC " + FefNaval.Ac(ship));
                E(Fef("ship upgrade hull", Log).Contains("already"), "the hull was fitted twice");
                float s0 = FefNaval.SailMult(ship);
                E(Fef("ship upgrade sails", Log).Contains("fine linen"), "sails upgrade failed");
                // Fine sails add 0.15 to whatever sailing multiplier the crew gives, within 0.01.
                E(Mathf.Abs(FefNaval.SailMult(ship) - s0 - 0.15f) < 0.01f, "the sails added " + (FefNaval.SailMult(ship) - s0));
                // Restored before the second sails attempt, which only has to avoid the "fine
                // linen" reply.
                player.m_noPlacementCost = free0;
                E(!Fef("ship upgrade sails", Log).Contains("fine linen"), "fitted twice");
            }, 0.5f);
            yield return Step("v235 creature blows roll against the hull's AC", () =>
            {
                // The attacker comes from FefDm's Lizardfolk when it exists, else the game's
                // Draugr, 30 m above the deck, and is made kinematic so it stays put.
                var atk = UnityEngine.Object.Instantiate(FefDm.CreaturePrefab("Lizardfolk") ?? ZNetScene.instance.GetPrefab("Draugr"),
                    ship.transform.position + Vector3.up * 30f, Quaternion.identity).GetComponent<Character>();
                atk.m_body.isKinematic = true;
                // Glances is a running total, so misses are taken as its growth over the 60 rolls.
                int g0 = FefNaval.Glances, hit = 0;
                for (int i = 0; i < 60; i++)
                {
                    var h = new HitData();
                    h.m_damage.m_slash = 10f;
                    h.SetAttacker(atk);
                    // Sixty identical 10-slash blows; a true result counts as a hit.
                    if (FefNaval.RollAgainstShip(ship, h)) hit++;
                }
                int miss = FefNaval.Glances - g0;
                Log("  60 blows from " + atk.m_name + ": " + hit + " hit, " + miss + " glanced off; " + FefNaval.LastRoll);
                // Both outcomes must turn up, showing the AC actually decides the rolls.
                E(hit > 0 && miss > 0, "no rolls against AC " + FefNaval.Ac(ship));
                var wnt = ship.GetComponent<WearNTear>();
                // A direct 40-blunt hit on the hull's WearNTear follows; its health change is only
                // logged, not checked.
                float hp0 = wnt.GetHealthPercentage();
                var dm = new HitData();
                dm.m_damage.m_blunt = 40f;
                dm.m_point = ship.transform.position;
                wnt.Damage(dm);
                Log("  hull " + (hp0 * 100).ToString("0.0") + "% -> " + (wnt.GetHealthPercentage() * 100).ToString("0.0") + "%");
                ZNetScene.instance.Destroy(atk.gameObject);
            }, 1f);
            yield return Step("v235 raiders board", () =>
            {
                // A snapshot before boarding, so every non-player character that appears after
                // Board counts as a raider.
                var before = new HashSet<Character>(Character.GetAllCharacters());
                string res = FefNaval.Board(player, true);
                Log("  " + res);
                // A successful boarding reply begins with "Grappling".
                E(res.StartsWith("Grappling"), "no boarding: " + res);
                boarders.AddRange(Character.GetAllCharacters().Where(c => c != null && !before.Contains(c) && !c.IsPlayer()));
                E(boarders.Count >= 2, boarders.Count + " boarders");
            }, 2.5f);
            yield return Step("v235 ... on the deck, hostile", () =>
            {
                // At least one raider must stand on this ship; the rest are logged with their
                // height relative to it.
                int on = boarders.Count(c => c != null && c.GetStandingOnShip() == ship);
                Log("  " + boarders.Count + " boarders (" + string.Join(", ", boarders.Where(c => c != null).Select(c =>
                    c.m_name + " " + (c.GetStandingOnShip() == ship ? "on deck" : "y " + (c.transform.position.y - ship.transform.position.y).ToString("0.0"))).ToArray()) + ")");
                E(on >= 1, "nobody landed on the deck");
                // Every raider that still exists must be an enemy of the player.
                E(boarders.All(c => c == null || BaseAI.IsEnemy(c, player)), "a boarder isn't hostile");
                Shot(ship, "boarding.jpg");
            }, 0.3f);
            yield return Step("v235 clean up", () =>
            {
                // Only characters whose net view is still valid are destroyed; hands is already
                // empty by now.
                foreach (var c in boarders.Concat(hands))
                    if (c != null && c.m_nview != null && c.m_nview.IsValid()) ZNetScene.instance.Destroy(c.gameObject);
                player.m_noPlacementCost = free0;
                // The karve is left in place until the player is home; the Settle after this step
                // waits for the teleport.
                player.TeleportTo(home + Vector3.up * 0.5f, player.transform.rotation, true);
            }, 0.5f);
            yield return Settle(player);
            yield return Step("v235 ... home, the karve scuttled", () =>
            {
                // The ship is destroyed only if it still has a valid net view, then god mode goes
                // back to what it was.
                if (ship != null && ship.m_nview != null && ship.m_nview.IsValid())
                    ZNetScene.instance.Destroy(ship.gameObject);
                player.SetGodMode(god0);
            }, 0.3f);
        }

        /// <summary>
        /// The camera sits 9 m to the ship's right, 6 m astern and 5 m up from a point 1.5 m above
        /// the deck, aimed at that point; 50 and 900 are passed on to FefSelfTest180.Shot as given.
        /// </summary>
        static void Shot(Ship s, string file)
        {
            var at = s.transform.position + Vector3.up * 1.5f;
            FefSelfTest180.Shot(file, at + s.transform.right * 9f - s.transform.forward * 6f + Vector3.up * 5f, at, 50f, 900, Dir);
        }
    }

    /// v236's warlock forms: the imp, the quasit, the pseudodragon and the sprite.
    ///
    /// The chain forms belong to a chain warlock alone: a wizard has no pact.
    /// Each form's model is built near the player and photographed. The
    /// pseudodragon's sting hurts a foe and puts it to sleep, the imp's sting
    /// poisons, a blade warlock's familiar doesn't strike, and the imp hides
    /// while the player sneaks.
    public static class FefSelfTest236
    {
        /// <summary>
        /// Same contract as in the naval test: a false condition throws with `what`.
        /// </summary>
        static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        /// <summary>
        /// Familiar photos go to &lt;BepInEx root&gt;/fef-photos/chain.
        /// </summary>
        static string Dir => Path.Combine(Path.Combine(BepInEx.Paths.BepInExRootPath, "fef-photos"), "chain");

        /// <summary>
        /// Forwards each step object to the caller's coroutine.
        /// </summary>
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            foreach (var x in Steps(player, Step, Log)) yield return x;
        }

        /// <summary>The familiar's model, spawned a beat or two after the cast.</summary>
        static GameObject Model(Player p)
            => UnityEngine.Object.FindObjectsOfType<GameObject>().FirstOrDefault(g =>
                g.name.StartsWith("FairyFamiliar_") && Vector3.Distance(g.transform.position, p.transform.position) < 30f);

        static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            Directory.CreateDirectory(Dir);
            // The pact is read with a null default, so a player without one gets null back from
            // clean-up too.
            string cls0 = PlayerClass.Get(player), pact0 = CD.Get(player, "fef_pact", null);
            string form0 = FairyFamiliar.GetForm(player);
            bool had0 = FairyFamiliar.Has(player);
            bool god0 = player.InGodMode();
            Character foe = null;
            yield return Step("v236 the chain forms are a chain warlock's alone", () =>
            {
                // The chain forms must be exactly imp, quasit, pseudodragon and sprite, in that
                // order, and each must have a prefab in the scene.
                var chain = FairyFamiliar.Forms.Where(f => f.Chain).Select(f => f.Key).ToList();
                Log("  chain forms: " + string.Join(", ", chain.ToArray()));
                E(chain.SequenceEqual(new[] { "imp", "quasit", "pseudodragon", "sprite" }), "chain forms: " + string.Join(",", chain.ToArray()));
                foreach (var f in FairyFamiliar.Forms.Where(f => f.Chain))
                    E(ZNetScene.instance.GetPrefab(f.Prefab) != null, f.Key + ": no body " + f.Prefab);
                // A wizard must have no pact; the player then becomes a Chain warlock for the rest
                // of the sequence.
                PlayerClass.Set(player, "Wizard");
                E(FefClassFeatures.Pact(player) == null, "a wizard has a pact");
                PlayerClass.Set(player, "Warlock");
                CD.Set(player, "fef_pact", "Chain");
                E(FefClassFeatures.Pact(player) == "Chain", "the warlock's pact is " + FefClassFeatures.Pact(player));
                player.SetGodMode(true);
            }, 0.3f);
            // Each form gets two steps: set and summon, then, after the 1.5 s delay, check and
            // photograph the model; each loop pass captures its own `form`.
            foreach (var form in new[] { "imp", "quasit", "pseudodragon", "sprite" })
            {
                yield return Step("v236 the " + form, () =>
                {
                    FairyFamiliar.SetForm(player, form);
                    FairyFamiliar.Set(player, true);
                }, 1.5f);
                yield return Step("v236 ... built", () =>
                {
                    var m = Model(player);
                    // The model's name must match FairyFamiliar.NameOf for the form just set, not
                    // merely be some familiar.
                    E(m != null && m.name == "FairyFamiliar_" + FairyFamiliar.NameOf(form), "no " + form + " model (" + (m != null ? m.name : "none") + ")");
                    Log("  " + m.name + ": " + m.GetComponentsInChildren<Renderer>(true).Length + " renderers, scale "
                        + m.transform.localScale.x.ToString("0.00"));
                    // From beside and above, the model towards the camera.
                    var c = m.transform.position + Vector3.up * 0.4f;
                    // 40 and 700 are passed to FefSelfTest180.Shot as given.
                    FefSelfTest180.Shot("familiar_" + form + ".jpg",
                        c + player.transform.right * 2.2f + player.transform.forward * 1.5f + Vector3.up * 0.8f, c, 40f, 700, Dir);
                }, 0.2f);
            }
            yield return Step("v236 the pseudodragon stings an enemy to sleep", () =>
            {
                FairyFamiliar.SetForm(player, "pseudodragon");
                var boar = ZNetScene.instance.GetPrefab("Boar");
                // A boar 5 m ahead of the player, given 2000 health so the stings below cannot
                // kill it.
                foe = UnityEngine.Object.Instantiate(boar, player.transform.position + player.transform.forward * 5f,
                    Quaternion.identity).GetComponent<Character>();
                foe.SetMaxHealth(2000f);
                foe.SetHealth(2000f);
            }, 1.5f);
            yield return Step("v236 ... strike", () =>
            {
                // TestForceFail is on for this one Strike call only and cleared right after.
                FefChainFamiliar.TestForceFail = true;
                float h0 = foe.GetHealth();
                int n0 = FefChainFamiliar.Strikes;
                string line = FefChainFamiliar.Strike(player, Model(player), "pseudodragon", foe);
                FefChainFamiliar.TestForceFail = false;
                Log("  " + line + "; health " + h0.ToString("0") + " -> " + foe.GetHealth().ToString("0"));
                // The Strikes counter must rise by exactly one and the strike must return a line.
                E(FefChainFamiliar.Strikes == n0 + 1 && line != null, "no strike");
                E(foe.GetHealth() < h0, "the sting did no damage");
                E(FefCond.Has(foe, Cond.Unconscious), "the boar didn't fall asleep");
            }, 0.3f);
            yield return Step("v236 ... the imp poisons", () =>
            {
                // Unconscious is cleared first so the boar starts the imp test without the
                // pseudodragon's effect.
                FefCond.Remove(foe, Cond.Unconscious);
                FefChainFamiliar.TestForceFail = true;
                string line = FefChainFamiliar.Strike(player, Model(player), "imp", foe);
                FefChainFamiliar.TestForceFail = false;
                Log("  " + line);
                E(FefCond.Has(foe, Cond.Poisoned), "the imp's sting didn't poison");
            }, 0.3f);
            yield return Step("v236 ... no pact, no strikes", () =>
            {
                // With a Blade pact, a Tick must leave Strikes unchanged; the pact goes back to
                // Chain for the later steps.
                CD.Set(player, "fef_pact", "Blade");
                int n0 = FefChainFamiliar.Strikes;
                FefChainFamiliar.Tick(player, Model(player), "imp");
                E(FefChainFamiliar.Strikes == n0, "a blade warlock's familiar struck");
                CD.Set(player, "fef_pact", "Chain");
            }, 0.3f);
            yield return Step("v236 the imp hides while you sneak", () =>
            {
                FairyFamiliar.SetForm(player, "imp");
                // The check comes in the next step, 1.5 s later.
                player.SetCrouch(true);
            }, 1.5f);
            yield return Step("v236 ... unseen", () =>
            {
                var m = Model(player);
                E(m != null, "no imp");
                // Inactive renderers are included, and only enabled ones count as showing.
                int shown = m.GetComponentsInChildren<Renderer>(true).Count(r => r.enabled);
                Log("  crouching " + player.IsCrouching() + ", " + shown + " renderers showing");
                // Passes when the player is not actually crouching, or when no renderer is
                // enabled.
                E(!player.IsCrouching() || shown == 0, "the imp stayed visible");
                player.SetCrouch(false);
            }, 0.5f);
            yield return Step("v236 clean up", () =>
            {
                // Restores form before summon state, then pact, class and god mode, all from the
                // values saved at the start.
                if (foe != null && foe.m_nview != null && foe.m_nview.IsValid()) ZNetScene.instance.Destroy(foe.gameObject);
                FairyFamiliar.SetForm(player, form0);
                FairyFamiliar.Set(player, had0);
                CD.Set(player, "fef_pact", pact0);
                PlayerClass.Set(player, cls0);
                player.SetGodMode(god0);
            }, 0.5f);
        }
    }

    /// v237's WildernessHazards switch and the heat and high-altitude saves.
    ///
    /// Hazards follow the config switch, which House Rules lists. A traveller
    /// made resistant to fire by the Potion of Fire Resistance passes the
    /// extreme heat save, a Goliath breathes thin air, and a failed save costs a
    /// level of exhaustion. Thin ice that gives way plunges and soaks the
    /// traveller, and the peaks are thin air while the spawn is not.
    public static class FefSelfTest237
    {
        /// <summary>
        /// Same contract: a false condition throws with `what`.
        /// </summary>
        static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        /// <summary>
        /// Forwards each step object to the caller's coroutine.
        /// </summary>
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            foreach (var x in Steps(player, Step, Log)) yield return x;
        }

        static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            // Race, exhaustion, god mode and position are saved before any step changes them.
            string race0 = Race.Get(player);
            int exh0 = FefExhaustion.Level(player);
            bool god0 = player.InGodMode();
            Vector3 home = player.transform.position;
            yield return Step("v237 the house rule", () =>
            {
                // The config entry must exist and be true, and FefWildHazards.On must agree.
                E(FefWildHazards.Enabled != null && FefWildHazards.Enabled.Value && FefWildHazards.On, "WildernessHazards is off or missing");
                E(FefHouseRules.All.Any(r => r.DefKey.EndsWith(".WildernessHazards")), "House Rules doesn't list it");
                // Exhaustion starts at zero so the failed-save step can count exactly one level.
                FefExhaustion.Set(player, 0, "selftest");
                player.SetGodMode(true);
            }, 0.2f);
            yield return Step("v237 fire resistance beats the heat", () =>
            {
                // The potion's consume effect is read from its item prefab; any missing link in
                // the chain gives null and the step fails.
                var effect = ObjectDB.instance.GetItemPrefab("FEF_SRD_PotionFireResistance")?.GetComponent<ItemDrop>()
                    ?.m_itemData.m_shared.m_consumeStatusEffect;
                E(effect != null, "no Potion of Fire Resistance effect");
                player.GetSEMan().AddStatusEffect(effect, true, 0, 0f, -1);
                E(FefWildHazards.Resists(player, HitData.DamageType.Fire), "the potion didn't make you fire resistant");
                // With fire resistance the extreme heat save at DC 30 must pass, and the last line
                // must mention the resistance.
                E(FefWildHazards.Save(player, "extreme heat", 30), "a fire-resistant traveller failed the heat save");
                Log("  " + FefWildHazards.LastLine);
                E(FefWildHazards.LastLine.Contains("resistant to fire"), FefWildHazards.LastLine);
                // Removed by name hash so the later saves run without the potion.
                player.GetSEMan().RemoveStatusEffect(effect.NameHash(), true);
            }, 0.3f);
            yield return Step("v237 a Goliath breathes thin air", () =>
            {
                Race.Set(player, "Goliath");
                // Only the Goliath check runs under that race; the saved race is put back right
                // after.
                E(FefWildHazards.Save(player, "thin air", 30), "a Goliath failed in thin air");
                Log("  " + FefWildHazards.LastLine);
                Race.Set(player, race0);
            }, 0.3f);
            yield return Step("v237 a failed save costs a level of exhaustion", () =>
            {
                int f0 = FefWildHazards.Fails;
                int exh = FefExhaustion.Level(player);
                // In the player's own race, thin air at DC 40 must fail, bump Fails by one and add
                // one exhaustion level despite god mode.
                bool saved = FefWildHazards.Save(player, "thin air", 40);
                Log("  " + FefWildHazards.LastLine + "; exhaustion " + exh + " -> " + FefExhaustion.Level(player));
                E(!saved && FefWildHazards.Fails == f0 + 1 && FefExhaustion.Level(player) == exh + 1,
                    "no exhaustion from a failed save");
            }, 0.3f);
            yield return Step("v237 thin ice gives way", () =>
            {
                int p0 = FefWildHazards.Plunges;
                // Thin ice at DC 40 must give way, bump Plunges by one and leave the Wet status on
                // the player.
                bool held = FefWildHazards.Save(player, "thin ice", 40);
                Log("  " + FefWildHazards.LastLine + "; wet " + player.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectWet));
                E(!held && FefWildHazards.Plunges == p0 + 1, "the ice held at DC 40");
                E(player.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectWet), "not soaked after the plunge");
            }, 0.3f);
            yield return Step("v237 the peaks are thin air", () =>
            {
                string z0 = FefWildHazards.HazardAt(player);
                // Same x and z as home with y set to exactly 205 m, since home.y cancels out.
                var high = home + Vector3.up * (205f - home.y);
                player.transform.position = high;
                if (player.m_body != null) { player.m_body.position = high; player.m_body.velocity = Vector3.zero; }
                string z1 = FefWildHazards.HazardAt(player);
                Log("  at the spawn: " + (z0 ?? "none") + "; at " + high.y.ToString("0") + " m: " + (z1 ?? "none"));
                // The spawn must have no hazard, while 205 m must report "thin air".
                E(z0 == null, "a hazard at the spawn: " + z0);
                E(z1 == "thin air", "no thin air at " + high.y.ToString("0") + " m");
                // Body and transform are moved back together, with zero velocity, as in the move
                // up.
                player.transform.position = home;
                if (player.m_body != null) { player.m_body.position = home; player.m_body.velocity = Vector3.zero; }
            }, 0.5f);
            yield return Step("v237 the switch turns hazards off", () =>
            {
                // Setting the config value must switch On off at once; it is set back to true
                // straight after.
                FefWildHazards.Enabled.Value = false;
                E(!FefWildHazards.On, "still on");
                FefWildHazards.Enabled.Value = true;
            }, 0.2f);
            yield return Step("v237 clean up", () =>
            {
                // Exhaustion returns to its saved level, and Wet and Cold are removed.
                FefExhaustion.Set(player, exh0, "selftest");
                player.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectWet, true);
                player.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectCold, true);
                player.SetGodMode(god0);
            }, 0.2f);
        }
    }
}
