using System;
using System.Collections.Generic;
using UnityEngine;
using Jotunn.Managers;

namespace FairyRace;

// spell bolt projectile - a cloned vanilla fireball, a 2d sprite, or a stone fallback.
public class FairySpellProjectile : MonoBehaviour
{
	public FairyAbility? Spell;

	private HitData.DamageTypes _damage;
	private float _hitRadius;
	private float _pushForce;
	private float _staggerMultiplier;
	private Character _attacker;
	private Action<Character> _onHitCharacter;
	private readonly System.Collections.Generic.HashSet<IDestructible> _hitTargets = new();
	private float _landAt = float.MaxValue;
	public Action<Vector3> OnLand;
	private bool _landed;
	private const string RealFireballPrefabName = "GoblinShaman_projectile_fireball";
	private Vector3 _lastPos;
	private bool _hasLastPos;
	private static readonly Dictionary<string, float> ProjectileSpriteAspect = new()
	{
		["firebolt"] = 1.3195876f,
		["rayoffrost"] = 1.9248121f,
		["poisonspray"] = 1.8962963f,
		["eldritchblast"] = 1.882353f,
		["thornwhip"] = 2.485437f,
	};
	private static readonly HashSet<string> RealFireballVisualSpells = new()
	{
		"firebolt", "rayoffrost", "poisonspray", "eldritchblast",
	};
	private void Land(Vector3 at)
	{
		// OnLand runs at most once; with no handler, _landed stays false, but the bolt is
		// destroyed right after anyway.
		if (_landed || OnLand == null) return;
		_landed = true;
		// Same swap-and-restore as the hit path, so landing effects see this bolt's spell.
		// Exceptions from the handler are logged, not rethrown, so the bolt is still destroyed.
		var saved = FairyCombat.CurrentSpell;
		if (Spell.HasValue) FairyCombat.CurrentSpell = Spell;
		try { OnLand(at); }
		catch (Exception e) { Jotunn.Logger.LogWarning("Spell bolt landing: " + e.Message); }
		finally { FairyCombat.CurrentSpell = saved; }
	}

