/*
 * Builds diagnostics for the instantiated body. MaskView overlays, in magenta, the head triangles
 * that the skin mask leaves uncovered, skinned to the source renderer's bones. WrappedHelmetMeshes
 * counts cloned helmet meshes and compares their bounds with the originals. DiagOne writes
 * per-submesh head-vertex extents. The Hw helpers work on a latitude/longitude grid of 15° cells:
 * HwDir maps angles to a direction, HwSample reads the grid bilinearly, HwFill fills NaN holes and
 * HwPct takes a percentile.
 */
using System.Collections.Generic;
using UnityEngine;
using Jotunn.Managers;

namespace FairyRace
{
	public partial class FefRaceModelBody : MonoBehaviour
	{
		/// <summary>Mask-view diagnostic. On = the head triangles left visible by the skin mask are
		/// drawn magenta, placed beside the source renderer so they follow the same bones.
		/// Off = removed. The result text is also kept in LastMaskView.</summary>
		public string MaskView(bool on)
		{
			// Any earlier overlay is destroyed first, so repeated calls replace it rather than
			// stack it, and an "off" call only has to return.
			if (m_maskView != null) { Destroy(m_maskView); m_maskView = null; }
			if (!on) return LastMaskView = "maskview off";
			if (m_inst == null) return LastMaskView = "maskview: no body";
			// The largest body renderer, skipping the skin, lining and wing pieces.
			SkinnedMeshRenderer src = null;
			foreach (var r in m_inst.GetComponentsInChildren<SkinnedMeshRenderer>(true))
			{
				// Skin, lining and wing renderers are skipped so the chosen source is the main
				// body mesh, picked by highest vertex count.
				if (r.sharedMesh == null || r.name == "FEF_Skin" || r.name == "FEF_Lining" || RaceModel.IsWingPiece(r.name)) continue;
				if (src == null || r.sharedMesh.vertexCount > src.sharedMesh.vertexCount) src = r;
			}
			if (src == null) return LastMaskView = "maskview: no renderer";
			// The skin masks are cleared before one is requested for this renderer.
			RaceModel.ClearSkinMasks();
			var occ = RaceModel.SkinMaskAny(src, "view");
			if (occ == null) return LastMaskView = "maskview: no mask (" + RaceModel.LastSkinMask + ")";
			var mesh = src.sharedMesh;
			var bones = src.bones;
			var w = mesh.boneWeights;
			var headOnly = new HashSet<int>();
			// A bone counts as head when it or any ancestor is named "Head".
			for (int bi = 0; bi < bones.Length; bi++)
			{
				if (bones[bi] == null) continue;
				bool under = false;
				for (var b = bones[bi]; b != null; b = b.parent) if (b.name == "Head") { under = true; break; }
				if (under) headOnly.Add(bi);
			}
			var idx = new List<int>();
			for (int si = 0; si < mesh.subMeshCount; si++)
			{
				var tris = mesh.GetTriangles(si);
				// Keep a triangle when all its vertices are head-weighted and at least two of them are unmasked.
				for (int i = 0; i + 2 < tris.Length; i += 3)
				{
					int skinV = 0; bool wholly = true;
					for (int k = 0; k < 3; k++)
					{
						int vi = tris[i + k];
						// Only each vertex's boneIndex0 influence is tested, and a masked vertex
						// (occ true) adds nothing to skinV.
						if (!headOnly.Contains(w[vi].boneIndex0)) { wholly = false; continue; }
						if (!occ[vi]) skinV++;
					}
					if (wholly && skinV >= 2) { idx.Add(tris[i]); idx.Add(tris[i + 1]); idx.Add(tris[i + 2]); }
				}
			}
			// The source mesh is copied, so the shared mesh keeps its submeshes while the copy
			// holds only the kept triangles in one submesh.
			var portion = UnityEngine.Object.Instantiate(mesh);
			portion.subMeshCount = 1;
			portion.SetTriangles(idx, 0);

			m_maskView = new GameObject("FEF_MaskView");
			// The overlay is a sibling with the source's local transform and bones, so it deforms
			// exactly over the source triangles.
			m_maskView.transform.SetParent(src.transform.parent, false);
			m_maskView.transform.localPosition = src.transform.localPosition;
			m_maskView.transform.localRotation = src.transform.localRotation;
			m_maskView.transform.localScale = src.transform.localScale;
			var msr = m_maskView.AddComponent<SkinnedMeshRenderer>();
			msr.sharedMesh = portion;
			msr.bones = bones; msr.rootBone = src.rootBone; msr.updateWhenOffscreen = true;
			// First shader found in this order is used for the magenta material.
			var mat = new UnityEngine.Material(UnityEngine.Shader.Find("Sprites/Default") ?? UnityEngine.Shader.Find("Hidden/Internal-Colored") ?? UnityEngine.Shader.Find("Standard"));
			mat.color = new Color(1f, 0f, 1f, 1f);
			msr.sharedMaterial = mat;
			msr.gameObject.layer = src.gameObject.layer;
			return LastMaskView = ("maskview on: " + (idx.Count / 3) + " magenta triangles; " + RaceModel.LastSkinMask);
		}

