/*
 * Runs a coroutine of test steps that, for each listed creature the filter allows, spawns its
 * real-model prefab near the player, kills it, finds the nearest corpse and checks either the
 * ragdoll physics over time or the fallback corpse, then waits for the corpse to go and checks the
 * loot. Locals such as the corpse, the death point and the first bone distances are set in one
 * step and read by later ones, so the steps must run in the order written. The ragdoll checks are
 * paced by WaitUntil on the corpse's played time. A last pass turns the ragdoll switch off, kills
 * a second Hell Hound and expects a corpse without bodies, then restores the switch and god mode.
 */
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using static FairyRace.FefSelfTest120;

namespace FairyRace
{
    /// <summary>
    /// Self-test, build 4.16: the corpse ragdoll (a real-model corpse
    /// that must lie down and settle on the ground).
    ///
    /// What this build asserts on each killed real-model creature:
    ///   - the corpse is there at the death spot, either as a ragdoll of
    ///     at least 4 rigid bodies with joints, or as a clean fallback to
    ///     the Death clip with a logged reason, no rigid bodies and a
    ///     renderer;
    ///   - at 1.5 s the trunk axis is within 35 deg of the ground plane
    ///     and no body is more than 0.6 of the shoulder height above the
    ///     ground;
    ///   - at 3 s no body is above 1 m/s, none is more than 0.3 m under
    ///     the ground, the tail tip is below half the shoulder height,
    ///     no body is more than 3 m further out than at the start, and
    ///     nothing is NaN;
    ///   - no bone-to-parent distance changes by 5 % or more (unless
    ///     the change is at most 8 mm);
    ///   - by ~7 s the ragdoll is frozen, the trunk within 30 deg of the
    ///     ground plane, and the head centre under 35 % of the standing
    ///     head height (a hard stop is logged, not a failure);
    ///   - the corpse goes after its corpse time and the loot drops
    ///     above the ground;
    ///   - with the switch off the Death clip is kept.
    /// A creature whose model is not real is skipped with the reason.
    /// </summary>
    public static class FefSelfTest416
    {
        /// <summary>
        /// Every assert in the steps goes through here: a false condition throws with the message,
        /// which ends that step's action at this point.
        /// </summary>
        static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        /// <summary>
        /// Counts item drops within 6 m of a point; the loot check compares this count after the
        /// corpse goes with the count taken just before the kill, so loot already lying there is
        /// not counted as new.
        /// </summary>
        static int Drops(Vector3 at) =>
            UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                .Count(d => d != null && (d.transform.position - at).magnitude < 6f);

        /// <summary>
        /// True if any component is NaN or infinite; used on each body's position, velocity and
        /// scale at 3 s.
        /// </summary>
        static bool Nan(Vector3 v) => float.IsNaN(v.x) || float.IsNaN(v.y) || float.IsNaN(v.z)
            || float.IsInfinity(v.x) || float.IsInfinity(v.y) || float.IsInfinity(v.z);

