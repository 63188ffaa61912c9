using BepInEx;
using BepInEx.Configuration;
using Jotunn;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.UI;

namespace FairyRace
{
	public static partial class FefDevLoop
	{
		private static readonly string[][] ArmDumpChain = new string[][]
		{
			new string[] { "LeftShoulder", "LeftArm" },
			new string[] { "LeftArm", "LeftForeArm" },
			new string[] { "LeftForeArm", "LeftHand" },
			new string[] { "LeftHand", "LeftHandMiddle1" },
			new string[] { "RightShoulder", "RightArm" },
			new string[] { "RightArm", "RightForeArm" },
			new string[] { "RightForeArm", "RightHand" },
			new string[] { "RightHand", "RightHandMiddle1" },
			new string[] { "LeftUpLeg", "LeftLeg" },
			new string[] { "LeftLeg", "LeftFoot" },
			new string[] { "LeftFoot", "LeftToeBase" },
			new string[] { "RightUpLeg", "RightLeg" },
			new string[] { "RightLeg", "RightFoot" },
			new string[] { "RightFoot", "RightToeBase" },
			new string[] { "Hips", "Spine" },
			new string[] { "Spine", "Spine1" },
			new string[] { "Spine1", "Spine2" },
			new string[] { "Spine2", "Neck" }
		};

		internal static float s_triggerAt = -1f;

		private static readonly string[][] BoneLineChains = new string[][]
		{
			new string[] { "Hips", "Spine", "Spine1", "Spine2", "Neck", "Head" },
			new string[] { "Spine2", "LeftShoulder", "LeftArm" },
			new string[] { "Spine2", "RightShoulder", "RightArm" },
			new string[] { "LeftArm", "LeftForeArm" },
			new string[] { "RightArm", "RightForeArm" },
			new string[] { "LeftForeArm", "LeftHand" },
			new string[] { "RightForeArm", "RightHand" },
			new string[] { "LeftHand", "LeftHandMiddle1" },
			new string[] { "RightHand", "RightHandMiddle1" },
			new string[] { "Hips", "LeftUpLeg", "LeftLeg", "LeftFoot", "LeftToeBase" },
			new string[] { "Hips", "RightUpLeg", "RightLeg", "RightFoot", "RightToeBase" }
		};

		private static readonly Dictionary<Mesh, bool[]> s_footVerts = new Dictionary<Mesh, bool[]>();

		private static readonly string[] s_probeStates = new string[]
		{
			"Locomotion", "Attack", "Fly", "Fly 0", "Idle", "IdleLook", "IdlePreen", "IdleStretch", "TurnInPlace",
			"Swim", "Death", "TakeOff", "Land", "Glide", "Walk", "Run", "Flap", "WingFlap"
		};

		private static string s_playState = "";


		public static float SoleFloorY = float.NaN;
		public static readonly Vector3 StagePos = new Vector3(0f, 3000f, 0f);
		private static readonly List<Behaviour> s_quieted = new List<Behaviour>();
		private static readonly List<ParticleSystem> s_quietedPs = new List<ParticleSystem>();

		private static readonly Dictionary<string, float> PosePins = new Dictionary<string, float>
		{
			{ "Pegasus", 0.467f },
			{ "Unicorn", 0.467f }
		};

		public static int PhotoPx = 1024;
		private static bool PoseDiagBones = false;
		private static readonly CultureInfo AuInv = CultureInfo.InvariantCulture;

		private static readonly string[] AuRegions = new string[]
		{
			"hips", "waist", "chest", "upperarm", "forearm", "hand", "thigh", "shin", "foot", "neck", "head"
		};

		private static readonly string[][] AuSegDefs = new string[][]
		{
			new string[] { "hips", "", "Hips", "Spine" },
			new string[] { "waist", "", "Spine", "Spine1" },
			new string[] { "chest", "", "Spine1", "Neck" },
			new string[] { "upperarm", "L", "LeftArm", "LeftForeArm" },
			new string[] { "upperarm", "R", "RightArm", "RightForeArm" },
			new string[] { "forearm", "L", "LeftForeArm", "LeftHand" },
			new string[] { "forearm", "R", "RightForeArm", "RightHand" },
			new string[] { "thigh", "L", "LeftUpLeg", "LeftLeg" },
			new string[] { "thigh", "R", "RightUpLeg", "RightLeg" },
			new string[] { "shin", "L", "LeftLeg", "LeftFoot" },
			new string[] { "shin", "R", "RightLeg", "RightFoot" },
			new string[] { "foot", "L", "LeftFoot", "LeftToeBase" },
			new string[] { "foot", "R", "RightFoot", "RightToeBase" },
			new string[] { "neck", "", "Neck", "Head" }
		};

