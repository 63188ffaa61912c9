/*
 * Takes the player on one trip after another to the elemental planes and checks what each plane
 * does there. Each trip casts through FefPlanes.Cast, Arrive waits until the player reaches the
 * target plane or is back outside every realm, and the next step checks the result. Readings taken
 * before a trip (health, burn count, fall-hit counts, the fire realm's key) are held in Run's
 * locals and compared in a later step, so the steps must stay in order. The attunement, god mode
 * and the set of realm keys present at the start are saved, so the last step can restore the
 * player and remove only the plane realms added during the run.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace FairyRace
{
    //   The four elemental planes are realm biomes that are never rolled. Plane Shift and Gate take
    // the player to the attuned plane and back home; each plane is checked for what it does: fire
    // burns, earth tremors, air slows a fall, and water is a sea. A second trip reuses the realm.
    public static class FefSelfTest234
    {
        /// <summary>
        /// Throws with the given message when a check fails, so the rest of that step's delegate
        /// does not run.
        /// </summary>
        private static void E(bool ok, string what) { if (!ok) throw new System.Exception(what); }
        /// <summary>
        /// Photos go into a "planes" folder under "fef-photos" in the BepInEx root; Run creates it
        /// first.
        /// </summary>
        private static string Dir { get { return System.IO.Path.Combine(System.IO.Path.Combine(BepInEx.Paths.BepInExRootPath, "fef-photos"), "planes"); } }

        /// <summary>
        /// Runs one admin line through FefAdmin.RunForTest, logs the line with its reply indented
        /// beneath it, and returns the trimmed reply for checks.
        /// </summary>
        private static string Fef(string line, System.Action<string> Log) { string r = FefAdmin.RunForTest(line).Trim(); Log("  > fef " + line + "\n    " + r.Replace("\n", "\n    ")); return r; }

        /// <summary>
        /// The camera stands 3 m behind and 7 m above the player, aimed at a point 12 m ahead and 2
        /// m up.
        /// </summary>
        private static void Shot(Player p, string file)
        {
            Vector3 look = p.transform.position + p.transform.forward * 12f + Vector3.up * 2f;
            FefSelfTest180.Shot(file, p.transform.position - p.transform.forward * 3f + Vector3.up * 7f, look, 70f, 900, Dir);
        }

        // waits until the player is on the given plane (or, for null, back outside any realm) and no longer teleporting
        private static IEnumerator Arrive(Player p, string plane, float max = 30f)
        {
            // Both loops share one deadline, so after max seconds the wait gives up even if the
            // player never arrives; the 2.5 s pause follows either way, and the next step's own
            // check reports the failure.
            float until = Time.time + max;
            while (Time.time < until && (p.IsTeleporting()
                || (plane == null ? FefRealm.InstanceAt(p.transform.position) != null : FefPlanes.PlaneAt(p.transform.position) != plane)))
                yield return null;
            while (Time.time < until && p.IsTeleporting())
                yield return null;
            yield return new WaitForSeconds(2.5f);
        }

        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, System.Action<string> Log)
        {
            Directory.CreateDirectory(Dir);
            // The attunement before the test, possibly null, which the cleanup step writes back.
            string attune0 = CD.Get(player, "fef_plane_attuned", null);
            bool god0 = player.InGodMode();
            // the realms that exist before this test; the rest of the ones that appear are ours to remove
            var before = new HashSet<string>(FefRealm.Records.Select(r => r.Key));
            // Key of the fire realm from the first trip; the last trip must get the same key back.
            string fireKey = null;
            int ex = FefExhaustion.Level(player);
            if (ex > 0) { Log("  (clearing exhaustion " + ex + ")"); FefExhaustion.Set(player, 0, "selftest"); }

            yield return Step("v234 the elemental planes are realm biomes, never rolled", delegate
            {
                foreach (string p in new[] { "fire", "water", "air", "earth" })
                {
                    RBiome b = FefRealmData.Biome(p);
                    E(b != null && b.Plane, p + ": no plane biome");
                    E(!string.IsNullOrEmpty(b.Hazard) && b.Creatures.Count >= 5, p + ": no hazard or creatures");
                    foreach (RCreature rc in b.Creatures) E(FefDm.CreaturePrefab(rc.Id) != null, p + ": creature " + rc.Id + " isn't registered");
                    // Each plane id is passed as the "biome" option, and the generated realm must
                    // come back with that plane's biome.
                    Realm r = FefRealmGen.Generate("selftest plane " + p, new Dictionary<string, string> { { "biome", p } }, 12);
                    Log("  " + b.Name + ": " + r.Summary);
                    E(r.Biome.Id == p, p + ": the lock gave " + r.Biome.Id);
                }
                int rolled = 0;
                // 300 realms generated with no options must never land on a plane biome; a single
                // hit fails the step.
                for (int i = 0; i < 300; i++) if (FefRealmGen.Generate("selftest roll " + i, new Dictionary<string, string>(), 5).Biome.Plane) rolled++;
                E(rolled == 0, rolled + " of 300 rolled realms landed on a plane");
                E(FefRealmData.Biome("feywild") != null && FefRealmData.Biome("shadowfell") != null, "the Feywild or Shadowfell is gone");
            }, 0f);

            yield return Step("v234 Plane Shift (7th) and Gate (9th) are spells", delegate
            {
                E(FefSpellData.TryGet(FairyAbility.PlaneShift, out FefSpell ps) && ps.Level == 7, "no 7th-level Plane Shift");
                E(FefSpellData.TryGet(FairyAbility.Gate, out FefSpell g) && g.Level == 9, "no 9th-level Gate");
                // An unknown plane name must be refused with a reply containing "No such plane".
                E(Fef("plane attune nowhere", Log).Contains("No such plane"), "a bad plane was accepted");
                Fef("plane attune fire", Log);
                E(FefPlanes.Attuned(player) == "fire", "attuned to " + FefPlanes.Attuned(player));
                // God mode is turned off and health is filled, so the fire check can see health
                // fall.
                player.SetGodMode(false);
                player.Heal(player.GetMaxHealth(), false);
                // TestHazards stays set for every trip and is cleared only in the cleanup step.
                FefPlanes.TestHazards = true;
                Log("  " + FefPlanes.Cast(player, false));
            }, 0.5f);

            // ---- the Plane of Fire: it burns ------------------------------------------
            float hp0 = 0f, up0 = 0f, max0 = 0f; int landed0 = 0, blocked0 = 0, burns0 = 0;
            yield return Arrive(player, "fire", 30f);
            yield return Step("v234 ... on the Plane of Fire", delegate
            {
                FefRealmBuild.Instance inst = FefRealm.InstanceAt(player.transform.position);
                E(inst != null && FefPlanes.PlaneOf(inst) == "fire", "not on the Plane of Fire (" + ((inst != null ? inst.Realm.Biome.Id : null) ?? "the world") + ")");
                // Runs only after the check above has passed, so inst is not null here.
                fireKey = inst.Key;
                Log("  " + inst.Realm.Name + " (realm " + inst.Key + "): " + inst.Realm.Summary);
                hp0 = player.GetHealth(); burns0 = FefPlanes.Burns;
                Shot(player, "plane_fire.jpg");
            }, 9f);
            yield return Step("v234 ... it burns", delegate
            {
                Log("  burns " + (FefPlanes.Burns - burns0) + ", health " + hp0.ToString("0") + " -> " + player.GetHealth().ToString("0") + "; " + FefPlanes.LastTrait);
                // Both the burn counter and the player's health must have changed since arrival.
                E(FefPlanes.Burns > burns0 && player.GetHealth() < hp0, "the Plane of Fire didn't burn");
                player.Heal(player.GetMaxHealth(), false);
                Log("  " + FefPlanes.Cast(player, false));
            }, 0.5f);

            // ---- Plane Shift on a plane brings you home; the Plane of Earth tremors ------
            yield return Arrive(player, null, 30f);
            yield return Step("v234 ... Plane Shift on a plane brings you home", delegate
            {
                E(FefRealm.InstanceAt(player.transform.position) == null, "still in a realm");
                Fef("plane attune earth", Log);
                Log("  " + FefPlanes.Cast(player, true));
            }, 0.5f);
            yield return Arrive(player, "earth", 30f);
            yield return Step("v234 Gate opens onto the Plane of Earth, and the rock heaves", delegate
            {
                FefRealmBuild.Instance inst = FefRealm.InstanceAt(player.transform.position);
                Log("  at " + player.transform.position.ToString("0.0") + ", realm " + (inst != null ? inst.Key + " " + inst.Realm.Biome.Id : "none") + ", arrivals " + FefPlanes.Arrivals);
                E(FefPlanes.PlaneAt(player.transform.position) == "earth", "not on the Plane of Earth");
                // Tremor is called directly rather than waited for, so exactly one more must be
                // counted.
                int t0 = FefPlanes.Tremors; FefPlanes.Tremor(player);
                Log("  " + FefPlanes.LastTrait);
                E(FefPlanes.Tremors == t0 + 1, "no tremor");
                Shot(player, "plane_earth.jpg");
                Log("  " + FefPlanes.Cast(player, true));
            }, 0.5f);
            yield return Arrive(player, null, 30f);

            // ---- the Plane of Air: it holds you up, and a real fall lands you gently ----
            yield return Step("v234 ... and the Plane of Air holds you up", delegate
            {
                E(FefRealm.InstanceAt(player.transform.position) == null, "Gate didn't bring you home");
                Fef("plane attune air", Log);
                Log("  " + FefPlanes.Cast(player, false));
            }, 0.5f);
            yield return Arrive(player, "air", 30f);
            yield return Step("v234 ... a fall from 20 m", delegate
            {
                E(FefPlanes.PlaneAt(player.transform.position) == "air", "not on the Plane of Air");
                Shot(player, "plane_air.jpg");
                // Creatures within 80 m that are neither players nor tamed are collected, logged
                // by name and destroyed before the fall.
                var fauna = Character.GetAllCharacters().Where(c => c != null && !c.IsPlayer() && !c.IsTamed() && Vector3.Distance(c.transform.position, player.transform.position) < 80f).ToList();
                Log("  cleared " + fauna.Count + " creatures: " + string.Join(", ", fauna.Select(c => c.m_name).Distinct().ToArray()));
                foreach (Character c in fauna) if (c.m_nview != null && c.m_nview.IsValid()) ZNetScene.instance.Destroy(c.gameObject);
                player.Heal(player.GetMaxHealth(), false);
                // Health and the fall-hit counters are read before the lift, so the later steps
                // compare only what happens during this fall.
                hp0 = player.GetHealth(); max0 = player.GetMaxHealth(); landed0 = FefPlanes_FallHit_Patch.Landed; blocked0 = FefPlanes_FallHit_Patch.Blocked;
                up0 = player.transform.position.y;
                Vector3 high = player.transform.position + Vector3.up * 20f;
                // Both the transform and the rigidbody are moved, and the velocity is zeroed, so
                // the fall starts from rest 20 m above where the player stood.
                player.transform.position = high;
                if (player.m_body != null) { player.m_body.position = high; player.m_body.velocity = Vector3.zero; }
            }, 1.5f);
            yield return Step("v234 ... falls slowly", delegate
            {
                float v = player.m_body != null ? player.m_body.velocity.y : 0f;
                Log("  falling at " + v.ToString("0.0") + " m/s, " + (player.transform.position.y - up0).ToString("0.0") + " m above the ground it left");
                // Vertical speed must stay above -4.6, that is, slower than 4.6 m/s downward.
                E(v > -4.6f, "falling at " + v.ToString("0.0") + " m/s");
            }, 9f);
            yield return Step("v234 ... and lands unhurt", delegate
            {
                Log("  on the ground " + player.IsOnGround() + ", " + FefPlanes.PlaneAt(player.transform.position)
                    + ", health " + hp0.ToString("0") + "/" + max0.ToString("0") + " -> " + player.GetHealth().ToString("0") + "/" + player.GetMaxHealth().ToString("0"));
                Log("  " + FefPlanes.Cast(player, false));
                Log("  fall hits: " + (FefPlanes_FallHit_Patch.Landed - landed0) + " landed, " + (FefPlanes_FallHit_Patch.Blocked - blocked0) + " stopped by the plane");
                // Only Landed must stay unchanged; Blocked is only logged, so fall hits that the
                // plane stopped still pass.
                E(FefPlanes_FallHit_Patch.Landed == landed0, "the fall hurt");
            }, 0.5f);

            // ---- home: the Plane of Water is a sea you can stand on ------------------
            yield return Arrive(player, null, 30f);
            yield return Step("v234 the Plane of Water", delegate
            {
                E(FefRealm.InstanceAt(player.transform.position) == null, "not home from the Plane of Air");
                Fef("plane attune water", Log);
                Log("  " + FefPlanes.Cast(player, false));
            }, 0.5f);
            yield return Arrive(player, "water", 30f);
            yield return Step("v234 ... a shoreless sea", delegate
            {
                E(FefPlanes.PlaneAt(player.transform.position) == "water", "not on the Plane of Water");
                Shot(player, "plane_water.jpg");
                Log("  " + FefPlanes.Cast(player, false));
            }, 0.5f);
            yield return Arrive(player, null, 30f);
            yield return Step("v234 a second trip reuses the plane's realm", delegate
            {
                E(FefRealm.InstanceAt(player.transform.position) == null, "not home from the Plane of Water");
                int n = FefRealm.Records.Count;
                // Requesting a fire realm again must return the first trip's key and add no realm
                // record.
                string key = FefPlanes.ServerRealmFor("fire", 12, out string err);
                E(key == fireKey && FefRealm.Records.Count == n, "the Plane of Fire was built again (" + key + " vs " + fireKey + ")" + err);
            }, 0.5f);

            yield return Step("v234 clean up", delegate
            {
                FefPlanes.TestHazards = false;
                int killed = 0;
                // Only non-player characters whose ZDO carries the FefDm.ZSpawn flag are
                // destroyed.
                foreach (Character c in Character.GetAllCharacters().ToList())
                    if (c != null && !c.IsPlayer() && c.m_nview != null && c.m_nview.IsValid() && c.m_nview.GetZDO().GetBool(FefDm.ZSpawn, false))
                    { ZNetScene.instance.Destroy(c.gameObject); killed++; }
                Log("  cleared " + killed + " DM-spawned creatures");
                foreach (RealmRecord rr in FefRealm.Records.ToList())
                    if (!before.Contains(rr.Key) && rr.Seed.StartsWith("plane ")) Fef("realm remove " + rr.Key, Log);
                // Writes back the attunement saved at the start, which may be null.
                CD.Set(player, "fef_plane_attuned", attune0);
                player.SetGodMode(god0);
                player.Heal(player.GetMaxHealth(), false);
            }, 1f);
        }
    }
}