        /// <summary>Remove a test's dropped loot: through the network if it
        /// has one (a standalone arrangement run has none, and a plain
        /// Destroy is then right).</summary>
        static void ClearLoot(Vector3 at, float r)
        {
            foreach (var d in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
            {
                // Drops farther than r are kept; a drop exactly at distance r is still removed.
                if (d == null || (d.transform.position - at).magnitude > r) continue;
                var zv = d.GetComponent<ZNetView>();
                if (zv != null && zv.IsValid() && ZNetScene.instance != null)
                    ZNetScene.instance.Destroy(d.gameObject);
                else
                    UnityEngine.Object.Destroy(d.gameObject);
            }
        }

		/// <summary>
		/// The creatures tried, in this order; an id missing from the bestiary or without a real
		/// model is skipped and counted, not failed.
		/// </summary>
		static readonly string[] Ids =
            { "HellHound", "DireWolf", "Pegasus", "Aboleth", "HillGiant", "Owlbear", "Basilisk", "PurpleWorm", "GiantBoar", "BlinkDog", "Manticore" };

		/// <summary>The parent distance of each bone of the largest model
		/// on the corpse (the stretch test).</summary>
		static float[] BoneDist(FefCorpse c)
		{
			// Picks the skinned renderer with the most bones; the array returned is indexed like
			// its bone list, so two calls on the same corpse line up entry by entry.
			var smr = c.GetComponentsInChildren<SkinnedMeshRenderer>(true)
				.OrderByDescending(s => s.bones.Length).First();
			// Only bones whose parent is also in this renderer's bone list get a distance; null
			// bones and bones parented outside the list get 0, which the stretch step skips
			// through its 1 cm threshold.
			var set = new HashSet<Transform>(smr.bones.Where(b => b != null));
			return smr.bones.Select(b => b != null && b.parent != null && set.Contains(b.parent)
				? (b.position - b.parent.position).magnitude : 0f).ToArray();
		}

		[FefScope("corpserag", "v416",
			Doc = "the generated corpse ragdoll (default ON behind a " +
				"quality check): Hell Hound, Dire Wolf, Pegasus, Aboleth, " +
				"Hill Giant, Owlbear, Basilisk, Purple Worm killed; a " +
				"passing body is 4+ rigid bodies that lie down, come to " +
				"rest, stay above ground, do not stretch; a failing body " +
				"falls back to the Death clip with the corpse present; " +
				"the loot drops and lies above ground for both; switch " +
				"off keeps the Death clip")]
		public static IEnumerator Run(Player player, StepFn Step, Action<string> Log, string filter)
		{
			// Taken before any change so the restore step can put god mode and the ragdoll switch
			// back as they were found.
			bool god0 = player.InGodMode();
			bool on0 = FefCorpseRagdoll.On;
			// Turned off for the run; the restore step sets it back to true, not to an earlier
			// value.
			FefNoCorpse.On = false;
			int ragdolls = 0, fallbacks = 0, skipped = 0;
			// The Hell Hound prefab found in the loop, reused for the switch-off kill.
			GameObject pfHound = null;

			yield return Step("corpserag: default switch is ON", () =>
			{
				// God mode is turned on here so the player survives the spawned creatures.
				E(on0, "FefCorpseRagdoll.On is off at the start (the default must be ON)");
				player.SetGodMode(true);
			});

			foreach (var id in Ids)
			{
				// A null or empty filter runs every id; otherwise the filter is split on commas
				// and each part compared with the id ignoring case but without trimming spaces.
				if (!(string.IsNullOrEmpty(filter) || filter.Split(',').Any(f => string.Equals(f, id, StringComparison.OrdinalIgnoreCase)))) continue;
				FefMonsterDef def = FefBestiaryData.All.FirstOrDefault(d => d.Id == id);
				// Looked up here, before any step, to decide on a skip; the first step looks the
				// prefab up again and asserts on it.
				var er = (def != null ? ZNetScene.instance.GetPrefab(def.PrefabName) : null);
				if (er == null || er.GetComponent<FefRealModel>() == null)
				{
					Log("  SKIP " + id + ": " + (er == null ? "prefab not registered" : "not a real-model prefab, vanilla corpse path") +
						" (" + string.Join("; ", FefCreatureModels.Problems.Take(2)) + ")");
					skipped++;
					continue;
				}
				// Per-creature state declared inside the loop, so each creature starts fresh and
				// the step lambdas capture this iteration's values.
				GameObject pf = null;
				GameObject go = null;
				FefCorpse fc = null;
				var deathAt = Vector3.zero;
				int drops0 = 0;
				float[] d0 = null;
				float startAway = 0f;
				bool isRag = false;
				yield return Step("corpserag " + id + ": a real model with a corpse", () =>
				{
					E(def != null, "no " + id + " in the bestiary");
					pf = ZNetScene.instance.GetPrefab(def.PrefabName);
					E(pf != null, def.PrefabName + " not registered");
					if (id == "HellHound") pfHound = pf;
					E(pf.GetComponent<FefRealModel>() != null, "not a real-model prefab (" + string.Join("; ", FefCreatureModels.Problems.Take(3)) + ")");
					// The corpse comes from a death effect: an enabled effect prefab carrying
					// FefCorpse must be among the death effects.
					E(pf.GetComponent<Character>().m_deathEffects.m_effectPrefabs.Any(fx => fx.m_enabled && fx.m_prefab != null && fx.m_prefab.GetComponent<FefCorpse>() != null), "no FefCorpse death effect");
				}, 0.1f);

				yield return Step("corpserag " + id + ": spawn and kill", () =>
				{
					// Clears loot within 25 m around the player before the spawn, so old drops do
					// not sit in the 6 m counting circle.
					ClearLoot(player.transform.position, 25f);
					var spot = FairyRace.FefSelfTest186.ClearSpot(player, 7f, Log);
					// Spawned 0.2 m above the cleared spot, facing along the player's right.
					var at = spot + Vector3.up * 0.2f;
					go = UnityEngine.Object.Instantiate(pf, at, Quaternion.LookRotation(player.transform.right, Vector3.up));
					FairyRace.FefSelfTest186.Inert(go);
					// Adds a guaranteed drop (chance 1, amount 1) so the loot check has something
					// to find even when the prefab drops nothing.
					var drop = go.GetComponent<CharacterDrop>() ?? go.AddComponent<CharacterDrop>();
					if (drop.m_drops == null) drop.m_drops = new List<CharacterDrop.Drop>();
					drop.m_drops.Add(new CharacterDrop.Drop { m_prefab = ZNetScene.instance.GetPrefab("LeatherScraps"),
						m_amountMin = 1, m_amountMax = 1, m_chance = 1f });
					// The spawn position serves as the death point: the corpse search, the
					// distance checks and the fallback ground height all use it.
					deathAt = go.transform.position;
					drops0 = Drops(deathAt);
					go.GetComponent<Character>().SetHealth(0f);
				}, 0.5f);

				yield return Step("corpserag " + id + ": corpse present, ragdoll or clean fallback", () =>
				{
					// Takes the corpse nearest the death point; it must be within 3 m, or no
					// corpse counts as present.
					fc = UnityEngine.Object.FindObjectsByType<FefCorpse>(FindObjectsSortMode.None)
						.OrderBy(c => (c.transform.position - deathAt).sqrMagnitude).FirstOrDefault();
					E(fc != null && (fc.transform.position - deathAt).magnitude < 3f, "no corpse at the death spot");
					isRag = fc.RagState != null;
					// The ragdoll builder's last record supplies the reason logged for a fallback.
					var last = FefCorpseRagdoll.Last;
					if (isRag)
					{
						ragdolls++;
						Log("  RAGDOLL " + id + ": " + fc.RagState.Describe());
						E(fc.RagState.Bodies.Count >= 4, "bodies " + fc.RagState.Bodies.Count);
						// Joints must number at least bodies minus 2; for example 6 bodies need 4
						// joints.
						E(fc.RagState.Joints.Count >= fc.RagState.Bodies.Count - 2, "joints " + fc.RagState.Joints.Count);
						// Baselines for later steps: the first bone distances and how far the
						// farthest body starts from the death point.
						d0 = BoneDist(fc);
						startAway = fc.RagState.Bodies.Max(rb => (rb.position - deathAt).magnitude);
					}
					else
					{
						fallbacks++;
						Log("  FALLBACK " + id + ": " + (last != null && last.Reason.Length > 0 ? last.Reason : "no reason recorded") +
							" | clip " + (fc.Clip != null ? fc.Clip.name : "none"));
						E(last != null && last.Reason.Length > 0, "fell back without a logged reason");
						// A fallback corpse must carry no rigid bodies and at least one renderer
						// that is not a particle renderer.
						E(fc.GetComponentsInChildren<Rigidbody>(true).Length == 0, "rigid bodies on a corpse that fell back");
						E(fc.GetComponentsInChildren<Renderer>(true).Any(r => !(r is ParticleSystemRenderer)), "the fallback corpse has no renderer");
					}
				}, 0.1f);

				if (isRag)
				{
					// Also ends if the corpse is destroyed early, which the step then reports as
					// gone.
					yield return new WaitUntil(() => fc == null || fc.Played >= 1.5f);
					yield return Step("corpserag " + id + ": at 1.5 s it lies down (trunk axis within 35 deg of the ground plane, no body above 0.6 of the shoulder height)", () =>
					{
						E(fc != null, "the corpse is gone");
						var s = fc.RagState;
						var ax = s.TrunkTo.position - s.TrunkFrom.position;
						// The angle between the trunk axis and the ground plane: axis (1, 0.5, 0)
						// has normalized y about 0.447, giving about 27 deg, which passes; a
						// vertical trunk gives 90.
						float tilt = Mathf.Abs(Mathf.Asin(Mathf.Clamp(ax.normalized.y, -1f, 1f)) * Mathf.Rad2Deg);
						float high = 0f; string hw = "";
						foreach (var rb in s.Bodies)
						{
							// Where no ground height is found, the death point's height stands in.
							float g; float h = ZoneSystem.instance.GetGroundHeight(rb.position, out g) ? g : deathAt.y;
							// The highest body starts at 0, so bodies under the ground are never
							// reported as highest and the name stays empty if all are below.
							if (rb.position.y - h > high) { high = rb.position.y - h; hw = rb.name; }
						}
						Log("  " + id + " played " + fc.Played.ToString("0.00") + " s: trunk axis " + tilt.ToString("0") +
							" deg off the ground plane, highest body " + hw + " " + high.ToString("0.00") + " m (shoulder " + s.ShoulderH.ToString("0.00") + " m)");
						E(tilt <= 35f, "trunk axis " + tilt.ToString("0") + " deg off the ground plane at 1.5 s");
						// With a shoulder height of 0.9 m the limit is 0.54 m.
						E(high <= 0.6f * s.ShoulderH, "body " + hw + " " + high.ToString("0.00") + " m above ground at 1.5 s (limit " + (0.6f * s.ShoulderH).ToString("0.00") + ")");
					});

					yield return new WaitUntil(() => fc == null || fc.Played >= 3f);
					yield return Step("corpserag " + id + ": settling after 3 s (no body over 1 m/s; the freeze waits for the lying pose), above ground, near the spot, no NaN", () =>
					{
						E(fc != null, "the corpse is gone");
						// The lowest height starts at 99, so if no ground is found under any body
						// the under-ground check passes.
						string slow = ""; float v = 0f; float low = 99f; float far = 0f;
						foreach (var rb in fc.RagState.Bodies)
						{
							E(!Nan(rb.position) && !Nan(rb.linearVelocity) && !Nan(rb.transform.localScale), "NaN on " + rb.name);
							if (rb.linearVelocity.magnitude > v) { v = rb.linearVelocity.magnitude; slow = rb.name; }
							float g;
							if (ZoneSystem.instance.GetGroundHeight(rb.position, out g)) low = Mathf.Min(low, rb.position.y - g);
							far = Mathf.Max(far, (rb.position - deathAt).magnitude);
						}
						Log("  " + id + " played " + fc.Played.ToString("0.0") + " s: max speed " + v.ToString("0.000") + " m/s (" + slow +
							"), lowest body " + low.ToString("0.00") + " m above ground, farthest " + far.ToString("0.00") + " m from the death point");
						// The full diagnostic is logged from 0.2 m/s, well below the 1 m/s failure
						// limit.
						if (v >= 0.2f) Log(FefCorpseRagdoll.Diag(fc.RagState));
						E(v < 1f, "flung or still falling at " + v.ToString("0.00") + " m/s (" + slow + ")");
						E(low > -0.3f, "a body " + (-low).ToString("0.00") + " m under the ground");
						if (fc.RagState.TailTip != null)
						{
							float g; float h = ZoneSystem.instance.GetGroundHeight(fc.RagState.TailTip.position, out g) ? g : deathAt.y;
							float hTail = fc.RagState.TailTip.position.y - h;
							Log("  tail tip " + hTail.ToString("0.00") + " m above ground (limit " + (0.5f * fc.RagState.ShoulderH).ToString("0.00") + ")");
							// With a shoulder height of 0.9 m the tail tip must be under 0.45 m.
							E(hTail < 0.5f * fc.RagState.ShoulderH, "tail tip " + hTail.ToString("0.00") + " m above ground at 3 s");
						}
						// With a start distance of 1.2 m every body must stay under 4.2 m from the
						// death point.
						E(far < startAway + 3f, "a body " + far.ToString("0.0") + " m from the death point (start " + startAway.ToString("0.0") + ")");
					});

					yield return Step("corpserag " + id + ": no stretch (bone-to-parent distance within 5 %)", () =>
					{
						E(fc != null, "the corpse is gone");
						var d1 = BoneDist(fc);
						float worst = 0f; int wb = -1;
						for (int i = 0; i < d1.Length; i++)
						{
							// Baselines of 1 cm or less, including the 0 entries, are skipped to
							// avoid dividing by tiny lengths.
							if (d0[i] <= 0.01f) continue;
							// Relative change: a bone 0.100 m from its parent that ends at 0.104 m
							// gives 0.04, that is 4 %.
							float r = Mathf.Abs(d1[i] - d0[i]) / d0[i];
							if (r > worst) { worst = r; wb = i; }
						}
					// The other half of the stretch test: log the worst pairs, not just the worst
					var smrS = fc.GetComponentsInChildren<SkinnedMeshRenderer>(true)
						.OrderByDescending(s => s.bones.Length).First();
					// The three bones with the largest relative change, with their parent names,
					// lengths in cm, change in % and mm, and whether the bone carries a rigid
					// body.
					var top = Enumerable.Range(0, d1.Length).Where(i => d0[i] > 0.01f)
						.OrderByDescending(i => Mathf.Abs(d1[i] - d0[i]) / d0[i]).Take(3)
						.Select(i => smrS.bones[i].parent.name + " -> " + smrS.bones[i].name + " " + (d0[i] * 100f).ToString("0.0") +
							" -> " + (d1[i] * 100f).ToString("0.0") + " cm (" + (Mathf.Abs(d1[i] - d0[i]) / d0[i] * 100f).ToString("0.0") +
							" %, " + (Mathf.Abs(d1[i] - d0[i]) * 1000f).ToString("0.0") + " mm, " +
							(smrS.bones[i].GetComponent<Rigidbody>() != null ? "body" : "follower") + ")");
					Log("  " + id + " stretch pairs: " + string.Join("; ", top));
						Log("  " + id + " worst bone-to-parent change " + (worst * 100f).ToString("0.0") + " % (bone " + wb + ")");
					// The largest absolute change over the same bones, in mm.
					float worstAbs = 0f;
					for (int i = 0; i < d1.Length; i++)
					{
						if (d0[i] <= 0.01f) continue;
						worstAbs = Mathf.Max(worstAbs, Mathf.Abs(d1[i] - d0[i]) * 1000f);
					}
						Log("  " + id + " largest absolute bone-to-parent change " + worstAbs.ToString("0.0") +
							" mm (joint projection distance " + 5f.ToString("0.0") + " mm)");
						// Passes if the relative change is under 5 % or the absolute change is at
						// most 8 mm: a 5 cm bone growing 6 mm is 12 % but passes.
						E(worst < 0.05f || worstAbs <= 8f, "stretch " + (worst * 100f).ToString("0.0") + " % and " + worstAbs.ToString("0.0") + " mm");
					});
					// Let the body finish settling before the freeze asserts
					yield return new WaitUntil(() => fc == null || fc.Played >= 7f || fc.RagState != null && fc.RagState.Frozen);
				yield return Step("corpserag " + id + ": frozen by 7 s with the trunk within 30 deg of the ground plane under it (lying rule or logged hard stop)", () =>
					{
						E(fc != null, "the corpse is gone");
						var s = fc.RagState;
						// The tilt, centre height, speed and hard-stop flag logged here are the
						// values recorded on the ragdoll state at its freeze.
						Log("  " + id + " freeze at " + s.FreezeAt.ToString("0.0") + " s: tilt " + s.FreezeTilt.ToString("0") +
							" deg, trunk centre " + s.FreezeCenterH.ToString("0.00") + " m (standing " + s.ShoulderH.ToString("0.00") + " m), fastest " +
							s.FreezeSpeed.ToString("0.00") + " m/s, hard stop " + s.HardStop.ToString());
						E(s.Frozen, "not frozen by " + fc.Played.ToString("0.0") + " s");
						// A hard stop is only logged; the tilt and head checks below still apply
						// to it.
						if (s.HardStop) Log("  " + id + " froze by the hard stop, not lying (logged, not a failure: a leg or the head still up at 6.5 s)");
						E(s.FreezeTilt <= 30f, "trunk " + s.FreezeTilt.ToString("0") + " deg off the ground plane at the freeze");
						// A corpse frozen standing up, with the head high above
						// the ground, fails here.
						if (s.Head != null)
						{
							float g; float h = ZoneSystem.instance.GetGroundHeight(s.Head.position, out g) ? g : deathAt.y;
							float hHead = s.Head.position.y - h;
							Log("  " + id + " head centre " + (hHead * 100f).ToString("0") + " cm above ground at the freeze (standing " +
								(s.HeadH * 100f).ToString("0") + " cm, limit 35 % = " + (0.35f * s.HeadH * 100f).ToString("0") + " cm)");
							// With a standing head height of 0.8 m the head centre must be under
							// 0.28 m above ground.
							E(hHead < 0.35f * s.HeadH, "head " + (hHead * 100f).ToString("0") + " cm above ground at the freeze, standing " +
								(s.HeadH * 100f).ToString("0") + " cm (limit 35 %)");
						}
						else Log("  " + id + " no neck chain found: head-height assert skipped");
					});
				}

				// Waits out the rest of the corpse time plus 2.5 s, at least 0.5 s: a 20 s corpse
				// at 7 s played gives 15.5 s; with no corpse left it waits 1 s.
				yield return new WaitForSeconds(fc != null ? Mathf.Max(0.5f, fc.Ttl - fc.Played + 2.5f) : 1f);
				yield return Step("corpserag " + id + ": the corpse goes and the loot drops, lying above the ground", () =>
				{
					E(fc == null, "the corpse is still there after its corpse time");
					int drops1 = Drops(deathAt);
					Log("  " + id + " drops on the ground: " + (drops1 - drops0));
					// Only drops within 6 m of the death point count, compared with the count
					// before the kill.
					E(drops1 > drops0, "no drops spawned");
					foreach (var d in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
					{
						if (d == null || (d.transform.position - deathAt).magnitude >= 6f) continue;
						float g;
						// Drops where no ground height is found are not height-checked.
						if (!ZoneSystem.instance.GetGroundHeight(d.transform.position, out g)) continue;
						E(d.transform.position.y > g - 0.3f, "a drop " + (g - d.transform.position.y).ToString("0.00") + " m under the ground");
					}
					// Removes the spawned creature object and the loot near the death point, so
					// the next creature starts without it.
					FairyRace.FefSelfTest186.Remove(go);
					go = null;
					ClearLoot(deathAt, 8f);
				});
			}

			// Set by the switch-off kill step and read by the check after it.
			Vector3 pos2 = Vector3.zero;
			// The step name is built when this line runs, after the loop, so it shows the final
			// counts.
			yield return Step("corpserag: counts " + ragdolls + " ragdoll(s), " + fallbacks + " clean fallback(s)", () =>
			{
				Log("  corpserag counts: ragdolls " + ragdolls + ", clean fallbacks " + fallbacks +
					", skipped (not a real model here) " + skipped + ", of " + Ids.Length);
				// Fails if every creature was skipped or filtered out.
				E(ragdolls + fallbacks > 0, "no creature was run");
			});

			yield return Step("corpserag: switch off, kill a second Hell Hound", () =>
			{
				FefCorpseRagdoll.On = false;
				// Falls back to a bestiary lookup when the loop did not run the Hell Hound; First
				// throws if the bestiary has none.
				pfHound = pfHound ?? ZNetScene.instance.GetPrefab(
					FefBestiaryData.All.First(d => d.Id == "HellHound").PrefabName);
				pos2 = FairyRace.FefSelfTest186.ClearSpot(player, 7f, Log) + Vector3.up * 0.2f;
				var go2 = UnityEngine.Object.Instantiate(pfHound, pos2, Quaternion.identity);
				FairyRace.FefSelfTest186.Inert(go2);
				go2.GetComponent<Character>().SetHealth(0f);
			}, 0.5f);

			yield return Step("corpserag: switch off keeps the Death clip", () =>
			{
				// Takes the corpse nearest the second kill, with no distance limit, unlike the 3 m
				// check in the loop.
				var fc2 = UnityEngine.Object.FindObjectsByType<FefCorpse>(FindObjectsSortMode.None)
					.OrderBy(c => (c.transform.position - pos2).sqrMagnitude).FirstOrDefault();
				E(fc2 != null, "no corpse with the switch off");
				E(fc2.RagState == null && fc2.GetComponentsInChildren<Rigidbody>(true).Length == 0,
					"ragdoll bodies with the switch off");
			});

			yield return Step("corpserag: restore", () =>
			{
				// Restores the switch and god mode as found and turns the corpse switch back on.
				FefCorpseRagdoll.On = on0;
				FefNoCorpse.On = true;
				player.SetGodMode(god0);
			});
		}
	}
}