		public static string LightPreset = "none";
		public static float StudioIntensity = 0.6f;
		public static Color StudioAmbient = new Color(0.5f, 0.5f, 0.5f, 1f);
		private static float s_reflOrig = -1f;
		public static bool StageLightFix = true;

		private static readonly FieldInfo s_fForce = typeof(EnvMan).GetField("m_forceEnv", BindingFlags.Instance | BindingFlags.NonPublic);
		private static readonly FieldInfo s_fCur = typeof(EnvMan).GetField("m_currentEnv", BindingFlags.Instance | BindingFlags.NonPublic);
		private static readonly FieldInfo s_fNext = typeof(EnvMan).GetField("m_nextEnv", BindingFlags.Instance | BindingFlags.NonPublic);
		private static readonly FieldInfo s_fSmooth = typeof(EnvMan).GetField("m_smoothDayFraction", BindingFlags.Instance | BindingFlags.NonPublic);
		private static readonly FieldInfo s_fBiome = typeof(EnvMan).GetField("m_currentBiome", BindingFlags.Instance | BindingFlags.NonPublic);

		private static string LastOpenScores = "";
		public static float LastOpenYaw = float.NaN;
		private static readonly Dictionary<Vector3, float> s_shoreYaw = new Dictionary<Vector3, float>();
		public static float OpenSpotLimit = 60f;
		public static Func<Player> OpenSpotLocal = () => Player.m_localPlayer;

		private static readonly Dictionary<int, bool> _rendIsoEn = new Dictionary<int, bool>();
		private static readonly Dictionary<int, Mesh> _rendIsoMesh = new Dictionary<int, Mesh>();
		private static float s_pscale0 = -1f;
		private static readonly List<string> s_enEvents = new List<string>();
		private static float s_slShare = float.NaN;
		private static readonly CultureInfo SlCi = CultureInfo.InvariantCulture;
		private static readonly string[] ColorProps = new string[] { "_Color", "_BaseColor", "_SkinColor", "_HairColor" };
		private static readonly string[] SmoothProps = new string[] { "_Glossiness", "_Smoothness" };
		private static readonly List<GameObject> s_wedgeHidden = new List<GameObject>();
		private static readonly Dictionary<int, Material> s_wedgeMats = new Dictionary<int, Material>();

		private static IEnumerator GodCmd(List<string> res)
		{
			if (Player.m_localPlayer == null || Player.m_localPlayer.IsDead())
			{
				if (Game.instance == null)
				{
					res.Add("FAIL cgod: no game");
					yield break;
				}
				Game.instance.RequestRespawn(0f, true);
				float cgt0 = Time.realtimeSinceStartup;
				while (Time.realtimeSinceStartup - cgt0 < 40f && (Player.m_localPlayer == null || Player.m_localPlayer.IsDead()))
				{
					yield return null;
				}
				if (Player.m_localPlayer == null)
				{
					res.Add("FAIL cgod: no player after respawn");
					yield break;
				}
				yield return new WaitForSeconds(3f);
			}
			Player.m_localPlayer.SetGodMode(true);
			res.Add("ok cgod: god mode on");
		}

		private static string WedgePath(Transform t, Transform root)
		{
			StringBuilder path = new StringBuilder(t.name);
			for (Transform parent = t.parent; parent != null && parent != root; parent = parent.parent)
			{
				path.Insert(0, parent.name + "/");
			}
			return path.ToString();
		}

		public static string WingFoldCmd(string[] a, Player p)
		{
			FefRaceModelBody body = p != null ? p.GetComponent<FefRaceModelBody>() : null;
			if (body == null || body.WingBoneCount == 0)
			{
				return "FAIL wingfold: the worn race body has no wing bones";
			}
			if (a.Length > 1 && a[1].ToLowerInvariant() == "off")
			{
				RaceModel.FoldPitchDev = float.NaN;
				RaceModel.FoldFwdDev = float.NaN;
			}
			else if (a.Length > 2)
			{
				RaceModel.FoldPitchDev = F(a[1], 0f);
				RaceModel.FoldFwdDev = F(a[2], 0f) * 0.01f;
			}
			else
			{
				return "FAIL wingfold <pitchDeg> <fwdCm> | off";
			}
			return "ok wingfold " + body.RefreshFoldFix();
		}

