/*
 * Drives the flying-steed self-test as ordered steps that share the locals steed, god0, start,
 * take0 and land0. With god mode on, it summons the steed, fixes the mount roll, and mounts. It
 * then steers the flight through the static TestAscend, TestMove and TestDescend fields on
 * FefFlyingSteed, each step setting what the next step checks after its wait. Takeoffs and
 * landings are judged against counter snapshots taken just before the flight. Photos go to a
 * mounts folder, and the last step clears the test fields, dismounts, dismisses the steed and
 * restores god mode.
 */
using System.Linq;

namespace FairyRace
{
    // The gryphon steed: it exists and has a seat and wings of its own, it is summoned
    // and mounted and rides (the rider doesn't fall off in its bouncing AI), it takes off
    // and climbs, it flies ahead holding its height, and it lands on its feet. Photographed
    // the whole way up. A single-zone arena it is not, so this one is by eye as well as by
    // numbers.
	public static class FefSelfTest232
	{
		/// <summary>
		/// Turns a failed check into an exception that carries the message, which fails the current
		/// step.
		/// </summary>
		private static void E(bool ok, string what) { if (!ok) throw new System.Exception(what); }
		/// <summary>
		/// The photo folder is fef-photos/mounts under the BepInEx root; Steps creates it before
		/// any shot is taken.
		/// </summary>
		private static string Dir => System.IO.Path.Combine(System.IO.Path.Combine(BepInEx.Paths.BepInExRootPath, "fef-photos"), "mounts");

		// Metres above the solid ground below the steed.
		private static float Above(Character c)
		{
			float ground = c.transform.position.y;
			// If no solid ground is found, ground stays at the character's own y and the result is
			// 0.
			if (ZoneSystem.instance.GetSolidHeight(c.transform.position, out float h, 1000)) ground = h;
			return c.transform.position.y - ground;
		}

		private static void Shot(string file, Character c, UnityEngine.Vector3 from)
		{
			var look = c.GetCenterPoint();
			// The camera sits at the centre point plus the offset and looks back at the centre
			// point.
			FefSelfTest180.Shot(file, look + from, look, 45f, 900, Dir);
		}

		public static System.Collections.IEnumerator Run(Player player, FefSelfTest120.StepFn Step, System.Action<string> Log)
		{
			foreach (object step in Steps(player, Step, Log)) yield return step;
		}

