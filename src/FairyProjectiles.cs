using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace;

public class FairyHandFlame : MonoBehaviour
{
	static readonly int ZdoKey = "fef_handflame_until".GetStableHashCode();
	Player _player;
	GameObject _flame;
	Light _light;
	float _phase, _nextCheck;
	void Awake() { _player = GetComponent<Player>(); }

	// ZNet time: a duration stored as an ABSOLUTE time stays valid for the other players, and /time changes still count.
	static double Now() { return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time; }

	static ZDO Zdo(Player p)
	{
		return p != null && p.m_nview != null && p.m_nview.IsValid() ? p.m_nview.GetZDO() : null;
	}

	public static bool IsHeld(Player p)
	{
		var z = Zdo(p);
		// The ZDO stores an absolute expiry time. A value of 0, as set by Extinguish, is always in
		// the past, so the flame counts as not held.
		return z != null && z.GetFloat(ZdoKey, 0f) > (float)Now();
	}

	public static void Conjure(Player p, float seconds)
	{
		var z = Zdo(p);
		// Only the owner of the player's network object writes the ZDO. Other clients read the
		// synced value in IsHeld.
		if (z == null || !p.m_nview.IsOwner()) return;
		// For example, with Now() at 1000 s and seconds = 30, the stored value is 1030. Every
		// client sees the flame until its own synced clock passes 1030.
		z.Set(ZdoKey, (float)(Now() + seconds));
	}

	public static void Extinguish(Player p)
	{
		var z = Zdo(p);
		if (z == null || !p.m_nview.IsOwner()) return;
		z.Set(ZdoKey, 0f);
	}

	/// <summary>Where the fiery orb is: the dominant hand when there is a model, otherwise in front of the chest.</summary>
	public static Vector3 HandPosition(Player p)
	{
		// Hand bone directly, instead of looking up by name each time - VisEquipment keeps it from construction.
		var hand = (p != null && p.m_visEquipment != null) ? p.m_visEquipment.m_rightHand : null;
		if (hand != null) return hand.position;
		if (p == null) return Vector3.zero;
		return p.transform.position + Vector3.up * 1.2f + p.transform.forward * 0.4f;
	}

	void Update()
	{
		if (_player == null) return;

		// The ZDO and the shape state are checked four times a second rather than every frame.
		// Position and flicker still update each frame.
		if (Time.time >= _nextCheck)
		{
			_nextCheck = Time.time + 0.25f;
			bool want = IsHeld(_player) && !_player.IsDead();
			var ws = _player.GetComponent<WildShapeVisual>();
			// In wild shape the flame is not shown, even while the ZDO says it is held.
			if (ws != null && ws.Active) want = false;   // the orb follows the animal's mouth
			if (want && _flame == null) Build();
			else if (!want && _flame != null) { Destroy(_flame); _flame = null; _light = null; }
		}
		if (_flame == null) return;

		// The flame is a root object, not a child of the hand, so it is moved to the hand each
		// frame.
		_flame.transform.position = HandPosition(_player) + Vector3.up * 0.12f;
		_phase += Time.deltaTime * 9f;
		// Intensity flickers between 1.7 and 2.5, because Perlin noise returns about 0..1.
		if (_light != null) _light.intensity = 1.7f + Mathf.PerlinNoise(_phase, 0.3f) * 0.8f;
	}

	void Build()
	{
		_flame = new GameObject("FairyHandFlame");
		// The light is parented too, so when the player moves it does not stay behind.
		_light = _flame.AddComponent<Light>();
		_light.type = LightType.Point;
		_light.color = new Color(1f, 0.62f, 0.25f);
		_light.range = 11f;
		_light.intensity = 2f;
		_light.shadows = LightShadows.None;

		var orb = GameObject.CreatePrimitive(PrimitiveType.Sphere);
		orb.name = "FairyHandFlameOrb";
		orb.transform.SetParent(_flame.transform, false);
		orb.transform.localScale = Vector3.one * 0.14f;
		var col = orb.GetComponent<Collider>();
		// The collider is removed so the orb cannot block or be hit by physics.
		if (col != null) Destroy(col);
		var r = orb.GetComponent<MeshRenderer>();
		if (r != null)
		{
			r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
			// A property block sets the colours without creating a new material instance per orb.
			var mpb = new MaterialPropertyBlock();
			r.GetPropertyBlock(mpb);
			mpb.SetColor("_Color", new Color(1f, 0.55f, 0.15f));
			mpb.SetColor("_EmissionColor", new Color(1f, 0.5f, 0.1f) * 3f);
			r.SetPropertyBlock(mpb);
		}
	}

	/// <summary>
	/// The flame is not parented to the player, so it has to be destroyed explicitly along with
	/// this component.
	/// </summary>
	void OnDestroy() { if (_flame != null) Destroy(_flame); }
}

[HarmonyPatch(typeof(Player), nameof(Player.Awake))]
public static class Player_Awake_HandFlame
{
	/// <summary>
	/// The check avoids adding a second component if Awake runs again on an object that already has
	/// one.
	/// </summary>
	static void Postfix(Player __instance) { if (__instance.GetComponent<FairyHandFlame>() == null) __instance.gameObject.AddComponent<FairyHandFlame>(); }
}
