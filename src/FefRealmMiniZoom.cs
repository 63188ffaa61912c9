using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
	/// <summary>The realms: how far the mini-map is zoomed inside a realm. The map zoom keys (and the
	/// gamepad's alt + mini-map zoom) step it while the mini-map is up, between 12 m and just past the
	/// realm's radius; walking into a different realm clamps the remembered value to that realm.</summary>
	public static class FefRealmMiniZoom
	{
		public const float Min = 12f;
		/// <summary>
		/// Metres is kept for the whole session, so leaving a realm and coming back keeps the last
		/// zoom.
		/// </summary>
		public static float Metres = 45f;
		private static string s_for;

		/// <summary>the mini-map's view radius for a realm of the given radius.</summary>
		public static float View(float radius) { return Mathf.Clamp(Metres, Min, radius * 1.05f); }

		public static void Tick()
		{
			Player p = Player.m_localPlayer; Minimap mm = Minimap.instance;
			if (p == null || mm == null) return;
			FefRealmBuild.Instance inst = FefRealm.InstanceAt(p.transform.position);
			if (inst == null) { s_for = null; return; }
			// The clamp happens only when the realm key changes, so an earlier zoom is adjusted to
			// the new realm's size once.
			if (s_for != inst.Key) { s_for = inst.Key; Metres = Mathf.Clamp(Metres, Min, inst.Radius * 1.05f); }
			// the keys zoom the mini-map only, and not while typing.
			if (mm.m_mode != Minimap.MapMode.Small || FefKeys.Typing) return;
			int d = 0;
			// Input is checked inside a try because a missing button name can throw; a throw just
			// means no zoom this frame.
			try { if (ZInput.GetButtonDown("MapZoomIn")) d--; if (ZInput.GetButtonDown("MapZoomOut")) d++;
				if (ZInput.GetButton("JoyAltKeys") && ZInput.GetButtonDown("JoyMiniMapZoomIn")) d--;
				if (ZInput.GetButton("JoyAltKeys") && ZInput.GetButtonDown("JoyMiniMapZoomOut")) d++; } catch { }
			if (d == 0) return;
			// Zooming in multiplies by 0.67 and zooming out by 1.5, so 45 m goes to about 30 m in
			// and to 67.5 m out; pressing in and out in the same frame cancels.
			Metres = Mathf.Clamp(Metres * (d < 0 ? 0.67f : 1.5f), Min, inst.Radius * 1.05f);
		}
	}

	/// <summary>a hit between the local player (or one of their hirelings) and a character that isn't a
	/// player starts turn-based combat. Patched on Character.Damage, which every kind of hit passes
	/// through.</summary>
	[HarmonyPatch(typeof(Character), nameof(Character.Damage))]
	public static class FefCombat_HitStart_Patch
	{
		private static void Postfix(Character __instance, HitData hit)
		{
			try
			{
				// A fight already running is never restarted, and nothing starts when combat is
				// switched off.
				if (!FefCombat.On || FefCombat.Active || hit == null || __instance == null) return;
				Player me = Player.m_localPlayer;
				// The lambda is only called after the null check on me below, since
				// me.GetPlayerID() would throw otherwise.
				bool Ours(Character d) => d == me || (d != null && d.GetComponent<FefHireling>() != null && d.GetComponent<FefHireling>().OwnerId == me.GetPlayerID());
				if (me == null) return;
				Character a = hit.GetAttacker();
				if (a == null) return;
				// The first argument is always the other side; a hit from player to player never
				// starts combat.
				if (Ours(a) && !(__instance is Player)) FefCombat.StartFromHit(__instance, a);
				else if (Ours(__instance) && !(a is Player)) FefCombat.StartFromHit(a, __instance);
			}
			catch { }
		}
	}
}