		private static IEnumerator FairyWingsCmd(string[] a, Player p, FefRaceModelBody body, List<string> res)
		{
			string mode = a.Length > 1 ? a[1] : "fold";
			string tag = a.Length > 2 ? a[2] : DateTime.Now.ToString("HHmmss");
			CultureInfo ci = CultureInfo.InvariantCulture;
			RaceModel.WingPhaseDeg = float.NaN;
			switch (mode)
			{
				case "fold":
					RaceModel.WingForce = 0;
					break;
				case "spread":
					RaceModel.WingForce = 1;
					break;
				case "flap0":
					RaceModel.WingForce = 1;
					RaceModel.WingPhaseDeg = 90f;
					break;
				case "flap1":
					RaceModel.WingForce = 1;
					RaceModel.WingPhaseDeg = 270f;
					break;
				case "idle0":
					RaceModel.WingForce = 0;
					RaceModel.WingPhaseDeg = 90f;
					break;
				case "idle1":
					RaceModel.WingForce = 0;
					RaceModel.WingPhaseDeg = 270f;
					break;
				case "flutteroff":
					FefRaceModelBody.FwEnabled = false;
					res.Add("ok fairy wing flutter off (rest pose)");
					yield break;
				case "flutteron":
					FefRaceModelBody.FwEnabled = true;
					res.Add("ok fairy wing flutter on");
					yield break;
				case "follow":
					RaceModel.WingForce = -1;
					res.Add("ok fairy wings follow the flight signal");
					yield break;
				default:
					res.Add("FAIL wings <fold|spread|flap0|flap1|idle0|idle1|follow> <tag> [phaseDeg]");
					yield break;
			}
			if (a.Length > 3)
			{
				RaceModel.WingPhaseDeg = float.Parse(a[3], ci);
			}
			float t0 = Time.time;
			while (Time.time - t0 < 0.9f)
			{
				yield return null;
			}
			Directory.CreateDirectory(PhotoDir);
			body.WingAxes(out Vector3 sideAxis, out _, out Vector3 backAxis);
			Transform wingL = body.FairyWingBoneNamed("FairyWingL1");
			Transform wingR = body.FairyWingBoneNamed("FairyWingR1");
			Vector3 wingMid = (wingL.position + wingR.position) * 0.5f;
			Vector3 at = new Vector3(wingMid.x, p.transform.position.y + 1.2f, wingMid.z);
			KeyValuePair<string, Vector3>[] views = new KeyValuePair<string, Vector3>[]
			{
				new KeyValuePair<string, Vector3>("back", backAxis * 4.4f + Vector3.up * 0.25f),
				new KeyValuePair<string, Vector3>("side", sideAxis * 4.4f + Vector3.up * 0.25f),
				new KeyValuePair<string, Vector3>("threeq", (backAxis * 0.75f + sideAxis * 0.66f).normalized * 4.4f + Vector3.up * 0.4f)
			};
			foreach (KeyValuePair<string, Vector3> view in views)
			{
				KeyValuePair<string, Vector3> shot = view;
				FefShotView.AfterPose(p.gameObject, () =>
				{
					FefShotView.Photo(tag + "_" + mode + "_" + shot.Key + ".jpg", at, shot.Value, p.gameObject, 38f, 1024, PhotoDir, false);
				});
				yield return null;
				yield return null;
				yield return null;
			}
			res.Add("ok fairy wings " + mode + " open " + body.FairyWingOpen.ToString("0.00", ci)
				+ " upper-left deg " + FefRaceModelBody.FwLastDeg.ToString("0.0", ci)
				+ " photos " + tag + "_" + mode + "_{back,side,threeq}.jpg in " + PhotoDir);
		}

		private static Transform BoneByName(SkinnedMeshRenderer smr, string n)
		{
			if (smr == null)
			{
				return null;
			}
			return smr.bones.FirstOrDefault(t => t != null && t.name == n);
		}

		private static string HeightText(float v, CultureInfo ci)
		{
			if (v > 9000f)
			{
				return "-";
			}
			return v.ToString("0.0", ci);
		}

		private static float HeightAboveFloorCm(Transform t, float floor)
		{
			if (t == null)
			{
				return 9999f;
			}
			return (t.position.y - floor) * 100f;
		}

		internal static string DbNames(GameObject[] arr)
		{
			if (arr == null)
			{
				return "-";
			}
			return string.Join(",", arr
				.Where(g => g != null)
				.Select(g => g.name + (ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab(g.name) != null ? ":db" : ":NOTINDB"))
				.ToArray());
		}

