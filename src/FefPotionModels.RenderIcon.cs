/*
 * Produces an item's inventory icon. A ready-made kit icon is used when one applies; otherwise the
 * item's mesh is rotated, baked into a new mesh and handed to an icon render whose callback puts
 * the sprite on the drop and in Icons. "HuntingTrap" gets its own pose and has part of its mesh
 * cut away, and "MerfolkScale" swaps in a scale drawn here.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
	public static partial class FefPotionModels
	{
		private struct PartSpec
		{
			public string Arch;

			public Color A;

			public Color B;

			public float Size;

			/// <summary>
			/// Both colour strings are turned into Colors by Hex; size defaults to 1.
			/// </summary>
			public PartSpec(string arch, string a, string b, float size = 1f)
			{
				Arch = arch;
				A = Hex(a);
				B = Hex(b);
				Size = size;
			}
		}

		private static void RenderIcon(ItemDrop drop, string id, GearMesh gm, Material tpl, Quaternion turn)
		{
			if (FefKitIcons.TryApply(drop, id, -1, male: false))
			{
				// A kit icon skips mesh building, but its first sprite is still cached.
				Icons[id] = drop.m_itemData.m_shared.m_icons[0];
				return;
			}
			if (id == "HuntingTrap")
			{
				turn = Quaternion.Euler(38f, -35f, 0f);
			}
			if (id == "MerfolkScale")
			{
				// The mesh passed in is discarded for this item.
				gm = new GearMesh();
				float len = 0.064f;
				float wid = 0.0425f;
				// The Max always yields 0.001925.
				float thick = Mathf.Max(0.0019250001f, 0.0016f);
				GearMat baseMat = new GearMat(new Color(0.08f, 0.36f, 0.4f), 0.3f, 0.5f, 0.05f, null);
				GearMat rimMat = new GearMat(new Color(0.62f, 0.95f, 0.9f), 0.2f, 0.6f, 0.05f, null);
				GearMat trimMat = GearMat.Metal_(GearMat.Silver, 0.7f);
				Scale(gm, 0.064f, 0.05f, 0.0035f, baseMat, trimMat);
				// u runs along the scale, with 0.5 at its centre, and v across it; points are
				// raised a quarter thickness above the top surface.
				Func<float, float, Vector3> scaleP = (float uu, float vv) => new Vector3((uu - 0.5f) * len, GearMesh.ScaleTopY(uu, vv, len, wid, thick, thick * 2.4f) + thick * 0.25f, vv * GearMesh.ScaleHw(uu, wid));
				List<Vector3> outline = new List<Vector3>();
				for (int k = 0; k <= 40; k++)
				{
					float t = (float)k / 40f;
					// Over 41 points t goes from 0 to 1: u climbs 0→1 along the v=0.96 edge, then
					// falls back along v=-0.96 (k=20 gives u=1, v=-0.96).
					float u = Mathf.Clamp01((t < 0.5f) ? (t * 2f) : (2f - t * 2f));
					float v = ((t < 0.5f) ? 0.96f : (-0.96f));
					outline.Add(scaleP(u, v));
				}
				gm.Path(outline, (float uu) => thick * 0.75f, rimMat, 5);
				float[] spokeAngles = new float[5] { -0.95f, -0.5f, 0f, 0.5f, 0.95f };
				foreach (float angle in spokeAngles)
				{
					List<Vector3> spoke = new List<Vector3>();
					for (int l = 0; l <= 12; l++)
					{
						float dist = Mathf.Lerp(0.08f, 0.8f, (float)l / 12f);
						float su = 0.14f + dist * Mathf.Cos(angle);
						float sv = dist * Mathf.Sin(angle) * 3f;
						// A spoke ends at its first point out of bounds, and one with two points
						// or fewer is not drawn.
						if (!(su > 0.86f) && !(Mathf.Abs(sv) > 0.88f))
						{
							spoke.Add(scaleP(su, sv));
							continue;
						}
						break;
					}
					if (spoke.Count > 2)
					{
						gm.Path(spoke, (float uu) => thick * 0.8f, (Mathf.Abs(angle) < 0.3f) ? trimMat : rimMat, 5, closed: true);
					}
				}
				float[] ringRadii = new float[3] { 0.24f, 0.42f, 0.6f };
				foreach (float radius in ringRadii)
				{
					List<Vector3> ring = new List<Vector3>();
					for (int n = 0; n <= 20; n++)
					{
						float arc = Mathf.Lerp(-1.25f, 1.25f, (float)n / 20f);
						float ru = 0.14f + radius * Mathf.Cos(arc);
						float rv = radius * Mathf.Sin(arc) * 3f;
						// Out-of-bounds ring points are skipped, but the loop keeps going.
						if (!(ru > 0.9f) && !(Mathf.Abs(rv) > 0.85f))
						{
							ring.Add(scaleP(ru, rv));
						}
					}
					if (ring.Count > 2)
					{
						gm.Path(ring, (float uu) => thick * 0.6f, rimMat, 5);
					}
				}
			}
			GearMesh posed = new GearMesh();
			// The rotation is baked into a copy, so gm itself is left unrotated.
			posed.Push(Matrix4x4.Rotate(turn));
			FefGearModels.Copy(gm, posed);
			posed.Pop();
			Mesh mesh = posed.Build("fef_potion_icon_" + id);
			if (id == "HuntingTrap")
			{
				Quaternion inverse = Quaternion.Inverse(turn);
				// Triangles are dropped by a test on the unrotated x.
				mesh = FefIconFrame.DropTris(mesh, (Vector3 p) => (inverse * p).x < 0.072f);
			}
			if (FefIconFrame.Render(id, mesh, posed.Materials(tpl), 1.3f, id != "HuntingTrap", delegate(Sprite sprite)
			{
				if (sprite != null && drop != null)
				{
					drop.m_itemData.m_shared.m_icons = new Sprite[1] { sprite };
					Icons[id] = sprite;
				}
			}))
			{
				// Render's return value decides whether this counter goes up; the sprite itself
				// arrives later through the callback.
				IconsQueued++;
			}
		}
	}
}