	public static FairySpellProjectile Spawn(Vector3 position, Vector3 direction, float speed, float lifetime,
		float hitRadius, float visualScale, Color tint, HitData.DamageTypes damage, Character attacker,
		Action<Character> onHitCharacter = null, float pushForce = 0f,
		float staggerMultiplier = 1f, string spriteKey = null)
	{
		GameObject go;
		bool projDecorated = false;       // sprite visual applied? - gates the overlay, the anchor and the sparkles.
		bool realFireball = false;        // cloned a vanilla projectile with all its vfx baked in.

		// the vanilla fireball clone for the spells that use it.
		GameObject realProj = null;
		if (!string.IsNullOrEmpty(spriteKey) && RealFireballVisualSpells.Contains(spriteKey))
			realProj = PrefabManager.Instance.GetPrefab(RealFireballPrefabName);

		Material spriteMat = null;
		if (realProj == null && !string.IsNullOrEmpty(spriteKey) && FairyVfx.Bundle != null)
			spriteMat = FairyVfx.Bundle.LoadAsset<Material>("ProjectileSprite_" + spriteKey);

		if (realProj != null)
		{
			// Network, projectile and sync components are disabled rather than removed, so the
			// clone stays a purely local visual and this script alone moves it and deals damage.
			go = NoNetSpawn.Spawn(realProj, position, Quaternion.LookRotation(direction));
			go.SetActive(true);
			DisableIfPresent<Projectile>(go);
			DisableIfPresent<ZNetView>(go);
			DisableIfPresent<ZSyncTransform>(go);
			RecolorClonedVfx(go, tint);
			realFireball = true;
		}
		else if (spriteMat != null)
		{
			// 2d sprite planes - two crossed quads along the flight axis
			go = new GameObject("FairyRace_SpellProjectile");
			go.transform.SetPositionAndRotation(position, Quaternion.LookRotation(direction));
			// only the visual is stretched to the sprite's aspect; the hit sphere stays as given.
			float aspectLong = ProjectileSpriteAspect.TryGetValue(spriteKey, out float al) ? al : 1f;
			float halfH = Mathf.Max(0.1f, visualScale * 1.3f);
			// Guards against a zero direction, which cannot be normalised.
			Vector3 fwd = direction.sqrMagnitude > 0.000001f ? direction.normalized : Vector3.forward;
			Vector3 v = -fwd;
			// Up is swapped for forward when the flight is near vertical, since a cross product
			// with a nearly parallel axis would collapse to zero.
			Vector3 refAxis = Mathf.Abs(Vector3.Dot(fwd, Vector3.up)) > 0.99f ? Vector3.forward : Vector3.up;
			Vector3 u = Vector3.Cross(fwd, refAxis).normalized;
			for (int c = 0; c < 2; c++)
			{
				// The second quad is turned 90 degrees about the flight axis, so the sprite stays
				// visible from the side as well as from above.
				Vector3 spin = Quaternion.AngleAxis(c * 90f, fwd) * u; // crossed axes
				Vector3 normal = Vector3.Cross(v, spin).normalized;
				var plane = GameObject.CreatePrimitive(PrimitiveType.Quad);
				plane.name = "FairyRace_SpellProjectile_Sprite";
				var col = plane.GetComponent<Collider>();
				// The quad's own collider is removed so it does not add a second hit volume to the
				// bolt.
				if (col != null) DestroyImmediate(col);
				plane.transform.SetParent(go.transform, false);
				plane.transform.rotation = Quaternion.LookRotation(normal, spin);
				// local x = the long axis, aspect applied.
				plane.transform.localScale = new Vector3(halfH * aspectLong, halfH, 1f);
				var pr = plane.GetComponent<Renderer>();
				pr.material = spriteMat;
				pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
				pr.receiveShadows = false;
			}
			projDecorated = true;
		}
		else
		{
			// no sprite - vanilla stone.
			GameObject template = PrefabManager.Instance.GetPrefab("Stone");
			if (template != null)
			{
				go = NoNetSpawn.Spawn(template, position, Quaternion.LookRotation(direction));
				go.SetActive(true);
				go.transform.localScale *= visualScale;
				DisableIfPresent<ItemDrop>(go);
				DisableIfPresent<ZNetView>(go);
				DisableIfPresent<ZSyncTransform>(go);
			}
			else
			{
				Jotunn.Logger.LogWarning("FairySpellProjectile.Spawn: couldn't find vanilla \"Stone\" prefab - falling back to a tinted primitive sphere.");
				go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
				go.transform.position = position;
				go.transform.rotation = Quaternion.LookRotation(direction);
				go.transform.localScale = Vector3.one * visualScale;
				var r = go.GetComponent<Renderer>();
				if (r != null) r.material.color = tint;
			}
		}
		go.name = "FairyRace_SpellProjectile";

		Transform visualTransform;
		if (projDecorated)
			visualTransform = go.transform;
		else
		{
			var base_renderer = go.GetComponentInChildren<Renderer>();
			var anchorGo = new GameObject("FairyRace_SpellProjectile_VisualAnchor");
			anchorGo.transform.SetParent(go.transform, false);
			// Default anchor sits slightly above the pivot; the renderer's centre is used instead
			// only when it lies within 1 unit, so far-off bounds on a clone cannot drag the light
			// away.
			Vector3 centerWorld = go.transform.position + (go.transform.up * (0.15f * Mathf.Max(visualScale, 0.05f)));
			if (base_renderer != null)
			{
				Vector3 rendererCenter = base_renderer.bounds.center;
				if (Vector3.Distance(rendererCenter, go.transform.position) < 1f)
					centerWorld = rendererCenter;
			}
			anchorGo.transform.position = centerWorld;
			visualTransform = anchorGo.transform;
		}

		// colour light on every bolt - dimmer for the sprite and the cloned real fireball, whose own
		// visuals already carry the look.
		{
			var lightGo = new GameObject("FairyRace_SpellProjectile_Light");
			lightGo.transform.SetParent(visualTransform, false);
			var pl = lightGo.AddComponent<Light>();
			pl.type = LightType.Point;
			pl.color = tint;
			pl.range = 5f;
			pl.intensity = (projDecorated || realFireball) ? 3f : 6f;

			// sparkles only for the stone/primitive fallbacks.
			if (!projDecorated && !realFireball)
			{
				// the fallback bolt has no particles of its own.
				const int sparkleCount = 6;
				for (int i = 0; i < sparkleCount; i++)
				{
					var sparkGo = new GameObject("FairyRace_SpellProjectile_Sparkle");
					sparkGo.transform.SetParent(go.transform, false);
					var sparkle = sparkGo.AddComponent<SpellSparkle>();
					sparkle.Anchor = visualTransform;
					sparkle.Tint = tint;
					sparkle.OrbitRadius = Mathf.Max(0.25f, visualScale * 1.5f);
					sparkle.OrbitSpeed = UnityEngine.Random.Range(4f, 9f);
				}
			}
		}
		// A bolt with no collider gets a trigger sphere; every existing collider is then made a
		// trigger and any sphere resized to hitRadius.
		if (go.GetComponentInChildren<Collider>() == null)
		{
			var sc = go.AddComponent<SphereCollider>();
			sc.isTrigger = true;
			sc.radius = hitRadius;
		}
		// a fixed hit area. trigger, so no physical pushing - hits come from raycasts + overlap.
		foreach (var col in go.GetComponentsInChildren<Collider>(true))
		{
			col.isTrigger = true;
			if (col is SphereCollider sphere) sphere.radius = hitRadius;
		}

		Rigidbody rb = go.GetComponent<Rigidbody>();
		if (rb == null) rb = go.AddComponent<Rigidbody>();
		rb.useGravity = false;
		// Non-kinematic with no gravity, so the velocity set here carries the bolt in a straight
		// line with nothing else moving it.
		rb.isKinematic = false;
		rb.linearVelocity = direction.normalized * speed;

		var proj = go.AddComponent<FairySpellProjectile>();
		// capture the active spell so any landing vfx stamps its element.
		proj.Spell = FairyCombat.CurrentSpell;
		// the overlay only when neither the sprite nor the cloned fireball supplies the visual.
		if (proj.Spell.HasValue && !projDecorated && !realFireball)
			FefVisuals.DecorateProjectile(go, FefDamage.SpellType(proj.Spell.Value));
		proj._damage = damage;
		proj._hitRadius = hitRadius;
		proj._pushForce = pushForce;
		proj._staggerMultiplier = staggerMultiplier;
		proj._attacker = attacker;
		proj._onHitCharacter = onHitCharacter;
		// Starting the first segment at the eye point sweeps the gap between caster and spawn
		// point on the first frame, so a target standing right in front is not skipped.
		if (attacker != null)
		{
			proj._lastPos = attacker.GetEyePoint();
			proj._hasLastPos = true;
		}
		// Landing is armed about one and a half physics steps before Destroy fires, so FixedUpdate
		// still gets a chance to call Land at the timer. Example: lifetime 2 with a 0.02 step
		// gives a landing at 1.97 seconds.
		proj._landAt = Time.time + Mathf.Max(0f, lifetime - Time.fixedDeltaTime * 1.5f);

		Destroy(go, lifetime);

		return proj;
	}