		private static System.Collections.Generic.IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, System.Action<string> Log)
		{
			System.IO.Directory.CreateDirectory(Dir);

			Character steed = null;
			// The starting god-mode state, put back in the last step.
			var god0 = player.InGodMode();
			var start = UnityEngine.Vector3.zero;
			int take0 = 0, land0 = 0;

			yield return Step("v232 the gryphon steed prefab", delegate
			{
				var prefab = ZNetScene.instance.GetPrefab(FefFlyingSteed.PrefabName);
				E(prefab != null, "no " + FefFlyingSteed.PrefabName);
				var tame = prefab.GetComponent<Tameable>();
				// The prefab needs a Tameable whose saddle has an attach point, or mounting cannot
				// work.
				E(tame != null && tame.m_saddle != null && tame.m_saddle.m_attachPoint != null, "the steed has no Tameable or saddle");
				Log("  saddle at " + tame.m_saddle.transform.localPosition + ", parts " + prefab.GetComponentsInChildren<FefCreaturePart>(true).Length);
			}, 0.2f);

			yield return Step("v232 Find Greater Steed summons it", delegate
			{
				player.SetGodMode(true);
				// ours only: a gryphon already out would otherwise be this one
				FairySteed.DismissMine(player);
				E(FairySteed.Summon(player, FefFlyingSteed.PrefabName, "Gryphon", 1e9f), "the summon failed");
			}, 2.5f);

			yield return Step("v232 ... tame and saddled", delegate
			{
				// Takes the first of the player's steeds that counts as a flyer.
				steed = FairySteed.MySteeds(player).FirstOrDefault(c => FefFlyingSteed.IsFlyer(c));
				E(steed != null, "no gryphon steed");
				var tame = steed.GetComponent<Tameable>();
				E(steed.IsTamed() && tame.m_saddle != null && tame.m_saddle.gameObject.activeInHierarchy, "not tame, or no saddle on");

				// the seat is fixed to the body itself, not to a bone, and sits at a
				// sensible height above its feet
				var at = tame.m_saddle.m_attachPoint;
				// The seat height is measured from the steed's feet. For example, an attach point
				// at y 101.2 on a steed at y 100 gives 1.2 m, which is inside the allowed 0.3 to 3
				// m.
				float seat = at.position.y - steed.transform.position.y;
				Log("  seat " + seat.ToString("0.00") + " m above its feet, on " + (at.parent != null ? at.parent.name + " (bone " + (at.parent.position.y - steed.transform.position.y).ToString("0.00") + " m up)" : "-") + "; body " + steed.GetHeight().ToString("0.00") + " m tall");
				E(at.parent == steed.transform, "the seat isn't fixed to the body (on a bone the rider rides every bounce)");
				E(seat > 0.3f && seat < 3f, "the seat floats or sinks: " + seat.ToString("0.00") + " m");

				// and the wings are pieces of their own, folded while the steed walks
				var parts = FefCreatureParts.On(steed.gameObject).Select(x => x.name).ToList();
				E(parts.Contains("fef_cpart_wingL") && parts.Contains("fef_cpart_wingR"), "the wings aren't pieces of their own: " + string.Join(",", parts.ToArray()));
				// LastSpread is logged in degrees; under 1 means the wings are folded while the
				// steed is on the ground.
				E(FefSteedWings.LastSpread < 1f, "the wings are spread on the ground");

				Shot("steed_ground.jpg", steed, steed.transform.forward * 4f + steed.transform.right * 3f + UnityEngine.Vector3.up * 1.5f);
			}, 0.3f);

			yield return Step("v232 mount it", delegate
			{
				// a fixed roll of 20 for the mount
				FefMounted.TestRoll = 20;

				var tame = steed.GetComponent<Tameable>();
				var saddle = tame.m_saddle;
				// The player is placed 1.5 m beside the saddle before Interact; the log records
				// the state of the saddle, the network view and the ownership for reading if
				// mounting fails.
				player.transform.position = saddle.transform.position + steed.transform.right * 1.5f;
				saddle.Interact(player, false, false);
				Log("  saddle: active " + saddle.gameObject.activeInHierarchy + ", attach " + (saddle.m_attachPoint != null) + ", dist " + (saddle.m_attachPoint != null ? UnityEngine.Vector3.Distance(player.transform.position, saddle.m_attachPoint.position).ToString("0.0") : "-") + ", nview " + saddle.GetComponentInParent<ZNetView>()?.IsValid() + ", owner " + steed.m_nview.IsOwner() + ", user " + saddle.GetUser() + ", tamed " + steed.IsTamed() + ", me " + player.GetZDOID().UserID);
			}, 3f);

			yield return Step("v232 ... in the saddle", delegate
			{
				var saddle = steed.GetComponent<Tameable>().m_saddle;
				Log("  after: user " + saddle.GetUser() + ", doodad " + (player.GetDoodadController() != null) + ", attached " + player.IsAttached());
				Log("  riding " + player.IsRiding() + ", mount " + (FefFlyingSteed.RiddenBy(player)?.m_name ?? "none"));
				// Riding is not enough on its own: the ridden mount must be this steed.
				E(player.IsRiding() && FefFlyingSteed.RiddenBy(player) == steed, "not riding the gryphon");

				// Counter snapshots, so that later checks count only this flight's takeoffs and
				// landings.
				take0 = FefFlyingSteed.Takeoffs;
				land0 = FefFlyingSteed.Landings;
				// Set here so that, by the next step, the steed should be climbing.
				FefFlyingSteed.TestAscend = true;
			}, 3f);

			yield return Step("v232 it takes off and climbs", delegate
			{
				float above = Above(steed);
				Log("  " + above.ToString("0.0") + " m up, flying " + FefFlyingSteed.Flying(steed) + ", takeoffs " + (FefFlyingSteed.Takeoffs - take0));
				// A takeoff must have been counted, the steed must be flying, and it must be more
				// than 6 m above the ground.
				E(FefFlyingSteed.Takeoffs > take0 && FefFlyingSteed.Flying(steed) && above > 6f, "it didn't take off (" + above.ToString("0.0") + " m)");

				Log("  wings spread " + FefSteedWings.LastSpread.ToString("0") + " degrees");
				E(FefSteedWings.LastSpread > 40f, "the wings didn't spread in flight");

				UnityEngine.Vector3 fwd = steed.transform.forward, rt = steed.transform.right;
				// Three shots from 6 m behind and 2.5 m up, offset sideways by (i - 1) * 4, that
				// is -4, 0 and +4 m.
				for (int i = 0; i < 3; i++)
					Shot("steed_wings_" + i + ".jpg", steed, (-fwd * 6f) + (rt * ((i - 1) * 4f)) + UnityEngine.Vector3.up * 2.5f);

				// Climbing stops and the start point is recorded; the steed is then pushed along
				// the player's forward direction until the next step.
				FefFlyingSteed.TestAscend = false;
				start = steed.transform.position;
				FefFlyingSteed.TestMove = player.transform.forward.normalized;

				Shot("steed_flying.jpg", steed, (-rt * 7f) + UnityEngine.Vector3.up * 1f);
			}, 2.5f);

			yield return Step("v232 it flies ahead and holds its height", delegate
			{
				var d = steed.transform.position - start;
				// Only horizontal travel counts. For example, d = (6, 1, 8) gives 10 m flat, which
				// passes the 8 m check, and the 1 m height change stays under 3.
				float flat = new UnityEngine.Vector2(d.x, d.z).magnitude;
				Log("  flew " + flat.ToString("0.0") + " m, height change " + d.y.ToString("0.0") + " m, " + Above(steed).ToString("0.0") + " m up; player " + UnityEngine.Vector3.Distance(player.transform.position, steed.transform.position).ToString("0.0") + " m from it");
				E(flat > 8f, "it didn't fly ahead");
				E(UnityEngine.Mathf.Abs(d.y) < 3f, "it didn't hold its height");
				// the rider stays on through a flight
				E(player.IsRiding(), "the rider fell off in flight");

				UnityEngine.Vector3 fwd = steed.transform.forward, rt = steed.transform.right;
				Shot("steed_flying_ahead.jpg", steed, rt * 7f - fwd * 3f + UnityEngine.Vector3.up * 2f);

				// Forward movement stops and the descent starts, for the landing check.
				FefFlyingSteed.TestMove = UnityEngine.Vector3.zero;
				FefFlyingSteed.TestDescend = true;
			}, 10f);

			yield return Step("v232 it lands", delegate
			{
				// If the steed is gone, the message includes FefFlyingSteed_Death_Patch.Last.
				E(steed != null, "the steed is gone: " + FefFlyingSteed_Death_Patch.Last);
				Log("  " + Above(steed).ToString("0.0") + " m up, flying " + FefFlyingSteed.Flying(steed) + ", landings " + (FefFlyingSteed.Landings - land0) + ", health " + steed.GetHealth().ToString("0") + "/" + steed.GetMaxHealth().ToString("0"));
				// Landed means not flying, at least one landing counted since the snapshot, and
				// less than 1.5 m above the ground.
				E(!FefFlyingSteed.Flying(steed) && FefFlyingSteed.Landings > land0 && Above(steed) < 1.5f, "it didn't land");
				// The landing may cost at most 1 point of health.
				E(steed.GetHealth() >= steed.GetMaxHealth() - 1f, "the landing hurt it");
			}, 0.2f);

			yield return Step("v232 dismount and dismiss", delegate
			{
				// All three test fields are cleared and TestRoll is reset to -1; StopDoodadControl
				// takes the rider out of the saddle before the steed is dismissed.
				FefFlyingSteed.TestDescend = false;
				FefFlyingSteed.TestMove = UnityEngine.Vector3.zero;
				FefFlyingSteed.TestAscend = false;
				player.StopDoodadControl();
				FefMounted.TestRoll = -1;
				E(FairySteed.DismissMine(player), "nothing to dismiss");
				player.SetGodMode(god0);
			}, 1f);
		}
	}
}
