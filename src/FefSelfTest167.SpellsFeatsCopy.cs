/*
 * Runs a chain of in-game self-test steps for one player: each step hands a name, a check and a
 * wait time to the caller's Step function, and a check fails by throwing. The steps share state
 * through captured locals (the Dancing Lights component, the bolts' landing counts and points, the
 * spectral weapon and its resting spot), so later steps read what earlier ones left behind and
 * their order matters. Before any step runs, the player's class, subclass and three feats are
 * recorded. Every check is wrapped so that a throw puts them back, and the last step puts them
 * back explicitly.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace;

/// <summary>v167 self-test. The new spells read the SE_Demister's Wisplight light, scale the vanilla
/// explosion to the radius, and stand a spectral mace beside you for a single strike. The new feats
/// and subclasses are checked as well. (Class, subclass and feats are put back as they were found.)</summary>
public static class FefSelfTest167
{
    /// <summary>
    /// Throws with the given message when ok is false; that exception is the only way a check
    /// reports failure.
    /// </summary>
    static void E(bool ok, string what) { if (!ok) throw new System.Exception(what); }

    /// <summary>
    /// Exposes the step sequence as an IEnumerator, passing on each value Step returns, in order.
    /// </summary>
    public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, System.Action<string> Log)
    {
        foreach (object step in Steps(player, Step, Log))
            yield return step;
    }

    /// <summary>
    /// Lazy: nothing below runs until the caller enumerates it, and the captured locals live on
    /// between yields.
    /// </summary>
    static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, System.Action<string> Log)
    {
        string cls0 = PlayerClass.Get(player), sub0 = Subclass.GetStored(player);
        var feats = player.GetComponent<FairyFeatState>();
        var featsOn0 = new Dictionary<FairyFeat, bool>();
        // Only these three feats are changed later, so only their state is saved; with no
        // FairyFeatState component every entry is false.
        foreach (var f in new[] { FairyFeat.ParryingBlade, FairyFeat.SilverTongue, FairyFeat.Polyglot })
            featsOn0[f] = feats != null && feats.Owns(f);
        // A check that throws puts the saved class, subclass and feats back before the test ends.
        System.Action restore = () =>
        {
            PlayerClass.Set(player, cls0);
            Subclass.Set(player, sub0);
            // With no feat component, feats?. skips the feats and only class and subclass come
            // back.
            foreach (var kv in featsOn0) feats?.SetActive(kv.Key, kv.Value);
        };
        // The caller's Step is copied first because the lambda captures the variable Step; calling
        // Step inside it would call the wrapper itself, endlessly. The bare throw passes the
        // original exception on after restoring.
        var step0 = Step;
        Step = (name, check, wait) => step0(name, () => { try { check(); } catch { restore(); throw; } }, wait);

        // Four spells are looked up as data spells by key, while Spiritual Weapon is checked as a
        // FairyAbility enum value and a Cleric class spell.
        yield return Step("v167 Spiritual Weapon, Animate Dead, Revivify, Raise Dead, Teleportation Circle exist", () =>
        {
            foreach (var key in new[] { "AnimateDead", "Revivify", "RaiseDead", "TeleportationCircle" })
            {
                var s = FefSpellData.ByKey(key);
                E(s != null, key + " isn't a data spell");
                Log("  " + s.Name + ": level " + s.Level + ", " + s.School);
            }
            E(System.Enum.IsDefined(typeof(FairyAbility), FairyAbility.SpiritualWeapon), "no Spiritual Weapon");
            E(SpellAccess.ClassesFor(FairyAbility.SpiritualWeapon).Contains("Cleric"), "clerics can't learn Spiritual Weapon");
            E(FefRevive.RevivifyWindow != null && FefRevive.RaiseDeadWindow != null, "Revivify/Raise Dead on real deaths not set up");
        }, 0.2f);

        // Declared outside the lambda so the next step can check the same lights.
        FefDancingLights lights = null;
        yield return Step("v167 Dancing Lights: the Wisplight's own light, four of them", () =>
        {
            var ball = FefSpellFx167.WispBallPrefab();
            Log("  wisp light prefab: " + (ball != null ? ball.name : "none"));
            E(ball != null, "the Wisplight's light (SE_Demister.m_ballPrefab) wasn't found");
            // If lights are already up, one toggle puts them out, so the toggle below is a first
            // cast that must return true.
            if (FefSpellFx167.LightsOf(player) != null) FefSpellFx167.ToggleDancingLights(player);
            E(FefSpellFx167.ToggleDancingLights(player), "the first cast didn't light anything");
            lights = FefSpellFx167.LightsOf(player);
            E(lights != null && lights.RealWisplight, "not the real Wisplight light");
            // Exactly four non-null lights are required; the message reports the full count, nulls
            // included.
            E(lights.Lights.Count(l => l != null) == 4, "lights: " + lights.Lights.Count);
            E(lights.Lights.All(l => l.GetComponentInChildren<Light>(true) != null
                                     || l.GetComponentInChildren<ParticleSystem>(true) != null), "a light without a light or particles");
            // Per the message, a copied ZNetView would create a ZDO, so no light may keep one.
            E(lights.Lights.All(l => l.GetComponentInChildren<ZNetView>(true) == null), "a light kept its ZNetView (it'd make a ZDO)");
        }, 2f);

        yield return Step("v167 Dancing Lights follow you, then a second cast puts them out", () =>
        {
            E(lights != null && lights.Lights.Count > 0, "lights gone early");
            var spots = lights.Lights.Where(l => l != null).Select(l => l.transform.position).ToList();
            foreach (var p in spots) Log("  light at " + (p - player.transform.position).ToString("0.0") + " from you");
            // Each light must be within 6 m of a point 2 m above the player's position.
            E(spots.All(p => Vector3.Distance(p, player.transform.position + Vector3.up * 2f) < 6f), "a light didn't keep near you");
            // Positions are rounded to a 0.1 m grid before Distinct, so x = 1.23 and 1.26 become
            // 12 and 13 (different), while 1.23 and 1.24 both become 12 (same); at least two spots
            // must differ.
            E(spots.Select(p => new Vector3(Mathf.Round(p.x * 10), Mathf.Round(p.y * 10), Mathf.Round(p.z * 10))).Distinct().Count() > 1,
                "all the lights sit in one spot");
            // A false return means the second cast turned them off; their removal is checked in
            // the next step, after this step's wait.
            E(!FefSpellFx167.ToggleDancingLights(player), "the second cast lit them again");
        }, 0.3f);
        yield return Step("v167 Dancing Lights are out", () =>
        {
            E(FefSpellFx167.LightsOf(player) == null, "the lights are still there");
        }, 0.1f);

        yield return Step("v167 explosions: the vanilla effect, scaled to the radius", () =>
        {
            // The burst point is 8 m ahead of the player and 1 m up.
            var at = player.transform.position + player.transform.forward * 8f + Vector3.up;
            E(FefSpellFx167.BurstEffect(Dmg5.Fire) != null, "no vanilla fire explosion");
            FefSpellFx167.Burst(at, Dmg5.Fire, 6f);
            Log("  fire: " + FefSpellFx167.LastBurstObjects + " object(s) at scale " + FefSpellFx167.LastBurstScale.ToString("0.00"));
            E(FefSpellFx167.LastBurstObjects > 0, "the fire explosion made nothing");
            // The scale must match ScaleFor(6) within 0.01 and also exceed 2.
            E(Mathf.Abs(FefSpellFx167.LastBurstScale - FefSpellFx167.ScaleFor(6f)) < 0.01f && FefSpellFx167.LastBurstScale > 2f, "not scaled to 6 m");
            // The cold burst is optional: with no cold effect resolved, it is only logged.
            if (FefSpellFx167.BurstEffect(Dmg5.Cold) != null)
            {
                FefSpellFx167.Burst(at, Dmg5.Cold, 2f);
                Log("  cold: " + FefSpellFx167.LastBurstObjects + " object(s) at scale " + FefSpellFx167.LastBurstScale.ToString("0.00"));
                E(FefSpellFx167.LastBurstObjects > 0, "the cold burst made nothing");
            }
            else Log("  (no cold hit effect resolved)");
        }, 0.5f);

        // The OnLand callbacks below write these; the following step reads them after this step's
        // 1.5 s wait.
        int groundLandings = 0, rangeLandings = 0;
        Vector3 groundAt = Vector3.zero, rangeAt = Vector3.zero;
        yield return Step("v167 a bolt with OnLand: at the ground, and at the end of its range", () =>
        {
            var eye = player.GetEyePoint();
            // Forward plus two units down gives a steep dive; with forward (0,0,1) it normalizes
            // to about (0, -0.89, 0.45), starting 3 m ahead of the eye.
            var toGround = player.transform.forward + Vector3.down * 2f;
            var bg = FairySpellProjectile.Spawn(eye + player.transform.forward * 3f, toGround.normalized, 20f,
                2f, .2f, .3f, Color.white, default, null, null, 0f, 1f);
            E(bg != null, "no bolt");
            bg.OnLand = at => { groundLandings++; groundAt = at; };
            // This bolt starts 2 m above the eye and flies straight up, so it should land at the
            // end of its range rather than on the ground.
            var brg = FairySpellProjectile.Spawn(eye + Vector3.up * 2f, Vector3.up, 10f,
                .4f, .2f, .3f, Color.white, default, null, null, 0f, 1f);
            E(brg != null, "no bolt");
            brg.OnLand = at => { rangeLandings++; rangeAt = at; };
        }, 1.5f);
        yield return Step("v167 both bolts landed once, where they should", () =>
        {
            // Ground height comes from a 6 m ray cast down from 2 m above the landing point
            // against terrain, static, default and piece layers, ignoring triggers; if nothing is
            // hit, ZoneSystem's ground height is used.
            float ground = Physics.Raycast(groundAt + Vector3.up * 2f, Vector3.down, out var gh, 6f,
                   LayerMask.GetMask("terrain", "static_solid", "Default", "piece"), QueryTriggerInteraction.Ignore) ? gh.point.y
                   : ZoneSystem.instance.GetGroundHeight(groundAt);
            Log("  ground bolt: " + groundLandings + " landing(s), " + (groundAt.y - ground).ToString("0.00") + " m above the ground");
            Log("  sky bolt: " + rangeLandings + " landing(s), " + (rangeAt.y - player.GetEyePoint().y).ToString("0.0") + " m above your eyes");
            E(groundLandings == 1, "the ground bolt landed " + groundLandings + " times");
            E(rangeLandings == 1, "the sky bolt landed " + rangeLandings + " times");
            // The ground bolt must land within 1.5 m of that height, above or below.
            E(Mathf.Abs(groundAt.y - ground) < 1.5f, "the ground bolt landed off the ground");
            // The eye point is read again here, so it reflects where the player is now.
            E(rangeAt.y > player.GetEyePoint().y + 3f, "the sky bolt landed too low");
        }, 0.1f);

        FefSpiritualWeaponFx sw = null;
        yield return Step("v167 Spiritual Weapon: a weapon you can see", () =>
        {
            sw = FefSpellFx167.ShowSpiritualWeapon(player, 10f);
            E(sw != null && FefSpellFx167.SpiritualWeaponOf(player) == sw, "no spectral weapon");
            Log("  model: " + (sw.HasModel ? "yes" : "light only"));
            // Per the message, the model comes from an Iron Mace, Bronze Mace or Club; a
            // light-only weapon fails.
            E(sw.HasModel, "no weapon model (Iron Mace / Bronze Mace / Club not found)");
            E(sw.GetComponentInChildren<ZNetView>(true) == null, "the weapon kept a ZNetView");
        }, 0.8f);
        Vector3 swRest = Vector3.zero;
        yield return Step("v167 Spiritual Weapon swoops onto a strike", () =>
        {
            // The resting spot is recorded before the strike so the next step can measure how far
            // the weapon moved.
            swRest = sw.transform.position;
            E(Vector3.Distance(swRest, player.transform.position) < 4f, "the weapon isn't at your side");
            // The target is 5 m ahead; the 0.12 s wait is the time it has to move before the next
            // step measures.
            sw.Strike(player.transform.position + player.transform.forward * 5f);
        }, 0.12f);
        yield return Step("v167 ... and goes when it ends", () =>
        {
            Log("  moved " + Vector3.Distance(sw.transform.position, swRest).ToString("0.0") + " m on the strike");
            E(Vector3.Distance(sw.transform.position, swRest) > 1f, "the weapon didn't move on the strike");
            // Ended here; its absence is checked one step later, after this step's wait.
            FefSpellFx167.EndSpiritualWeapon(player);
        }, 0.1f);
        yield return Step("v167 Spiritual Weapon gone", () =>
        {
            E(FefSpellFx167.SpiritualWeaponOf(player) == null, "still there");
        }, 0.1f);

        yield return Step("v167 Parrying Blade is a reaction you have with the feat", () =>
        {
            E(feats != null, "no feat state");
            E(FefReactions.All.Contains("ParryingBlade"), "not in the reaction list");
            // Turning the feat off and then on checks that Has follows the feat; it is left on
            // until the final step.
            feats.SetActive(FairyFeat.ParryingBlade, false);
            E(!FefReactions.Has(player, "ParryingBlade"), "the reaction without the feat");
            feats.SetActive(FairyFeat.ParryingBlade, true);
            E(FefReactions.Has(player, "ParryingBlade"), "the feat doesn't give the reaction");
            Log("  finesse weapon in hand: " + FefReactions.FinesseInHand(player));
            FefReactions.ResetForTest();
            // A ranged hit must always be refused; a melee hit is only required to be refused when
            // no finesse weapon is held.
            E(!FefReactions.TryParryingBlade(player, new HitData { m_ranged = true }), "parried a ranged hit");
            if (!FefReactions.FinesseInHand(player))
                E(!FefReactions.TryParryingBlade(player, new HitData()), "parried without a finesse weapon");
            FefReactions.ResetForTest();
        }, 0.1f);

        yield return Step("v167 Silver Tongue / Polyglot give advantage on their checks", () =>
        {
            // Both feats stay on after this step; the final step puts them back.
            feats.SetActive(FairyFeat.SilverTongue, true);
            feats.SetActive(FairyFeat.Polyglot, true);
            foreach (Skill sk in new[] { Skill.Deception, Skill.Performance, Skill.History, Skill.Arcana })
            {
                FefSkills.Check(player, sk, -50, "selftest", out string n, 0, true);
                Log("  " + n);
                // A "/" in the check text is taken as the sign of advantage; the check also passes
                // whenever the exhaustion level is 1 or more.
                E(n.Contains("/") || FefExhaustion.Level(player) >= 1, sk + " rolled without advantage");
            }
        }, 0.1f);

        yield return Step("v167 Lore Domain: Arcana and History, expertise", () =>
        {
            PlayerClass.Set(player, "Cleric");
            Subclass.Set(player, "LoreDomain");
            bool ok = Subclass.Is(player, "LoreDomain");
            // Subclass.Is confirms the set took effect; the message gives the level, since the
            // change can fail on that.
            E(ok, "couldn't become a Lore Domain cleric (level " + PlayerLevel.Level(player) + ")");
            int pb = FifthEd.ProficiencyBonus(player);
            foreach (var sk in new[] { Skill.Arcana, Skill.History })
            {
                E(FefSkills.Proficient(player, sk), sk + " not proficient");
                int b = FefSkills.Bonus(player, sk);
                int ab = FifthEd.Mod(player, FefSkills.AbilityOf(sk));
                Log("  " + sk + " +" + b + " (ability " + FifthEd.Signed(ab) + ", PB " + pb + ")");
                // Bonus minus ability modifier minus FefPace's skill modifier must be at least
                // twice PB: with PB 3, a bonus of 9, ability +2 and pace 0, 9 - 2 - 0 = 7 ≥ 6
                // passes, while plain proficiency (2 + 3 = 5) leaves 3 and fails.
                E(b - ab - FefPace.SkillMod(player, sk) >= pb * 2, sk + " doesn't double the proficiency bonus");
            }
            // After switching to Life Domain, Arcana expertise must go.
            Subclass.Set(player, "Life");
            E(!FefSkills.KnowledgeExpert(player, Skill.Arcana), "Life Domain got Lore's expertise");
        }, 0.1f);

        yield return Step("v167 School of Summoning: Misty Step known and slot-free once a long rest", () =>
        {
            PlayerClass.Set(player, "Wizard");
            Subclass.Set(player, "Conjuration");
            int lvl = PlayerLevel.Level(player);
            // Below the wizard subclass level the set doesn't stick; the early return ends this
            // check without failing it.
            if (!Subclass.Is(player, "Conjuration"))
            {
                Log("  (level " + lvl + " is below the wizard subclass level - skipped)");
                return;
            }
            E(Subclass.SpellUnlockLevel(player, FairyAbility.MistyStep) <= lvl, "Misty Step isn't a School of Summoning spell");
            E(FifthEd.IsInnate(player, FairyAbility.MistyStep), "Misty Step isn't free once a long rest");
            Subclass.Set(player, "Evocation");
            // For an evoker, Misty Step may stay innate only if a racial or feat unlock at or
            // below this level explains it.
            E(!FifthEd.IsInnate(player, FairyAbility.MistyStep) || SpellAccess.RacialUnlockLevel(player, FairyAbility.MistyStep) <= lvl
              || FeatsExtra.SpellUnlockLevel(player, FairyAbility.MistyStep) <= lvl, "an evoker got the free Misty Step");
        }, 0.1f);

        // Puts back the same values as the failure path, but only the class is verified
        // afterwards.
        yield return Step("v167 put class, subclass and feats back", () =>
        {
            PlayerClass.Set(player, cls0);
            Subclass.Set(player, sub0);
            foreach (var kv in featsOn0) feats?.SetActive(kv.Key, kv.Value);
            E(PlayerClass.Get(player) == cls0, "class not restored");
        }, 0.1f);
    }
}