	// puts the spell colour onto every emitter + renderer in the clone.
	private static void RecolorClonedVfx(GameObject root, Color tint)
	{
		foreach (var ps in root.GetComponentsInChildren<ParticleSystem>(true))
		{
			var main = ps.main;
			main.startColor = tint;
			var col = ps.colorOverLifetime;
			if (col.enabled)
			{
				var g = col.color;
				// Only gradient-mode colours are replaced; other modes keep their original colour
				// over lifetime.
				if (g.mode == ParticleSystemGradientMode.Gradient && g.gradient != null)
				{
					// keep only the alpha shape of the original gradient.
					var alphas = g.gradient.alphaKeys;
					// An empty alpha array falls back to fully opaque at both ends.
					if (alphas == null || alphas.Length == 0)
						alphas = new GradientAlphaKey[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
					var tintGradient = new Gradient();
					tintGradient.SetKeys(
						new GradientColorKey[] { new GradientColorKey(tint, 0f), new GradientColorKey(tint, 1f) },
						alphas);
					col.color = tintGradient;
				}
			}
		}
		foreach (var l in root.GetComponentsInChildren<Light>(true))
			l.color = tint;
		foreach (var tr in root.GetComponentsInChildren<TrailRenderer>(true))
		{
			tr.startColor = tint;
			// The trail fades to transparent in the same colour.
			tr.endColor = new Color(tint.r, tint.g, tint.b, 0f);
		}
		// renderers carry baked tints; override them through a property block.
		var mpb = new MaterialPropertyBlock();
		foreach (var r in root.GetComponentsInChildren<Renderer>(true))
		{
			r.GetPropertyBlock(mpb);
			mpb.SetColor("_Color", tint);
			mpb.SetColor("_TintColor", tint);
			mpb.SetColor("_BaseColor", tint);
			mpb.SetColor("_EmissionColor", tint);
			r.SetPropertyBlock(mpb);
		}
	}

	private static void DisableIfPresent<T>(GameObject go) where T : Behaviour
	{
		var c = go.GetComponent<T>();
		if (c != null) c.enabled = false;
	}

	private static int s_hitMask = -1;
	private static int s_wallMask = -1;
	private static readonly RaycastHit[] s_rayBuf = new RaycastHit[64];
	private static readonly RaycastHit[] s_sphereBuf = new RaycastHit[64];
	private static readonly Collider[] s_overlapBuf = new Collider[64];
	private readonly List<KeyValuePair<float, Collider>> _cands = new();
	private static readonly Comparison<KeyValuePair<float, Collider>> s_byDistance =
		(a, b) => a.Key.CompareTo(b.Key);

	private static int WallMask
	{
		get
		{
			if (s_wallMask == -1)
				s_wallMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
			return s_wallMask;
		}
	}

	// the bolts use a full hit list plus walls so they land on contact - anything with
	// IDestructible takes the spell's damage.
	// raycast segment (prev->now) + overlap sphere at the tip, so nothing tunnels between frames.
	private static int HitMask
	{
		get
		{
			if (s_hitMask == -1)
				s_hitMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece",
					"piece_nonsolid", "terrain", "character", "character_net", "character_ghost",
					"hitbox", "character_noenv", "vehicle");
			return s_hitMask;
		}
	}

