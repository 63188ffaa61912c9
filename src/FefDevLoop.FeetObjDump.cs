/*
 * Development console tools for the game's creature and equipment content. `Commands` registers
 * console commands that reload bundles, list bundle state and run one command line through the
 * `Run` coroutine, which fills an output list that is printed only once `Run` finishes.
 * `DropPhotoCmd` places a frozen item beside the player, sits it on the floor or stage and takes a
 * side photo and a top photo sized to it. `FeetDump` writes posed body meshes as OBJ files and
 * reports leg joint bends, and `CreatureFlyCmd` drives or reads the flight of the last spawned
 * creature. The small `Au` helpers format numbers and collect the attached equipment instances.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
namespace FairyRace;

public static partial class FefDevLoop
{
	/// <summary>
	/// Never throws: a null object gives a unit box centred 1 m above the world origin, and any
	/// exception is logged and gives a unit box 1 m above the object.
	/// </summary>
	static Bounds Bounds(GameObject go)
	{
		if (go == null) return new Bounds(Vector3.up, Vector3.one);
		try { return BoundsInner(go); }
		catch (Exception e) { Debug.LogWarning("FEF dev Bounds(" + go.name + "): " + e.GetType().Name + " " + e.Message); return new Bounds(go.transform.position + Vector3.up, Vector3.one); }
	}
	/// <summary>
	/// Prefers the skeleton to the drawn meshes and falls back to the union of the enabled
	/// renderers' bounds.
	/// </summary>
	static Bounds BoundsInner(GameObject go)
	{
		bool started = false;
		Bounds b = new Bounds(go.transform.position + Vector3.up, Vector3.one);
		List<Vector3> pts = new List<Vector3>();
		// Only enabled skinned renderers add bone positions, and a bone shared by several
		// renderers is added once per renderer.
		foreach (SkinnedMeshRenderer s in go.GetComponentsInChildren<SkinnedMeshRenderer>())
			if (s.enabled && s.bones != null) foreach (Transform bone in s.bones) if (bone != null) pts.Add(bone.position);
		// With 8 or more bone positions the box is built from the bones. Pad is the larger of 0.3
		// m and 12% of the longest side, and Expand(pad*2) grows the size by pad on each side. For
		// example, a 2 m tall skeleton gives 0.24, so the pad is 0.3 and the height becomes 2.6.
		if (pts.Count >= 8)
		{
			Bounds k = new Bounds(pts[0], Vector3.zero);
			foreach (Vector3 v in pts) k.Encapsulate(v);
			float pad = Mathf.Max(0.3f, Mathf.Max(k.size.x, Mathf.Max(k.size.y, k.size.z)) * 0.12f);
			k.Expand(pad * 2f);
			return k;
		}
		foreach (Renderer r in go.GetComponentsInChildren<Renderer>())
		{
			// Particle renderers and disabled renderers are left out. With no renderer left, the
			// default unit box 1 m above the object is returned.
			if (r is ParticleSystemRenderer) continue;
			if (!r.enabled) continue;
			if (!started) { b = r.bounds; started = true; }
			else b.Encapsulate(r.bounds);
		}
		return b;
	}
	internal static void Commands()
	{
		// With no argument the bundle named fefcreatures is reloaded.
		FefAdmin.With(FefAdmin.Add("dev reload", "Development: load a bundle again (its dev copy in config/FifthEditionFantasy/dev/bundles first) and re-apply creatures, parts and looks.", true), FefArg.Text, "bundle", true)
			.Local = a => Print(string.Join("\n", ReloadBundle(a.Length != 0 ? a[0] : "fefcreatures")));
		// One line per bundle in the union of the known and the named bundles: load time and
		// moment, the first requester, the source or availability, the indexed size (1048576 bytes
		// per MB) with its compression, and any error.
		FefAdmin.Add("dev bundles", "Development: which bundles are loaded and where from.", false)
			.Local = a => Print(string.Join("\n", FefBundles.Known.Union(FefBundles.Names).Select(n =>
				n + ": " + (FefBundles.Loaded(n) ? "loaded in " + FefBundles.LoadMs(n).ToString("0") + " ms at " + FefBundles.LoadedAt(n).ToString("0") + " s" + (FefBundles.FirstFor(n) != null ? " for " + FefBundles.FirstFor(n) : "") + ", " : "not loaded, ")
				+ (FefBundles.Source(n) ?? (FefBundles.Available(n) ? "available" : "none"))
				+ (FefBundles.Index.Size.TryGetValue(n, out long sz) ? ", " + (sz / 1048576f).ToString("0.0") + " MB " + FefBundles.Index.Compression[n] : "")
				+ (FefBundles.Error(n) != null ? " (" + FefBundles.Error(n) + ")" : ""))));
		// The words are joined back into one line and run as a single command. Output is printed
		// when the coroutine ends, not when the command returns.
		FefAdmin.With(FefAdmin.Add("dev cmd", "Development: run fef-dev-cmd.txt lines (reload, wear, spawn, kill, equip, shoot, time, wait, scope), e.g. fef dev cmd spawn Hippogriff.", true),
			FefArg.Text, "line", true).Local = a =>
		{
			List<string> outp = new List<string>();
			FairyRacePlugin.Instance.StartCoroutine(Printed(new List<string> { string.Join(" ", a) }, outp));
		};
	}

	/// <summary>
	/// Waits for Run to finish so that all of its lines are printed together.
	/// </summary>
	static IEnumerator Printed(List<string> lines, List<string> outp)
	{
		yield return FairyRacePlugin.Instance.StartCoroutine(Run(lines, outp));
		Print(string.Join("\n", outp));
	}

	static void Print(string s)
	{
		// Always goes to the log with a [DEV] prefix, and also to the in-game console when one
		// exists.
		Jotunn.Logger.LogInfo("[DEV] " + s);
		if (Console.instance != null) Console.instance.Print(s);
	}

	static IEnumerator DropPhotoCmd(string[] a, List<string> res)
	{
		CultureInfo ci = CultureInfo.InvariantCulture;
		Player p = Player.m_localPlayer;
		// Words: a[1] is the item id, a[2] the photo file tag and the optional a[3] the sideways
		// distance.
		if (p == null || a.Length < 3) { res.Add("FAIL dropphoto <prefab-or-item-id> <tag> [dist=0.6] (no player or too few words)"); yield break; }
		ObjectDB odb = ObjectDB.instance;
		// Tries the id as given, then with the FEF_SRD_ prefix.
		GameObject prefab = odb != null ? (odb.GetItemPrefab(a[1]) ?? odb.GetItemPrefab("FEF_SRD_" + a[1])) : null;
		if (prefab == null) { res.Add("FAIL dropphoto: no ObjectDB item " + a[1] + " (nor FEF_SRD_" + a[1] + ")"); yield break; }
		// Without a fourth word the distance is ItemShotFill, the same value later used as the
		// settle wait in seconds.
		float dist = a.Length > 3 ? F(a[3], ItemShotFill) : ItemShotFill;
		Transform tr = p.transform;
		Vector3 fw = tr.forward; fw.y = 0f;
		// Flattened look direction; when the player looks straight up or down, world forward is
		// used instead.
		fw = fw.sqrMagnitude > 1e-6f ? fw.normalized : Vector3.forward;
		// Cross(up, forward) is the player's right in Unity's left-handed axes, so the item lands
		// to the right.
		Vector3 right = Vector3.Cross(Vector3.up, fw);
		// With the stage off the plate rests on the ground beside the player; with it on, on the stage surface.
		Vector3 feet = tr.position;
		float floor = feet.y;
		if (StageOn) floor = StagePos.y;
		else if (Physics.Raycast(feet + right * dist + Vector3.up * 2f, Vector3.down, out RaycastHit gh, 6f, -1, QueryTriggerInteraction.Ignore)) floor = gh.point.y;
		// Placed 2 cm above the floor, before the exact lift below.
		Vector3 at = new Vector3(feet.x + right.x * dist, floor + 0.02f, feet.z + right.z * dist);
		GameObject obj = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
		// Freezes the item so it stays where it is put: no auto pickup, particles stopped, cleared
		// and hidden, bodies kinematic without gravity, colliders off. A failure is reported, but
		// the photo still goes ahead.
		try
		{
			ItemDrop drop = obj.GetComponent<ItemDrop>();
			if (drop != null) drop.m_autoPickup = false;
			foreach (ParticleSystem pps in obj.GetComponentsInChildren<ParticleSystem>(true))
			{
				pps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
				Renderer pr = pps.GetComponent<Renderer>();
				if (pr != null) pr.forceRenderingOff = true;
			}
			foreach (Rigidbody rb in obj.GetComponentsInChildren<Rigidbody>(true)) { rb.useGravity = false; rb.isKinematic = true; }
			foreach (Collider cl in obj.GetComponentsInChildren<Collider>(true)) cl.enabled = false;
		}
		catch (Exception ex) { res.Add("dropphoto freeze: " + ex.Message); }
		// Waits ItemShotFill seconds before measuring the renderers.
		yield return new WaitForSeconds(ItemShotFill);
		Renderer[] rs = obj.GetComponentsInChildren<Renderer>().Where(r => r.enabled && !(r is ParticleSystemRenderer)).ToArray();
		if (rs.Length == 0) { UnityEngine.Object.Destroy(obj); res.Add("FAIL dropphoto: no renderer on " + prefab.name); yield break; }
		Bounds b = rs[0].bounds; foreach (Renderer rr in rs) b.Encapsulate(rr.bounds);
		// Lifts or lowers the item so its lowest drawn point sits on the floor. For example, floor
		// 10.0 and min.y 10.25 moves it down 0.25. The bounds get the same shift instead of being
		// measured again.
		obj.transform.position += Vector3.up * (floor - b.min.y);   // sit on the surface
		b.center += Vector3.up * (floor - b.min.y);
		yield return null;
		Vector3 c = b.center;
		// Photograph: a side view along the player's look direction toward the plate, and a top view, sized to the plate.
		Vector3 mid = new Vector3((feet.x + c.x) * 0.5f, floor, (feet.z + c.z) * 0.5f);
		// Camera distance from a 15° half-angle: distance = width / (2·tan15°·margin). With span
		// 2.1 the side distance is 2.1/(0.536·0.9) ≈ 4.35 m and the top distance 2.1/(0.536·0.8) ≈
		// 4.9 m. The top camera is kept at 3.5 m or more.
		float span = Mathf.Max(dist + 1f, dist + b.size.x + b.size.z);
		float tn = Mathf.Tan(15f * Mathf.Deg2Rad);
		float dSide = Mathf.Max(2.1f, span) / (2f * tn * 0.9f);
		Vector3 sideAt = mid + Vector3.up * 0.95f;
		float dTop = Mathf.Max(3.5f, span / (2f * tn * 0.8f));
		Vector3 topAt = new Vector3(mid.x, floor, mid.z);
		string fSide = a[2] + "_drop_side.jpg", fTop = a[2] + "_drop_top.jpg";
		// Shots are taken at the end of the frame, after the move above has been drawn.
		yield return new WaitForEndOfFrame();
		// Side camera: dSide ahead along the look direction, tilted slightly up, looking back at a
		// point 0.95 m above the floor. Top camera: nearly overhead, tipped slightly toward the
		// look direction.
		FefSelfTest180.Shot(fSide, sideAt + (fw + Vector3.up * 0.05f).normalized * dSide, sideAt, ItemShotFov, PhotoPx, PhotoDir);
		FefSelfTest180.Shot(fTop, topAt + (Vector3.up + fw * 0.05f).normalized * dTop, topAt, ItemShotFov, PhotoPx, PhotoDir);
		res.Add("photo " + Path.Combine(PhotoDir, fSide));
		res.Add("photo " + Path.Combine(PhotoDir, fTop));
		res.Add("ok dropphoto " + a[1] + " size " + b.size.x.ToString("0.###", ci) + "x" + b.size.y.ToString("0.###", ci) + "x" + b.size.z.ToString("0.###", ci)
			+ " m beside the player (player height 1.8 m)");
		// The item is removed after both shots. The no-renderer path removes it earlier.
		UnityEngine.Object.Destroy(obj);
	}

	/// <summary>Invariant-culture format of a float for the OBJ exporter below.</summary>
	static string Ff(float v) { return v.ToString("0.#####", CultureInfo.InvariantCulture); }

	/// <summary>Posed-mesh dump: every drawn SkinnedMeshRenderer with at least 5000 vertices, baked with
	/// its current pose into world space and written as tag_Name_posed.obj, plus a bend report for the
	/// hip, knee, ankle and toe joints of both legs.</summary>
	public static void FeetDump(Component p, string tag, List<string> res)
	{
		// BakeMesh gives the vertices where the renderer draws them, on disk as OBJ.
		if (p == null) { res.Add("FAIL feetdump: no player"); return; }
		// An empty or null tag becomes fd.
		tag = string.IsNullOrEmpty(tag) ? "fd" : tag;
		Directory.CreateDirectory(PhotoDir);
		int n = 0;
		foreach (SkinnedMeshRenderer smr in p.GetComponentsInChildren<SkinnedMeshRenderer>(true))
		{
			// Skips inactive or disabled renderers and meshes under 5000 vertices, so small
			// attachments are not dumped.
			if (smr == null || !smr.enabled || !smr.gameObject.activeInHierarchy || smr.sharedMesh == null || smr.sharedMesh.vertexCount < 5000) continue;
			Mesh m = smr.sharedMesh;
			string name = smr.name.Replace(' ', '_');
			Mesh pose = new Mesh();
			// The baked copy holds the current pose. Positions are moved to world space with
			// TransformPoint and normals with TransformDirection. UVs and triangles come from the
			// shared mesh, since baking keeps its vertex order.
			smr.BakeMesh(pose, true);
			Vector3[] v = pose.vertices;
			Vector3[] nrm = pose.normals;
			Vector2[] uv = m.uv;
			StringBuilder sb = new StringBuilder();
			sb.Append("# posed (BakeMesh, world) ").Append(name).Append(" mesh ").Append(m.name).Append('\n');
			for (int i = 0; i < v.Length; i++)
			{
				Vector3 w = smr.transform.TransformPoint(v[i]);
				sb.Append("v ").Append(Ff(w.x)).Append(' ').Append(Ff(w.y)).Append(' ').Append(Ff(w.z)).Append('\n');
			}
			for (int i = 0; i < nrm.Length; i++) { Vector3 w = smr.transform.TransformDirection(nrm[i]); sb.Append("vn ").Append(Ff(w.x)).Append(' ').Append(Ff(w.y)).Append(' ').Append(Ff(w.z)).Append('\n'); }
			for (int i = 0; i < uv.Length; i++) sb.Append("vt ").Append(Ff(uv[i].x)).Append(' ').Append(Ff(uv[i].y)).Append('\n');
			int tris = 0;
			for (int s = 0; s < m.subMeshCount; s++)
			{
				sb.Append("g sub").Append(s).Append('\n');
				int[] t = m.GetTriangles(s);
				// The triangle count counts every full triple; a trailing partial triple is
				// neither counted nor written.
				tris += t.Length / 3;
				for (int i = 0; i + 2 < t.Length; i += 3)
				{
					sb.Append("f");
					for (int j = 0; j < 3; j++)
					{
						// OBJ indices start at 1, and position, UV and normal share an index
						// because all three arrays are per vertex. Without UVs a face corner reads
						// i//i.
						int idx = t[i + j] + 1;
						sb.Append(' ').Append(idx).Append('/').Append(uv.Length != 0 ? idx.ToString(CultureInfo.InvariantCulture) : "").Append('/').Append(idx);
					}
					sb.Append('\n');
				}
			}
			string outp = Path.Combine(PhotoDir, tag + "_" + name + "_posed.obj");
			File.WriteAllText(outp, sb.ToString());
			// The baked mesh is created here, so it is destroyed once written.
			UnityEngine.Object.Destroy(pose);
			res.Add("feetdump " + name + " mesh " + m.name + " verts " + m.vertexCount + " tris " + tris + " submeshes " + m.subMeshCount + " -> " + outp);
			Transform[] bones = smr.bones;
			// Linear search by exact bone name; returns the first match, or -1 if there is none.
			int Find(string nm) { for (int i = 0; i < bones.Length; i++) if (bones[i] != null && bones[i].name == nm) return i; return -1; }
			Matrix4x4[] bind = m.bindposes;
			foreach (string side in new[] { "Left", "Right" })
				foreach (string[] pair in new[] {
					new[] { "Hips", side + "UpLeg" }, new[] { side + "UpLeg", side + "Leg" }, new[] { side + "Leg", side + "Foot" }, new[] { side + "Foot", side + "ToeBase" }
				})
				{
					int pa = Find(pair[0]), ch = Find(pair[1]);
					if (pa < 0 || ch < 0) { res.Add("feetdump bend " + pair[1] + ": bone missing"); continue; }
					// world-rotation difference of parent and child for the bind pose (left) and the current
					// pose (right): identical rotations are a straight limb, the delta is the flex/bend
					Quaternion bParent = bind[pa].inverse.rotation, bChild = bind[ch].inverse.rotation;
					Quaternion cParent = bones[pa].rotation, cChild = bones[ch].rotation;
					Quaternion deltaBind = Quaternion.Inverse(bParent) * bChild;
					Quaternion deltaCur = Quaternion.Inverse(cParent) * cChild;
					Quaternion bend = Quaternion.Inverse(deltaBind) * deltaCur;
					bend.ToAngleAxis(out float ang, out Vector3 ax);
					// ToAngleAxis gives 0 to 360, so 350 becomes -10.
					if (ang > 180f) ang -= 360f;                     // signed angle
					res.Add("feetdump bend " + pair[1] + " vs " + pair[0] + ": " + ang.ToString("0.0", CultureInfo.InvariantCulture) + " deg about child-local axis " + ax.ToString("0.00") + " euler " + bend.eulerAngles.ToString("0.0") + " q " + Ff(bend.x) + " " + Ff(bend.y) + " " + Ff(bend.z) + " " + Ff(bend.w) + " joint " + Ff(bones[ch].position.x) + " " + Ff(bones[ch].position.y) + " " + Ff(bones[ch].position.z));
				}
			n++;
		}
		// n counts the dumped meshes; none gives a FAIL line.
		if (n == 0) res.Add("FAIL feetdump: no drawn body mesh");
	}

	/// <summary>`fef cfly <creature> takeoff | land | status | phase` on the last spawned winged creature:
	/// takeoff lifts it off and sets the climb assist, land sets the descend assist, `status` just reads the state.
	/// `beat [player]` reads what drives the fairy wing beat (FefRaceModelBody): frequency, opening, speed
	/// fraction and cruise speed; `beat player` the local player, otherwise the last spawn (the player when
	/// nothing is spawned). `phase [deg|off]` sets RaceModel.WingPhaseDeg (`off` restores NaN).</summary>
	static string CreatureFlyCmd(string[] a)
	{
		GameObject go = LastSpawn;
		// Only beat works without a spawned creature.
		bool beat = a.Length > 2 && a[2] == "beat";
		// beat reads the current player too, so it allows the no-spawn case
		if (go == null && !beat) return "FAIL cfly: nothing spawned";
		if (a.Length > 2 && a[2] == "beat")
		{
			// && binds tighter than ||, so the player is used when a[3] is player or when nothing
			// is spawned.
			bool forPlayer = a.Length > 3 && a[3] == "player" || go == null;
			CultureInfo ci = CultureInfo.InvariantCulture;
			FefRaceModelBody fb;
			Character ch;
			float speed;
			if (forPlayer)
			{
				Player pl = Player.m_localPlayer;
				if (pl == null) return "FAIL cfly beat: no local player";
				fb = pl.GetComponentInChildren<FefRaceModelBody>(true);
				ch = pl;
				speed = pl.GetVelocity().magnitude;
			}
			else
			{
				fb = go.GetComponentInChildren<FefRaceModelBody>(true);
				ch = go.GetComponent<Character>();
				Rigidbody rb = go.GetComponent<Rigidbody>();
				// Speed comes from the rigidbody first, then the character, otherwise 0.
				speed = rb != null ? rb.velocity.magnitude : ch != null ? ch.GetVelocity().magnitude : 0f;
			}
			return "cfly " + a[1] + " beat" + (forPlayer ? " player" : "") + ": "
				+ (fb == null ? "no race body" : "hz " + fb.FwHzNow.ToString("0.00", ci) + " open " + fb.FwOpenNow.ToString("0.00", ci)
					+ " speedFrac " + fb.FwSpeedFracNow.ToString("0.00", ci)
					+ " cruise " + fb.FwTopSpeedNow.ToString("0.00", ci) + " (" + (fb.FwCruiseFromRow ? "row" : "default") + ")")
				+ " speed " + speed.ToString("0.00", ci)
				+ " flying " + (ch != null && ch.IsFlying())
				+ " (driver FefRaceModel.FairyWings.cs ApplyFairyWings: hz = WingHz(open, speedFrac)"
				+ " = lerp(FwIdleHz " + FefRaceModelBody.FwIdleHz + ", lerp(FwFlyHz " + FefRaceModelBody.FwFlyHz
				+ ", FwTopHz " + FefRaceModelBody.FwTopHz + ", speedFrac), open))";
		}
		FefWingedWalker fw = go.GetComponent<FefWingedWalker>();
		Character c = go.GetComponent<Character>();
		if (fw == null || c == null || fw.Row == null)
			return "FAIL cfly: " + go.name + " has no winged-walker row (FefWingedWalkers.Table)";
		string key = a.Length > 1 ? a[1] : "fly", mode = a.Length > 2 ? a[2] : "status";
		Rigidbody rb2 = go.GetComponent<Rigidbody>();
		// Made non-kinematic for every mode that gets this far, including status, phase and an
		// unknown mode.
		if (rb2 != null) rb2.isKinematic = false;
		if (mode == "takeoff")
		{
			// TakeOff runs only when not yet flying; the climb assist is set either way.
			if (!c.IsFlying()) c.TakeOff();
			fw.AssistClimbTo = 5f;
			fw.Assist = FlyAssist.Climb;
		}
		else if (mode == "land")
		{
			if (!c.IsFlying()) return "cfly " + key + " land: not flying";
			fw.Assist = FlyAssist.Descend;
		}
		else if (mode == "phase")
		{
			string v = a.Length > 3 ? a[3] : "off";
			// off restores NaN; any other word goes to float.Parse, which throws on text that is
			// not a number.
			RaceModel.WingPhaseDeg = v == "off" ? float.NaN : float.Parse(v, CultureInfo.InvariantCulture);
			return "cfly " + key + " phase " + v;
		}
		else if (mode != "status") return "FAIL cfly: <tag> takeoff | land | status | phase <deg|off>";
		FefFolkFlyClips folk = go.GetComponent<FefFolkFlyClips>();
		string note = "";
		Player local = Player.m_localPlayer;
		// Within 6 m of the creature the player is warned that their own body appears in its
		// photos.
		if (local != null && Vector3.Distance(local.transform.position, go.transform.position) < 6f)
			note = "; NOTE the player's own body stands " + Vector3.Distance(local.transform.position, go.transform.position).ToString("0.0", CultureInfo.InvariantCulture)
				+ " m from it and shows in photos (brown arms and feet behind the creature): `cheight beside -40` moves it out of frame";
		return "cfly " + key + " " + mode + ": " + fw.Status() + (folk != null ? "; " + folk.Status() : "") + note;
	}

	static string AuF(float v)
	{
		// NaN and infinities print as -, everything else with two decimals in AuInv.
		if (!float.IsNaN(v) && !float.IsInfinity(v)) return v.ToString("0.00", AuInv);
		return "-";
	}

	static bool AuAnyAttached(VisEquipment v)
	{
		// True as soon as any slot holds a reference, even an empty list.
		return v.m_chestItemInstances != null || v.m_legItemInstances != null || v.m_helmetItemInstance != null
			|| v.m_shoulderItemInstances != null || v.m_utilityItemInstances != null;
	}

	static List<GameObject> AuInstances(VisEquipment v, ItemDrop.ItemData.ItemType t)
	{
		switch (t)
		{
			// Helmet is the only single instance; it is wrapped in a new one-item list so callers
			// get lists for every slot. Other item types give null.
			case ItemDrop.ItemData.ItemType.Chest: return v.m_chestItemInstances;
			case ItemDrop.ItemData.ItemType.Legs: return v.m_legItemInstances;
			case ItemDrop.ItemData.ItemType.Helmet:
				if (v.m_helmetItemInstance == null) return null;
				return new List<GameObject> { v.m_helmetItemInstance };
			case ItemDrop.ItemData.ItemType.Shoulder: return v.m_shoulderItemInstances;
			case ItemDrop.ItemData.ItemType.Utility: return v.m_utilityItemInstances;
			default: return null;
		}
	}
}
