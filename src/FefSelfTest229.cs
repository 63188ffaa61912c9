/*
 * Runs the siege-engine checks as a chain of steps that share the locals declared at the top of
 * Steps, so the steps depend on their order. The first step rolls shots straight through
 * FefSiegeRules.Roll. The ballista built in the second step is loaded, given a target in the third
 * and checked for fired rolls in the fourth. The same ballista is then used for the crew-cooldown
 * and AC 15 checks, and the wall for the building-damage check. The stronghold step saves the
 * stored stronghold record and puts it back afterwards. Cleanup destroys whatever spawned objects
 * remain and restores god mode.
 */
using System;
using System.Collections;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    // Siege engines roll dice: every ballista or catapult shot is an attack roll against the
    // target's AC, and a commanded hit adds a quarter; enemy blows at a machine roll against AC 15;
    // a crew shortens the reload; siege shots do double damage to buildings. A stronghold with
    // raiders due comes under siege when you arrive, and leaving mid-siege costs the treasury.
    public static class FefSelfTest229
    {
        private static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            // Forwards each step of the lazy Steps sequence, so nothing runs until the caller
            // iterates, and every lambda sees the same captured locals.
            foreach (var s in Steps(player, Step, Log)) yield return s;
        }

        private static System.Collections.Generic.IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            // Saved so the cleanup step can restore god mode, which the build step switches on.
            bool god0 = player.InGodMode();
            GameObject ballista = null, foe = null, wall = null;
            Turret turret = null;
            int rolls0 = 0;

            yield return Step("v229 the siege dice", () =>
            {
                var proto = ZNetScene.instance.GetPrefab("Skeleton");
                // The skeleton is spawned 200 m up and 30 m ahead, and it serves only as the
                // target Character handed to Roll.
                foe = UnityEngine.Object.Instantiate(proto, player.transform.position + player.transform.forward * 30f + Vector3.up * 200f, Quaternion.identity);
                Character foeChar = foe.GetComponent<Character>();
                int hits = 0, misses = 0;
                // Sixty +40 rolls on fresh 10-pierce hits. A hit must leave the pierce at exactly
                // 10 and a miss must zero the total damage. Up to 10 misses are tolerated against
                // the pass mark of 50.
                for (int i = 0; i < 60; i++)
                {
                    var hit = new HitData(); hit.m_damage.m_pierce = 10f;
                    if (FefSiegeRules.Roll(new FefSiegeRules.Shot { Kind = "Ballista", Bonus = 40 }, foeChar, hit)) { hits++; E(hit.m_damage.m_pierce == 10f, "a plain hit changed its damage"); }
                    else { misses++; E(hit.m_damage.GetTotalDamage() == 0f, "a miss still did damage"); }
                }
                Log("  +40: " + hits + " hits, " + misses + " misses (only natural 1s miss); last: " + FefSiegeRules.LastRoll);
                E(hits >= 50, "a +40 shot missed too often");
                int lowHits = 0;
                // Sixty -40 rolls may hit at most 10 times.
                for (int i = 0; i < 60; i++)
                {
                    var hit = new HitData(); hit.m_damage.m_pierce = 10f;
                    if (FefSiegeRules.Roll(new FefSiegeRules.Shot { Kind = "Catapult", Bonus = -40 }, foeChar, hit)) lowHits++;
                }
                Log("  -40: " + lowHits + " hits (only natural 20s hit)");
                E(lowHits <= 10, "a -40 shot hit too often");
                // the Siegesmith's command: a commanded hit adds a quarter, from one die.
                bool saw = false;
                // Stops at the first commanded hit, which must turn 10 pierce into 12.5, that is
                // 10 × 1.25.
                for (int i = 0; i < 20 && !saw; i++)
                {
                    var hit = new HitData(); hit.m_damage.m_pierce = 10f;
                    if (FefSiegeRules.Roll(new FefSiegeRules.Shot { Kind = "Ballista", Bonus = 40, Commanded = true }, foeChar, hit))
                    { saw = true; E(Mathf.Abs(hit.m_damage.m_pierce - 12.5f) < 0.01f, "the Siegesmith's command didn't add a quarter: " + hit.m_damage.m_pierce); }
                }
                E(saw, "no commanded hit in 20 tries");
                // The rolls must also reach FefDiceLog as lines naming the Ballista and containing
                // "vs AC".
                E(FefDiceLog.Lines.Any(l => l.Contains("Ballista") && l.Contains("vs AC")), "the rolls aren't in the dice log");
                // The skeleton is destroyed and foe cleared so the variable can hold the greyling
                // later.
                ZNetScene.instance.Destroy(foe); foe = null;
            }, 0.3f);

            yield return Step("v229 build a ballista and load it", () =>
            {
                player.SetGodMode(true);
                // find a turret prefab that takes ammo
                var proto = ZNetScene.instance.m_prefabs.FirstOrDefault(g => g != null && g.GetComponent<Turret>() != null && g.GetComponent<Turret>().m_maxAmmo > 0);
                E(proto != null, "no ballista prefab in the game");
                Log("  ballista: " + proto.name);
                var pos = player.transform.position + player.transform.right * 2f;
                // When a solid height is found the ballista sits on the ground; otherwise it keeps
                // the player's height.
                if (ZoneSystem.instance.GetSolidHeight(pos, out float gh)) pos.y = gh;
                ballista = UnityEngine.Object.Instantiate(proto, pos, Quaternion.LookRotation(player.transform.forward));
                turret = ballista.GetComponent<Turret>();
                // load it from the player's inventory
                string ammo = FefTurretAmmo.Allowed(turret).First();
                GameObject ammoItem = ObjectDB.instance.GetItemPrefab(ammo);
                player.GetInventory().AddItem(ammoItem, 20);
                // Twenty rounds are added to the inventory first; Load takes an array of
                // inventories and returns how many it moved, which must be above zero.
                int n = FefTurretAmmo.Load(turret, new[] { player.GetInventory() });
                Log("  loaded " + n + " x " + ammo + " (max " + turret.m_maxAmmo + ")");
                E(n > 0, "nothing loaded");
            }, 1.5f);

            yield return Step("v229 the load arrived", () =>
            {
                Log("  ammo " + turret.GetAmmo() + "/" + turret.m_maxAmmo);
                E(turret.GetAmmo() > 0, "the ballista has no bolts");
                // A loaded ballista must stop wanting ammo, but the check is waived when its
                // capacity is above 40.
                E(!FefTurretAmmo.Wants(turret) || turret.m_maxAmmo > 40, "a loaded ballista still wants loading");
                // Snapshot of the roll counter; the shooting step counts the ballista's shots as
                // the difference from this value.
                rolls0 = FefSiegeRules.Rolls;
                // a target for the ballista, inside its cone: a greyling, neutralised
                var proto = ZNetScene.instance.GetPrefab("Greyling");
                // Nine metres along the ballista's own forward, so the greyling stands in the
                // direction it faces, raised 0.3 m above the ground.
                var pos = ballista.transform.position + ballista.transform.forward * 9f;
                if (ZoneSystem.instance.GetSolidHeight(pos, out float gh)) pos.y = gh + 0.3f;
                foe = UnityEngine.Object.Instantiate(proto, pos, Quaternion.identity);
                // With its AI disabled the greyling stays in place, and 100000 health keeps it a
                // live target for the bolts.
                var ai = foe.GetComponent<MonsterAI>(); if (ai != null) ai.enabled = false;
                Character cc = foe.GetComponent<Character>();
                cc.SetMaxHealth(100000f); cc.SetHealth(100000f);
            }, 18f);

            yield return Step("v229 the ballista shoots and rolls", () =>
            {
                int fired = FefSiegeRules.Rolls - rolls0;
                // Traverse reads the turret's private m_target and m_targetCharacters for the
                // diagnostic log only; the assertions rest on the roll counter and LastRoll.
                Character tgt = Traverse.Create(turret).Field("m_target").GetValue<Character>();
                Log("  ballista: enemies " + turret.m_targetEnemies + ", players " + turret.m_targetPlayers +
                    ", view " + turret.m_viewDistance + ", angle " + turret.m_horizontalAngle +
                    ", target " + (tgt != null ? tgt.m_name : "none") + ", greyling at " + (foe != null ? Vector3.Distance(foe.transform.position, ballista.transform.position).ToString("0.0") : "-") +
                    " m, owner " + turret.GetComponent<ZNetView>().IsOwner() + ", targets " + Traverse.Create(turret).Field("m_targetCharacters").GetValue<System.Collections.IList>()?.Count);
                Log("  " + fired + " shots rolled at the greyling; last: " + FefSiegeRules.LastRoll + "; ammo now " + turret.GetAmmo());
                E(fired > 0, "the ballista's bolts didn't roll to hit");
                E(FefSiegeRules.LastRoll.StartsWith("Ballista"), "the last roll wasn't the ballista's");
            }, 0.2f);

            yield return Step("v229 a crew shoots sooner", () =>
            {
                // The patch's static Prefix is invoked by reflection with the turret, once with
                // the player 1.5 m to the side and once 8 m away, reading m_attackCooldown after
                // each call.
                var mi = AccessTools.Method(typeof(FefSiege_TurretCrew_Patch), "Prefix");
                // crewed: standing beside it
                player.transform.position = ballista.transform.position + ballista.transform.right * 1.5f;
                mi.Invoke(null, new object[] { turret });
                float crewed = turret.m_attackCooldown;
                // alone: out of reach (the crew radius)
                player.transform.position = ballista.transform.position + ballista.transform.right * 8f;
                mi.Invoke(null, new object[] { turret });
                float alone = turret.m_attackCooldown;
                Log("  cooldown crewed " + crewed.ToString("0.00") + " s, alone " + alone.ToString("0.00") + " s");
                // The crewed cooldown must be 0.6 of the lone one, e.g. 2.00 s alone gives 1.20 s
                // crewed.
                E(Mathf.Abs(crewed - alone * 0.6f) < 0.01f, "a crew didn't shorten the reload");
            }, 0.2f);

            yield return Step("v229 blows at a machine roll against AC 15", () =>
            {
                var proto = ZNetScene.instance.GetPrefab("Skeleton");
                var sk = UnityEngine.Object.Instantiate(proto, player.transform.position + Vector3.up * 200f, Quaternion.identity);
                Character c = sk.GetComponent<Character>();
                // Sixty blows with the skeleton set as attacker; at least one must land and at
                // least one must fail.
                int hit = 0; int tries = 60;
                for (int i = 0; i < tries; i++)
                {
                    var blow = new HitData(); blow.SetAttacker(c); blow.m_damage.m_slash = 5f;
                    if (FefSiegeRules.RollAgainstMachine(ballista, blow)) hit++;
                }
                Log("  a skeleton's blows: " + hit + "/" + tries + " land; " + FefSiegeRules.LastRoll);
                E(hit > 0 && hit < tries, "AC 15 neither stopped nor let through a skeleton's blows (" + hit + "/" + tries + ")");
                ZNetScene.instance.Destroy(sk);
            }, 0.2f);

            yield return Step("v229 siege shots wreck buildings", () =>
            {
                // Falls back to the second wall prefab when the first name is not found.
                var proto = ZNetScene.instance.GetPrefab("wood_wall_half") ?? ZNetScene.instance.GetPrefab("woodwall");
                wall = UnityEngine.Object.Instantiate(proto, player.transform.position + Vector3.up * 200f + Vector3.right * 4f, Quaternion.identity);
                WearNTear wnt = wall.GetComponent<WearNTear>();
                var mi = AccessTools.Method(typeof(FefSiege_WearNTear_Patch), "Prefix");
                // Current marks the hit as a catapult shot only for this direct Prefix call, then
                // is cleared so it does not linger.
                FefSiegeRules.Current = new FefSiegeRules.Shot { Kind = "Catapult", Bonus = 5 };
                var hit = new HitData(); hit.m_damage.m_blunt = 10f;
                mi.Invoke(null, new object[] { wnt, hit });
                FefSiegeRules.Current = null;
                Log("  a 10 blunt catapult stone does " + hit.m_damage.m_blunt + " to a wall");
                // A 10 blunt catapult stone must come out as 20, double the blunt damage.
                E(Mathf.Abs(hit.m_damage.m_blunt - 20f) < 0.01f, "not double damage to a building");
            }, 0.2f);

            yield return Step("v229 the stronghold under siege", () =>
            {
                // A copy of the stored stronghold record, or null when there is none, is taken for
                // the finally block to restore.
                var byDay = FefRealmPlus.Memory.TryGetValue("_stronghold", out var s) ? new System.Collections.Generic.Dictionary<string, string>(s) : null;
                try
                {
                    // Uses the first realm record's key, or "selftest" when there are no records.
                    string key = FefRealm.Records.Count > 0 ? FefRealm.Records[0].Key : "selftest";
                    // a stronghold far from any raid
                    FefRealmPlus.Memory.Remove("_stronghold");
                    FefRealmPlus.Send("set|_stronghold|realm|" + key);
                    FefRealmPlus.Send("set|_stronghold|day|10");
                    FefRealmPlus.Send("set|_stronghold|seen|10");
                    FefRealmPlus.Send("set|_stronghold|gold|100");
                    FefStronghold.TestDay = 30;
                    E(FefStronghold.RaidDue, "20 days away and no raid due");
                    string line = FefStrongholdSiege.OnArrive(player, key);
                    Log("  " + line);
                    E(line != null && FefSiege.Running && FefStrongholdSiege.Pending, "arriving with raiders due didn't start a siege");
                    // Arriving to defend must leave the 100 gold untouched.
                    E(FefRealmPlus.Get("_stronghold", "gold") == "100", "the treasury was emptied though you came to defend it");
                    // and the winning end: no siege, a war chest
                    FefSiege.Stop("test: the waves are beaten");
                    string won = FefStrongholdSiege.Won();
                    Log("  " + won + " treasury " + FefRealmPlus.Get("_stronghold", "gold"));
                    E(won != null && !FefStrongholdSiege.Pending && FefRep.I(FefRealmPlus.Get("_stronghold", "gold")) > 100, "the siege wasn't lifted, or no war chest");
                    // and the cost: leaving mid-siege
                    FefRealmPlus.Send("set|_stronghold|siege|1");
                    E(FefStrongholdSiege.OnArrive(player, key) == null && !FefStrongholdSiege.Pending, "an unfinished siege wasn't settled");
                    Log("  " + FefStronghold.Settle(key));
                    E(FefRealmPlus.Get("_stronghold", "gold") == "0" || FefStrongholdPlus.Level("walls") >= 3, "the raiders didn't take the treasury after you left mid-siege");
                }
                finally
                {
                    // Runs even when an assertion throws: stops any siege, resets TestDay to -1,
                    // restores or removes the record and marks it dirty.
                    FefSiege.Stop("test over");
                    FefStronghold.TestDay = -1;
                    if (byDay != null) FefRealmPlus.Memory["_stronghold"] = byDay; else FefRealmPlus.Memory.Remove("_stronghold");
                    FefRealmPlus.Dirty();
                }
            }, 0.3f);

            yield return Step("v229 clean up", () =>
            {
                // Networked objects with a valid ZNetView go through ZNetScene; anything else is
                // destroyed locally. Objects already cleared are null and skipped.
                foreach (var g in new[] { ballista, foe, wall })
                    if (g != null)
                    {
                        var zn = g.GetComponent<ZNetView>();
                        if (zn != null && zn.IsValid()) ZNetScene.instance.Destroy(g); else UnityEngine.Object.Destroy(g);
                    }
                player.SetGodMode(god0);
            }, 0.3f);
        }
    }
}