	private bool IsOwnCollider(Collider col)
	{
		// own body only.
		if (_attacker == null) return false;
		var c = col.GetComponentInParent<Character>();
		return c != null && c == _attacker;
	}

	private void FixedUpdate()
	{
		Vector3 pos = transform.position;

		// Without a previous position the first segment has zero length, leaving only the overlap
		// check at the tip.
		Vector3 from = _hasLastPos ? _lastPos : pos;
		_lastPos = pos;
		_hasLastPos = true;
		Vector3 seg = pos - from;
		float segLen = seg.magnitude;
		// When the bolt has not moved, transform.forward gives a direction for the hit point and
		// hit direction.
		Vector3 dir = segLen > 0.001f ? seg / segLen : transform.forward;

		// walls: first solid non-destructible collider along the segment.
		float wallDist = float.MaxValue;
		if (segLen > 0.001f)
		{
			int n = Physics.RaycastNonAlloc(from, dir, s_rayBuf, segLen, WallMask, QueryTriggerInteraction.Ignore);
			RaycastHit[] arr = s_rayBuf;
			// A full buffer may mean hits were cut off, so the query is repeated with the
			// allocating call to get every collider.
			if (n >= s_rayBuf.Length)
			{
				arr = Physics.RaycastAll(from, dir, segLen, WallMask, QueryTriggerInteraction.Ignore);
				n = arr.Length;
			}
			for (int i = 0; i < n; i++)
			{
				var rh = arr[i];
				if (rh.collider == null || IsOwnCollider(rh.collider)) continue;
				// Anything destructible must not count as a wall, or the bolt would stop before it
				// and never deal damage.
				if (rh.collider.GetComponentInParent<IDestructible>() != null) continue; // destructibles are handled below
				if (rh.distance < wallDist) wallDist = rh.distance;
			}
		}

		var cands = _cands; cands.Clear();

		// targets: sphere cast (the actual hit volume) + overlap at the tip.
		if (segLen > 0.001f)
		{
			int n = Physics.SphereCastNonAlloc(from, _hitRadius, dir, s_sphereBuf, segLen, HitMask, QueryTriggerInteraction.Ignore);
			RaycastHit[] arr = s_sphereBuf;
			if (n >= s_sphereBuf.Length)
			{
				arr = Physics.SphereCastAll(from, _hitRadius, dir, segLen, HitMask, QueryTriggerInteraction.Ignore);
				n = arr.Length;
			}
			for (int i = 0; i < n; i++) cands.Add(new KeyValuePair<float, Collider>(arr[i].distance, arr[i].collider));
		}
		int oc = Physics.OverlapSphereNonAlloc(pos, _hitRadius, s_overlapBuf, HitMask, QueryTriggerInteraction.Ignore);
		Collider[] ov = s_overlapBuf;
		if (oc >= s_overlapBuf.Length)
		{
			ov = Physics.OverlapSphere(pos, _hitRadius, HitMask, QueryTriggerInteraction.Ignore);
			oc = ov.Length;
		}
		// Overlap hits get the full segment length as their distance, so they sort after any
		// sphere-cast hit along the path and still obey the wall cutoff.
		for (int i = 0; i < oc; i++) cands.Add(new KeyValuePair<float, Collider>(segLen, ov[i]));
		cands.Sort(s_byDistance);

		foreach (var cand in cands)
		{
			Collider col = cand.Value;
			if (col == null || IsOwnCollider(col)) continue;
			// Candidates are sorted by distance, so once one lies past the first wall (plus the
			// hit radius, since the sphere can reach round an edge) every later one does too, and
			// the bolt stops at the wall instead.
			if (cand.Key > wallDist + _hitRadius) break;
			IDestructible target = col.GetComponentInParent<IDestructible>();
			if (target == null) continue;
			// Player characters are skipped, so the bolt flies through them and can still hit
			// whatever lies behind.
			if (target is Character ch && ch.IsPlayer()) continue; // no friendly fire
			// The set is per bolt, so a target met again in a later frame is skipped; this matters
			// only while the bolt is alive, because it is destroyed on the first hit.
			if (!_hitTargets.Add(target)) continue; // already hit

			HitData hit = new HitData();
			hit.m_damage = _damage;
			hit.m_point = from + dir * Mathf.Min(cand.Key, segLen);
			hit.m_pushForce = _pushForce;
			hit.m_staggerMultiplier = _staggerMultiplier;
			var rb = GetComponent<Rigidbody>();
			hit.m_dir = (rb != null && rb.linearVelocity.sqrMagnitude > 0.01f) ? rb.linearVelocity.normalized : dir;
			if (_attacker != null && _attacker.m_nview != null && _attacker.m_nview.IsValid())
				hit.m_attacker = _attacker.m_nview.GetZDO().m_uid;

			// CurrentSpell is swapped for the call and restored in finally, so a throwing Damage
			// or callback does not leave the bolt's spell active for unrelated code.
			var saved = FairyCombat.CurrentSpell;
			if (Spell.HasValue) FairyCombat.CurrentSpell = Spell;
			try
			{
				// call the target directly.
				target.Damage(hit);
				if (target is Character targetChar)
					_onHitCharacter?.Invoke(targetChar);
			}
			finally { FairyCombat.CurrentSpell = saved; }

			Land(hit.m_point);
			Destroy(gameObject);
			return;
		}

		// wall only - land where the bolt actually stopped, pulled back off the surface.
		if (wallDist < float.MaxValue)
		{
			// Pulled back 0.3 from the surface so landing effects do not spawn inside the wall;
			// clamped at zero for walls closer than that.
			Land(from + dir * Mathf.Max(0f, wallDist - 0.3f));
			Destroy(gameObject);
			return;
		}

		// no hit - land at the timer.
		if (OnLand != null && Time.time >= _landAt)
		{
			Land(pos);
			Destroy(gameObject);
		}
	}

