/*
 * Replaces an item prefab's visible geometry with a flat-colored mesh read from an embedded pack.
 * Index parses the pack once into per-item blobs, and Load looks them up by lower-cased id,
 * inflating each blob unless the pack stores it inflated. Apply turns a blob into one submesh and
 * one material per part, hides the prefab's non-particle renderers and attaches the result as a
 * child. MakeMaterial derives each material from the prefab's first material.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using UnityEngine;
using UnityEngine.Rendering;

namespace FairyRace
{
	public static class FefSrdItemModels
	{
		// lower-case item id -> pack blob
		static Dictionary<string, byte[]> s_packed;
		/// <summary>
		/// When true, Load returns blobs as stored; otherwise it deflate-decompresses them again on
		/// every call.
		/// </summary>
		static bool s_inflated;  // blobs are stored already inflated
		static Texture2D s_white;

		public static int Applied;

		static void Index()
		{
			// s_packed is assigned before reading, so after a missing pack or a read error the
			// table stays empty or partial and is never rebuilt.
			if (s_packed != null) return;
			s_packed = new Dictionary<string, byte[]>();
			try
			{
				byte storeMode;
				byte[] raw = FefEmbedPacks.RawFile("srd_models.pack", out storeMode);
				s_inflated = storeMode == 2;
				if (raw == null || storeMode == 1) { Jotunn.Logger.LogWarning("SRD item models: srd_models.pack not embedded."); return; }
				using (var br = new BinaryReader(new MemoryStream(raw)))
				{
					// Pack layout: an Int32 entry count, then for each entry an Int32-length UTF-8
					// id and an Int32-length blob. A repeated id keeps the last blob.
					int n = br.ReadInt32();
					for (int i = 0; i < n; i++)
					{
						string id = System.Text.Encoding.UTF8.GetString(br.ReadBytes(br.ReadInt32()));
						s_packed[id] = br.ReadBytes(br.ReadInt32());
					}
				}
			}
			catch (Exception e) { Jotunn.Logger.LogWarning("SRD item models: " + e.Message); }
		}

		public static bool Has(string id)
		{
			Index();
			// The caller's id is lower-cased, so ids stored in the pack must already be lower-case
			// to match.
			return s_packed.ContainsKey(id.ToLowerInvariant());
		}

		static byte[] Load(string id)
		{
			Index();
			byte[] blob;
			if (!s_packed.TryGetValue(id.ToLowerInvariant(), out blob)) return null;
			if (s_inflated) return blob;
			using (var ms = new MemoryStream())
			{
				using (var ds = new DeflateStream(new MemoryStream(blob), CompressionMode.Decompress))
					ds.CopyTo(ms);
				return ms.ToArray();
			}
		}

		/// <summary>
		/// Hide the prefab's renderers and attach the packed mesh instead, one colored material per
		/// part, each built from the first non-particle renderer's material.
		/// </summary>
		public static bool Apply(GameObject prefab, string id)
		{
			if (prefab == null) return false;
			byte[] blob;
			try { blob = Load(id); }
			catch (Exception e) { Jotunn.Logger.LogWarning("SRD item model " + id + ": " + e.Message); return false; }
			// An unknown id returns here, before any renderer is touched.
			if (blob == null) return false;

			// template material from the original's first (non-particle) renderer
			Material template = null;
			// Inactive children are included, and every non-particle renderer is disabled, not
			// only the template's.
			foreach (var r in prefab.GetComponentsInChildren<Renderer>(true))
			{
				if (r is ParticleSystemRenderer) continue;
				if (template == null && r.sharedMaterial != null) template = r.sharedMaterial;
				r.enabled = false;
			}

			var br = new BinaryReader(new MemoryStream(blob));
			// Each part holds an RGBA color, a glow, a vertex count and that many position and
			// normal triples. Triangles are implicit, with every three consecutive vertices
			// forming one.
			int parts = br.ReadInt32();
			var verts = new List<Vector3>();
			var norms = new List<Vector3>();
			var subs = new List<int[]>();
			var mats = new List<Material>();
			if (s_white == null) s_white = Texture2D.whiteTexture;
			for (int p = 0; p < parts; p++)
			{
				Color c = new Color(br.ReadSingle(), br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
				float glow = br.ReadSingle();
				int nv = br.ReadInt32();
				int[] idx = new int[nv];
				for (int v = 0; v < nv; v++)
				{
					// Vertices are never shared: parts of 36 and 12 vertices become indices 0–35
					// in submesh 0 and 36–47 in submesh 1.
					idx[v] = verts.Count;
					verts.Add(new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle()));
					norms.Add(new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle()));
				}
				subs.Add(idx);
				mats.Add(MakeMaterial(template, c, glow));
			}

			Mesh me = new Mesh { name = "srd_" + id };
			if (verts.Count > 65000) me.indexFormat = IndexFormat.UInt32;
			me.SetVertices(verts);
			me.SetNormals(norms);
			me.subMeshCount = subs.Count;
			for (int s = 0; s < subs.Count; s++) me.SetTriangles(subs[s], s);
			me.RecalculateBounds();

			// compensate for the prefab's own scale so the mesh keeps its packed size
			var model = new GameObject("fef_srd_model");
			model.transform.SetParent(prefab.transform, false);
			Vector3 s0 = prefab.transform.lossyScale;
			// Dividing by world scale cancels it: a lossyScale of 2 gives local 0.5, for a net
			// scale of 1. The 0.001 floor avoids dividing by zero.
			model.transform.localScale = new Vector3(1f / Mathf.Max(0.001f, s0.x),
				1f / Mathf.Max(0.001f, s0.y), 1f / Mathf.Max(0.001f, s0.z));
			model.transform.localPosition = new Vector3(0f, -0.05f, 0f);
			var mf = model.AddComponent<MeshFilter>();
			mf.sharedMesh = me;
			var mr = model.AddComponent<MeshRenderer>();
			mr.sharedMaterials = mats.ToArray();
			model.layer = prefab.layer;
			Applied++;
			return true;
		}

		static Material MakeMaterial(Material template, Color c, float glow)
		{
			Material m = template != null ? new Material(template)
				: new Material(Shader.Find("Standard") ?? Shader.Find("Diffuse") ?? Shader.Find("Sprites/Default"));
			// A white main texture lets _Color alone set the tint, and clearing the normal and
			// metallic maps hides the template's surface detail.
			if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", s_white);
			if (m.HasProperty("_BumpMap")) m.SetTexture("_BumpMap", null);
			if (m.HasProperty("_MetallicGlossMap")) m.SetTexture("_MetallicGlossMap", null);
			if (m.HasProperty("_Color")) m.SetColor("_Color", c);
			if (m.HasProperty("_EmissionColor"))
			{
				// Emission is color times glow, so (0.8, 0.2, 0.1) at glow 2 emits (1.6, 0.4,
				// 0.2). A glow of zero or less turns emission off.
				if (glow > 0f) { m.EnableKeyword("_EMISSION"); m.SetColor("_EmissionColor", c * glow); }
				else { m.SetColor("_EmissionColor", Color.black); m.DisableKeyword("_EMISSION"); }
			}
			return m;
		}
	}
}
