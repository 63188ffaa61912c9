/*
 * Decides which vertices of the race body mesh to hide because a worn equipment piece covers them,
 * then removes the matching triangles from the paint shell's first submesh. CoverSync first builds
 * a signature from the cover settings, the shell mesh and the set of active pieces, and does
 * nothing while it is unchanged. On a change it bakes the body and every piece into world space
 * and casts rays from each vertex's bone axis through a BVH of the piece triangles. The resulting
 * hide mask is then adjusted in order by paint keeping, erosion, the skirt mask, the leg bridge
 * and the leg web. The mask is stored in m_coverHid and applied through HideSync before the shell
 * triangles are filtered against it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using Object = UnityEngine.Object;

namespace FairyRace
{
	public partial class FefRaceModelBody : MonoBehaviour
	{
		/// <summary>
		/// Rebuilds the cover hide state only when the cover signature changes. It writes
		/// m_coverSig, m_coverHid, m_coverWebTri, m_skirtHid, m_skirtVer, m_coverShellMesh and
		/// m_coverShellTris0, and writes the RaceModel status strings LastCover, LastCoverWeb and
		/// LastSkirtMask. st is only passed through to HideSync.
		/// </summary>
		private void CoverSync(RestState st)
		{
			SkinnedMeshRenderer val = RaceBodyRenderer();
			// The body mesh must be readable, because its bone weights and triangles are read
			// directly below.
			if (!((Object)(object)val == (Object)null) && !((Object)(object)val.sharedMesh == (Object)null) && val.sharedMesh.isReadable)
			{
				// Pieces are the keys of m_hideBy that are enabled, active in the hierarchy and
				// have a mesh, minus the FEF_Shell and FEF_Skin renderers. Sorting by instance ID
				// makes the ID list in the signature independent of dictionary order.
				List<SkinnedMeshRenderer> list = m_hideBy.Keys.Where((SkinnedMeshRenderer k) => (Object)(object)k != (Object)null && k.enabled && ((Component)k).gameObject.activeInHierarchy && ((Object)k).name != "FEF_Shell" && ((Object)k).name != "FEF_Skin" && (Object)(object)k.sharedMesh != (Object)null).OrderBy((SkinnedMeshRenderer k) => ((Object)k).GetInstanceID()).ToList();
				// The signature joins every setting that affects the result with m_sqApplied,
				// m_sqKey, the shell mesh ID (0 when there is none) and the piece IDs. Any change
				// to one of these forces a full rebuild.
				string item = string.Concat(new string[21]
				{
					RaceModel.CoverHide ? "on" : "off",
					RaceModel.CoverPaintKeep ? "k" : "",
					RaceModel.CoverPaintDenseCm.ToString(),
					RaceModel.CoverPassInward ? "p" : "",
					RaceModel.CoverBridge ? ("b" + RaceModel.CoverBridgeW + "/" + RaceModel.CoverBridgeDrop) : "",
					RaceModel.CoverWeb ? ("w" + RaceModel.CoverWebSide + "/" + RaceModel.CoverWebDrop) : "",
					RaceModel.FitFor(FitSw.SkirtMask, FitKeyNow) ? "S" : "",
					"|",
					RaceModel.CoverMarginCm.ToString(),
					"|",
					RaceModel.CoverErode.ToString(),
					"|",
					RaceModel.CoverJitterCm.ToString(),
					"|",
					m_sqApplied.ToString(),
					"|",
					m_sqKey,
					"|",
					((Object)(object)m_shellMesh != (Object)null) ? ((Object)m_shellMesh).GetInstanceID().ToString() : "0",
					"|",
					string.Join(",", list.Select((SkinnedMeshRenderer k) => ((Object)k).GetInstanceID().ToString()))
				});
				if (!(item == m_coverSig))
				{
					// The new signature is stored before any work. An early return below leaves
					// the previous m_coverHid in place, and the rebuild is not retried until some
					// input changes the signature again.
					m_coverSig = item;
					// array5 becomes the per-vertex hide mask and stays null when covering is off
					// or no piece is worn. num counts hidden vertices and count counts tested
					// vertices.
					bool[] array5 = null;
					int num = 0;
					int count = 0;
					string text = "";
					m_coverWebTri = null;
					RaceModel.LastCoverWeb = "";
					// All ray testing, paint keeping, erosion, skirt, bridge and web work happens
					// only inside this branch.
					if (RaceModel.CoverHide && list.Count > 0)
					{
						Mesh sharedMesh = val.sharedMesh;
						BoneWeight[] boneWeights = sharedMesh.boneWeights;
						Transform[] rbones = val.bones;
						// Every later step reads bone influences by vertex index, so a mesh whose
						// bone weights do not match its vertex count is skipped.
						if (boneWeights.Length != sharedMesh.vertexCount)
						{
							return;
						}
						Mesh val2 = new Mesh();
						// Baking with scale gives the posed, skinned positions in renderer-local
						// space. The temporary mesh is destroyed whether or not the bake succeeds.
						if (!SafeBake(val, val2, useScale: true, "cover body"))
						{
							Object.Destroy((Object)(object)val2);
							return;
						}
						Vector3[] vertices = val2.vertices;
						Object.Destroy((Object)(object)val2);
						Transform transform = ((Component)val).transform;
						for (int i = 0; i < vertices.Length; i++)
						{
							// Body vertices move to world space so they can share one frame with
							// the pieces and the bone positions.
							vertices[i] = transform.TransformPoint(vertices[i]);
						}
						// list2, list3 and list4 collect world positions, world normals and
						// triangle indices of all pieces into a single mesh for the BVH.
						List<Vector3> list2 = new List<Vector3>();
						List<Vector3> list3 = new List<Vector3>();
						List<int> list4 = new List<int>();
						bool flag = false;
						foreach (SkinnedMeshRenderer item2 in list)
						{
							Mesh val3 = new Mesh();
							if (!SafeBake(item2, val3, useScale: true, "cover piece"))
							{
								Object.Destroy((Object)(object)val3);
								continue;
							}
							Vector3[] vertices2 = val3.vertices;
							Vector3[] normals = val3.normals;
							int[] triangles = val3.triangles;
							Object.Destroy((Object)(object)val3);
							// Base offset of this piece within the combined vertex list. Each
							// triangle index is shifted by it so the indices point into list2.
							int count2 = list2.Count;
							Transform transform2 = ((Component)item2).transform;
							foreach (Vector3 vector in vertices2)
							{
								list2.Add(transform2.TransformPoint(vector));
							}
							for (int k = 0; k < vertices2.Length; k++)
							{
								// Missing normals are padded with zero vectors, so list3 stays
								// index-aligned with list2.
								list3.Add((normals != null && k < normals.Length) ? transform2.TransformDirection(normals[k]) : Vector3.zero);
							}
							int[] array = triangles;
							foreach (int num2 in array)
							{
								list4.Add(count2 + num2);
							}
							Mesh sharedMesh2 = item2.sharedMesh;
							BoneWeight[] array2 = (sharedMesh2.isReadable ? sharedMesh2.boneWeights : null);
							Transform[] bones2 = item2.bones;
							// Counts piece vertices whose strongest influence, at weight 0.5 or
							// more, is a bone with "Head" in its name.
							int num3 = 0;
							if (array2 != null && array2.Length == vertices2.Length)
							{
								for (int l = 0; l < array2.Length; l++)
								{
									Transform val4 = ((array2[l].boneIndex0 < bones2.Length) ? bones2[array2[l].boneIndex0] : null);
									if ((Object)(object)val4 != (Object)null && array2[l].weight0 >= 0.5f && ((Object)val4).name.Contains("Head"))
									{
										num3++;
									}
								}
							}
							// A piece with at least 40 such vertices sets the hood flag, which is
							// passed to CoverSkipBone. If several pieces qualify, text names only
							// the last one.
							if (num3 >= 40)
							{
								flag = true;
								text = ", hood " + ((Object)item2).name + " (" + num3 + " head verts)";
							}
						}
						Vector3[] array3 = list2.ToArray();
						int[] array4 = list4.ToArray();
						// The BVH is built over the combined piece triangles. Triangle t uses the
						// entries 3t to 3t+2 of array4, which is how OutHit finds the three
						// normals of a hit.
						FefSqBvh bvh = new FefSqBvh(array3, array4);
						int inward = 0;
						int num4 = 0;
						int passed = 0;
						// Caches one axis segment per body bone index, so each bone's children are
						// scanned once per rebuild.
						Dictionary<int, KeyValuePair<Vector3, Vector3>> axisA = new Dictionary<int, KeyValuePair<Vector3, Vector3>>();
						float margin = RaceModel.CoverMarginCm / 100f;
						// The axis of a bone runs from its position to its farthest child that is
						// also in the body bone list. Without such a child both ends are the bone
						// position and the axis is a point.
						KeyValuePair<Vector3, Vector3> Axis(int bi)
						{
							KeyValuePair<Vector3, Vector3> value3;
							if (axisA.TryGetValue(bi, out value3))
							{
								return value3;
							}
							Transform val79 = rbones[bi];
							Vector3 position = val79.position;
							Vector3 item3 = position;
							float num78 = 0f;
							for (int num79 = 0; num79 < val79.childCount; num79++)
							{
								Transform child = val79.GetChild(num79);
								if (Array.IndexOf(rbones, child) >= 0)
								{
									Vector3 val80 = child.position - position;
									if (val80.sqrMagnitude > num78)
									{
										num78 = val80.sqrMagnitude;
										item3 = child.position;
									}
								}
							}
							value3 = new KeyValuePair<Vector3, Vector3>(position, item3);
							axisA[bi] = value3;
							return value3;
						}
						// array6 marks hidden vertices whose surroundings are fully covered at the
						// dense radius. Paint keeping uses it to decide which painted vertices
						// stay hidden.
						array5 = new bool[vertices.Length];
						bool[] array6 = new bool[vertices.Length];
						for (int j = 0; j < vertices.Length; j++)
						{
							int boneIndex = boneWeights[j].boneIndex0;
							// Only the first bone influence decides the axis. Vertices with an
							// invalid bone, or a bone CoverSkipBone rejects, are never hidden by
							// the ray test.
							if (boneIndex < 0 || boneIndex >= rbones.Length || (Object)(object)rbones[boneIndex] == (Object)null || CoverSkipBone(((Object)rbones[boneIndex]).name, flag))
							{
								continue;
							}
							KeyValuePair<Vector3, Vector3> keyValuePair = Axis(boneIndex);
							Vector3 val5 = keyValuePair.Value - keyValuePair.Key;
							float num5 = val5.sqrMagnitude;
							// ap is the vertex projected onto the bone segment, clamped to its
							// ends. Example: axis (0,0,0) to (0,1,0) and vertex (0.1,1.4,0) give t
							// = 1.4, clamped to 1, so ap = (0,1,0).
							Vector3 ap = ((num5 > 1E-10f) ? (keyValuePair.Key + val5 * Mathf.Clamp01(Vector3.Dot(vertices[j] - keyValuePair.Key, val5) / num5)) : keyValuePair.Key);
							// Casts a ray from ap toward target that stops margin short of it. The
							// ray counts as a hit when it meets a piece face whose summed corner
							// normals point along the ray.
							bool OutHit(Vector3 target)
							{
								Vector3 val8 = target - ap;
								float num8 = val8.magnitude;
								// Targets within the margin of the axis have no room for a ray and
								// count as a miss.
								if (num8 <= margin)
								{
									return false;
								}
								val8 /= num8;
								Vector3 val9 = ap;
								float num9 = num8 - margin;
								// With CoverPassInward the ray may step past up to three
								// inward-facing faces. Without it, only the first face is judged.
								int num10 = (RaceModel.CoverPassInward ? 4 : 1);
								for (int k = 0; k < num10; k++)
								{
									int tri = -1;
									float num7 = bvh.CastTri(val9, val8, num9, out tri);
									// A non-positive distance or a negative triangle index ends
									// the search as a miss.
									if (!(num7 > 0f) || tri < 0)
									{
										break;
									}
									if (Vector3.Dot(list3[array4[tri * 3]] + list3[array4[tri * 3 + 1]] + list3[array4[tri * 3 + 2]], val8) > 0f)
									{
										if (k > 0)
										{
											passed++;
										}
										return true;
									}
									// An inward-facing hit is counted. The ray then restarts 2 mm
									// beyond the hit point with its remaining length reduced by
									// the same step, so it does not hit the same face again.
									inward++;
									float num12 = num7 + 0.002f;
									val9 += val8 * num12;
									num9 -= num12;
									if (num9 <= 0f)
									{
										break;
									}
								}
								return false;
							}
							Vector3 val11 = vertices[j] - ap;
							float num11 = val11.magnitude;
							// Vertices within margin plus 5 mm of the axis are neither tested nor
							// counted.
							if (!(num11 <= margin + 0.005f))
							{
								count++;
								Vector3 val12 = val11 / num11;
								if (!OutHit(vertices[j]))
								{
									continue;
								}
								// With jitter, the vertex stays visible unless four extra rays,
								// offset by the jitter radius in both directions along two
								// directions perpendicular to the axis, all hit as well. This
								// stops a single stray hit from hiding a vertex.
								if (RaceModel.CoverJitterCm > 0f)
								{
									// The perpendicular basis uses world up unless the direction
									// is nearly vertical (|y| of 0.9 or more), where the cross
									// product with up would be close to zero, and then uses world
									// right.
									Vector3 vector = Vector3.Cross(val12, (Mathf.Abs(val12.y) < 0.9f) ? Vector3.up : Vector3.right);
									Vector3 normalized = vector.normalized;
									Vector3 val13 = Vector3.Cross(val12, normalized);
									float num12 = RaceModel.CoverJitterCm / 100f;
									if (!OutHit(vertices[j] + normalized * num12) || !OutHit(vertices[j] - normalized * num12) || !OutHit(vertices[j] + val13 * num12) || !OutHit(vertices[j] - val13 * num12))
									{
										num4++;
										continue;
									}
								}
								array5[j] = true;
								num++;
								// The dense test only runs when both a dense radius and paint
								// keeping are on, because array6 is read only by paint keeping.
								if (!(RaceModel.CoverPaintDenseCm > 0f) || !RaceModel.CoverPaintKeep)
								{
									continue;
								}
								Vector3 vector2 = Vector3.Cross(val12, (Mathf.Abs(val12.y) < 0.9f) ? Vector3.up : Vector3.right);
								Vector3 normalized2 = vector2.normalized;
								Vector3 val14 = Vector3.Cross(val12, normalized2);
								float num13 = RaceModel.CoverPaintDenseCm / 100f;
								if (OutHit(vertices[j] + normalized2 * num13) && OutHit(vertices[j] - normalized2 * num13) && OutHit(vertices[j] + val14 * num13) && OutHit(vertices[j] - val14 * num13))
								{
									array6[j] = true;
								}
							}
						}
						int num14 = 0;
						int num15 = 0;
						// Paint keeping needs a shell mesh that matches m_sfShell, an index table
						// and an enabled shell renderer. The bridge and web steps check the same
						// conditions.
						if (RaceModel.CoverPaintKeep && (Object)(object)m_shellMesh != (Object)null && (Object)(object)m_shellMesh == (Object)(object)m_sfShell && m_sfIdx != null && (Object)(object)m_shell != (Object)null && ((Renderer)m_shell).enabled)
						{
							bool[] array7 = new bool[vertices.Length];
							// Uses the cached unfiltered shell triangles when they belong to this
							// shell mesh. The live submesh may already have had triangles removed
							// by an earlier rebuild.
							int[] array8 = (((Object)(object)m_coverShellMesh == (Object)(object)m_shellMesh && m_coverShellTris0 != null) ? m_coverShellTris0 : m_shellMesh.GetTriangles(0));
							foreach (int num16 in array8)
							{
								for (int num17 = 0; num17 < 4; num17++)
								{
									// Each shell vertex has four slots in m_sfIdx and m_sfW. A
									// body vertex counts as painted when any slot with weight 0.25
									// or more points to it.
									int num18 = ((num16 * 4 + num17 < m_sfIdx.Length) ? m_sfIdx[num16 * 4 + num17] : (-1));
									if (num18 >= 0 && num18 < array7.Length && m_sfW[num16 * 4 + num17] >= 0.25f)
									{
										array7[num18] = true;
									}
								}
							}
							for (int num19 = 0; num19 < vertices.Length; num19++)
							{
								// A painted vertex that was hidden is shown again, unless the
								// dense test marked it as fully covered. Both outcomes are counted
								// for the log text.
								if (array5[num19] && array7[num19])
								{
									if (array6[num19])
									{
										num15++;
										continue;
									}
									array5[num19] = false;
									num--;
									num14++;
								}
							}
						}
						text = text + ", " + num14 + " painted vertices kept, " + num15 + " painted over a dense piece hidden (" + RaceModel.CoverPaintDenseCm.ToString("0.0") + " cm)";
						int num20 = 0;
						// Erosion shrinks the hidden area by CoverErode rings of triangles, so
						// vertices at the rim of a covered area stay visible.
						if (RaceModel.CoverErode > 0)
						{
							int[] triangles2 = sharedMesh.triangles;
							int[] array9 = new int[vertices.Length];
							Dictionary<Vector3Int, int> dictionary = new Dictionary<Vector3Int, int>();
							for (int num21 = 0; num21 < vertices.Length; num21++)
							{
								// Positions are welded on a 0.5 mm grid so that split seam
								// vertices share one group. For example x = 0.12345 m becomes
								// round(246.9) = 247.
								Vector3Int key = new Vector3Int(Mathf.RoundToInt(vertices[num21].x * 2000f), Mathf.RoundToInt(vertices[num21].y * 2000f), Mathf.RoundToInt(vertices[num21].z * 2000f));
								if (!dictionary.TryGetValue(key, out var value))
								{
									value = dictionary.Count;
									dictionary[key] = value;
								}
								array9[num21] = value;
							}
							bool[] array10 = new bool[dictionary.Count];
							// A group counts as hidden only when all of its vertices are hidden.
							for (int num22 = 0; num22 < array10.Length; num22++)
							{
								array10[num22] = true;
							}
							for (int num23 = 0; num23 < vertices.Length; num23++)
							{
								if (!array5[num23])
								{
									array10[array9[num23]] = false;
								}
							}
							for (int num24 = 0; num24 < RaceModel.CoverErode; num24++)
							{
								// Each ring reads the previous state and writes a copy. Any
								// triangle with a visible corner makes all three of its corners
								// visible, so the hidden area loses exactly one ring per pass.
								bool[] array11 = (bool[])array10.Clone();
								for (int num25 = 0; num25 + 2 < triangles2.Length; num25 += 3)
								{
									int num26 = array9[triangles2[num25]];
									int num27 = array9[triangles2[num25 + 1]];
									int num28 = array9[triangles2[num25 + 2]];
									if (!array10[num26] || !array10[num27] || !array10[num28])
									{
										array11[num26] = false;
										array11[num27] = false;
										array11[num28] = false;
									}
								}
								array10 = array11;
							}
							for (int num29 = 0; num29 < vertices.Length; num29++)
							{
								// A vertex that was hidden but whose group became visible is shown
								// again and counted as kept by the erode.
								if (array5[num29] && !array10[array9[num29]])
								{
									array5[num29] = false;
									num--;
									num20++;
								}
							}
						}
						int num30 = 0;
						// The skirt note is first set to zero with "off" and is replaced only when
						// the skirt mask runs.
						LastSkirtNote(ref text, 0, "off");
						bool[] skirtHid = null;
						// The skirt mask hides leg and lower-hip body vertices within the height
						// span of any worn piece that is mostly weighted to leg bones.
						if (RaceModel.FitFor(FitSw.SkirtMask, FitKeyNow))
						{
							Transform val15 = null;
							Transform val16 = null;
							Transform val17 = null;
							Transform val18 = null;
							foreach (Transform val19 in rbones)
							{
								if (!((Object)(object)val19 == (Object)null))
								{
									if (((Object)val19).name == "Hips")
									{
										val15 = val19;
										continue;
									}
									if (((Object)val19).name == "Neck")
									{
										val16 = val19;
										continue;
									}
									if (((Object)val19).name == "LeftUpLeg")
									{
										val17 = val19;
										continue;
									}
									if (((Object)val19).name == "RightUpLeg")
									{
										val18 = val19;
										continue;
									}
								}
							}
							bool[] array12 = new bool[rbones.Length];
							bool[] array13 = new bool[rbones.Length];
							for (int num31 = 0; num31 < rbones.Length; num31++)
							{
								string text2 = ((Object)(object)rbones[num31] != (Object)null) ? ((Object)rbones[num31]).name : "";
								// A bone counts as a leg bone when its name ends in "Leg", which
								// includes "UpLeg", and does not contain "Foot" or "Toe". array13
								// marks the bone named "Hips".
								array12[num31] = (text2.EndsWith("UpLeg") || text2.EndsWith("Leg")) && !text2.Contains("Foot") && !text2.Contains("Toe");
								array13[num31] = text2 == "Hips";
							}
							if ((Object)(object)val15 != (Object)null && (Object)(object)val16 != (Object)null && (Object)(object)val17 != (Object)null && (Object)(object)val18 != (Object)null)
							{
								Vector3 position2 = val16.position;
								Vector3 val20 = position2 - val15.position;
								Vector3 normalized3 = val20.normalized;
								// num32 is the height of the midpoint between the two upper-leg
								// bones, measured along the hips-to-neck axis. Hips vertices below
								// it count as leg area.
								float num32 = Vector3.Dot((val17.position + val18.position) * 0.5f, normalized3);
								float num33 = float.MaxValue;
								float num34 = float.MinValue;
								int num35 = 0;
								foreach (SkinnedMeshRenderer item4 in list)
								{
									Mesh sharedMesh3 = item4.sharedMesh;
									if (!sharedMesh3.isReadable)
									{
										continue;
									}
									BoneWeight[] boneWeights2 = sharedMesh3.boneWeights;
									Transform[] bones3 = item4.bones;
									if (boneWeights2.Length != sharedMesh3.vertexCount)
									{
										continue;
									}
									int num36 = 0;
									for (int num37 = 0; num37 < boneWeights2.Length; num37++)
									{
										int num38 = boneWeights2[num37].boneIndex0;
										if (num38 >= 0 && num38 < bones3.Length && (Object)(object)bones3[num38] != (Object)null && !(boneWeights2[num37].weight0 < 0.5f))
										{
											string text3 = ((Object)bones3[num38]).name;
											if ((text3.EndsWith("UpLeg") || text3.EndsWith("Leg")) && !text3.Contains("Foot"))
											{
												num36++;
											}
										}
									}
									// A piece counts as a leg piece when at least half its
									// vertices have a leg bone as their main influence at weight
									// 0.5 or more. For example, a piece of 1000 vertices needs
									// 500.
									if (!((float)num36 < (float)boneWeights2.Length * 0.5f))
									{
										Mesh val21 = new Mesh();
										if (!SafeBake(item4, val21, useScale: true, "cover leg piece"))
										{
											Object.Destroy((Object)(object)val21);
											continue;
										}
										Vector3[] vertices3 = val21.vertices;
										Object.Destroy((Object)(object)val21);
										Vector3[] array14 = vertices3;
										foreach (Vector3 val22 in array14)
										{
											// Heights are projected onto the same hips-to-neck
											// axis, so num33 to num34 is the combined span of all
											// leg pieces.
											float num39 = Vector3.Dot(((Component)item4).transform.TransformPoint(val22), normalized3);
											if (num39 < num33)
											{
												num33 = num39;
											}
											if (num39 > num34)
											{
												num34 = num39;
											}
										}
										num35++;
									}
								}
								if (num35 > 0)
								{
									// array15 uses the same painted test as paint keeping. It
									// stays all false when paint keeping is off or the shell is
									// unavailable, and painted vertices are never added by the
									// skirt mask.
									bool[] array15 = new bool[vertices.Length];
									skirtHid = new bool[vertices.Length];
									if (RaceModel.CoverPaintKeep && (Object)(object)m_shellMesh != (Object)null && (Object)(object)m_shellMesh == (Object)(object)m_sfShell && m_sfIdx != null && (Object)(object)m_shell != (Object)null && ((Renderer)m_shell).enabled)
									{
										int[] array16 = (((Object)(object)m_coverShellMesh == (Object)(object)m_shellMesh && m_coverShellTris0 != null) ? m_coverShellTris0 : m_shellMesh.GetTriangles(0));
										foreach (int num40 in array16)
										{
											for (int num41 = 0; num41 < 4; num41++)
											{
												int num42 = ((num40 * 4 + num41 < m_sfIdx.Length) ? m_sfIdx[num40 * 4 + num41] : (-1));
												if (num42 >= 0 && num42 < array15.Length && m_sfW[num40 * 4 + num41] >= 0.25f)
												{
													array15[num42] = true;
												}
											}
										}
									}
									for (int k = 0; k < vertices.Length; k++)
									{
										if (array5[k] || array15[k])
										{
											continue;
										}
										int boneIndex5 = boneWeights[k].boneIndex0;
										if (boneIndex5 < 0 || boneIndex5 >= rbones.Length)
										{
											continue;
										}
										float num43 = Vector3.Dot(vertices[k], normalized3);
										// A vertex is hidden when its height lies inside the span
										// and its main bone is a leg bone, or is Hips while the
										// vertex lies below the upper-leg midpoint.
										if (!(num43 < num33) && !(num43 > num34) && (array12[boneIndex5] || (array13[boneIndex5] && num43 < num32)))
										{
											array5[k] = true;
											skirtHid[k] = true;
											num++;
											num30++;
										}
									}
								}
								LastSkirtNote(ref text, num30, num35 + " legs piece(s), span " + num33.ToString("0.00") + ".." + num34.ToString("0.00"));
							}
							else
							{
								LastSkirtNote(ref text, 0, "no hip/neck bones");
							}
						}
						RaceModel.LastSkirtMask = num30.ToString();
						// m_skirtHid is kept only when the skirt mask hid something. m_skirtVer
						// changes on every rebuild in this branch.
						m_skirtHid = ((num30 > 0) ? skirtHid : null);
						m_skirtVer++;
						int num44 = 0;
						// The bridge step hides painted vertices that hang well below the hips and
						// are weighted to both legs.
						if (RaceModel.CoverBridge && (Object)(object)m_shellMesh != (Object)null && (Object)(object)m_shellMesh == (Object)(object)m_sfShell && m_sfIdx != null && (Object)(object)m_shell != (Object)null && ((Renderer)m_shell).enabled)
						{
							bool[] array17 = new bool[vertices.Length];
							int[] array18 = (((Object)(object)m_coverShellMesh == (Object)(object)m_shellMesh && m_coverShellTris0 != null) ? m_coverShellTris0 : m_shellMesh.GetTriangles(0));
							foreach (int num45 in array18)
							{
								// Only the first slot of each shell vertex is read, and only at
								// weight 0.5 or more, so this painted test is stricter than the
								// 0.25 test used for paint keeping.
								int num46 = ((num45 * 4 < m_sfIdx.Length) ? m_sfIdx[num45 * 4] : (-1));
								if (num46 >= 0 && num46 < array17.Length && m_sfW[num45 * 4] >= 0.5f)
								{
									array17[num46] = true;
								}
							}
							int[] array19 = new int[rbones.Length];
							for (int num47 = 0; num47 < rbones.Length; num47++)
							{
								string text4 = ((Object)(object)rbones[num47] != (Object)null) ? ((Object)rbones[num47]).name : "";
								// Leg bones are tagged by name prefix: 1 for Left, 2 for Right,
								// and 0 for other bones or a leg bone without a side.
								array19[num47] = (text4.EndsWith("UpLeg") || text4.EndsWith("Leg")) ? (text4.StartsWith("Left") ? 1 : (text4.StartsWith("Right") ? 2 : 0)) : 0;
							}
							float num48 = RaceModel.CoverBridgeW;
							Transform val23 = null;
							Transform val24 = null;
							Transform val25 = null;
							Transform val26 = null;
							Transform val27 = null;
							Transform[] array20 = rbones;
							foreach (Transform val28 in array20)
							{
								if ((Object)(object)val28 == (Object)null)
								{
									continue;
								}
								if (((Object)val28).name == "LeftUpLeg")
								{
									val23 = val28;
									continue;
								}
								if (((Object)val28).name == "RightUpLeg")
								{
									val24 = val28;
									continue;
								}
								if (((Object)val28).name == "LeftLeg")
								{
									val25 = val28;
									continue;
								}
								if (((Object)val28).name == "Hips")
								{
									val26 = val28;
									continue;
								}
								if (((Object)val28).name == "Neck")
								{
									val27 = val28;
									continue;
								}
							}
							bool flag2 = (Object)(object)val23 != (Object)null && (Object)(object)val24 != (Object)null && (Object)(object)val25 != (Object)null && (Object)(object)val26 != (Object)null && (Object)(object)val27 != (Object)null;
							Vector3 val29 = (flag2 ? ((val23.position + val24.position) * 0.5f) : Vector3.zero);
							Vector3 val30 = (flag2 ? (val27.position - val26.position).normalized : Vector3.up);
							// num49 is the thigh length, the distance from LeftUpLeg to LeftLeg.
							// It scales the drop setting.
							float num49 = (flag2 ? (val25.position - val23.position).magnitude : 0f);
							for (int num50 = 0; num50 < vertices.Length; num50++)
							{
								// A vertex must lie at least CoverBridgeDrop thigh lengths below
								// the upper-leg midpoint. Example: a drop of 0.2 with a 0.45 m
								// thigh needs 0.09 m.
								if (array5[num50] || !array17[num50] || !flag2 || Vector3.Dot(vertices[num50] - val29, val30) > (0f - RaceModel.CoverBridgeDrop) * num49)
								{
									continue;
								}
								BoneWeight val31 = boneWeights[num50];
								float num51 = 0f;
								float num52 = 0f;
								void acc(int bi, float ww)
								{
									if (bi >= 0 && bi < array19.Length)
									{
										if (array19[bi] == 1)
										{
											num51 += ww;
										}
										else if (array19[bi] == 2)
										{
											num52 += ww;
										}
									}
								}
								acc(val31.boneIndex0, val31.weight0);
								acc(val31.boneIndex1, val31.weight1);
								acc(val31.boneIndex2, val31.weight2);
								acc(val31.boneIndex3, val31.weight3);
								// Hidden only when both the left and the right leg weight reach
								// CoverBridgeW. Example: with 0.3, weights 0.4 left and 0.35 right
								// hide the vertex, while 0.6 and 0.2 do not.
								if (!(num51 < num48) && !(num52 < num48))
								{
									array5[num50] = true;
									num++;
									num44++;
								}
							}
						}
						text = text + ", " + num44 + " painted vertices spanning both legs hidden";
						int num53 = 0;
						int num54 = 0;
						int[] array21 = new int[16];
						// The web step marks body triangles that stretch between the legs. It
						// records them as keys in m_coverWebTri instead of changing array5.
						if (RaceModel.CoverWeb && (Object)(object)m_shellMesh != (Object)null && (Object)(object)m_shellMesh == (Object)(object)m_sfShell && m_sfIdx != null && (Object)(object)m_shell != (Object)null && ((Renderer)m_shell).enabled)
						{
							bool[] array22 = new bool[vertices.Length];
							int[] array23 = (((Object)(object)m_coverShellMesh == (Object)(object)m_shellMesh && m_coverShellTris0 != null) ? m_coverShellTris0 : m_shellMesh.GetTriangles(0));
							foreach (int num55 in array23)
							{
								int num56 = ((num55 * 4 < m_sfIdx.Length) ? m_sfIdx[num55 * 4] : (-1));
								if (num56 >= 0 && num56 < array22.Length && m_sfW[num55 * 4] >= 0.5f)
								{
									array22[num56] = true;
								}
							}
							Transform val32 = null;
							Transform val33 = null;
							Transform val34 = null;
							Transform val35 = null;
							Transform val36 = null;
							foreach (Transform val37 in rbones)
							{
								if ((Object)(object)val37 == (Object)null)
								{
									continue;
								}
								if (((Object)val37).name == "LeftUpLeg")
								{
									val32 = val37;
									continue;
								}
								if (((Object)val37).name == "RightUpLeg")
								{
									val33 = val37;
									continue;
								}
								if (((Object)val37).name == "LeftLeg")
								{
									val34 = val37;
									continue;
								}
								if (((Object)val37).name == "Hips")
								{
									val35 = val37;
									continue;
								}
								if (((Object)val37).name == "Neck")
								{
									val36 = val37;
									continue;
								}
							}
							if ((Object)(object)val32 != (Object)null && (Object)(object)val33 != (Object)null && (Object)(object)val34 != (Object)null && (Object)(object)val35 != (Object)null && (Object)(object)val36 != (Object)null)
							{
								float[] array24 = new float[vertices.Length];
								bool[] array25 = new bool[rbones.Length];
								for (int num57 = 0; num57 < rbones.Length; num57++)
								{
									string text5 = ((Object)(object)rbones[num57] != (Object)null) ? ((Object)rbones[num57]).name : "";
									array25[num57] = text5.EndsWith("UpLeg") || text5.EndsWith("Leg");
								}
								for (int j = 0; j < vertices.Length; j++)
								{
									BoneWeight val38 = boneWeights[j];
									float num58 = 0f;
									if (val38.boneIndex0 >= 0 && val38.boneIndex0 < array25.Length && array25[val38.boneIndex0])
									{
										num58 += val38.weight0;
									}
									if (val38.boneIndex1 >= 0 && val38.boneIndex1 < array25.Length && array25[val38.boneIndex1])
									{
										num58 += val38.weight1;
									}
									if (val38.boneIndex2 >= 0 && val38.boneIndex2 < array25.Length && array25[val38.boneIndex2])
									{
										num58 += val38.weight2;
									}
									if (val38.boneIndex3 >= 0 && val38.boneIndex3 < array25.Length && array25[val38.boneIndex3])
									{
										num58 += val38.weight3;
									}
									// array24 is the total weight of all leg bones on a vertex,
									// read across all four bone influences.
									array24[j] = num58;
								}
								Vector3 position3 = val32.position;
								Vector3 val39 = (position3 + val33.position) * 0.5f;
								Vector3 position4 = val36.position;
								Vector3 val20 = position4 - val35.position;
								Vector3 normalized4 = val20.normalized;
								Vector3 val40 = val33.position - val32.position;
								// Removing the up component makes val40 a sideways direction
								// across the hips. num59 is half the horizontal distance between
								// the upper-leg bones.
								val40 -= normalized4 * Vector3.Dot(val40, normalized4);
								float num59 = val40.magnitude * 0.5f;
								val40 = val40.normalized;
								Vector3 position5 = val34.position;
								val20 = position5 - val32.position;
								float num60 = val20.magnitude;
								// The side band is CoverWebSide half-widths either side of the
								// centre line.
								float num61 = (float)RaceModel.CoverWebSide * num59;
								m_coverWebTri = new HashSet<long>();
								for (int num62 = 0; num62 < sharedMesh.subMeshCount; num62++)
								{
									// Cached original triangles from m_tris0 are used when they
									// belong to this mesh. Otherwise each submesh's current
									// triangles are read.
									int[] array26 = (((Object)(object)m_hideMesh == (Object)(object)sharedMesh && m_tris0 != null && num62 < m_tris0.Length) ? m_tris0[num62] : sharedMesh.GetTriangles(num62));
									for (int num63 = 0; num63 + 2 < array26.Length; num63 += 3)
									{
										int num64 = array26[num63];
										int num65 = array26[num63 + 1];
										int num66 = array26[num63 + 2];
										// Each corner must be painted strongly and be at least
										// half weighted to leg bones.
										if (num64 >= vertices.Length || num65 >= vertices.Length || num66 >= vertices.Length || !array22[num64] || !array22[num65] || !array22[num66] || array24[num64] < 0.5f || array24[num65] < 0.5f || array24[num66] < 0.5f)
										{
											continue;
										}
										float num67 = Vector3.Dot(vertices[num64] - val39, val40);
										float num68 = Vector3.Dot(vertices[num65] - val39, val40);
										float num69 = Vector3.Dot(vertices[num66] - val39, val40);
										// A triangle qualifies only when its side coordinates
										// reach from -num61 or less to +num61 or more, so it spans
										// the whole band from one leg to the other.
										if (!(Mathf.Min(num67, Mathf.Min(num68, num69)) > 0f - num61) && !(Mathf.Max(num67, Mathf.Max(num68, num69)) < num61))
										{
											// num71 is the depth of the triangle's centroid below
											// the upper-leg midpoint, in thigh lengths. A value of
											// 0 is used when the thigh length is near zero.
											float num71 = ((num60 > 0.0001f) ? (Vector3.Dot(val39 - (vertices[num64] + vertices[num65] + vertices[num66]) / 3f, normalized4) / num60) : 0f);
											num54++;
											// The depths are binned in steps of 0.1, starting at
											// -0.4 and clamped to 16 bins. For example, depth 0.25
											// gives floor(2.5) + 4, which is bin 6.
											array21[Mathf.Clamp(Mathf.FloorToInt(num71 * 10f) + 4, 0, 15)]++;
											// Triangles at least CoverWebDrop deep are added. Only
											// keys that were not already present are counted.
											if (!(num71 < RaceModel.CoverWebDrop) && m_coverWebTri.Add(WebKey(num64, num65, num66)))
											{
												num53++;
											}
										}
									}
								}
							}
						}
						RaceModel.LastCoverWeb = num53 + " web triangles hidden of " + num54 + " painted leg-to-leg triangles; depth below the hips in thigh lengths, bins of 0.1 from -0.4: " + string.Join(" ", array21.Select((int x) => x.ToString()).ToArray());
						text = text + ", " + num53 + " web triangles between the legs hidden (" + num54 + " leg-to-leg)";
						text = text + ", " + inward + " hits on inward faces (" + passed + " passed to an outward face behind), " + num4 + " kept by a side ray missing (" + RaceModel.CoverJitterCm.ToString("0.0") + " cm), " + num20 + " rim vertices kept by the erode (" + RaceModel.CoverErode + " ring)";
					}
					// With HardKeepHide, vertices marked in m_hardVert are never hidden. This
					// applies only when that array has the same length as the mask.
					if (RaceModel.HardKeepHide && m_hardVert != null && array5 != null && m_hardVert.Length == array5.Length)
					{
						for (int num72 = 0; num72 < array5.Length; num72++)
						{
							if (m_hardVert[num72])
							{
								array5[num72] = false;
							}
						}
					}
					// A null mask is stored when covering is off or no piece is worn. Exceptions
					// from HideSync are logged, so the shell update below still runs.
					m_coverHid = array5;
					m_hideSig = "";
					try
					{
						HideSync(st);
					}
					catch (Exception arg)
					{
						Jotunn.Logger.LogWarning((object)("RaceModel cover hide sync failed: " + arg.Message));
					}
					int num73 = 0;
					int num74 = 0;
					if ((Object)(object)m_shellMesh != (Object)null && (Object)(object)m_shellMesh == (Object)(object)m_sfShell && m_sfIdx != null)
					{
						// The shell's first-submesh triangles are captured once per shell mesh.
						// SetTriangles below overwrites that submesh, so every later rebuild
						// filters from this original list.
						if ((Object)(object)m_coverShellMesh != (Object)(object)m_shellMesh)
						{
							m_coverShellMesh = m_shellMesh;
							m_coverShellTris0 = m_shellMesh.GetTriangles(0);
						}
						int[] coverShellTris = m_coverShellTris0;
						List<int> list5 = new List<int>(coverShellTris.Length);
						num74 = coverShellTris.Length / 3;
						Dictionary<int, List<long>> dictionary2 = null;
						// Web keys are indexed by each of their three body vertices, so a shell
						// triangle is tested only against the web triangles that touch its first
						// corner.
						if (m_coverWebTri != null && m_coverWebTri.Count > 0)
						{
							dictionary2 = new Dictionary<int, List<long>>();
							foreach (long item5 in m_coverWebTri)
							{
								for (int num75 = 0; num75 < 3; num75++)
								{
									// Each key is read back as three 21-bit vertex indices, stored
									// at bit shifts 42, 21 and 0.
									int key2 = (int)((item5 >> 42 - num75 * 21) & 0x1FFFFF);
									if (!dictionary2.TryGetValue(key2, out var value2))
									{
										dictionary2[key2] = value2 = new List<long>();
									}
									value2.Add(item5);
								}
							}
						}
						int num76 = 0;
						for (int num77 = 0; num77 + 2 < coverShellTris.Length; num77 += 3)
						{
							List<long> value3;
							if (dictionary2 != null)
							{
								int num78 = ((coverShellTris[num77] * 4 < m_sfIdx.Length) ? m_sfIdx[coverShellTris[num77] * 4] : (-1));
								int num79 = ((coverShellTris[num77 + 1] * 4 < m_sfIdx.Length) ? m_sfIdx[coverShellTris[num77 + 1] * 4] : (-1));
								int num80 = ((coverShellTris[num77 + 2] * 4 < m_sfIdx.Length) ? m_sfIdx[coverShellTris[num77 + 2] * 4] : (-1));
								// A shell triangle is dropped as web when its corners' first-slot
								// body vertices match a web key through gnl for the other two
								// corners.
								if (num78 >= 0 && num79 >= 0 && num80 >= 0 && dictionary2.TryGetValue(num78, out value3) && value3.Any((long k) => gnl(k, num79) && gnl(k, num80)))
								{
									num73++;
									num76++;
									continue;
								}
							}
							// Otherwise a shell triangle is dropped only when every corner's first
							// slot points to a hidden body vertex with weight 0.5 or more. With no
							// mask, every triangle is kept.
							bool flag3 = array5 != null;
							for (int num80 = 0; num80 < 3 && flag3; num80++)
							{
								int num81 = coverShellTris[num77 + num80];
								int num82 = ((num81 * 4 < m_sfIdx.Length) ? m_sfIdx[num81 * 4] : (-1));
								if (num82 < 0 || num82 >= array5.Length || !array5[num82] || !(m_sfW[num81 * 4] >= 0.5f))
								{
									flag3 = false;
								}
							}
							if (flag3)
							{
								num73++;
								continue;
							}
							list5.Add(coverShellTris[num77]);
							list5.Add(coverShellTris[num77 + 1]);
							list5.Add(coverShellTris[num77 + 2]);
						}
						try
						{
							// The kept list is passed to ShellWaistHideRefilter before it is
							// applied. A failure there is logged, and the list is still applied.
							ShellWaistHideRefilter(list5);
						}
						catch (Exception arg2)
						{
							Jotunn.Logger.LogWarning((object)("RaceModel waist refilter failed: " + arg2.Message));
						}
						// Replaces submesh 0 without recalculating bounds.
						m_shellMesh.SetTriangles(list5, 0, false);
						if (num76 > 0)
						{
							RaceModel.LastCoverWeb = RaceModel.LastCoverWeb + ", " + num76 + " paint triangles on the web";
						}
					}
					// LastCover records the hidden and tested vertex counts, the hidden and total
					// shell triangle counts, the number of pieces, and the detail text gathered
					// above.
					RaceModel.LastCover = string.Concat(new string[15]
					{
						RaceModel.CoverHide ? "on" : "off",
						": ",
						num.ToString(),
						"/",
						count.ToString(),
						" tested race vertices under a worn piece (margin ",
						RaceModel.CoverMarginCm.ToString("0.0"),
						" cm), ",
						num73.ToString(),
						"/",
						num74.ToString(),
						" paint triangles hidden, ",
						list.Count.ToString(),
						" piece(s)",
						text
					});
					Jotunn.Logger.LogInfo((object)("RaceModel cover " + RaceModel.LastCover));
				}
			}
		}
	}
}
