/*
 * Answers spatial and per-vertex queries while a shell mesh is built over a skinned body. Place
 * and RadialHit both search a uniform grid (cells, sized gx by gy by gz, with edge length cell)
 * that lists the triangles of the vtri/vv mesh. Place looks for the nearest triangle and blends
 * its UVs, and RadialHit marches a ray and tests triangles for intersection. Both share the stamp
 * array and the stampNo counter so that each triangle is tested once per query. Both also filter
 * triangles by comparing the five-value qG against each triangle's tG, so qG must be set before a
 * call. The other helpers classify vertices and triangles by their strongest bone or by flags,
 * build quantized position keys, and add vertices to the parallel lists sfSrc, pos, nrm, uvs and
 * wts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;
namespace FairyRace
{
	public partial class FefRaceModelBody : MonoBehaviour
	{
		private sealed partial class ShellBuild
		{
			/// <summary>
			/// Searches Chebyshev shells of grid cells outward from the query cell, up to ring 14.
			/// It returns the UV, interpolated from the closest accepted triangle, and that
			/// triangle's island. A negative island accepts every island.
			/// </summary>
			internal bool Place(Vector3 p, bool useG, int island, out Vector2 uvOut, out int islOut)
			{
				// A new stamp value means marks left by earlier queries no longer match, so a
				// triangle listed in several cells is measured only once.
				int stampValue = stampNo;
				stampNo = stampValue + 1;
				float bestSq = float.MaxValue;
				int bestTri = -1;
				Vector3 bestBary = Vector3.zero;
				int cellX = CellX(p.x);
				int cellY = CellY(p.y);
				int cellZ = CellZ(p.z);
				for (int ring = 0; ring <= 14; ring++)
				{
					for (int i = Mathf.Max(0, cellX - ring); i <= Mathf.Min(gx - 1, cellX + ring); i++)
					{
						for (int j = Mathf.Max(0, cellY - ring); j <= Mathf.Min(gy - 1, cellY + ring); j++)
						{
							for (int k = Mathf.Max(0, cellZ - ring); k <= Mathf.Min(gz - 1, cellZ + ring); k++)
							{
								// Cells inside this cube were already visited on smaller rings, so
								// only the shell exactly ring cells away is scanned.
								if (Mathf.Max(Mathf.Abs(i - cellX), Mathf.Max(Mathf.Abs(j - cellY), Mathf.Abs(k - cellZ))) != ring)
								{
									continue;
								}
								// Flat index layout: x is the slowest axis and z is the fastest.
								List<int> bucket = cells[(i * gy + j) * gz + k];
								if (bucket == null)
								{
									continue;
								}
								List<int>.Enumerator enumerator = bucket.GetEnumerator();
								while (enumerator.MoveNext())
								{
									int tri = enumerator.Current;
									if (stamp[tri] == stampNo)
									{
										continue;
									}
									// The mark is set before the island and overlap filters, so a
									// rejected triangle is also skipped when it appears again in
									// another cell.
									stamp[tri] = stampNo;
									if (island >= 0 && tIsl[tri] != island)
									{
										continue;
									}
									if (useG)
									{
										float overlap = 0f;
										// The overlap is the sum of the element-wise minimums.
										// With qG=(1,0,0,0,0), a triangle whose first entry is 0.3
										// scores 0.3 and passes, while a first entry of 0.1 is
										// rejected.
										for (int g = 0; g < 5; g++)
										{
											overlap += Mathf.Min(qG[g], tG[tri * 5 + g]);
										}
										if (overlap < 0.2f)
										{
											continue;
										}
									}
									Vector3 closest = FefRaceModelBody.SkClosest(p, vv[vtri[tri * 3]], vv[vtri[tri * 3 + 1]], vv[vtri[tri * 3 + 2]], out var bary);
									float distSq = (closest - p).sqrMagnitude;
									if (distSq < bestSq)
									{
										bestSq = distSq;
										bestTri = tri;
										bestBary = bary;
										// qCp and qBt keep the closest point and triangle of the
										// latest query for use after the call.
										qCp = closest;
										qBt = tri;
									}
								}
							}
						}
					}
					// The query point lies inside its own cell, so any triangle first met on a
					// later ring is at least ring*cell away. With cell=0.1, a best distance of
					// 0.15 found by ring 2 (limit 0.2) cannot be beaten, and the search stops.
					if (bestTri >= 0 && Mathf.Sqrt(bestSq) <= (float)ring * cell)
					{
						break;
					}
				}
				// When every cell within 14 rings is empty or filtered out, the outputs stay at
				// zero UV and island -1, and the method returns false.
				uvOut = Vector2.zero;
				islOut = -1;
				if (bestTri < 0)
				{
					return false;
				}
				// Barycentric weights from SkClosest blend the three corner UVs.
				uvOut = vuv[vtri[bestTri * 3]] * bestBary.x + vuv[vtri[bestTri * 3 + 1]] * bestBary.y + vuv[vtri[bestTri * 3 + 2]] * bestBary.z;
				islOut = tIsl[bestTri];
				return true;
			}
			/// <summary>
			/// Steps from o along d in half-cell increments. Each new cell's triangles get a
			/// Möller–Trumbore ray test. The kept hit is the one whose ray parameter is closest to
			/// rP, not the first one along the ray.
			/// </summary>
			internal bool RadialHit(Vector3 o, Vector3 d, float rP, out Vector3 hit)
			{
				int stampValue = stampNo;
				stampNo = stampValue + 1;
				hit = Vector3.zero;
				float bestErr = float.MaxValue;
				// The search length is at least twice rP. For rP=1 and cell=0.1 it is max(2,
				// 1.6)=2, and for rP=0.1 it is max(0.2, 0.7)=0.7.
				float maxDist = Mathf.Max(2f * rP, rP + 6f * cell);
				int lastCell = -1;
				for (float step = 0f; step <= maxDist; step += cell * 0.5f)
				{
					Vector3 sample = o + d * step;
					int cellIndex = (CellX(sample.x) * gy + CellY(sample.y)) * gz + CellZ(sample.z);
					// Half-cell steps often land in the same cell twice in a row, and lastCell
					// skips those repeats.
					if (cellIndex == lastCell)
					{
						continue;
					}
					lastCell = cellIndex;
					List<int> bucket = cells[cellIndex];
					if (bucket == null)
					{
						continue;
					}
					List<int>.Enumerator enumerator = bucket.GetEnumerator();
					while (enumerator.MoveNext())
					{
						int tri = enumerator.Current;
						if (stamp[tri] == stampNo)
						{
							continue;
						}
						stamp[tri] = stampNo;
						float overlap = 0f;
						for (int g = 0; g < 5; g++)
						{
							overlap += Mathf.Min(qG[g], tG[tri * 5 + g]);
						}
						if (overlap < 0.2f)
						{
							continue;
						}
						Vector3 v0 = vv[vtri[tri * 3]];
						Vector3 edge1 = vv[vtri[tri * 3 + 1]] - v0;
						Vector3 edge2 = vv[vtri[tri * 3 + 2]] - v0;
						Vector3 pvec = Vector3.Cross(d, edge2);
						float det = Vector3.Dot(edge1, pvec);
						// A determinant near zero means the ray runs parallel to the triangle's
						// plane.
						if (Mathf.Abs(det) < 1E-12f)
						{
							continue;
						}
						float invDet = 1f / det;
						Vector3 tvec = o - v0;
						float u = Vector3.Dot(tvec, pvec) * invDet;
						// The small tolerance on u and v keeps hits that land exactly on an edge
						// shared by two triangles.
						if (u < -0.0001f || u > 1.0001f)
						{
							continue;
						}
						Vector3 qvec = Vector3.Cross(tvec, edge1);
						float v = Vector3.Dot(d, qvec) * invDet;
						if (v < -0.0001f || u + v > 1.0001f)
						{
							continue;
						}
						float dist = Vector3.Dot(edge2, qvec) * invDet;
						// Only intersections in front of o and within maxDist count. The return
						// value is true once any hit has been accepted.
						if (!(dist <= 0f) && !(dist > maxDist) && Mathf.Abs(dist - rP) < bestErr)
						{
							bestErr = Mathf.Abs(dist - rP);
							hit = o + d * dist;
						}
					}
				}
				return bestErr < float.MaxValue;
			}
			/// <summary>
			/// Takes the bone with the largest weight, and on ties the earlier slot wins. The
			/// vertex counts as fill when that bone is in range and not flagged in isHead.
			/// </summary>
			internal bool IsFillVert(int vi)
			{
				BoneWeight weight = rbw[vi];
				int bone = weight.boneIndex0;
				float best = weight.weight0;
				if (weight.weight1 > best)
				{
					best = weight.weight1;
					bone = weight.boneIndex1;
				}
				if (weight.weight2 > best)
				{
					best = weight.weight2;
					bone = weight.boneIndex2;
				}
				if (weight.weight3 > best)
				{
					best = weight.weight3;
					bone = weight.boneIndex3;
				}
				if (bone >= 0 && bone < nR)
				{
					return !isHead[bone];
				}
				return false;
			}
			internal bool IsBodyTri(int t)
			{
				// All three corners must pass both the ok and the baseOk flags.
				if (ok[rtri[t * 3]] && ok[rtri[t * 3 + 1]] && ok[rtri[t * 3 + 2]] && baseOk[rtri[t * 3]] && baseOk[rtri[t * 3 + 1]])
				{
					return baseOk[rtri[t * 3 + 2]];
				}
				return false;
			}
			/// <summary>
			/// The position is pushed out along the normal by off. It uses envPos/envN when
			/// present, otherwise the rest normal ln when hasN is set. The five lists grow
			/// together, so the returned index addresses all of them.
			/// </summary>
			internal int AddVertex(int i, Vector2 uv)
			{
				sfSrc.Add(i);
				pos.Add((envPos != null) ? (envPos[i] + envN[i] * off) : (rv[i] + (hasN ? (ln[i] * off) : Vector3.zero)));
				nrm.Add((envN != null) ? envN[i] : (hasN ? rn[i] : Vector3.up));
				uvs.Add(uv);
				wts.Add(rbw[i]);
				return pos.Count - 1;
			}
			internal bool CoveredUv(Vector2 s2)
			{
				return FefRaceModelBody.Covered(ac, al, s2, th);
			}
			/// <summary>
			/// Only the first corner's strongest bone decides, so the other two corners are
			/// ignored.
			/// </summary>
			internal bool IsEnvelopeTri(int t)
			{
				BoneWeight weight = rbw[rtri[t * 3]];
				int bone = weight.boneIndex0;
				float best = weight.weight0;
				if (weight.weight1 > best)
				{
					best = weight.weight1;
					bone = weight.boneIndex1;
				}
				if (weight.weight2 > best)
				{
					best = weight.weight2;
					bone = weight.boneIndex2;
				}
				if (weight.weight3 > best)
				{
					bone = weight.boneIndex3;
				}
				if (bone >= 0 && bone < rbones.Length && rbones[bone] != null)
				{
					return FefRaceModelBody.PaintEnvRegion(rbones[bone].name);
				}
				return false;
			}
			internal Vector3Int FootKey(int v, float fq)
			{
				// Rounds rest positions scaled by fq, so vertices closer than the rounding step
				// share a key. With fq=1000, x=0.12345 becomes 123.
				return new Vector3Int(Mathf.RoundToInt(rv[v].x * fq), Mathf.RoundToInt(rv[v].y * fq), Mathf.RoundToInt(rv[v].z * fq));
			}
			internal Vector3? BonePos(string nm)
			{
				if (!rIdx.TryGetValue(nm, out var index) || index >= rbp.Length)
				{
					return null;
				}
				// The inverse bind pose maps the mesh-space origin to the bone's bind position. It
				// returns null for unknown names or for indices past rbp.
				return rbp[index].inverse.MultiplyPoint3x4(Vector3.zero);
			}
			internal bool TailSkip(int v)
			{
				// Unlike the other classifiers, this one reads only boneIndex0 and ignores the
				// weights.
				int boneIndex = rbw[v].boneIndex0;
				string boneName = ((boneIndex >= 0 && boneIndex < rbones.Length && !(rbones[boneIndex] == null)) ? rbones[boneIndex].name : "");
				if (!boneName.Contains("Toe"))
				{
					return boneName.EndsWith("Foot");
				}
				return true;
			}
			/// <summary>
			/// Uses the same strongest-bone test as IsEnvelopeTri, but for a single vertex.
			/// </summary>
			internal bool Tileable(int v)
			{
				BoneWeight weight = rbw[v];
				int bone = weight.boneIndex0;
				float best = weight.weight0;
				if (weight.weight1 > best)
				{
					best = weight.weight1;
					bone = weight.boneIndex1;
				}
				if (weight.weight2 > best)
				{
					best = weight.weight2;
					bone = weight.boneIndex2;
				}
				if (weight.weight3 > best)
				{
					bone = weight.boneIndex3;
				}
				if (bone >= 0 && bone < rbones.Length && rbones[bone] != null)
				{
					return FefRaceModelBody.PaintEnvRegion(rbones[bone].name);
				}
				return false;
			}
			internal bool Touching(int x, int y)
			{
				// Triangles touch when they are the same triangle or share at least one vertex
				// index.
				if (x == y)
				{
					return true;
				}
				for (int i = 0; i < 3; i++)
				{
					for (int j = 0; j < 3; j++)
					{
						if (vtri[x * 3 + i] == vtri[y * 3 + j])
						{
							return true;
						}
					}
				}
				return false;
			}
			internal string BoneKey(int bi)
			{
				string boneName = ((bi >= 0 && bi < rbones.Length && !(rbones[bi] == null)) ? rbones[bi].name : "?");
				// The test order matters: "UpLeg" also ends with "Leg" and "ForeArm" also ends
				// with "Arm", so the more specific checks come first. "LeftUpLeg" gives "thigh"
				// and "LeftLeg" gives "shin". An invalid index gives "other:?".
				if (boneName.Contains("Toe") || boneName.EndsWith("Foot"))
				{
					return "foot";
				}
				if (boneName.EndsWith("UpLeg"))
				{
					return "thigh";
				}
				if (boneName.EndsWith("Leg"))
				{
					return "shin";
				}
				if (boneName == "Hips")
				{
					return "hips";
				}
				if (boneName.StartsWith("Spine"))
				{
					return "torso";
				}
				if (boneName.Contains("ForeArm"))
				{
					return "forearm";
				}
				if (boneName.Contains("Hand"))
				{
					return "hand";
				}
				if (boneName.Contains("Shoulder") || boneName.EndsWith("Arm"))
				{
					return "upperarm";
				}
				if (!(boneName == "Neck"))
				{
					if (boneName.StartsWith("Head") || boneName == "Jaw")
					{
						return "head";
					}
					return "other:" + boneName;
				}
				return "neck";
			}
			internal void Audit(string k, float a, float vp)
			{
				// The four totals per key are count, area sum, sum of area times vp, and area
				// counted only where vp ≥ 0. Dividing slot 2 by slot 3 gives an area-weighted mean
				// of vp in which negative vp values are left out.
				if (!aud.TryGetValue(k, out var totals))
				{
					totals = new float[4];
					aud[k] = totals;
				}
				totals[0]++;
				totals[1] += a;
				if (vp >= 0f)
				{
					totals[2] += a * vp;
					totals[3] += a;
				}
			}
			internal bool PaintedUv(Vector2 s2)
			{
				return FefRaceModelBody.Covered(ac, al, s2, th);
			}
			// The tail pass keys its vertices on the posed positions rvT, quantized by qd.
			internal Vector3Int TailKey(int v, float qd)
			{
				return new Vector3Int(Mathf.RoundToInt(rvT[v].x * qd), Mathf.RoundToInt(rvT[v].y * qd), Mathf.RoundToInt(rvT[v].z * qd));
			}
		}

		private sealed class bjq
		{
			public float qd;

			public ShellBuild rlu;

			internal Vector3Int rlv(int v)
			{
				// Gives the same quantized key as TailKey, for the ShellBuild held in rlu.
				return new Vector3Int(Mathf.RoundToInt(rlu.rvT[v].x * qd), Mathf.RoundToInt(rlu.rvT[v].y * qd), Mathf.RoundToInt(rlu.rvT[v].z * qd));
			}
		}

		private sealed class bjr
		{
			public SqSkinned cs;

			public FefRaceModelBody rlw;

			public float span;

			public CultureInfo ci;

			public float vC;

			public float vspan;

			public Func<int, bool> rlx;
			/// <summary>
			/// True for bones whose names contain Arm, Hand, Shoulder, Finger or Thumb.
			/// Out-of-range indices are false.
			/// </summary>
			internal bool rly(int b)
			{
				if (b >= 0 && b < cs.BoneNames.Length)
				{
					if (!cs.BoneNames[b].Contains("Arm") && !cs.BoneNames[b].Contains("Hand") && !cs.BoneNames[b].Contains("Shoulder") && !cs.BoneNames[b].Contains("Finger"))
					{
						return cs.BoneNames[b].Contains("Thumb");
					}
					return true;
				}
				return false;
			}
			/// <summary>
			/// Adds the bone matrix's 3x3 part to a.A, scaled by wt over a.tot. Weights of zero or
			/// less are skipped. Across calls whose weights sum to a.tot, the result is a weighted
			/// average.
			/// </summary>
			internal void rlz(int b, float wt, ref bjs a)
			{
				if (!(wt <= 0f))
				{
					Matrix4x4 boneMatrix = cs.M[b];
					float share = wt / a.tot;
					a.A.m00 += share * boneMatrix.m00;
					a.A.m01 += share * boneMatrix.m01;
					a.A.m02 += share * boneMatrix.m02;
					a.A.m10 += share * boneMatrix.m10;
					a.A.m11 += share * boneMatrix.m11;
					a.A.m12 += share * boneMatrix.m12;
					a.A.m20 += share * boneMatrix.m20;
					a.A.m21 += share * boneMatrix.m21;
					a.A.m22 += share * boneMatrix.m22;
				}
			}

			internal string rma(float h)
			{
				// Height relative to m_trCR in units of span, formatted with three decimals using
				// ci.
				return ((h - rlw.m_trCR) / span).ToString("0.000", ci);
			}

			internal string rmb(float h)
			{
				// Same as rma, but relative to vC and in units of vspan.
				return ((h - vC) / vspan).ToString("0.000", ci);
			}
		}

		[StructLayout(LayoutKind.Auto)]
		private struct bfh
		{
			public Transform[] bones;
		}

		[StructLayout(LayoutKind.Auto)]
		private struct bfi
		{
			public float w;
		}

		[StructLayout(LayoutKind.Auto)]
		private struct bgg
		{
			public SqSkinned rs;
		}

		[StructLayout(LayoutKind.Auto)]
		private struct bgh
		{
			public List<string> nm;

			public List<float> ww;
		}

		[StructLayout(LayoutKind.Auto)]
		private struct bgj
		{
			public Vector3 cx;

			public Vector3 cy;

			public Vector3 cz;

			public float tot;
		}

		[StructLayout(LayoutKind.Auto)]
		private struct bid
		{
			public Transform[] bones;

			public bool boot;

			public float s;

			public FefRaceModelBody rjw;
		}

		[StructLayout(LayoutKind.Auto)]
		private struct bip
		{
			public Transform head;
		}

		[StructLayout(LayoutKind.Auto)]
		private struct bjh
		{
			public Vector3 ay;
		}

		[StructLayout(LayoutKind.Auto)]
		private struct bjj
		{
			public Vector3 piv;

			public Vector3 ax;

			public Vector3 az;
		}

		[StructLayout(LayoutKind.Auto)]
		private struct bjp
		{
			public float fq;
		}

		[StructLayout(LayoutKind.Auto)]
		private struct bjs
		{
			public float tot;

			public Matrix4x4 A;
		}

		internal struct MailWin {
			public bool Ok;
			public int X0;
			public int Y0;
			public int S;
			public int Px;
			public int Py;
			public int W;
			public int H;
		}

		private struct SocketHome {
			public Transform T;
			public Vector3 Pos;
			public Vector3 Scale;
			public Quaternion Rot;
		}
	}
}
