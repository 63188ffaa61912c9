/*
 * Shoulder and strap fitting math for moving mesh pieces from the vanilla body onto the race body,
 * with text reports. Each method reads the shared signed-distance surfaces SurfVan (vanilla body,
 * queried at the undeformed position G) and SurfRace (race body, queried at G plus the offset).
 * ShoulderMeasure only reports. ShoulderLift adds to the caller's offset array in place, so it
 * must run after the offsets it corrects have been computed. The strap helpers chain together:
 * StrapTargets and StrapSegments return new positions and per-vertex clearance targets, and
 * StrapStats scores any such positions against those targets.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace FairyRace
{
	internal static partial class FefGearSqueezeMath
	{
		/// <summary>
		/// Builds a synthetic case with a known answer: four 16-point inner rings of radius 0.2
		/// around the origin, and matching outer rings of radius 0.4 centred at x = 0.3, so the
		/// expected scale is 0.4 / 0.2 = 2. The inner point (0.2, 0.2, 0) should land at 0.3 +
		/// 0.2·2 = 0.7 and the axis point at 0.3, with no y change. Returns "ok" or the first
		/// failing check.
		/// </summary>
		internal static string GirthRingSelfCheck()
		{
			var innerBones = new Dictionary<string, GirthBone> { { "Spine", new GirthBone { Head = UnityEngine.Vector3.zero, Axis = UnityEngine.Vector3.up, Len = 0.4f } } };
			var outerBones = new Dictionary<string, GirthBone> { { "Spine", new GirthBone { Head = UnityEngine.Vector3.zero, Axis = UnityEngine.Vector3.up, Len = 0.4f } } };
			var innerPts = new List<UnityEngine.Vector3>();
			var outerPts = new List<UnityEngine.Vector3>();
			var innerDom = new List<string>();
			var outerDom = new List<string>();
			for (int ringIdx = 0; ringIdx < 4; ringIdx++)
			{
				for (int s = 0; s < 16; s++)
				{
					float ang = s * Mathf.PI * 2f / 16f;
					float y = Wmin + ringIdx * 0.07f;
					innerPts.Add(new UnityEngine.Vector3(Mathf.Cos(ang) * 0.2f, y, Mathf.Sin(ang) * 0.2f));
					innerDom.Add("Spine");
					outerPts.Add(new UnityEngine.Vector3(0.3f + Mathf.Cos(ang) * 0.4f, y, Mathf.Sin(ang) * 0.4f));
					outerDom.Add("Spine");
				}
			}
			// Anisotropic fitting is switched off for the GirthPairs call and restored straight
			// after, so the expected result stays a single uniform scale.
			bool aniso = GirthAniso;
			GirthAniso = false;
			string info;
			var pairs = GirthPairs(outerPts.ToArray(), outerDom.ToArray(), innerPts.ToArray(), innerDom.ToArray(), outerBones, innerBones, out info);
			GirthAniso = aniso;
			GirthPair pair;
			if (!pairs.TryGetValue("Spine", out pair))
			{
				return "FAIL no pair";
			}
			if (Mathf.Abs(pair.S - 2f) > 0.02f)
			{
				return "FAIL scale " + pair.S.ToString();
			}
			var probe = new UnityEngine.Vector3[] { new UnityEngine.Vector3(0.2f, 0.2f, 0f), new UnityEngine.Vector3(0f, 0.2f, 0f) };
			var weights = new BoneWeight[] { new BoneWeight { boneIndex0 = 0, weight0 = 1f }, new BoneWeight { boneIndex0 = 0, weight0 = 1f } };
			var moved = GirthOffsets2(probe, new int[0], weights, new string[] { "Spine" }, pairs, out info);
			var ringEnd = probe[0] + moved[0];
			var centreEnd = probe[1] + moved[1];
			if (Mathf.Abs(ringEnd.x - 0.7f) > 0.02f || Mathf.Abs(ringEnd.z) > 0.02f)
			{
				return "FAIL ring vertex landed at " + ringEnd.ToString("0.000");
			}
			if (Mathf.Abs(centreEnd.x - 0.3f) > 0.02f || Mathf.Abs(centreEnd.z) > 0.02f)
			{
				return "FAIL centre vertex landed at " + centreEnd.ToString("0.000");
			}
			if (Mathf.Abs(moved[0].y) > 1e-05f || Mathf.Abs(moved[1].y) > 1e-05f)
			{
				return "FAIL axial shift";
			}
			return "ok";
		}

		/// <summary>
		/// Writes one diagnostic line per island of four or more vertices; nothing here is
		/// modified. All lengths are printed in centimetres with one decimal in invariant culture.
		/// </summary>
		internal static string ShoulderMeasure(UnityEngine.Vector3[] G, int[] tris, List<int[]> isl, UnityEngine.Vector3[] off, string[] dom, Dictionary<string, GirthPair> pairs)
		{
			var ci = CultureInfo.InvariantCulture;
			string F1(float br) => br.ToString("0.0", ci);
			var b = new System.Text.StringBuilder();
			// Maps each vertex to its island index, or -1 if it is in none. If a vertex is listed
			// in several islands, the last island wins.
			var oft = new int[G.Length];
			for (int t = 0; t < oft.Length; t++)
			{
				oft[t] = -1;
			}
			for (int q = 0; q < isl.Count; q++)
			{
				foreach (int x in isl[q])
				{
					oft[x] = q;
				}
			}
			var near = new int[isl.Count];
			var far = new int[isl.Count];
			// A triangle is charged to the island of its first vertex. It counts as flipped when
			// its normal before and after the offset point in opposite directions (negative dot
			// product).
			for (int k = 0; k + 2 < tris.Length; k += 3)
			{
				int i = tris[k], j = tris[k + 1], p = tris[k + 2];
				int q = oft[i];
				if (q >= 0)
				{
					near[q]++;
					UnityEngine.Vector3 a = G[j] - G[i], bb = G[p] - G[i], an = UnityEngine.Vector3.Cross(a, bb), ap = UnityEngine.Vector3.Cross(G[j] + off[j] - G[i] - off[i], G[p] + off[p] - G[i] - off[i]);
					if (UnityEngine.Vector3.Dot(an, ap) < 0)
					{
						far[q]++;
					}
				}
			}
			b.Append("    SHOULDERMEASURE islands (index n diag cm vanilla bbox cm | dom | under VAN body verts/worst | under RACE body verts/worst | centroid out-from-surface van/race cm | centroid move along-bone/radial/rest cm | diag after/before | internal deform rms cm | flipped tris)\n");
			for (int q = 0; q < isl.Count; q++)
			{
				var ring = isl[q];
				if (ring.Length < 4)
				{
					continue;
				}
				UnityEngine.Vector3 min = new Vector3(1e9f, 1e9f, 1e9f), max = -min, centroid = UnityEngine.Vector3.zero, centroidOff = UnityEngine.Vector3.zero;
				foreach (int v in ring)
				{
					min = UnityEngine.Vector3.Min(min, G[v]);
					max = UnityEngine.Vector3.Max(max, G[v]);
					centroid += G[v];
					centroidOff += off[v];
				}
				centroid /= ring.Length;
				centroidOff /= ring.Length;
				// The bounding box after the offset is kept apart from the vanilla box, so the two
				// diagonals can be compared as a size ratio. rms measures how far vertices move
				// relative to the island's mean offset, which is its non-rigid deformation.
				var lo = new UnityEngine.Vector3(1e9f, 1e9f, 1e9f);
				var hi = -lo;
				double sum = 0;
				foreach (int v in ring)
				{
					var w = G[v] + off[v];
					lo = UnityEngine.Vector3.Min(lo, w);
					hi = UnityEngine.Vector3.Max(hi, w);
					sum += (off[v] - centroidOff).sqrMagnitude;
				}
				float diag = (max - min).magnitude, after = (hi - lo).magnitude;
				float rms = Mathf.Sqrt((float)(sum / ring.Length));
				string dm = Dominant(ring, dom);
				int underVan = 0, underRace = 0;
				float worstVan = 0f, worstRace = 0f;
				foreach (int v in ring)
				{
					if (SurfVan != null)
					{
						float sv = SurfVan.Signed(G[v], out _);
						if (sv < 0f)
						{
							underVan++;
							worstVan = Mathf.Max(worstVan, -sv);
						}
					}
					if (SurfRace != null)
					{
						float sr = SurfRace.Signed(G[v] + off[v], out _);
						if (sr < 0f)
						{
							underRace++;
							worstRace = Mathf.Max(worstRace, -sr);
						}
					}
				}
				float outVan = SurfVan != null ? SurfVan.Signed(centroid, out _) : 0f;
				float outRace = SurfRace != null ? SurfRace.Signed(centroid + centroidOff, out _) : 0f;
				string move = "n/a";
				// Splits the mean offset into a part along the bone axis, a part radial from the
				// vanilla bone centre, and a remainder. If the centroid lies on the axis,
				// radialDir is zero and the whole sideways move lands in the remainder.
				if (pairs != null && pairs.TryGetValue(dm, out var pair))
				{
					var radial = centroid - pair.VanCentre;
					radial -= pair.Axis * UnityEngine.Vector3.Dot(radial, pair.Axis);
					var radialDir = radial.sqrMagnitude > 1e-8f ? radial.normalized : UnityEngine.Vector3.zero;
					float along = UnityEngine.Vector3.Dot(centroidOff, pair.Axis);
					float outward = UnityEngine.Vector3.Dot(centroidOff, radialDir);
					var rest = centroidOff - pair.Axis * along - radialDir * outward;
					move = F1(along * 100f) + "/" + F1(outward * 100f) + "/" + F1(rest.magnitude * 100f) + " (piece sits " + F1(radial.magnitude * 100f) + " from the vanilla bone axis)";
				}
				b.Append("    SM ").Append(q).Append(" n").Append(ring.Length).Append(" diag ").Append(F1(diag * 100)).Append(" bbox (").Append(F1(min.x * 100)).Append(",").Append(F1(min.y * 100)).Append(",").Append(F1(min.z * 100)).Append(")-(").Append(F1(max.x * 100)).Append(",").Append(F1(max.y * 100)).Append(",").Append(F1(max.z * 100)).Append(") | ").Append(dm);
				b.Append(" | vanBody ").Append(underVan).Append("/").Append(F1(worstVan * 100)).Append(" | raceBody ").Append(underRace).Append("/").Append(F1(worstRace * 100)).Append(" | out ").Append(F1(outVan * 100)).Append("/").Append(F1(outRace * 100)).Append(" | move ").Append(move).Append(" | diag ").Append(F1(after * 100)).Append("/").Append(F1(diag * 100)).Append(" | deform ").Append(F1(rms * 100)).Append(" | flip ").Append(far[q]).Append("/").Append(near[q]).Append("\n");
			}
			return b.ToString();
		}

		/// <summary>
		/// Pushes shoulder and upper-arm islands outward until they clear the race body by roughly
		/// their vanilla clearance, then returns a summary line. off is updated in place. An empty
		/// string means one of the surfaces is missing.
		/// </summary>
		internal static string ShoulderLift(UnityEngine.Vector3[] G, int[] tris, List<int[]> isl, UnityEngine.Vector3[] off, string[] dom)
		{
			long Key(UnityEngine.Vector3 cd) => UnityEngine.Mathf.RoundToInt(cd.x * 5000) * 73856093L ^ UnityEngine.Mathf.RoundToInt(cd.y * 5000) * 19349663L ^ UnityEngine.Mathf.RoundToInt(cd.z * 5000) * 83492791L;
			var ci = CultureInfo.InvariantCulture;
			string F1(float bx) => bx.ToString("0.0", ci);
			var b = new System.Text.StringBuilder();
			if (SurfRace == null || SurfVan == null)
			{
				return "";
			}
			var lifted = new bool[G.Length];
			var liftedIsl = new List<int>();
			for (int q = 0; q < isl.Count; q++)
			{
				// An island is skipped if it is below ShlMinVerts, or if it belongs to s_asmIsl
				// while ShlStack is off. Only islands whose dominant bone is a shoulder or
				// upper-arm bone are lifted.
				if (isl[q].Length < ShlMinVerts || !ShlStack && s_asmIsl.Contains(q))
				{
					continue;
				}
				var dm = Dominant(isl[q], dom);
				if (dm != "LeftShoulder" && dm != "RightShoulder" && dm != "LeftArm" && dm != "RightArm")
				{
					continue;
				}
				liftedIsl.Add(q);
				foreach (int x in isl[q])
				{
					lifted[x] = true;
				}
			}
			if (liftedIsl.Count == 0)
			{
				return "    SHOULDERLIFT: no island\n";
			}
			var adjacent = new List<int>[G.Length];
			for (int x = 0; x < G.Length; x++)
			{
				if (lifted[x])
				{
					adjacent[x] = new List<int>();
				}
			}
			// Builds adjacency from triangle edges where both ends are lifted. An edge shared by
			// two triangles is added twice, which doubles its weight in the averaging later on.
			for (int k = 0; k + 2 < tris.Length; k += 3)
			{
				for (int v = 0; v < 3; v++)
				{
					int x = tris[k + v], y = tris[k + (v + 1) % 3];
					if (lifted[x] && lifted[y])
					{
						adjacent[x].Add(y);
						adjacent[y].Add(x);
					}
				}
			}
			// Buckets vertices by position rounded to a 1/5000 grid, which is 0.2 mm. Vertices
			// within 1e-4 in the same bucket are linked so that split seams move together.
			var jawDentAgreed = new Dictionary<long, List<int>>();
			for (int x = 0; x < G.Length; x++)
			{
				if (lifted[x])
				{
					long key = Key(G[x]);
					if (!jawDentAgreed.TryGetValue(key, out var list))
					{
						list = new List<int>();
						jawDentAgreed[key] = list;
					}
					list.Add(x);
				}
			}
			foreach (var list in jawDentAgreed.Values)
			{
				if (list.Count > 1)
				{
					foreach (int x in list)
					{
						foreach (int y in list)
						{
							if (x != y && (G[x] - G[y]).sqrMagnitude < 1e-8f)
							{
								adjacent[x].Add(y);
							}
						}
					}
				}
			}
			var lift = new UnityEngine.Vector3[G.Length];
			float cap = ShlCapCm / 100f;
			int needed = 0;
			float worst = 0f;
			for (int v = 0; v < G.Length; v++)
			{
				if (!lifted[v])
				{
					continue;
				}
				// The race clearance is measured at the offset position, but the push direction is
				// the vanilla surface normal at the undeformed position.
				var p = G[v] + off[v];
				float rc = SurfRace.Signed(p, out _);
				float vc = SurfVan.Signed(G[v], out var vn);
				if (vn.sqrMagnitude < 1e-8f)
				{
					continue;
				}
				vn.Normalize();
				// The target is the vertex's own vanilla clearance, clamped to [ShlMinCm,
				// ShlMaxCm] cm. A vertex already meeting it gets no lift.
				float want = Mathf.Clamp(vc, ShlMinCm / 100f, ShlMaxCm / 100f);
				if (rc >= want)
				{
					continue;
				}
				float step = 0f;
				bool found = false;
				// Marches outward in Relief steps until the race clearance reaches the target. For
				// example, with Relief at 0.5 cm and a 3 cm cap, it tries 0.5, 1.0, 1.5 cm and so
				// on. If no step is enough, the full cap is used.
				for (float d = Relief; d <= cap; d += Relief)
				{
					if (SurfRace.Signed(p + vn * d, out _) >= want)
					{
						step = d;
						found = true;
						break;
					}
				}
				if (!found)
				{
					step = cap;
				}
				lift[v] = vn * step;
				needed++;
				worst = Mathf.Max(worst, step);
			}
			// Two dilation passes: each lifted vertex takes its largest-magnitude neighbour lift
			// from the previous pass. A single lifted vertex therefore spreads to rings up to two
			// edges away, so neighbours are not left behind.
			for (int pass = 0; pass < 2; pass++)
			{
				var delta = (UnityEngine.Vector3[])lift.Clone();
				for (int v = 0; v < G.Length; v++)
				{
					if (lifted[v])
					{
						foreach (int y in adjacent[v])
						{
							if (lift[y].sqrMagnitude > delta[v].sqrMagnitude)
							{
								delta[v] = lift[y];
							}
						}
					}
				}
				lift = delta;
			}
			// Each smoothing pass sets a vertex to half its own lift plus half the average of its
			// neighbours. Reading from lift and writing into next keeps each pass
			// order-independent.
			for (int pass = 0; pass < ShlSmooth; pass++)
			{
				var next = (UnityEngine.Vector3[])lift.Clone();
				for (int v = 0; v < G.Length; v++)
				{
					if (lifted[v] && adjacent[v].Count != 0)
					{
						UnityEngine.Vector3 avg = UnityEngine.Vector3.zero;
						foreach (int y in adjacent[v])
						{
							avg += lift[y];
						}
						avg /= adjacent[v].Count;
						next[v] = 0.5f * avg + 0.5f * lift[v];
					}
				}
				lift = next;
			}
			int underBefore = 0, underAfter = 0;
			float worstBefore = 0f, worstAfter = 0f;
			for (int x = 0; x < G.Length; x++)
			{
				if (lifted[x])
				{
					float cb = SurfRace.Signed(G[x] + off[x], out _);
					if (cb < 0f)
					{
						underBefore++;
						worstBefore = Mathf.Max(worstBefore, -cb);
					}
					// Only the ShlMix fraction of the lift is applied. The race-body penetration
					// count is taken both before and after, for the report.
					off[x] += ShlMix * lift[x];
					float ca = SurfRace.Signed(G[x] + off[x], out _);
					if (ca < 0f)
					{
						underAfter++;
						worstAfter = Mathf.Max(worstAfter, -ca);
					}
				}
			}
			b.Append("    SHOULDERLIFT: " + liftedIsl.Count + " islands, " + needed + " verts needed a lift (worst " + F1(worst * 100) + " cm); under race body before " + underBefore + " worst " + F1(worstBefore * 100) + " cm, after " + underAfter + " worst " + F1(worstAfter * 100) + " cm (mix " + ShlMix.ToString("0.00", ci) + ")\n");
			return b.ToString();
		}

		/// <summary>
		/// For each vertex, the target clearance is its vanilla clearance clamped to
		/// [StrapMinClrCm, StrapMaxClrCm] cm. It starts from G + off and returns the pushed
		/// positions; the targets come out through tgt.
		/// </summary>
		private static UnityEngine.Vector3[] StrapTargets(UnityEngine.Vector3[] G, int[] vs, UnityEngine.Vector3[] off, out float[] tgt)
		{
			var expanded = new UnityEngine.Vector3[vs.Length];
			tgt = new float[vs.Length];
			for (int t = 0; t < vs.Length; t++)
			{
				int v = vs[t];
				var p0 = G[v] + off[v];
				float surfaceClearance;
				surfaceClearance = Mathf.Clamp(SurfVan.Signed(G[v], out _), StrapMinClrCm / 100f, StrapMaxClrCm / 100f);
				tgt[t] = surfaceClearance;
				// Up to four Newton-style steps move the point along the race normal by the
				// remaining shortfall. A reading of 8 or more ends the loop with the point left
				// where it is; StrapStats also leaves such readings out.
				for (int iter = 0; iter < 4; iter++)
				{
					float rc = SurfRace.Signed(p0, out var rn);
					if (rc >= 8)
					{
						break;
					}
					if (rc >= surfaceClearance)
					{
						break;
					}
					p0 += rn * (surfaceClearance - rc);
				}
				expanded[t] = p0;
			}
			return expanded;
		}

		/// <summary>
		/// Power iteration on the 3×3 covariance of the points, for 40 steps from a fixed skewed
		/// start. It returns the unit direction of largest spread, and its sign is not fixed. The
		/// accumulators stand for xx, xy, xz, yy, yz and zz in that order, despite their names. If
		/// the covariance is zero, the normalized start vector is returned.
		/// </summary>
		private static UnityEngine.Vector3 PrincipalAxis(UnityEngine.Vector3[] pts)
		{
			var centroid = UnityEngine.Vector3.zero;
			foreach (var p in pts)
			{
				centroid += p;
			}
			centroid /= pts.Length;
			double yy = 0, xz = 0, yz = 0, zz = 0, xy = 0, yx = 0;
			foreach (var p in pts)
			{
				var d = p - centroid;
				yy += d.x * d.x;
				xz += d.x * d.y;
				yz += d.x * d.z;
				zz += d.y * d.y;
				xy += d.y * d.z;
				yx += d.z * d.z;
			}
			var v = new UnityEngine.Vector3(1f, 0.3f, 0.2f).normalized;
			for (int k = 0; k < 40; k++)
			{
				var nv = new UnityEngine.Vector3((float)(yy * v.x + xz * v.y + yz * v.z), (float)(xz * v.x + zz * v.y + xy * v.z), (float)(yz * v.x + xy * v.y + yx * v.z));
				if (nv.sqrMagnitude < 1e-20f)
				{
					break;
				}
				v = nv.normalized;
			}
			return v;
		}

		/// <summary>
		/// Cuts the strap into K slices along its principal axis and fits a rigid copy of the whole
		/// strap to each slice's local body frame. Each vertex's result is a blend of the copies
		/// from its two nearest slice centres.
		/// </summary>
		private static UnityEngine.Vector3[] StrapSegments(UnityEngine.Vector3[] G, int[] vs, UnityEngine.Vector3[] Q, float[] tgt, int K, UnityEngine.Vector3[] off, UnityEngine.Vector3 axV, UnityEngine.Vector3 axR, out string info)
		{
			int V = vs.Length;
			var pts = new UnityEngine.Vector3[V];
			for (int t = 0; t < V; t++)
			{
				pts[t] = G[vs[t]];
			}
			var axis = PrincipalAxis(pts);
			var centroid = UnityEngine.Vector3.zero;
			foreach (var p in pts)
			{
				centroid += p;
			}
			centroid /= V;
			float min = 1e9f, max = -1e9f;
			var along = new float[V];
			for (int t = 0; t < V; t++)
			{
				along[t] = UnityEngine.Vector3.Dot(pts[t] - centroid, axis);
				min = UnityEngine.Mathf.Min(min, along[t]);
				max = UnityEngine.Mathf.Max(max, along[t]);
			}
			// Slice centres sit mid-bin. For example, with span 0.1 and K = 4, step is 0.025,
			// centres are at min + 0.0125, 0.0375 and so on, and a vertex 0.06 along goes to bin
			// 2. The 0.0001 floor avoids dividing by a zero span.
			float span = UnityEngine.Mathf.Max(0.0001f, max - min), step = span / K;
			var pos = new float[K];
			for (int k = 0; k < K; k++)
			{
				pos[k] = min + (k + 0.5f) * step;
			}
			var bin = new int[V];
			for (int t = 0; t < V; t++)
			{
				bin[t] = UnityEngine.Mathf.Clamp((int)((along[t] - min) / step), 0, K - 1);
			}
			var segs = new UnityEngine.Vector3[K][];
			var sb = new System.Text.StringBuilder();
			var ci = CultureInfo.InvariantCulture;
			for (int k = 0; k < K; k++)
			{
				var members = new List<int>();
				for (int t = 0; t < V; t++)
				{
					if (bin[t] == k)
					{
						members.Add(t);
					}
				}
				// A slice with fewer than four members widens to every vertex within one step of
				// its centre, so that its centroid and normals stay meaningful.
				if (members.Count < 4)
				{
					members.Clear();
					for (int t = 0; t < V; t++)
					{
						if (UnityEngine.Mathf.Abs(along[t] - pos[k]) <= step)
						{
							members.Add(t);
						}
					}
				}
				var mid = UnityEngine.Vector3.zero;
				var midO = UnityEngine.Vector3.zero;
				foreach (int t in members)
				{
					mid += pts[t];
					midO += pts[t] + off[vs[t]];
				}
				mid /= members.Count;
				midO /= members.Count;
				// Slice clearance is the vanilla clearance at the slice centroid, clamped to
				// [StrapMinClrCm, 2·StrapMaxClrCm] cm. hi then moves the offset centroid along the
				// race normal so that it sits at that clearance. When the race reading is 8 or
				// more, it is taken as zero and the vanilla normal is used instead.
				float Q2 = UnityEngine.Mathf.Clamp(SurfVan.Signed(mid, out var nv), StrapMinClrCm / 100f, StrapMaxClrCm * 2 / 100f);
				if (nv.sqrMagnitude < 1e-8f)
				{
					nv = UnityEngine.Vector3.up;
				}
				nv.Normalize();
				float vg = SurfRace.Signed(midO, out var nr);
				if (vg >= 8 || nr.sqrMagnitude < 1e-8f)
				{
					nr = nv;
				}
				nr.Normalize();
				var hi = midO + nr * (Q2 - (vg >= 8 ? 0 : vg));
				var rot = UnityEngine.Quaternion.identity;
				// With StrapFramePieces on, the rotation maps the vanilla frame (axV flattened
				// against nv, with nv as up) onto the race frame (axR flattened against nr, with
				// nr as up), so the piece keeps its heading as well as its tilt. Otherwise only
				// the normal is turned, from nv to nr.
				if (StrapFramePieces)
				{
					var ph = axV - nv * UnityEngine.Vector3.Dot(axV, nv);
					var vh = axR - nr * UnityEngine.Vector3.Dot(axR, nr);
					rot = ph.sqrMagnitude > 1e-8f && vh.sqrMagnitude > 1e-8f ? UnityEngine.Quaternion.LookRotation(vh.normalized, nr) * UnityEngine.Quaternion.Inverse(UnityEngine.Quaternion.LookRotation(ph.normalized, nv)) : UnityEngine.Quaternion.FromToRotation(nv, nr);
				}
				float s = 1f;
				var sub = new UnityEngine.Vector3[V];
				// Every strap vertex is placed in every slice's copy, not only that slice's
				// members, so that the blend step further down has a value from both neighbouring
				// slices.
				for (int t = 0; t < V; t++)
				{
					sub[t] = hi + s * (rot * (pts[t] - mid));
				}
				float Q3 = 0f;
				var Q4 = UnityEngine.Vector3.zero;
				// Only this slice's members vote on a correction. Each shortfall over 2 mm adds
				// its race normal weighted by the shortfall. The copy then moves along the summed
				// direction by the largest shortfall, capped at StrapCapCm.
				for (int t = 0; t < V; t++)
				{
					if (bin[t] == k)
					{
						float gbr = SurfRace.Signed(sub[t], out var gv);
						if (!(gbr >= 8))
						{
							float lift = tgt[t] - gbr;
							if (lift > 0.002f)
							{
								Q4 += gv * lift;
								Q3 = UnityEngine.Mathf.Max(Q3, lift);
							}
						}
					}
				}
				var co = UnityEngine.Vector3.zero;
				if (Q3 > 0 && Q4.sqrMagnitude > 1e-12f)
				{
					co = Q4.normalized * UnityEngine.Mathf.Min(Q3, StrapCapCm / 100f);
				}
				for (int t = 0; t < V; t++)
				{
					sub[t] += co;
				}
				segs[k] = sub;
				sb.Append(" seg").Append(k).Append("[n").Append(members.Count).Append(" scale ").Append(s.ToString("0.00", ci)).Append(" rot ").Append(UnityEngine.Quaternion.Angle(UnityEngine.Quaternion.identity, rot).ToString("0")).Append("d push ").Append((co.magnitude * 100f).ToString("0.0", ci)).Append("cm]");
			}
			var outP = new UnityEngine.Vector3[V];
			for (int t = 0; t < V; t++)
			{
				// u is the position in slice-centre units. For example, u = 1.3 blends slices 1
				// and 2 at 0.3. A negative u, in the first half-bin, uses slice 0 alone. Past the
				// last centre, both indices clamp to K - 1.
				float u = (along[t] - pos[0]) / step;
				if (K == 1)
				{
					outP[t] = segs[0][t];
					continue;
				}
				int a = UnityEngine.Mathf.Clamp(UnityEngine.Mathf.FloorToInt(u), 0, K - 1), a2 = UnityEngine.Mathf.Min(a + 1, K - 1);
				float frac = UnityEngine.Mathf.Clamp01(u - a);
				if (u < 0)
				{
					a = 0;
					a2 = 0;
					frac = 0;
				}
				outP[t] = UnityEngine.Vector3.Lerp(segs[a][t], segs[a2][t], frac);
			}
			info = sb.ToString();
			return outP;
		}

		/// <summary>
		/// Scores positions against the race body, ignoring readings of 8 or more. Short means more
		/// than 5 mm below the vertex's target. When every reading is skipped, the mean prints as
		/// "-" and highest keeps its -1e9 start value.
		/// </summary>
		private static string StrapStats(UnityEngine.Vector3[] pos, float[] tgt, string name)
		{
			var ci = CultureInfo.InvariantCulture;
			int clipped = 0, short2 = 0;
			float worst = 0, highest = -1e9f;
			float sum = 0;
			int n = 0;
			for (int t = 0; t < pos.Length; t++)
			{
				float gc = SurfRace.Signed(pos[t], out var gn);
				if (gc >= 8)
				{
					continue;
				}
				n++;
				sum += gc;
				if (gc < 0)
				{
					clipped++;
					worst = Mathf.Max(worst, -gc);
				}
				if (gc < tgt[t] - 0.005f)
				{
					short2++;
				}
				highest = Mathf.Max(highest, gc);
			}
			return name + ": under race body " + clipped + " worst " + (worst * 100f).ToString("0.0", ci) + " cm, short of vanilla clearance " + short2 + ", mean clearance " + (n > 0 ? (sum / n * 100f).ToString("0.0", ci) : "-") + " cm, highest " + (highest * 100f).ToString("0.0", ci) + " cm";
		}
	}
}