		private static bool IsClearSpot(Vector3 c, float rad, ref int rSlope, ref int rBlock)
		{
			float groundY;
			if (!ZoneSystem.instance.GetGroundHeight(c, out groundY))
			{
				return false;
			}
			Vector3[] offsets = new Vector3[]
			{
				new Vector3(4f, 0f, 0f), new Vector3(-4f, 0f, 0f), new Vector3(0f, 0f, 4f), new Vector3(0f, 0f, -4f),
				new Vector3(8f, 0f, 0f), new Vector3(-8f, 0f, 0f), new Vector3(0f, 0f, 8f), new Vector3(0f, 0f, -8f)
			};
			foreach (Vector3 offset in offsets)
			{
				float sampleY;
				if (ZoneSystem.instance.GetGroundHeight(c + offset, out sampleY)
					&& !(Mathf.Abs(sampleY - groundY) > (offset.sqrMagnitude > 20f ? 2.5f : 1.2f)))
				{
					continue;
				}
				rSlope++;
				return false;
			}
			foreach (Collider col in Physics.OverlapSphere(new Vector3(c.x, groundY + 1.5f, c.z), rad))
			{
				if (!(col is TerrainCollider) && col.gameObject.layer != LayerMask.NameToLayer("terrain") && col.GetComponentInParent<Character>() == null)
				{
					rBlock++;
					return false;
				}
			}
			return true;
		}

		private static string TextureInfo(Material m, string prop)
		{
			Texture tex = m.HasProperty(prop) ? m.GetTexture(prop) : null;
			if (tex == null)
			{
				return prop + "=NULL";
			}
			Texture2D tex2d = tex as Texture2D;
			return prop + "=" + tex.name + " " + tex.width + "x" + tex.height
				+ (tex2d != null ? " " + tex2d.format + " mips=" + tex2d.mipmapCount + (tex2d.streamingMipmaps ? " streamLoaded=" + tex2d.loadedMipmapLevel : "") : "")
				+ " filter=" + tex.filterMode + " aniso=" + tex.anisoLevel
				+ " bias=" + tex.mipMapBias.ToString("0.##", CultureInfo.InvariantCulture);
		}

		internal static string SizeLine(string nm, GameObject g)
		{
			if (g == null)
			{
				return nm + " none";
			}
			Bounds bounds = default(Bounds);
			bool hasBounds = false;
			foreach (Renderer r in g.GetComponentsInChildren<Renderer>())
			{
				if (!hasBounds)
				{
					bounds = r.bounds;
					hasBounds = true;
				}
				else
				{
					bounds.Encapsulate(r.bounds);
				}
			}
			return nm + " " + g.name + " longest " + Mathf.Max(bounds.size.x, bounds.size.y, bounds.size.z).ToString("0.000")
				+ " m, item lossy " + g.transform.lossyScale.x.ToString("0.000");
		}

		private static void AddShot(List<KeyValuePair<string, Vector3[]>> shots, string n, Vector3 eye, Vector3 at, float fov)
		{
			shots.Add(new KeyValuePair<string, Vector3[]>(n, new Vector3[] { eye, at, new Vector3(fov, 0f, 0f) }));
		}

		private static float HeadFrameValue(float fov, float headH, float headDist)
		{
			FefHeadFrame.Compute(0f, headH / 1.3f, fov, 0.15f, headDist, out _, out float value, out _);
			return value;
		}

		private static Transform FindBone(Player p, Func<string, Transform> bodyBone, string bn)
		{
			Transform bone = bodyBone != null ? bodyBone(bn) : null;
			if (bone != null)
			{
				return bone;
			}
			return p.GetComponentsInChildren<Transform>(true).FirstOrDefault(x => x.name == bn);
		}

		internal static string ShortItemName(string full)
		{
			if (full.StartsWith("FEF_SRD_", StringComparison.Ordinal) || full.StartsWith("FEF_ARM_", StringComparison.Ordinal))
			{
				return full.Substring(8);
			}
			if (full.StartsWith("FEF_", StringComparison.Ordinal))
			{
				return full.Substring(4);
			}
			return full;
		}

		internal static float ThinStrengthFor(string full)
		{
			float strength;
			if (FefIconFrame.ThinStrength.TryGetValue(ShortItemName(full), out strength))
			{
				return strength;
			}
			if (FefIconFrame.ThinStrength.TryGetValue(full, out strength))
			{
				return strength;
			}
			return 0f;
		}

		internal static string CmText(float v)
		{
			return (v * 100f).ToString("0.0", CultureInfo.InvariantCulture);
		}

