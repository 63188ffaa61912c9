/*
 * Runs a v167 self-test as a coroutine: each step hands a named check to the supplied Step
 * function and yields what it returns, in a fixed order. A check fails by throwing from E. Steps
 * share state through locals captured by their lambdas (the Dancing Lights, the spectral weapon,
 * the bolt landing counts and points) and through two static fields, so a later step reads what an
 * earlier one set up. The player's class, subclass and three feats are recorded before any step
 * and put back by the last one, since several steps change them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using FairyRace;
using UnityEngine;

namespace FairyRace;

// Self-test pass for v167: Dancing Lights, burst effects, bolt landings,
// Spiritual Weapon, Parrying Blade, Silver Tongue / Polyglot, Lore Domain
// and School of Summoning.
public static class FefSelfTest167
{
	// --- the test floor and the eye point at the cast ---------------------

	static GameObject s_floor;
	/// <summary>
	/// Kept outside the steps so the landing check compares the sky bolt with the eye height at the
	/// cast, not where the eye is after the player has moved.
	/// </summary>
	static Vector3 s_eye0;

	/// <summary>
	/// Throws with the given message when the condition is false; no step catches it, so a failing
	/// check ends that step with the message.
	/// </summary>
	static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

	/// <summary>
	/// Wraps the object sequence from Steps as an IEnumerator for a coroutine, passing each yielded
	/// value through unchanged.
	/// </summary>
	public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
	{
		foreach (object step in Steps(player, Step, Log))
			yield return step;
	}

	/// <summary>
	/// A lazy iterator: the code between yields runs only as the caller advances it, so the values
	/// recorded at the top are taken when the first step is requested.
	/// </summary>
	static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
	{
		string cls0 = PlayerClass.Get(player);
		string sub0 = Subclass.GetStored(player);
		FairyFeatState feats = player.GetComponent<FairyFeatState>();
		var featsOn0 = new Dictionary<FairyFeat, bool>();
		// Records whether each feat was owned; with no feat state every entry is false, and the
		// restore step then skips them through the null-conditional call.
		foreach (FairyFeat f in new[] { FairyFeat.ParryingBlade, FairyFeat.SilverTongue, FairyFeat.Polyglot })
			featsOn0[f] = feats != null && feats.Owns(f);

		// --- 0. The new spells exist ----------------------------------------
		yield return Step("v167 Spiritual Weapon, Animate Dead, Revivify, Raise Dead, Teleportation Circle exist", () =>
		{
			// Spiritual Weapon is checked below as an ability enum value and a cleric spell rather
			// than as a data spell.
			foreach (string k in new[] { "AnimateDead", "Revivify", "RaiseDead", "TeleportationCircle" })
			{
				FefSpell sp = FefSpellData.ByKey(k);
				E(sp != null, k + " isn't a data spell");
				Log("  " + sp.Name + ": level " + sp.Level + ", " + sp.School);
			}
			E(Enum.IsDefined(typeof(FairyAbility), FairyAbility.SpiritualWeapon), "no Spiritual Weapon");
			E(SpellAccess.ClassesFor(FairyAbility.SpiritualWeapon).Contains("Cleric"), "clerics can't learn Spiritual Weapon");
			E(FefRevive.RevivifyWindow != null && FefRevive.RaiseDeadWindow != null,
				"Revivify/Raise Dead on real deaths not set up");
		}, 0.2f);

		// --- 1. Dancing Lights: the Wisplight's own lights ------------------

		FefDancingLights lights = null;
		yield return Step("v167 Dancing Lights: the Wisplight's own light, four of them", () =>
		{
			// The prefab name, or "none", is logged before the check so it shows even when the
			// check throws.
			GameObject wp = FefSpellFx167.WispBallPrefab();
			Log("  wisp light prefab: " + (wp != null ? wp.name : "none"));
			E(wp != null, "the Wisplight's light (SE_Demister.m_ballPrefab) wasn't found");
			// Start from none: a left-over light of ours would be put out again.
			if (FefSpellFx167.LightsOf(player) != null) FefSpellFx167.ToggleDancingLights(player);
			// ToggleDancingLights returns true when it lights them and false when it puts them
			// out, as the later second-cast check relies on.
			E(FefSpellFx167.ToggleDancingLights(player), "the first cast didn't light anything");
			// Stored in the outer local so the next step can inspect the same lights.
			lights = FefSpellFx167.LightsOf(player);
			E(lights != null && lights.RealWisplight, "not the real Wisplight light");
			// Counts only non-null lights; the message reports the whole list's count, nulls
			// included.
			E(lights.Lights.Count(l => l != null) == 4, "lights: " + lights.Lights.Count);
			E(lights.Lights.All(l => l.GetComponentInChildren<Light>(true) != null
				|| l.GetComponentInChildren<ParticleSystem>(true) != null),
				"a light without a light or particles");
			// A light must carry no ZNetView anywhere in its children, inactive ones included.
			E(lights.Lights.All(l => l.GetComponentInChildren<ZNetView>(true) == null),
				"a light kept its ZNetView (it'd make a ZDO)");
		}, 2f);

		yield return Step("v167 Dancing Lights follow you, then a second cast puts them out", () =>
		{
			E(lights != null && lights.Lights.Count > 0, "lights gone early");
			var here = lights.Lights.Where(l => l != null).Select(l => l.transform.position).ToList();
			foreach (Vector3 p in here) Log("  light at " + (p - player.transform.position).ToString("0.0") + " from you");
			// Each light must be within 6 m of a point 2 m above the player's position.
			E(here.All(p => Vector3.Distance(p, player.transform.position + Vector3.up * 2f) < 6f),
				"a light didn't keep near you");
			// Positions are rounded to a 0.1 m grid before Distinct, so lights at x 1.04 and 1.06
			// count as different spots (10 and 11), while tiny jitter does not separate lights
			// that overlap.
			E(here.Select(p => new Vector3(Mathf.Round(p.x * 10), Mathf.Round(p.y * 10), Mathf.Round(p.z * 10)))
				.Distinct().Count() > 1, "all the lights sit in one spot");
			E(!FefSpellFx167.ToggleDancingLights(player), "the second cast lit them again");
		}, 0.3f);

		yield return Step("v167 Dancing Lights are out", () =>
		{
			// Checked in its own step, after the previous step's wait, rather than straight after
			// the toggle.
			E(FefSpellFx167.LightsOf(player) == null, "the lights are still there");
		}, 0.1f);

		// --- 2. Explosions: the vanilla effect, scaled to the radius --------

		yield return Step("v167 explosions: the vanilla effect, scaled to the radius", () =>
		{
			// The burst point is 8 m ahead of the player and 1 m up.
			Vector3 at = player.transform.position + player.transform.forward * 8f + Vector3.up;
			E(FefSpellFx167.BurstEffect(Dmg5.Fire) != null, "no vanilla fire explosion");
			FefSpellFx167.Burst(at, Dmg5.Fire, 6f);
			Log("  fire: " + FefSpellFx167.LastBurstObjects + " object(s) at scale " + FefSpellFx167.LastBurstScale.ToString("0.00"));
			E(FefSpellFx167.LastBurstObjects > 0, "the fire explosion made nothing");
			// The recorded scale must match ScaleFor(6) to within 0.01 and also exceed 2.
			E(Mathf.Abs(FefSpellFx167.LastBurstScale - FefSpellFx167.ScaleFor(6f)) < 0.01f && FefSpellFx167.LastBurstScale > 2f,
				"not scaled to 6 m");

			// The cold burst is optional: with no effect resolved it is only logged, not failed.
			if (FefSpellFx167.BurstEffect(Dmg5.Cold) != null)
			{
				FefSpellFx167.Burst(at, Dmg5.Cold, 2f);
				Log("  cold: " + FefSpellFx167.LastBurstObjects + " object(s) at scale " + FefSpellFx167.LastBurstScale.ToString("0.00"));
				E(FefSpellFx167.LastBurstObjects > 0, "the cold burst made nothing");
			}
			else Log("  (no cold hit effect resolved)");
		}, 0.5f);

		// --- 3. A bolt lands on the ground / at the end of its range --------

		int groundLandings = 0, rangeLandings = 0;
		// Both stay at zero until the matching OnLand callback fires.
		Vector3 groundAt = Vector3.zero, rangeAt = Vector3.zero;

		yield return Step("v167 a bolt with OnLand: at the ground, and at the end of its range", () =>
		{
			// A floor a few steps ahead.
			Vector3 eye = player.GetEyePoint();
			s_eye0 = eye;
			s_floor = new GameObject("fef-test-floor");
			// The box is 0.3 m thick and centred 0.15 m down, so its top is level with the
			// player's position, 3 m ahead.
			s_floor.transform.position = player.transform.position + player.transform.forward * 3f + Vector3.down * 0.15f;
			s_floor.layer = 0; // Default
			s_floor.AddComponent<BoxCollider>().size = new Vector3(10f, 0.3f, 10f);
			// Syncs the new collider's transform with physics so queries before the next physics
			// step can see it.
			Physics.SyncTransforms();

			// One that lands on the ground: fired from eye height, aimed down.
			Vector3 origin = eye + player.transform.forward * 3f;
			// Forward plus twice down, normalised: for a level forward vector that is about 63
			// degrees below horizontal, so it meets the floor well short of the far edge.
			Vector3 groundDir = (player.transform.forward + Vector3.down * 2f).normalized;
			FairySpellProjectile a = FairySpellProjectile.Spawn(origin, groundDir, 20f, 2f, 0.2f, 0.3f,
				Color.white, default, null, null, 0f, 1f);
			E(a != null, "no bolt");
			// Each landing bumps the counter and records the point, so a second landing shows as a
			// count of 2.
			a.OnLand = p => { groundLandings++; groundAt = p; };

			// One fired straight up that runs out of range in the air.
			FairySpellProjectile b = FairySpellProjectile.Spawn(eye + Vector3.up * 2f, Vector3.up, 10f, 0.4f, 0.2f, 0.3f,
				Color.white, default, null, null, 0f, 1f);
			E(b != null, "no bolt");
			// Fired straight up from 2 m above the eye, nothing is there to hit, so its landing
			// should come at the end of its range.
			b.OnLand = p => { rangeLandings++; rangeAt = p; };
		}, 2.5f);

		yield return Step("v167 both bolts landed once, where they should", () =>
		{
			// Take the floor back as soon as the bolts have gone — a test object
			// isn't something to leave where a player could come to rest on it.
			if (s_floor != null) { UnityEngine.Object.Destroy(s_floor); s_floor = null; }
			// Finds the surface under the ground landing by casting down 6 m from 2 m above it
			// through terrain, static, default and piece layers, ignoring triggers; with no hit it
			// falls back to the zone's ground height there.
			float floorY = Physics.Raycast(groundAt + Vector3.up * 2f, Vector3.down,
				out RaycastHit gh, 6f, LayerMask.GetMask("terrain", "static_solid", "Default", "piece"), QueryTriggerInteraction.Ignore)
					? gh.point.y : ZoneSystem.instance.GetGroundHeight(groundAt);
			Log("  ground bolt: " + groundLandings + " landing(s), " + (groundAt.y - floorY).ToString("0.00") + " m above the ground");
			// The eye movement is logged alongside so a low sky landing can be read against how
			// far the player moved.
			Log("  sky bolt: " + rangeLandings + " landing(s), " + (rangeAt.y - s_eye0.y).ToString("0.0")
				+ " m above your eyes (player eye moved " + (player.GetEyePoint().y - s_eye0.y).ToString("0.0") + " m since the cast)");
			// Exactly one landing each: zero means OnLand never fired, two means it fired twice.
			E(groundLandings == 1, "the ground bolt landed " + groundLandings + " times");
			E(rangeLandings == 1, "the sky bolt landed " + rangeLandings + " times");
			E(Mathf.Abs(groundAt.y - floorY) < 1.5f, "the ground bolt landed off the ground");
			// The sky bolt must land more than 3 m above the eye height at the cast.
			E(rangeAt.y > s_eye0.y + 3f, "the sky bolt landed too low");
		});

		// --- 4. Spiritual Weapon: a weapon you can see, goes when it ends ---

		FefSpiritualWeaponFx sw = null;
		yield return Step("v167 Spiritual Weapon: a weapon you can see", () =>
		{
			// Kept in the outer local so the following steps can strike with it and check it is
			// gone.
			sw = FefSpellFx167.ShowSpiritualWeapon(player, 10f);
			E(sw != null && FefSpellFx167.SpiritualWeaponOf(player) == sw, "no spectral weapon");
			Log("  model: " + (sw.HasModel ? "yes" : "light only"));
			// A weapon showing only its light fails this step; the log just before says which case
			// it was.
			E(sw.HasModel, "no weapon model (Iron Mace / Bronze Mace / Club not found)");
			E(sw.GetComponentInChildren<ZNetView>(true) == null, "the weapon kept a ZNetView");
		}, 0.8f);

		Vector3 swRest = Vector3.zero;
		yield return Step("v167 Spiritual Weapon swoops onto a strike", () =>
		{
			// The resting spot is taken just before the strike; the next step measures the move
			// from it after this step's wait.
			swRest = sw.transform.position;
			E(Vector3.Distance(swRest, player.transform.position) < 4f, "the weapon isn't at your side");
			// The strike target is 5 m ahead of the player.
			sw.Strike(player.transform.position + player.transform.forward * 5f);
		}, 0.12f);

		yield return Step("v167 ... and goes when it ends", () =>
		{
			Log("  moved " + Vector3.Distance(sw.transform.position, swRest).ToString("0.0") + " m on the strike");
			// More than 1 m from the resting spot counts as having swooped.
			E(Vector3.Distance(sw.transform.position, swRest) > 1f, "the weapon didn't move on the strike");
			FefSpellFx167.EndSpiritualWeapon(player);
		}, 0.1f);

		yield return Step("v167 Spiritual Weapon gone", () =>
		{
			E(FefSpellFx167.SpiritualWeaponOf(player) == null, "still there");
		}, 0.1f);

		// --- 5. Parrying Blade: a reaction you have with the feat -----------

		yield return Step("v167 Parrying Blade is a reaction you have with the feat", () =>
		{
			E(feats != null, "no feat state");
			E(FefReactions.All.Contains("ParryingBlade"), "not in the reaction list");
			// Turning the feat off and then on proves the reaction follows the feat; it is left on
			// here and the last step puts back the recorded value.
			feats.SetActive(FairyFeat.ParryingBlade, false);
			E(!FefReactions.Has(player, "ParryingBlade"), "the reaction without the feat");
			feats.SetActive(FairyFeat.ParryingBlade, true);
			E(FefReactions.Has(player, "ParryingBlade"), "the feat doesn't give the reaction");
			Log("  finesse weapon in hand: " + FefReactions.FinesseInHand(player));
			// Reaction state is reset before and after the tries so they neither inherit nor leave
			// a used reaction.
			FefReactions.ResetForTest();
			// A ranged hit can't be parried, nor a hit taken without a finesse weapon.
			E(!FefReactions.TryParryingBlade(player, new HitData { m_ranged = true }), "parried a ranged hit");
			// The unarmed check runs only without a finesse weapon in hand, since with one a parry
			// may be allowed.
			if (!FefReactions.FinesseInHand(player))
				E(!FefReactions.TryParryingBlade(player, new HitData()), "parried without a finesse weapon");
			FefReactions.ResetForTest();
		});

		// --- 6. Silver Tongue / Polyglot: advantage on the check ------------

		yield return Step("v167 Silver Tongue / Polyglot give advantage on their checks", () =>
		{
			feats.SetActive(FairyFeat.SilverTongue, true);
			feats.SetActive(FairyFeat.Polyglot, true);
			foreach (Skill s in new[] { Skill.Deception, Skill.Performance, Skill.History, Skill.Arcana })
			{
				// The detail string d is what the advantage check below reads.
				FefSkills.Check(player, s, -50, "selftest", out string d);
				Log("  " + d);
				// Advantage shows as two rolls unless exhaustion cancels it.
				E(d.Contains("/") || FefExhaustion.Level(player) >= 1, s + " rolled without advantage");
			}
		});

		// --- 7. Lore Domain: Arcana and History expertise -------------------

		yield return Step("v167 Lore Domain: Arcana and History, expertise", () =>
		{
			// Class and subclass are changed here and put back only by the last step.
			PlayerClass.Set(player, "Cleric");
			Subclass.Set(player, "LoreDomain");
			E(Subclass.Is(player, "LoreDomain"), "couldn't become a Lore Domain cleric (level " + PlayerLevel.Level(player) + ")");
			int pb = FifthEd.ProficiencyBonus(player);
			foreach (Skill s in new[] { Skill.Arcana, Skill.History })
			{
				E(FefSkills.Proficient(player, s), s + " not proficient");
				int total = FefSkills.Bonus(player, s);
				int abil = FifthEd.Mod(player, FefSkills.AbilityOf(s));
				Log("  " + s + " +" + total + " (ability " + FifthEd.Signed(abil) + ", PB " + pb + ")");
				// Subtracting the ability modifier and the pace modifier must leave at least twice
				// the proficiency bonus; with PB 3, ability +2 and pace 0, the total must be at
				// least 8.
				E(total - abil - FefPace.SkillMod(player, s) >= pb * 2, s + " doesn't double the proficiency bonus");
			}
			// Another domain doesn't get Lore's expertise.
			Subclass.Set(player, "Life");
			E(!FefSkills.KnowledgeExpert(player, Skill.Arcana), "Life Domain got Lore's expertise");
		});

		// --- 8. School of Summoning: Misty Step known, innate thereafter ----

		yield return Step("v167 School of Summoning: Misty Step known and slot-free once a long rest", () =>
		{
			PlayerClass.Set(player, "Wizard");
			Subclass.Set(player, "Conjuration");
			int lv = PlayerLevel.Level(player);
			// If the subclass didn't take at this level, the step logs and returns without
			// failing.
			if (!Subclass.Is(player, "Conjuration"))
			{
				Log("  (level " + lv + " is below the wizard subclass level - skipped)");
				return;
			}
			// Below the level PlayerLevel.Phb(6) gives, the step is skipped rather than failed.
			if (lv < PlayerLevel.Phb(6))
			{
				Log("  (level " + lv + " is below Benign Transposition (6) - skipped)");
				return;
			}
			E(Subclass.SpellUnlockLevel(player, FairyAbility.MistyStep) <= lv, "Misty Step isn't a School of Summoning spell");
			E(FifthEd.IsInnate(player, FairyAbility.MistyStep), "Misty Step isn't free once a long rest");
			// An evoker passes if Misty Step isn't innate, or if it comes from the race or a feat
			// by this level instead.
			Subclass.Set(player, "Evocation");
			E(!FifthEd.IsInnate(player, FairyAbility.MistyStep)
				|| SpellAccess.RacialUnlockLevel(player, FairyAbility.MistyStep) <= lv
				|| FeatsExtra.SpellUnlockLevel(player, FairyAbility.MistyStep) <= lv,
				"an evoker got the free Misty Step");
		});

		// --- back to where they were ----------------------------------------

		yield return Step("v167 put class, subclass and feats back", () =>
		{
			// Only the class is checked after the restore; the subclass and feats are set back
			// without a check.
			PlayerClass.Set(player, cls0);
			Subclass.Set(player, sub0);
			foreach (var kv in featsOn0) feats?.SetActive(kv.Key, kv.Value);
			E(PlayerClass.Get(player) == cls0, "class not restored");
		});
	}
}