		/// <summary>Cloned helmet mesh count + whether any clone's bounds differ from its original.</summary>
		public int WrappedHelmetMeshes(out bool boundsDiffer)
		{
			boundsDiffer = false;
			int n = 0;
			foreach (var kv in m_rigid)
			{
				if (kv.Key == null) continue;
				// Entries whose clone slot is null are neither counted nor compared.
				if (kv.Value.Value == null) continue; // never cloned
				n++;
				var o = kv.Value.Key.bounds; var c = kv.Value.Value.bounds;
				// Squared tolerance 1e-8 means any size or centre shift over about 1e-4 units sets
				// the flag.
				if ((o.size - c.size).sqrMagnitude > 1e-8f || (o.center - c.center).sqrMagnitude > 1e-8f) boundsDiffer = true;
			}
			return n;
		}

		private static void DiagOne(System.Text.StringBuilder sb, string tag, SkinnedMeshRenderer r, Transform visual)
		{
			Mesh m = r.sharedMesh;
			var bones = r.bones;
			if (m == null || !m.isReadable) { sb.Append("DIAG ").Append(tag).Append(' ').Append(r.name).Append(" unreadable\n"); return; }
			var head = new HashSet<int>();
			for (int i = 0; i < bones.Length; i++) if (bones[i] != null && RaceModel.UnderHeadBone(bones[i])) head.Add(i);
			var verts = m.vertices; var w = m.boneWeights;
			// Vertices are moved from mesh space into the visual transform's local space, so y, z
			// and |x| are measured in its axes.
			var toVisual = visual.worldToLocalMatrix * r.transform.localToWorldMatrix;
			var mats = r.sharedMaterials;
			sb.Append("DIAG ").Append(tag).Append(' ').Append(r.name).Append(" verts ").Append(verts.Length).Append(" subs ").Append(m.subMeshCount).Append(" activeSelf ").Append(r.gameObject.activeSelf).Append('\n');
			for (int s = 0; s < m.subMeshCount; s++)
			{
				// A HashSet holds each vertex once, so "verts" reports distinct vertices in the
				// submesh, not indices.
				var tris = new HashSet<int>(m.GetTriangles(s));
				var hv = new List<Vector3>();
				// Head vertices are gathered only when there is one bone weight per vertex;
				// otherwise the submesh reports head 0.
				if (w.Length == verts.Length) foreach (int vi in tris) if (head.Contains(w[vi].boneIndex0)) hv.Add(toVisual.MultiplyPoint3x4(verts[vi]));
				string mn = (s < mats.Length && mats[s] != null) ? mats[s].name : "?";
				if (hv.Count == 0) { sb.Append("  sub ").Append(s).Append(' ').Append(mn).Append(" verts ").Append(tris.Count).Append(" head 0\n"); continue; }
				var ys = System.Linq.Enumerable.ToList(System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.Select(hv, p => p.y), x => x));
				var zs = System.Linq.Enumerable.ToList(System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.Select(hv, p => p.z), x => x));
				var xs = System.Linq.Enumerable.ToList(System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.Select(hv, p => Mathf.Abs(p.x)), x => x));
				sb.Append("  sub ").Append(s).Append(' ').Append(mn).Append(" verts ").Append(tris.Count).Append(" head ").Append(hv.Count)
				  .Append(" y ").Append(F3(ys[0])).Append("..").Append(F3(ys[ys.Count - 1]))
				  .Append(" (p5 ").Append(F3(ys[ys.Count / 20])).Append(" p95 ").Append(F3(ys[ys.Count * 19 / 20])).Append(')')
				  .Append(" z ").Append(F3(zs[0])).Append("..").Append(F3(zs[zs.Count - 1]))
				  .Append(" |x| p95 ").Append(F3(xs[xs.Count * 19 / 20])).Append(" max ").Append(F3(xs[xs.Count - 1])).Append('\n');
			}
		}

		private static Vector3 HwDir(float latDeg, float lonDeg)
		{
			float lat = latDeg * Mathf.Deg2Rad, lon = lonDeg * Mathf.Deg2Rad;
			// latDeg is measured from +Y: 0 gives straight up (0,1,0), and 90 with lon 0 gives +X.
			return new Vector3(Mathf.Sin(lat) * Mathf.Cos(lon), Mathf.Cos(lat), Mathf.Sin(lat) * Mathf.Sin(lon));
		}

		private static float HwSample(float[,] g, int rows, Vector3 d)
		{
			// t is the polar angle in 15° rows, and ph is the azimuth in 24 columns of 15° each,
			// shifted into 0..24.
			float t = Mathf.Acos(Mathf.Clamp(d.y, -1f, 1f)) * Mathf.Rad2Deg / 15f;
			float ph = Mathf.Atan2(d.z, d.x) * Mathf.Rad2Deg / (360f / 24);
			float fy = Mathf.Clamp(t, 0f, rows - 1f);
			if (ph < 0f) ph += 24f;
			int y0 = Mathf.Min(Mathf.FloorToInt(fy), rows - 1), y1 = Mathf.Min(y0 + 1, rows - 1);
			float wy = fy - y0;
			// Columns wrap, so an azimuth of 350° blends column 23 with column 0, while rows clamp
			// at rows-1.
			int x0 = Mathf.FloorToInt(ph) % 24, x1 = (x0 + 1) % 24;
			float wx = ph - Mathf.Floor(ph);
			return Mathf.Lerp(Mathf.Lerp(g[y0, x0], g[y0, x1], wx), Mathf.Lerp(g[y1, x0], g[y1, x1], wx), wy);
		}

		private static void HwFill(float[,] g, int rows)
		{ // iterative 4-neighbour diffusion, azimuth wraps, pole rows clamp; at most rows+HwLon iterations.
			for (int iter = 0; iter < rows + HwLon; iter++)
			{
				// Neighbours are read from a snapshot of the previous pass, so each pass grows
				// filled regions by one cell.
				var old = (float[,])g.Clone();
				bool any = false;
				for (int y = 0; y < rows; y++)
					for (int x = 0; x < HwLon; x++)
					{
						if (!float.IsNaN(g[y, x])) continue;
						float s = 0f; int c = 0;
						foreach (var (dy, dx) in new[] { (0, -1), (0, 1), (-1, 0), (1, 0) })
						{
							int xx = (x + dx + HwLon) % HwLon, yy = y + dy;
							if (yy < 0 || yy >= rows || float.IsNaN(old[yy, xx])) continue;
							s += old[yy, xx]; c++;
						}
						if (c > 0) g[y, x] = s / c;
						else any = true;
					}
				if (!any) break;
			}
		}

		private static float HwPct(List<float> v, float q)
		{ var s = new List<float>(v); s.Sort(); return s[Mathf.Clamp(Mathf.RoundToInt(q * (s.Count - 1)), 0, s.Count - 1)]; }
	}
}