		private static float DistanceFromAxis(Vector3 q, Vector3 center, Vector3 axis)
		{
			Vector3 d = q - center;
			return (d - Vector3.Dot(d, axis) * axis).magnitude;
		}

		internal static List<Vector3> BakedWorldVertices(SkinnedMeshRenderer r)
		{
			Mesh baked = new Mesh();
			r.BakeMesh(baked, true);
			List<Vector3> local = new List<Vector3>();
			baked.GetVertices(local);
			List<Vector3> world = new List<Vector3>();
			foreach (Vector3 v in local)
			{
				world.Add(r.transform.TransformPoint(v));
			}
			UnityEngine.Object.Destroy(baked);
			return world;
		}

		private static void SliceExtent(List<Vector3> vs, Vector3 axis, Vector3 rt, Vector3 fw, out float front, out float back)
		{
			front = -9f;
			back = 9f;
			foreach (Vector3 v in vs)
			{
				if (Mathf.Abs(v.y - axis.y) > 0.03f)
				{
					continue;
				}
				Vector3 d = v - axis;
				if (Mathf.Abs(Vector3.Dot(d, rt)) > 0.08f)
				{
					continue;
				}
				float along = Vector3.Dot(d, fw);
				front = Mathf.Max(front, along);
				back = Mathf.Min(back, along);
			}
		}

		internal static long VertexKey(Vector3 q)
		{
			return Mathf.RoundToInt(q.x * 2e+07f) * 73856093L ^ Mathf.RoundToInt(q.y * 2e+07f) * 19349663L ^ Mathf.RoundToInt(q.z * 2e+07f) * 83492791L;
		}

		private static void SmoothStep(ref Vector3[] s, ref Vector3[] s2, List<int>[] nb, float f)
		{
			for (int i = 0; i < s.Length; i++)
			{
				if (nb[i].Count == 0)
				{
					s2[i] = s[i];
				}
				else
				{
					Vector3 avg = Vector3.zero;
					foreach (int n in nb[i])
					{
						avg += s[n];
					}
					avg /= (float)nb[i].Count;
					s2[i] = s[i] + f * (avg - s[i]);
				}
			}
			Vector3[] swap = s;
			s = s2;
			s2 = swap;
		}

		private static string MatrixText(Matrix4x4 m, CultureInfo ci)
		{
			StringBuilder sb = new StringBuilder();
			for (int row = 0; row < 4; row++)
			{
				for (int col = 0; col < 4; col++)
				{
					if (row + col > 0)
					{
						sb.Append(' ');
					}
					sb.Append(m[row, col].ToString("R", ci));
				}
			}
			return sb.ToString();
		}

		private static string VectorText(Vector3 v, CultureInfo ci)
		{
			return v.x.ToString("R", ci) + " " + v.y.ToString("R", ci) + " " + v.z.ToString("R", ci);
		}

		internal static Character SaddledCharacter(GameObject g)
		{
			Character c = g != null ? g.GetComponent<Character>() : null;
			Tameable tame = c != null ? c.GetComponent<Tameable>() : null;
			if (tame == null || tame.m_saddle == null)
			{
				return null;
			}
			return c;
		}

		private static string Num(float f, CultureInfo ci)
		{
			return f.ToString("0.#####", ci);
		}

		private static string NumVec(Vector3 v, CultureInfo ci)
		{
			return Num(v.x, ci) + " " + Num(v.y, ci) + " " + Num(v.z, ci);
		}

		private static string BoneName(SkinnedMeshRenderer sm, int bi)
		{
			if (bi < 0 || bi >= sm.bones.Length || sm.bones[bi] == null)
			{
				return "?";
			}
			return sm.bones[bi].name;
		}

		private sealed class FefBoneLines : MonoBehaviour
		{
			public readonly List<KeyValuePair<LineRenderer, Transform[]>> Lines = new List<KeyValuePair<LineRenderer, Transform[]>>();

			private void LateUpdate()
			{
				foreach (KeyValuePair<LineRenderer, Transform[]> line in Lines)
				{
					if (line.Key == null)
					{
						continue;
					}
					for (int i = 0; i < line.Value.Length; i++)
					{
						if (line.Value[i] != null)
						{
							line.Key.SetPosition(i, line.Value[i].position);
						}
					}
				}
			}

			private void OnDestroy()
			{
				foreach (KeyValuePair<LineRenderer, Transform[]> line in Lines)
				{
					if (line.Key != null)
					{
						Destroy(line.Key.gameObject);
					}
				}
			}
		}
	}
}