	// one sparkle: a tiny light that circles the bolt and pulses.
	private class SpellSparkle : MonoBehaviour
	{
		public Transform Anchor;
		public Color Tint;
		public float OrbitRadius;
		public float OrbitSpeed;
		private float _phase;
		private Light _light;

		private void Awake()
		{
			_phase = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
			_light = gameObject.AddComponent<Light>();
			_light.type = LightType.Point;
			_light.color = Tint;
			_light.range = 1.5f;
		}

		private void Update()
		{
			// The sparkle removes itself once its anchor is gone.
			if (Anchor == null) { Destroy(gameObject); return; }
			_phase += Time.deltaTime * OrbitSpeed;
			Vector3 orbit = new Vector3(Mathf.Cos(_phase), Mathf.Sin(_phase * 1.7f), Mathf.Sin(_phase)) * OrbitRadius;
			transform.position = Anchor.position + orbit;
			// Intensity swings between 1.5 and 4.
			_light.intensity = 1.5f + Mathf.Abs(Mathf.Sin(_phase * 4f)) * 2.5f;
		}
	}

	// flat quad that always faces the main camera - a 2d sprite.
	private class SpellSpriteBillboard : MonoBehaviour
	{
		private void LateUpdate()
		{
			Camera cam = Camera.main;
			if (cam == null) return;
			transform.rotation = Quaternion.LookRotation(transform.position - cam.transform.position, Vector3.up);
		}
	}
}
