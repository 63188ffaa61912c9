/*
 * Builds and maintains a second, inward-facing copy of the race body's skinned mesh (the lining),
 * and also handles left-hand IK onto two-handed weapons and registration of snake joints.
 * LiningSync decides when to rebuild. A rebuild can run a thin-sheet pass (SkinnedWorldScale to
 * convert millimetres to mesh units, then ThinSheetSet), clones the mesh with flipped winding and
 * normals, and cuts triangles through LiningSkirtCut. Each rebuild creates a sibling
 * SkinnedMeshRenderer that shares the body's bones. The per-submesh lists in m_lnFull are the base
 * that LiningFootSync filters by the foot and head hide masks. The m_ln* signature fields skip any
 * rebuild or vertex copy whose inputs have not changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
	public partial class FefRaceModelBody : MonoBehaviour
	{
		/// <summary>
		/// Averages the hand position with every non-null finger root. With four fingers present it
		/// divides by 5; with none it returns the hand position.
		/// </summary>
		private static Vector3 PalmOf(Transform hand, Transform[] fingers) {
			Vector3 s = hand.position; int n = 1;
			foreach (Transform f in fingers) if (f != null) { s += f.position; n++; }
			return s / n;
		}

		// offhand IK for a two-handed item held with an empty left hand: the left palm is
		// pulled onto the item's shaft (grip point eased along the axis) by a two-bone arm
		// solve with a soft-tracked bend direction; the hand keeps its animated rotation.
		private void ApplyOffHandIk(RestState st) {
			// Returns here without clearing the cached item, grip or pole state; only the
			// not-two-handed branch below resets them.
			if (!RaceModel.RestIk || m_player == null || m_vis == null) return;
			ItemDrop.ItemData right = m_player.GetRightItem();
			ItemDrop.ItemData left = m_player.GetLeftItem();
			bool twoHanded = right != null && left == null && right.m_shared != null && right.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon;
			GameObject item = m_vis.m_rightItemInstance;
			// The reset sets a NaN grip parameter so the next item snaps to the palm, and a zero
			// pole so the first solve skips blending.
			if (!twoHanded || item == null) { m_ikItem = null; m_ikT = float.NaN; m_ikPole = Vector3.zero; return; }
			Transform[] bones = st.Bones;
			Func<string, Transform> bone = nm => bones.FirstOrDefault(t => t != null && t.name == nm);
			// Bone lookups are cached and only redone when they are missing or the cached arm
			// belongs to a different hierarchy root; this reads bones[0], so st.Bones must be
			// non-empty.
			if (m_ikArm == null || m_ikArm.root != bones[0].root) {
				m_ikArm = bone("LeftArm");
				m_ikFore = bone("LeftForeArm");
				m_ikHand = bone("LeftHand");
				// Finger entries may be null when a bone is absent; PalmOf skips them.
				m_ikFingers = new[] { "LeftHandIndex1", "LeftHandMiddle1", "LeftHandRing1", "LeftHandPinky1" }.Select(bone).ToArray();
			}
			if (m_ikArm == null || m_ikFore == null || m_ikHand == null) return;
			if (m_ikItem != item) {
				// ItemAxis supplies the item-local centre, axis and shaft extents. On failure
				// m_ikItem is left unchanged, so the lookup is retried on the next call.
				if (!ItemAxis(item, out m_ikC, out m_ikA, out m_ikLo, out m_ikHi)) return;
				m_ikItem = item; m_ikT = float.NaN;
			}
			Transform it = item.transform;
			Vector3 c = it.TransformPoint(m_ikC);
			Vector3 axis = it.TransformDirection(m_ikA).normalized;
			float sc = it.lossyScale.x;
			Vector3 palm = PalmOf(m_ikHand, m_ikFingers);
			// Projects the palm onto the world-space axis, clamps to 80% of the scaled extents,
			// then divides by scale to store an item-local value. With lo -1, hi 1 and scale 0.5
			// the clamp is ±0.4 world, which stores as ±0.8.
			float tNow = Mathf.Clamp(Vector3.Dot(palm - c, axis), m_ikLo * sc * 0.8f, m_ikHi * sc * 0.8f) / Mathf.Max(0.0001f, sc);
			// Eases the grip 5% toward the new projection each call; a NaN value means this is the
			// first call for the item, so it takes tNow directly.
			m_ikT = float.IsNaN(m_ikT) ? tNow : Mathf.Lerp(m_ikT, tNow, 0.05f);
			Vector3 grip = c + axis * (m_ikT * sc);
			// The wrist target is offset by the current wrist-to-palm vector, so that moving the
			// wrist there puts the palm on the grip point.
			Vector3 target = grip - (palm - m_ikHand.position);
			// Saved because rotating the arm bones carries the hand along; it is restored after
			// both arm rotations.
			Quaternion handRot = m_ikHand.rotation;
			Vector3 shoulder = m_ikArm.position, elbow = m_ikFore.position, wrist = m_ikHand.position;
			float upper = (elbow - shoulder).magnitude, lower = (wrist - elbow).magnitude;
			Vector3 toTarget = target - shoulder; float dist = toTarget.magnitude;
			if (dist < 0.0001f || upper < 0.0001f || lower < 0.0001f) return;
			// Keeps the triangle solvable: with upper 0.30 and lower 0.25, reach is limited to
			// 0.055..0.545 even when the target is nearer or farther.
			float reach = Mathf.Clamp(dist, Mathf.Abs(upper - lower) + 0.005f, upper + lower - 0.005f);
			Vector3 dir = toTarget / dist;
			// Law of cosines: along is how far the elbow sits along the shoulder-to-target line,
			// and off is its perpendicular distance from that line.
			float along = (upper * upper - lower * lower + reach * reach) / (2f * reach);
			float off = Mathf.Sqrt(Mathf.Max(0f, upper * upper - along * along));
			// Uses the current elbow bend as the pole. If the arm already lies on the line, it
			// falls back to the player's backward direction.
			Vector3 pole = Vector3.ProjectOnPlane(elbow - shoulder, dir);
			if (pole.sqrMagnitude < 1e-8f) pole = Vector3.ProjectOnPlane(-m_player.transform.forward, dir);
			pole.Normalize();
			// Once a previous pole exists (unit length), blends 20% toward the new one and
			// re-projects, so the elbow does not flip between frames.
			if (m_ikPole.sqrMagnitude > 0.5f) {
				Vector3 blended = Vector3.ProjectOnPlane(Vector3.Lerp(m_ikPole, pole, 0.2f), dir);
				if (blended.sqrMagnitude > 1e-8f) pole = blended.normalized;
			}
			m_ikPole = pole;
			Vector3 elbowGoal = shoulder + dir * along + pole * off;
			float before = Vector3.Distance(palm, grip);
			// Rotates the upper arm so the elbow reaches its goal. Because this moves the child
			// bones, the wrist is re-read before the forearm is aimed at the clamped reach point.
			m_ikArm.rotation = Quaternion.FromToRotation(elbow - shoulder, elbowGoal - shoulder) * m_ikArm.rotation;
			Vector3 wristNow = m_ikHand.position;
			m_ikFore.rotation = Quaternion.FromToRotation(wristNow - m_ikFore.position, shoulder + dir * reach - m_ikFore.position) * m_ikFore.rotation;
			m_ikHand.rotation = handRot;
			// Every 120 frames, logs the palm-to-grip distance before and after the solve, in
			// centimetres.
			if (st.Frames % 120 == 0) {
				RaceModel.LastIk = "RaceModel offhand IK: palm-to-shaft " + (before * 100f).ToString("0.0") + " cm before, "
					+ (Vector3.Distance(PalmOf(m_ikHand, m_ikFingers), grip) * 100f).ToString("0.0") + " cm after (reach "
					+ (reach * 100f).ToString("0.0") + " of " + ((upper + lower) * 100f).ToString("0.0") + ")";
				Jotunn.Logger.LogInfo(RaceModel.LastIk);
			}
		}

		internal static HashSet<long> ThinSheetSet(Vector3[] v, int[][] subs, float lim, out int count, int samples = 4) {
			// thin-sheet backface critic: triangle is dropped only when ITS OWN inward ray
			// (opposite normal) finds other body geometry within lim, at the centroid or at
			// up to three interior points (halfway from the centroid to each corner).
			var mn = new Vector3(1e9f, 1e9f, 1e9f); var mx = -mn;
			// Bounding box of all vertices; it is used to rescale the mesh so the box diagonal is
			// 100 units, and lim is scaled by the same factor.
			for (int i = 0; i < v.Length; i++) { mn = Vector3.Min(mn, v[i]); mx = Vector3.Max(mx, v[i]); }
			var ext = mx - mn; float diag = ext.magnitude;
			if (diag > 0f) {
				// Example: a diagonal of 2 gives a factor of 50, so a lim of 0.01 becomes 0.5.
				// Grid sizes and epsilons then act the same at any mesh scale.
				float sc = 100f / diag;
				var sv = new Vector3[v.Length];
				for (int i = 0; i < v.Length; i++) sv[i] = v[i] * sc;
				v = sv; lim *= sc;
			}
			int n = 0; foreach (var sm in subs) n += sm.Length / 3;
			var tA = new int[n]; var tB = new int[n]; var tC = new int[n];
			// Flattens every submesh into parallel corner-index arrays; indices beyond the last
			// full triple of a submesh are ignored.
			int j = 0; foreach (var sm in subs) for (int k = 0; k + 2 < sm.Length; k += 3) { tA[j] = sm[k]; tB[j] = sm[k + 1]; tC[j] = sm[k + 2]; j++; }
			var nrm = new Vector3[n]; var cen = new Vector3[n]; var tmn = new Vector3[n]; var tmx = new Vector3[n];
			var bmn = new Vector3(1e9f, 1e9f, 1e9f); var bmx = -bmn;
			for (int i = 0; i < n; i++) {
				Vector3 a = v[tA[i]], b = v[tB[i]], c = v[tC[i]];
				// A degenerate triangle gets a zero normal. Its ray has zero direction, so det is
				// 0 and it is never marked; its dot with any normal is 0, so it never blocks
				// another triangle.
				nrm[i] = Vector3.Cross(b - a, c - a).normalized;
				cen[i] = (a + b + c) / 3f; tmn[i] = Vector3.Min(a, Vector3.Min(b, c)); tmx[i] = Vector3.Max(a, Vector3.Max(b, c));
				bmn = Vector3.Min(bmn, tmn[i]); bmx = Vector3.Max(bmx, tmx[i]);
			}
			// Cells are at least twice lim wide and at least 1/64 of the box diagonal, which
			// bounds the cell count. The fallback below also catches a zero or NaN size.
			float wCell = lim * 2f;
			float cell = Mathf.Max(wCell, (bmx - bmn).magnitude / 64f);
			if (!(cell > 0f)) cell = lim > 0f ? lim : 0.01f;
			var grid = new Dictionary<long, List<int>>();
			for (int i = 0; i < n; i++) {
				// Each triangle is inserted into every cell overlapped by its bounding box.
				int x0 = Mathf.FloorToInt((tmn[i].x - bmn.x) / cell), x1 = Mathf.FloorToInt((tmx[i].x - bmn.x) / cell);
				int y0 = Mathf.FloorToInt((tmn[i].y - bmn.y) / cell), y1 = Mathf.FloorToInt((tmx[i].y - bmn.y) / cell);
				int z0 = Mathf.FloorToInt((tmn[i].z - bmn.z) / cell), z1 = Mathf.FloorToInt((tmx[i].z - bmn.z) / cell);
				for (int x = x0; x <= x1; x++) for (int y = y0; y <= y1; y++) for (int z = z0; z <= z1; z++) {
					long key = GridKey(x, y, z);
					List<int> l; if (!grid.TryGetValue(key, out l)) { l = new List<int>(); grid[key] = l; }
					l.Add(i);
				}
			}
			var res = new HashSet<long>();
			for (int t = 0; t < n; t++) {
				if (float.IsNaN(nrm[t].x)) continue;
				Vector3 d = -nrm[t]; Vector3 a0 = v[tA[t]], b0 = v[tB[t]], c0 = v[tC[t]];
				bool blocked = false;
				for (int s = 0; s < samples && !blocked; s++) {
					// Sample 0 is the centroid and samples 1 to 3 are midpoints toward corners a,
					// b and c; any sample index above 3 repeats the c midpoint.
					Vector3 p = (s == 0 ? cen[t] : (s == 1 ? (cen[t] + a0) * 0.5f : (s == 2 ? (cen[t] + b0) * 0.5f : (cen[t] + c0) * 0.5f)));
					Vector3 q = p + d * lim;
					// Only cells overlapped by the bounding box of the ray segment, of length lim,
					// are searched.
					Vector3 mn2 = Vector3.Min(p, q), mx2 = Vector3.Max(p, q);
					int x0 = Mathf.FloorToInt((mn2.x - bmn.x) / cell), x1 = Mathf.FloorToInt((mx2.x - bmn.x) / cell);
					int y0 = Mathf.FloorToInt((mn2.y - bmn.y) / cell), y1 = Mathf.FloorToInt((mx2.y - bmn.y) / cell);
					int z0 = Mathf.FloorToInt((mn2.z - bmn.z) / cell), z1 = Mathf.FloorToInt((mx2.z - bmn.z) / cell);
					for (int x = x0; x <= x1 && !blocked; x++) for (int y = y0; y <= y1 && !blocked; y++) for (int z = z0; z <= z1 && !blocked; z++) {
						List<int> l; if (!grid.TryGetValue(GridKey(x, y, z), out l)) continue;
						for (int e = 0; e < l.Count; e++) {
							// Only triangles facing roughly opposite (normal dot at most -0.5,
							// over 120 degrees apart) can block. This keeps adjacent triangles on
							// the same surface from counting.
							int o = l[e]; if (o == t || Vector3.Dot(nrm[o], nrm[t]) > -0.5f) continue;
							Vector3 A = v[tA[o]]; Vector3 edge1 = v[tB[o]] - A; Vector3 edge2 = v[tC[o]] - A;
							// Möller–Trumbore ray-triangle test: u and w2 are barycentric
							// coordinates and dd is the hit distance along the unit ray. A hit
							// counts only between just above 0 and lim.
							Vector3 h2 = Vector3.Cross(d, edge2); float det = Vector3.Dot(edge1, h2);
							if (Mathf.Abs(det) < 1e-20f) continue;
							float inv = 1f / det; Vector3 tv = p - A;
							float u = Vector3.Dot(tv, h2) * inv; if (u < 0f || u > 1f) continue;
							Vector3 q2 = Vector3.Cross(tv, edge1); float w2 = Vector3.Dot(d, q2) * inv;
							if (w2 < 0f || u + w2 > 1f) continue;
							float dd = Vector3.Dot(edge2, q2) * inv;
							if (dd > 1e-9f && dd <= lim) { blocked = true; break; }
						}
					}
				}
				// Triangles are keyed by WebKey of their three indices in stored order, and
				// callers must look them up with the same order.
				if (blocked) res.Add(WebKey(tA[t], tB[t], tC[t]));
			}
			count = res.Count;
			return res;
		}

		// Median world/mesh distance ratio over sampled vertex pairs = the skinned mesh's
		// effective uniform scale. Returns 0 if the vertex/bone data has the wrong shape.
		internal static float SkinnedWorldScale(SkinnedMeshRenderer smr, Mesh m, out float worldHeight) {
			worldHeight = 0f;
			try {
				Transform[] bones = smr.bones;
				Matrix4x4[] binds = m.bindposes;
				BoneWeight[] bw = m.boneWeights;
				Vector3[] lv = m.vertices;
				int vc = lv.Length;
				// Returns 0 with height 0 when bones or weights are missing, when the weight count
				// differs from the vertex count, or when there are fewer than 4 vertices.
				if (bones == null || bw == null || bw.Length != vc || vc < 4) return 0f;
				var skinMat = new Matrix4x4[bones.Length];
				for (int bi = 0; bi < bones.Length && bi < binds.Length; bi++)
					skinMat[bi] = bones[bi] != null ? bones[bi].localToWorldMatrix * binds[bi] : Matrix4x4.identity;
				var wv = new Vector3[vc];
				float miy = 1e9f, mxy = -1e9f;
				for (int i = 0; i < vc; i++) {
					BoneWeight w = bw[i];
					Vector3 p = Vector3.zero; Vector3 src = lv[i]; float tot = 0f;
					if (w.weight0 > 0f && w.boneIndex0 < skinMat.Length) { p += skinMat[w.boneIndex0].MultiplyPoint3x4(src) * w.weight0; tot += w.weight0; }
					if (w.weight1 > 0f && w.boneIndex1 < skinMat.Length) { p += skinMat[w.boneIndex1].MultiplyPoint3x4(src) * w.weight1; tot += w.weight1; }
					if (w.weight2 > 0f && w.boneIndex2 < skinMat.Length) { p += skinMat[w.boneIndex2].MultiplyPoint3x4(src) * w.weight2; tot += w.weight2; }
					if (w.weight3 > 0f && w.boneIndex3 < skinMat.Length) { p += skinMat[w.boneIndex3].MultiplyPoint3x4(src) * w.weight3; tot += w.weight3; }
					// Blends up to four influences, skipping zero weights and out-of-range bone
					// indices, and divides by the summed weight so partial weights still give a
					// proper average.
					wv[i] = tot > 0f ? p / tot : p;
					miy = Mathf.Min(miy, wv[i].y); mxy = Mathf.Max(mxy, wv[i].y);
				}
				worldHeight = mxy - miy;
				var r = new List<float>();
				// Picks 400 deterministic index pairs from prime multipliers; k=0 gives a=13 mod
				// vc and b=977 mod vc. Coincident pairs and pairs with no mesh-space distance are
				// skipped.
				for (int k = 0; k < 400; k++) {
					int a = (int)((k * 7919L + 13) % vc);
					int b = (int)((k * 104729L + 977) % vc);
					if (a == b) continue;
					float den = (lv[a] - lv[b]).magnitude; if (den < 1e-6f) continue;
					r.Add((wv[a] - wv[b]).magnitude / den);
				}
				if (r.Count == 0) return 0f;
				r.Sort();
				// The median ratio is used because a single ratio would vary with how the skinning
				// stretches each pair.
				return r[r.Count / 2];
			} catch (Exception) { return 0f; }
		}

		private static long GridKey(int x, int y, int z) {
			// Offsets each cell index by 4096 and packs them into 20-bit fields. ThinSheetSet's
			// 100-unit normalisation and its minimum cell size keep the indices small.
			return ((long)(x + 4096) << 40) | ((long)(y + 4096) << 20) | (long)(z + 4096);
		}
		// drops lining triangles whose three vertices are all hidden by the foot (and, when
		// enabled, head) hide masks; rebuilt only when the set of active masks changes
		private void LiningFootSync() {
			// The merged mask hides a vertex if any active mask hides it. Masks whose length
			// differs from the lining vertex count are ignored.
			if (m_lnMesh == null || m_lnFull == null) return;
			bool[] fh = null;
			string sig = "";
			foreach (KeyValuePair<object, bool[]> kv in m_footHideBy)
				if (kv.Value != null && kv.Value.Length == m_lnMesh.vertexCount) { sig += kv.Value.GetHashCode() + ","; if (fh == null) fh = new bool[kv.Value.Length];
					for (int fi = 0; fi < fh.Length; fi++) if (kv.Value[fi]) fh[fi] = true; }
			if (RaceModel.HeadLiningDrop) {
				foreach (KeyValuePair<object, bool[]> kv in m_headHideBy)
					if (kv.Value != null && kv.Value.Length == m_lnMesh.vertexCount) { sig += "h" + kv.Value.GetHashCode() + ","; if (fh == null) fh = new bool[kv.Value.Length];
						for (int fi = 0; fi < fh.Length; fi++) if (kv.Value[fi]) fh[fi] = true; }
			}
			if (sig == m_lnFootSig) return;
			m_lnFootSig = sig;
			for (int s = 0; s < m_lnFull.Length && s < m_lnMesh.subMeshCount; s++) {
				int[] src = m_lnFull[s];
				// No active masks: restore the full list that was stored when the lining was last
				// cut.
				if (fh == null) { m_lnMesh.SetTriangles(src, s, false); continue; }
				var keep = new List<int>(src.Length);
				// When head dropping is on and head masks exist, triangles in m_headTri are
				// removed as well.
				HashSet<long> weld = RaceModel.HeadLiningDrop && m_headTri != null && m_headHideBy.Count > 0 ? m_headTri : null;
				// A triangle is kept if at least one of its corners is still visible.
				for (int k = 0; k + 2 < src.Length; k += 3)
					if (!fh[src[k]] || !fh[src[k+1]] || !fh[src[k+2]])
						if (weld == null || !weld.Contains(WebKey(src[k], src[k+1], src[k+2])))
							{ keep.Add(src[k]); keep.Add(src[k+1]); keep.Add(src[k+2]); }
				m_lnMesh.SetTriangles(keep, s, false);
			}
		}
		/// <summary>
		/// Returns -1 before a lining mesh exists; otherwise it counts triangles across all
		/// submeshes.
		/// </summary>
		public int LiningTris { get { if (m_lnMesh == null) return -1; int n = 0; for (int s = 0; s < m_lnMesh.subMeshCount; s++) n += (int)(m_lnMesh.GetIndexCount(s) / 3); return n; } }
		// drops the thin-sheet triangles, then - when the skirt mask is on for the current
		// fit - the triangles whose three vertices all lie in the skirt slice
		private int[] LiningSkirtCut(int[] tr) {
			// Triangles keyed in the thin-sheet set are removed and counted in m_lnThinDropped,
			// which the rebuild log reports.
			if (m_lnThinSet != null && m_lnThinSet.Count > 0) {
				var kt = new List<int>(tr.Length);
				for (int ti = 0; ti + 2 < tr.Length; ti += 3)
					if (m_lnThinSet.Contains(WebKey(tr[ti], tr[ti+1], tr[ti+2]))) m_lnThinDropped++;
					else { kt.Add(tr[ti]); kt.Add(tr[ti+1]); kt.Add(tr[ti+2]); }
				tr = kt.ToArray();
			}
			bool[] sm = m_skirtHid;
			if (sm == null || !RaceModel.FitFor(FitSw.SkirtMask, FitKeyNow)) return tr;
			var keep = new List<int>(tr.Length);
			// Triangles with any index past the skirt mask are kept, so a shorter mask never hides
			// unknown vertices.
			for (int ti = 0; ti + 2 < tr.Length; ti += 3)
				if (tr[ti] >= sm.Length || tr[ti+1] >= sm.Length || tr[ti+2] >= sm.Length ||
				    !sm[tr[ti]] || !sm[tr[ti+1]] || !sm[tr[ti+2]]) { keep.Add(tr[ti]); keep.Add(tr[ti+1]); keep.Add(tr[ti+2]); }
			return keep.ToArray();
		}
		internal static bool IsLining(UnityEngine.Component c) {
			// Matches by name; both the lining GameObject and its mesh clone are named this way.
			return c != null && c.name == "FEF_Lining";
		}
		private void LiningSync() {
			var rendSel = RaceBodyRenderer();
			if (!RaceModel.Lining || rendSel == null || rendSel.sharedMesh == null || !rendSel.sharedMesh.isReadable) {
				// Clearing m_lnSig forces a vertex copy the next time the lining is enabled.
				if (m_lining != null && m_lining.enabled) { m_lining.enabled = false; RaceModel.LastLining = "off"; }
				m_lnSig = ""; return;
			}
			var src = rendSel.sharedMesh;
			// Full rebuild when there is no lining yet, when the body mesh object changed, or when
			// the thin-pass version was bumped.
			if (m_lining == null || m_lnRace != src || m_lnThinVer != RaceModel.LiningThinVer) {
				m_lnThinVer = RaceModel.LiningThinVer;
				string thinInfo = "thin off";
				m_lnThinSet = null; m_lnThinDropped = 0;
				if (RaceModel.LiningThin > 0f) {
					float meshH = src.bounds.size.y;
					float worldH;
					float wsc = SkinnedWorldScale(rendSel, src, out worldH);
					// Converts LiningThin from millimetres to metres, then to mesh units through
					// the world scale. Example: 2 mm at a scale of 0.01 gives 0.2 mesh units; an
					// unknown scale (0) disables the pass.
					float lim = wsc > 0f ? RaceModel.LiningThin * 0.001f / wsc : 0f;
					// the weld analysis needs the READABLE triangle list: when the pristine
					// hide copy exists (same source mesh) use it, not the restored prefab
					var tBase = new int[src.subMeshCount][];
					for (int s = 0; s < tBase.Length; s++) tBase[s] = m_hideMesh == src && m_tris0 != null && s < m_tris0.Length ? m_tris0[s] : src.GetTriangles(s);
					int thinCount = 0, thinBack = 0;
					if (lim > 0f) { m_lnThinSet = ThinSheetSet(src.vertices, tBase, lim, out thinCount);
						// A second, centroid-only run is made only to report its count beside the
						// four-sample result.
						ThinSheetSet(src.vertices, tBase, lim, out thinBack, 1); }
					thinInfo = "thin (centroid-only before " + thinBack + ") "
						+ RaceModel.LiningThin.ToString("0.#") + " mm: mesh height " + meshH.ToString("0.00000")
						+ ", world height " + worldH.ToString("0.000") + " m, limit " + lim.ToString("0.000000") + " mesh units, "
						+ thinCount + " thin triangles";
				}
				// The old renderer object and mesh clone are destroyed before the new ones are
				// created.
				if (m_lining != null) { UnityEngine.Object.Destroy(m_lining.gameObject); m_lining = null; }
				if (m_lnMesh != null) UnityEngine.Object.Destroy(m_lnMesh);
				m_lnRace = src; m_lnSig = "";
				m_lnMesh = UnityEngine.Object.Instantiate(src);
				m_lnMesh.name = "FEF_Lining";
				int subs = src.subMeshCount, inward = 0;
				m_lnFull = new int[subs][];
				m_lnFootSig = "";
				for (int s = 0; s < subs; s++) {
					int[] tr = m_hideMesh == src && m_tris0 != null && s < m_tris0.Length
						? (int[])m_tris0[s].Clone() : src.GetTriangles(s); // readable source (see thin pass note)
					// Swapping the second and third index reverses winding, so the copy's faces
					// point inward.
					for (int k = 0; k + 2 < tr.Length; k += 3) { int t = tr[k+1]; tr[k+1] = tr[k+2]; tr[k+2] = t; }
					// m_lnFull keeps the cut list as the base for LiningFootSync, which needs it
					// to restore triangles when masks clear.
					m_lnFull[s] = LiningSkirtCut((int[])tr.Clone());
					m_lnMesh.SetTriangles(m_lnFull[s], s, false);
					inward += tr.Length / 3;
				}
				// lighting: the inward surface should be lit from the outside, so the shell
				// carries the body's stored normals flipped (topology stays untouched)
				var fn = src.normals;
				if (fn != null && fn.Length == src.vertexCount) { for (int k = 0; k < fn.Length; k++) fn[k] = -fn[k]; m_lnMesh.normals = fn; }
				var go = new GameObject("FEF_Lining");
				go.layer = rendSel.gameObject.layer;
				// Created as a sibling with the body's local transform, bones and root bone, so it
				// deforms identically.
				go.transform.SetParent(rendSel.transform.parent, false);
				go.transform.localPosition = rendSel.transform.localPosition;
				go.transform.localRotation = rendSel.transform.localRotation;
				go.transform.localScale = rendSel.transform.localScale;
				m_lining = go.AddComponent<SkinnedMeshRenderer>();
				m_lining.sharedMesh = m_lnMesh;
				m_lining.bones = rendSel.bones;
				m_lining.rootBone = rendSel.rootBone;
				m_lining.localBounds = rendSel.localBounds;
				// Always updated and never casts shadows; receiving follows the body.
				m_lining.updateWhenOffscreen = true;
				m_lining.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
				m_lining.receiveShadows = rendSel.receiveShadows;
				// the body's materials, cloned and tinted by LiningTint
				var mats = rendSel.sharedMaterials;
				var lnMats = new Material[mats.Length];
				for (int i = 0; i < mats.Length; i++) {
					if (mats[i] == null) continue;
					var m = new Material(mats[i]) { name = mats[i].name + " (FEF lining)" };
					// Multiplies the colours rather than replacing them, so each material keeps
					// its hue scaled by LiningTint.
					if (m.HasProperty("_Color")) m.SetColor("_Color", m.GetColor("_Color") * RaceModel.LiningTint);
					if (m.HasProperty("_SkinColor")) m.SetColor("_SkinColor", m.GetColor("_SkinColor") * RaceModel.LiningTint);
					lnMats[i] = m;
				}
				m_lining.sharedMaterials = lnMats;
				RaceModel.LastLining = "built: " + inward + " inward triangles, " + subs + " submesh(es), tint " + RaceModel.LiningTint.ToString("0.00") + ", " + thinInfo + ", dropped " + m_lnThinDropped;
				Jotunn.Logger.LogInfo("RaceModel lining " + RaceModel.LastLining);
			}
			// Blendshape weights are copied on every call, for indices present on both meshes.
			if (!m_lining.enabled) m_lining.enabled = true;
			// mirror the body's blendshape weights onto the lining
			if (rendSel.sharedMesh.blendShapeCount > 0)
				for (int ki = 0; ki < rendSel.sharedMesh.blendShapeCount && ki < m_lnMesh.blendShapeCount; ki++)
					m_lining.SetBlendShapeWeight(ki, rendSel.GetBlendShapeWeight(ki));
			LiningFootSync();
			// Vertex copy and skirt re-cut run only when the applied key or skirt version changes.
			string sig = m_sqApplied + "|" + m_sqKey + "|" + m_skirtVer;
			if (sig == m_lnSig) return;
			if (m_lnSkirtVer != m_skirtVer) {
				// the skirt mask changed: rebuild the lining's triangles from the source
				// with the current cut, then re-apply the hide masks
				m_lnSkirtVer = m_skirtVer;
				for (int s = 0; s < m_lnMesh.subMeshCount; s++) {
					int[] tr = m_hideMesh == src && m_tris0 != null && s < m_tris0.Length
						? (int[])m_tris0[s].Clone() : src.GetTriangles(s);
					for (int k = 0; k + 2 < tr.Length; k += 3) { int t = tr[k+1]; tr[k+1] = tr[k+2]; tr[k+2] = t; }
					if (s < m_lnFull.Length) m_lnFull[s] = LiningSkirtCut((int[])tr.Clone());
					m_lnMesh.SetTriangles(LiningSkirtCut((int[])tr.Clone()), s, false);
				}
				// "!" cannot equal any built signature, so this forces LiningFootSync to re-apply
				// the masks on top of the new cut.
				m_lnFootSig = "!"; LiningFootSync();
			}
			m_lnSig = sig;
			var v = src.vertices;
			// Copies the body's current mesh-space vertices into the lining, but only when the
			// counts match.
			if (v.Length == m_lnMesh.vertexCount) { m_lnMesh.vertices = v; m_lnMesh.RecalculateBounds(); }
		}
		/// <summary>
		/// Returns false when nothing is built. maxGap stays -1 on a vertex-count mismatch;
		/// otherwise it is the largest per-vertex distance between body and lining.
		/// </summary>
		public bool LiningProbe(out int tris, out float maxGap, out string info) {
			tris = 0; maxGap = -1f; info = RaceModel.LastLining;
			var rendLp = RaceBodyRenderer();
			if (m_lining == null || m_lnMesh == null || rendLp == null || rendLp.sharedMesh == null) return false;
			for (int s = 0; s < m_lnMesh.subMeshCount; s++) tris += (int)m_lnMesh.GetIndexCount(s) / 3;
			var a = rendLp.sharedMesh.vertices; var b = m_lnMesh.vertices;
			if (a.Length != b.Length) return m_lining.enabled;
			maxGap = 0f;
			for (int k = 0; k < a.Length; k++) maxGap = Mathf.Max(maxGap, (a[k] - b[k]).magnitude);
			return m_lining.enabled;
		}
		// snake joints are registered from the player copies named "MSnakeNN_i"
		// (owner NN, joint i of 3): live joint per owner, plus the copy's rest rotation
		public int MedusaSnakeCount { get { return m_msOwn.Count; } }
		/// <summary>
		/// Name must be exactly 10 characters: "MSnake", a two-digit owner, "_", and a joint digit
		/// 1 to 3. For example, "MSnake07_2" stores the live joint in owner 7's second slot.
		/// </summary>
		private void MedusaSnakeRegister(Transform copy, Transform live) {
			string n = copy.name;
			if (n.Length != 10 || n.Substring(0, 6) != "MSnake" || n[8] != '_') return;
			int own, idx;
			if (!int.TryParse(n.Substring(6, 2), out own) || !int.TryParse(n.Substring(9, 1), out idx) || idx < 1 || idx > 3) return;
			Transform[] js;
			if (!m_msOwn.TryGetValue(own, out js)) { js = new Transform[3]; m_msOwn[own] = js; }
			js[idx - 1] = live;
			m_msRest[live] = copy.localRotation;
		}
	}
}
