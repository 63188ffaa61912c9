/*
 * Builds one of eight small held items, chosen by string id, into the GearMesh passed in. It
 * returns false when the id is missing from PC2C3Ids or has no case in the switch, and true once a
 * case has finished. Before any geometry is added, an id that s_pc2c3Marked.Add accepts is passed
 * to GearMesh.MarkIntentional, for the two ids that have an entry there. The metal and strap
 * materials are built ahead of the switch and shared across the cases. Every m.Push inside a case
 * is matched by an m.Pop in that same case.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace;

public static partial class FefPotionModels
{
	private static bool PotionPC2C3(GearMesh m, string id)
	{
		// An id must pass both this array check and the switch. An id that is in PC2C3Ids but has
		// no case still runs the marking step below before default returns false.
		if (Array.IndexOf(PC2C3Ids, id) < 0)
		{
			return false;
		}
		// The MarkIntentional calls depend on Add returning true, so they run only when
		// s_pc2c3Marked accepts the id. A repeat id that Add rejects skips them and goes straight
		// to building.
		if (s_pc2c3Marked.Add(id))
		{
			if (id == "ArcaneFocusOrb")
			{
				GearMesh.MarkIntentional(id, "Ellipsoid#11", "Path#12");
			}
			if (id == "ArcaneFocusCrystal")
			{
				GearMesh.MarkIntentional(id, "Ellipsoid#9");
			}
		}
		// These materials are rebuilt on every call, whichever case runs. Only some cases use each
		// one: gold, bronze, silver and strap are each picked up by a subset of the ids.
		GearMat gold = GearMat.Metal_(GearMat.Gold, 0.6f);
		GearMat bronze = GearMat.Metal_(new Color(0.6f, 0.4f, 0.2f), 0.5f);
		GearMat silver = GearMat.Metal_(GearMat.Silver, 0.6f);
		GearMat.Leather(new Color(0.4f, 0.26f, 0.15f));
		GearMat strap = GearMat.Leather(new Color(0.3f, 0.2f, WandGripTop));
		switch (id)
		{
		case "ArcaneFocusOrb":
		{
			GearMat frame = GearMat.Metal_(new Color(0.36f, 0.26f, 0.16f), 0.45f);
			// The seven-point profile starts and ends at radius 0.001, next to the axis, so the
			// revolved frame stays closed top and bottom. Its height runs from 0 to 0.018.
			m.LatheS(Vector3.zero, Vector3.up, new Vector2[7]
			{
				new Vector2(0.001f, 0f),
				new Vector2(0.034f, 0f),
				new Vector2(0.036f, 0.004f),
				new Vector2(RingY, 0.008f),
				new Vector2(RingR, StrapThickF78),
				new Vector2(0.018f, 0.018f),
				new Vector2(0.001f, 0.018f)
			}, frame, 20, 1f, 1f);
			GearMat glow = GearMat.Shine(new Color(0.55f, 0.75f, 1f), 1f);
			// Eight runes spaced 0.785 rad apart, which is about π/4, so 8 × 0.785 ≈ 6.28 covers
			// one full circle of radius 0.0312. Each box's first axis lies along the tangent and
			// its last axis points radially outward.
			for (int i = 0; i < 8; i++)
			{
				float angle = (float)i * 0.785f;
				Vector3 rune = V(Mathf.Cos(angle) * 0.0312f, 0.0058f, Mathf.Sin(angle) * 0.0312f);
				Vector3 tangent = V(-Mathf.Sin(angle), 0f, Mathf.Cos(angle));
				m.Box(rune, tangent * 0.0035f, V(0f, 0.0022f, 0f), V(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * 0.0012f, glow);
			}
			Vector3 center = V(0f, 0.056f, 0f);
			// The outer sphere's colour has alpha 0.55, so it is partly see-through. The smaller
			// glowing sphere inside it shares the same center.
			m.Ball(center, 0.038f, new GearMat(new Color(0.28f, 0.3f, 0.75f, 0.55f), 0.1f, 0.95f, 0.15f), 20);
			m.Ball(center, 0.017f, GearMat.Shine(new Color(0.6f, 0.5f, 1f), 1.3f), 14);
			List<Vector3> swirl = new List<Vector3>();
			// There are 31 points, with frac going from 0 to 1. The spiral turns through 9 rad,
			// about 1.43 turns. Its radius grows from 0.4 × 0.026 = 0.0104 to 0.026. The height
			// term (frac − 0.5) × RingY keeps the swirl centred on center.
			for (int j = 0; j <= 30; j++)
			{
				float frac = (float)j / 30f;
				float turn = frac * 9f;
				swirl.Add(center + V(Mathf.Cos(turn) * 0.026f * (0.4f + 0.6f * frac), (frac - 0.5f) * RingY, Mathf.Sin(turn) * 0.026f * (0.4f + 0.6f * frac)));
			}
			m.Path(swirl, (float u) => 0.0018f, GearMat.Shine(new Color(0.75f, 0.85f, 1f), 1.2f), 4, true, 1f);
			// Three arms sit 2.0944 rad apart, which is 2π/3, and start at a 0.3 rad offset. Each
			// arm traces an arc of radius 0.0405 about center, which is just outside the 0.038
			// sphere. For example, at frac 0 the tilt is −1.25, giving about 0.0128 outward and
			// 0.0384 down, so y ≈ 0.0176.
			for (int k = 0; k < 3; k++)
			{
				float armAngle = (float)k * 2.0944f + 0.3f;
				Vector3 armDir = V(Mathf.Cos(armAngle), 0f, Mathf.Sin(armAngle));
				List<Vector3> arm = new List<Vector3>();
				for (int l = 0; l <= 10; l++)
				{
					float frac = (float)l / 10f;
					float tilt = Mathf.Lerp(-1.25f, 0.55f, frac);
					arm.Add(center + armDir * Mathf.Cos(tilt) * 0.0405f + Vector3.up * Mathf.Sin(tilt) * 0.0405f);
				}
				// A base point 0.014 out at y 0.016 is prepended to the arc, so each arm starts
				// from the frame rather than from the arc's lower end. The width then tapers from
				// 0.0042 to 0.0018.
				arm.Insert(0, V(0f, 0.016f, 0f) + armDir * 0.014f);
				m.Path(arm, (float u) => Mathf.Lerp(0.0042f, 0.0018f, u), frame, 6, true, 1f);
			}
			break;
		}
		case "ArcaneFocusCrystal":
		{
			GearMat paleGem = GearMat.Gem(new Color(0.62f, 0.86f, 0.9f), 0.45f);
			GearMat.Shine(new Color(0.7f, 0.95f, 1f), 0.9f);
			float cordY = 0.0165f;
			GearMat deepGem = GearMat.Gem(new Color(0.38f, 0.7f, 0.86f), 0.5f);
			Vector3 root = V(-0.03f, 0.013f, 0f);
			Vector3[] directions = new Vector3[5]
			{
				new Vector3(1f, 0.05f, 0f),
				new Vector3(1f, 0.38f, 0.5f),
				new Vector3(1f, 0.38f, -0.5f),
				new Vector3(0.8f, 0.7f, 0.2f),
				new Vector3(0.9f, 0.55f, -0.25f)
			};
			float[] lengths = new float[5] { 0.095f, 0.07f, 0.065f, 0.052f, 0.058f };
			// Spike 0 is the thick main crystal with radius 0.0135. For every spike, the first
			// tube runs to 62% of its length and the second tapers to a 0.0004 point. For example,
			// spike 0 has its mid point 0.0589 along dir and its tip at 0.095. Spikes with an even
			// index use paleGem and those with an odd index use deepGem.
			for (int i = 0; i < 5; i++)
			{
				Vector3 dir = directions[i].normalized;
				float radius = ((i == 0) ? 0.0135f : 0.0095f);
				Vector3 start = root + dir * 0.004f;
				Vector3 mid = root + dir * lengths[i] * 0.62f;
				Vector3 tip = root + dir * lengths[i];
				m.Tube(start, mid, radius, radius * 0.9f, (i % 2 == 0) ? paleGem : deepGem, 6, true);
				m.Tube(mid, tip, radius * 0.9f, 0.0004f, (i % 2 == 0) ? paleGem : deepGem, 6, true);
			}
			m.Ball(V(-0.034f, 0.013f, 0f), 0.014f, deepGem, 8);
			m.Torus(V(-0.044f, 0.013f, 0f), Vector3.right, 0.011f, 0.0016f, silver, 14, 4);
			List<Vector3> cord = new List<Vector3>();
			cord.Add(V(-0.043f, cordY, 0f));
			// The first point sits at the silver ring, x −0.043. The next 29 points trace an
			// ellipse centred at x −0.085. Because cos(a + π) × −0.04 equals 0.04 cos a, the
			// ellipse starts near x −0.045. The height starts at 0.009 and falls to 0.003 by frac
			// 1/6, then stays there.
			for (int j = 0; j <= 28; j++)
			{
				float frac = (float)j / 28f;
				float angle = frac * 6.2832f;
				cord.Add(V(-0.085f + Mathf.Cos(angle + 3.1416f) * -0.04f, 0.003f + 0.006f * Mathf.Max(0f, 1f - frac * 6f), Mathf.Sin(angle) * 0.032f));
			}
			m.Path(cord, (float u) => 0.0022f, strap, 5, true, 1f);
			break;
		}
		case "HolySymbolAmulet":
		{
			Vector3 center = V(0f, 0.034f, 0f);
			m.Tube(center - V(0f, 0f, 0.003f), center + V(0f, 0f, 0.003f), 0.017f, 0.017f, gold, 20, true);
			// Twelve rays are spaced 0.5236 rad apart, which is π/6. Even rays reach RingY and odd
			// rays reach 0.024, so long and short rays alternate.
			for (int i = 0; i < 12; i++)
			{
				float angle = (float)i * 0.5236f;
				Vector3 ray = V(Mathf.Cos(angle), Mathf.Sin(angle), 0f);
				m.Tube(center + ray * 0.015f, center + ray * ((i % 2 == 0) ? RingY : 0.024f), 0.0034f, 0.0003f, gold, 4, true);
			}
			m.Torus(center + V(0f, 0f, 0.0032f), Vector3.forward, StrapThickF78, 0.0014f, GearMat.Metal_(new Color(0.7f, 0.5f, 0.2f), 0.5f), 18, 4);
			m.Torus(center - V(0f, 0f, 0.0032f), Vector3.forward, StrapThickF78, 0.0014f, GearMat.Metal_(new Color(0.7f, 0.5f, 0.2f), 0.5f), 18, 4);
			float[] sides = new float[2] { 1f, -1f };
			// With side equal to ±1, the same gem is placed on the front face and again on the
			// back face. Flipping the sign of the third axis points each one outward.
			foreach (float side in sides)
			{
				m.Ellipsoid(center + V(0f, 0f, 0.0035f * side), V(0.0065f, 0f, 0f), V(0f, 0.0065f, 0f), V(0f, 0f, 0.0028f * side), GearMat.Gem(new Color(0.85f, 0.28f, WandGripTop), 0.5f), 12, -Mathf.PI / 2f, Mathf.PI / 2f, 0, 0f, Mathf.PI * 2f, false);
			}
			m.Torus(center + V(0f, 0.027f, 0f), Vector3.right, 0.0045f, 0.0015f, gold, 12, 4);
			if (!FocusWornBuild)
			{
				// The chain loop is an ellipse 0.017 wide and 0.021 tall, centred 0.052 above the
				// disc. Each of its 18 beads sits at angle (j + 0.5)/18 × 2π, so the beads fall
				// between the evenly spaced positions on that same ellipse.
				Vector3 chainCenter = center + V(0f, 0.052f, 0f);
				m.Torus(chainCenter, V(0.017f, 0f, 0f), V(0f, 0.021f, 0f), 0.0014f, silver, 36, 5, 0f, Mathf.PI * 2f, 1f);
				for (int j = 0; j < 18; j++)
				{
					float angle = ((float)j + 0.5f) / 18f * 6.2832f;
					m.Ball(chainCenter + V(Mathf.Cos(angle) * 0.017f, Mathf.Sin(angle) * 0.021f, 0f), 0.0021f, silver, 6);
				}
			}
			break;
		}
		case "HolySymbolEmblem":
		{
			Vector3 center = V(0f, 0.05f, 0f);
			m.Tube(center - V(0f, 0f, 0.004f), center + V(0f, 0f, 0.004f), 0.044f, 0.044f, bronze, 28, true);
			float[] sides = new float[2] { 1f, -1f };
			// Everything in this loop is drawn twice, once for each face at z = ±side offsets. The
			// twelve studs are offset by 0.26 rad, about half a step, so they sit between the
			// amulet-style ray positions.
			foreach (float side in sides)
			{
				m.Torus(center + V(0f, 0f, 0.004f * side), Vector3.forward, 0.04f, 0.0028f, gold, 28, 5);
				for (int i = 0; i < 12; i++)
				{
					float angle = (float)i * 0.5236f + 0.26f;
					m.Ball(center + V(Mathf.Cos(angle) * 0.0345f, Mathf.Sin(angle) * 0.0345f, 0.0042f * side), 0.0022f, gold, 6);
				}
				SunStar(m, center + V(0f, 0f, 0.0038f * side), V(0f, 0f, side), Vector3.up, 0.029f, 0.004f, gold, GearMat.Gem(new Color(0.95f, 0.75f, 0.25f), 0.45f));
			}
			// The loop sits 0.049 above center, at y 0.099, which puts it just past the disc's top
			// edge at 0.094.
			m.Torus(center + V(0f, 0.049f, 0f), Vector3.right, 0.0065f, 0.0022f, bronze, 14, 5);
			if (!FocusWornBuild)
			{
				m.Box(V(0f, 0.003f, 0f), V(0.05f, 0.006f, 0.022f), GearMat.Wood(new Color(0.3f, 0.2f, WandGripTop)));
			}
			break;
		}
		case "HolySymbolReliquary":
		{
			GearMat wood = GearMat.Wood(new Color(0.25f, 0.16f, 0.1f));
			m.Box(V(0f, 0.003f, 0f), V(0.11f, 0.006f, 0.07f), silver);
			float[] sides = new float[2] { 1f, -1f };
			foreach (float side in sides)
			{
				m.Tube(V(side * 0.05f, 0.028f, 0f), V(side * 0.0512f, 0.028f, 0f), StrapThickF78, StrapThickF78, gold, 16, true);
				m.Ball(V(side * 0.0512f, 0.028f, 0f), 0.004f, GearMat.Gem(new Color(0.85f, 0.15f, WandGripTop), 0.4f), 6);
			}
			m.Box(V(0f, 0.028f, 0f), V(0.1f, 0.044f, 0.06f), wood);
			float[] postXs = new float[2] { -0.05f, 0.05f };
			foreach (float postX in postXs)
			{
				foreach (float postZ in new float[2] { -0.03f, RingY })
				{
					// This places four corner posts, at x ±0.05 crossed with z −0.03 and z RingY.
					m.Box(V(postX, 0.028f, postZ), V(0.008f, 0.046f, 0.008f), silver);
				}
			}
			foreach (float side in sides)
			{
				// Scaling z by side mirrors everything up to the matching Pop onto the back face.
				// That lets one set of front-face coordinates for the window and bones serve both
				// sides.
				m.Push(Matrix4x4.Scale(new Vector3(1f, 1f, side)));
				m.Box(V(0f, 0.028f, 0.0302f), V(0.062f, 0.028f, 0.002f), silver);
				m.Box(V(0f, 0.028f, 0.0312f), V(0.054f, 0.022f, 0.0012f), new GearMat(new Color(0.8f, 0.9f, 0.95f, 0.35f), 0f, 0.95f, 0f));
				GearMat bone = GearMat.Leather(new Color(0.85f, 0.78f, 0.6f));
				m.Tube(V(-0.022f, 0.022f, 0.026f), V(0.018f, RingY, 0.026f), 0.0035f, 0.003f, bone, 6, true);
				Vector3[] boneEnds = new Vector3[2]
				{
					V(-0.022f, 0.022f, 0.026f),
					V(0.018f, RingY, 0.026f)
				};
				foreach (Vector3 boneEnd in boneEnds)
				{
					m.Ball(boneEnd, 0.0052f, bone, 6);
				}
				m.Ball(V(0.008f, RingR, 0.025f), 0.0075f, bone, 8);
				m.Pop();
			}
			m.Box(V(0f, 0.054f, 0f), V(0.106f, 0.008f, 0.066f), silver);
			foreach (float side in sides)
			{
				// Two roof panels, each tilted 38° about x in opposite directions, meet along the
				// ridge tube at y 0.08.
				Quaternion roofTilt = Quaternion.AngleAxis(side * 38f, Vector3.right);
				m.Box(V(0f, 0.0675f, side * 0.0165f), V(0.054f, 0f, 0f), roofTilt * V(0f, 0.0025f, 0f), roofTilt * V(0f, 0f, 0.0215f), wood);
			}
			m.Tube(V(-0.054f, 0.08f, 0f), V(0.054f, 0.08f, 0f), 0.0035f, 0.0035f, silver, 8, true);
			m.Tube(V(0f, 0.08f, -0.002f), V(0f, 0.08f, 0.002f), 0.014f, 0.014f, gold, 16, true);
			for (int i = 0; i < 8; i++)
			{
				float angle = (float)i * 0.785f;
				Vector3 ray = V(Mathf.Cos(angle), Mathf.Sin(angle), 0f);
				// Rays with y < −0.5 are skipped. For i = 5, 6 and 7 the sine is −0.707, −1 and
				// −0.707, so only five of the eight rays are drawn and none point down into the
				// roof.
				if (!(ray.y < -0.5f))
				{
					m.Tube(V(0f, 0.08f, 0f) + ray * StrapThickF78, V(0f, 0.08f, 0f) + ray * 0.022f, 0.0026f, 0.0003f, gold, 4, true);
				}
			}
			break;
		}
		case "DruidicFocusSprig":
		{
			GearMat stem = GearMat.Wood(new Color(0.46f, 0.5f, 0.22f));
			GearMat leaf = GearMat.Leather(new Color(0.52f, 0.7f, 0.16f));
			GearMat berry = new GearMat(new Color(0.97f, 0.97f, 0.9f), 0f, 0.7f, WandGripTop);
			// This scale of 1.4 applies to every sprig coordinate below. The translate pushed
			// later for the ribbon stacks on top of it, which is why two Pops close the case.
			m.Push(Vector3.zero, Quaternion.identity, Vector3.one * 1.4f);
			Vector3[] stemPoints = new Vector3[3]
			{
				V(-0.06f, 0.0058f, 0f),
				V(-0.025f, 0.0078f, 0.003f),
				V(0f, 0.009f, 0f)
			};
			m.Path(stemPoints, (float u) => Mathf.Lerp(0.0058f, 0.0046f, u), stem, 8, true, 1f);
			// The list collects four three-point arrays, a branch and a twig for each side. The
			// leaf and berry loop below treats index 2 as the tip and takes its direction from
			// index 1 to index 2.
			List<Vector3[]> branches = new List<Vector3[]>();
			float[] sides = new float[2] { 1f, -1f };
			foreach (float side in sides)
			{
				Vector3[] branch = new Vector3[3]
				{
					V(0f, 0.009f, 0f),
					V(RingY, StrapThickF78, side * 0.018f),
					V(0.055f, 0.014f, side * RingY)
				};
				m.Path(branch, (float u) => Mathf.Lerp(0.0042f, 0.0032f, u), stem, 6, true, 1f);
				branches.Add(branch);
				Vector3[] twig = new Vector3[3]
				{
					branch[1],
					V(0.055f, StrapThickF78, side * 0.006f),
					V(0.075f, 0.013f, side * 0.004f)
				};
				m.Path(twig, (float u) => 0.003f, stem, 6, true, 1f);
				branches.Add(twig);
			}
			foreach (Vector3[] branch in branches)
			{
				Vector3 tip = branch[2];
				Vector3 forward = (branch[2] - branch[1]).normalized;
				// The cross product with up gives a horizontal sideways axis. This relies on
				// forward not being vertical, which holds for these nearly flat branch tips.
				Vector3 across = Vector3.Cross(forward, Vector3.up).normalized;
				foreach (float side in sides)
				{
					Vector3 leafBase = tip + across * side * 0.013f + forward * 0.008f;
					Vector3 leafDir = (across * side * 0.6f + forward * 0.8f).normalized;
					m.Ellipsoid(leafBase + across * side * 0.004f, leafDir * 0.022f, Vector3.up * 0.0026f, Vector3.Cross(Vector3.up, leafDir) * 0.0088f, leaf, 10, -Mathf.PI / 2f, Mathf.PI / 2f, 0, 0f, Mathf.PI * 2f, false);
				}
				// Offsets of i − 1 = −1, 0 and 1 spread three berries 0.0068 apart. The middle
				// berry is pushed 0.002 forward and the outer two are pulled 0.001 back.
				for (int i = 0; i < 3; i++)
				{
					m.Ball(tip + Vector3.up * 0.003f + across * ((float)(i - 1) * 0.0068f) + forward * ((i == 1) ? 0.002f : (-0.001f)), 0.0052f, berry, 8);
				}
			}
			GearMat ribbon = GearMat.Cloth(new Color(0.7f, WandGripTop, 0.1f), "weave");
			m.Push(V(0.024f, 0.0003f, 0f));
			// Four wraps sit 0.0045 apart, at x −0.072, −0.0675, −0.063 and −0.0585. The pushed x
			// offset of 0.024 is applied on top of that.
			for (int j = 0; j < 4; j++)
			{
				m.Torus(V(-0.072f + (float)j * 0.0045f, 0.0058f, 0f), Vector3.right, 0.0066f, 0.0018f, ribbon, 12, 5);
			}
			foreach (float side in sides)
			{
				m.Ellipsoid(V(-0.066f, 0.0115f, side * 0.006f), V(0.003f, 0f, 0f), V(0f, 0.0035f, 0f), V(0f, 0f, side * 0.006f), ribbon, 8, -Mathf.PI / 2f, Mathf.PI / 2f, 0, 0f, Mathf.PI * 2f, false);
				m.Path(new Vector3[3]
				{
					V(-0.064f, 0.0055f, side * 0.004f),
					V(-0.07f, 0.0025f, side * 0.016f),
					V(-0.082f, 0.002f, side * 0.024f)
				}, (float u) => 0.0016f, ribbon, 4, true, 0.5f);
			}
			m.Pop();
			m.Pop();
			break;
		}
		case "DruidicFocusTotem":
		{
			GearMat wood = GearMat.Wood(new Color(0.42f, 0.28f, 0.16f));
			GearMat darkWood = GearMat.Wood(new Color(0.18f, 0.11f, 0.06f));
			m.Tube(V(0f, 0f, 0f), V(0f, 0.014f, 0f), 0.032f, RingY, darkWood, 14, true);
			m.Tube(V(0f, StrapThickF78, 0f), V(0f, 0.13f, 0f), 0.017f, 0.015f, wood, 10, true);
			m.Ellipsoid(V(0f, 0.135f, 0f), V(0.016f, 0f, 0f), V(0f, StrapThickF78, 0f), V(0f, 0f, 0.016f), wood, 10, -Mathf.PI / 2f, Mathf.PI / 2f, 0, 0f, Mathf.PI * 2f, false);
			float[] sides = new float[2] { 1f, -1f };
			foreach (float side in sides)
			{
				// Mirroring z gives the totem identical carved faces on its front and back.
				m.Push(Matrix4x4.Scale(new Vector3(1f, 1f, side)));
				m.Path(Curve(delegate(float t)
				{
					// The brow arc sweeps from −0.9 to 0.9 rad around the post at radius 0.0156.
					// Its height dips by 0.0018 × arc², so the ends sit about 0.00146 lower than
					// the middle. The width swells from 0.55 at each end to 1.0 in the middle.
					float arc = Mathf.Lerp(-0.9f, 0.9f, t);
					return V(Mathf.Sin(arc) * 0.0156f, 0.1115f - 0.0018f * arc * arc, Mathf.Cos(arc) * 0.0156f);
				}, 10), (float u) => 0.0026f * (0.55f + 0.45f * Mathf.Sin(Mathf.PI * u)), wood, 6, true, 1f);
				float[] eyeXs = new float[2] { -0.0065f, 0.0065f };
				foreach (float eyeX in eyeXs)
				{
					m.Ball(V(eyeX, 0.104f, 0.0142f), 0.0038f, darkWood, 8);
					// Each pupil sits at z 0.0168, farther out than its socket at 0.0142, so it
					// shows in front of the socket.
					m.Ball(V(eyeX, 0.104f, 0.0168f), 0.0016f, GearMat.Shine(new Color(0.5f, 1f, 0.4f), 1f), 6);
				}
				m.Tube(V(0f, 0.1f, 0.014f), V(0f, 0.09f, 0.024f), 0.004f, 0.0012f, wood, 6, true);
				m.Ellipsoid(V(0f, 0.083f, 0.0146f), V(0.0078f, 0f, 0f), V(0f, 0.0034f, 0f), V(0f, 0f, 0.0018f), darkWood, 12, -Mathf.PI / 2f, Mathf.PI / 2f, 0, 0f, Mathf.PI * 2f, false);
				m.Torus(V(0f, 0.083f, 0.0152f), V(0.0084f, 0f, 0f), V(0f, 0.004f, 0f), 0.0014f, wood, 18, 5, 0f, Mathf.PI * 2f, 1f);
				float[] cheekXs = new float[2] { -0.0098f, 0.0098f };
				foreach (float cheekX in cheekXs)
				{
					m.Ellipsoid(V(cheekX, 0.0915f, 0.0124f), V(0.0042f, 0f, 0f), V(0f, 0.0058f, 0f), V(0f, 0f, 0.0036f), wood, 8, -Mathf.PI / 2f, Mathf.PI / 2f, 0, 0f, Mathf.PI * 2f, false);
				}
				m.Pop();
			}
			float[] bandYs = new float[2] { RingY, 0.068f };
			foreach (float bandY in bandYs)
			{
				m.Torus(V(0f, bandY, 0f), Vector3.up, 0.017f, 0.0026f, bronze, 18, 5);
			}
			GearMat bone = GearMat.Leather(new Color(0.88f, 0.84f, 0.72f));
			m.Tube(V(-0.03f, 0.058f, 0.018f), V(RingY, 0.058f, 0.018f), 0.0035f, 0.0035f, bone, 8, true);
			float[] boneXs = new float[2] { -0.03f, RingY };
			foreach (float boneX in boneXs)
			{
				// Two overlapping balls, at y 0.0595 and 0.0565, form the knob at each end of the
				// crossbar.
				m.Ball(V(boneX, 0.0595f, 0.018f), 0.0048f, bone, 6);
				m.Ball(V(boneX, 0.0565f, 0.018f), 0.0048f, bone, 6);
			}
			m.Torus(V(0f, 0.058f, 0f), Vector3.up, 0.018f, 0.0016f, strap, 18, 4);
			float[] loopXs = new float[2] { -0.012f, StrapThickF78 };
			foreach (float loopX in loopXs)
			{
				m.Torus(V(loopX, 0.058f, 0.018f), Vector3.right, 0.0047f, 0.0016f, strap, 10, 4);
			}
			float[] featherSides = new float[2] { -1f, 1f };
			// On each side, a short strap runs from start down to the knot, and a three-point bone
			// cord runs from the knot to end. The feather is centred 55% of the way along that
			// cord. Its width axis comes from the cross product with forward, so the feather lies
			// flat facing ±z. The left feather (side < 0) uses the darker colour.
			foreach (float side in featherSides)
			{
				Vector3 start = V(side * 0.0175f, 0.058f, 0.004f);
				Vector3 end = start + V(side * StrapThickF78, -0.045f, 0.004f);
				m.Path(new Vector3[2]
				{
					start,
					start + V(side * 0.004f, -0.008f, 0f)
				}, (float u) => 0.0011f, strap, 4, true, 1f);
				Vector3 knot = start + V(side * 0.004f, -0.008f, 0f);
				m.Path(new Vector3[3]
				{
					knot,
					Vector3.Lerp(knot, end, 0.5f),
					end
				}, (float u) => 0.0011f, bone, 4, true, 1f);
				Vector3 featherDir = (end - knot).normalized;
				Vector3 featherWidth = Vector3.Cross(featherDir, Vector3.forward).normalized;
				m.Ellipsoid(Vector3.Lerp(knot, end, 0.55f), featherDir * 0.021f, featherWidth * 0.0055f, Vector3.forward * 0.0012f, GearMat.Leather((side < 0f) ? new Color(0.25f, 0.22f, 0.2f) : new Color(0.6f, 0.4f, 0.2f)), 10, -Mathf.PI / 2f, Mathf.PI / 2f, 0, 0f, Mathf.PI * 2f, false);
			}
			break;
		}
		case "DruidicFocusYewWand":
		{
			GearMat bark = GearMat.Wood(new Color(0.48f, 0.24f, 0.14f));
			GearMat heartwood = GearMat.Wood(new Color(0.78f, 0.62f, 0.4f));
			GearMat needle = GearMat.Leather(new Color(0.18f, 0.36f, 0.16f));
			List<Vector3> shaft = new List<Vector3>();
			// There are 25 shaft points from x −0.13 to 0.13. The small sine terms in y and z bend
			// the shaft slightly. The vine, grip, collar, cap, knot and tip below all index into
			// this list, so its count must stay at 25.
			for (int i = 0; i <= 24; i++)
			{
				float frac = (float)i / 24f;
				shaft.Add(V(-0.13f + 0.26f * frac, 0.0135f + 0.002f * Mathf.Sin(frac * 9f), 0.008f * Mathf.Sin(frac * 5.5f + 0.4f)));
			}
			m.Path(shaft, (float u) => Mathf.Lerp(0.0135f, 0.0085f, u), bark, 10, true, 1f);
			List<Vector3> vine = new List<Vector3>();
			for (int j = 0; j <= 40; j++)
			{
				float frac = (float)j / 40f;
				// The vine covers the first 45% of the shaft. The segment index is floor(frac ×
				// 0.45 × 24), clamped to 23 so that segment + 1 stays a valid index. For example,
				// at frac 1 the value is 10.8, giving segment 10 with t 0.8.
				int segment = Mathf.Min(23, (int)(frac * 0.45f * 24f));
				Vector3 onShaft = Vector3.Lerp(shaft[segment], shaft[segment + 1], frac * 0.45f * 24f - (float)segment);
				// The vine radius follows the shaft's own taper at that point, times 0.95, so the
				// vine hugs the bark. It turns through 18 rad, about 2.86 turns, with its offset
				// kept in the YZ plane.
				float radius = Mathf.Lerp(0.0135f, 0.0085f, frac * 0.45f) * 0.95f;
				float turn = frac * 18f;
				vine.Add(onShaft + V(0f, Mathf.Cos(turn) * radius, Mathf.Sin(turn) * radius));
			}
			m.Path(vine, (float u) => 0.0024f, heartwood, 4, true, 1f);
			m.Ellipsoid(shaft[14] + V(0f, 0.002f, 0.002f), V(0.013f, 0f, 0f), V(0f, 0.0125f, 0f), V(0f, 0f, 0.0125f), bark, 8, -Mathf.PI / 2f, Mathf.PI / 2f, 0, 0f, Mathf.PI * 2f, false);
			GearMat grip = GearMat.Leather(new Color(0.62f, 0.5f, 0.32f));
			for (int k = 0; k < 7; k++)
			{
				// Integer division gives segments 2, 2, 3, 3, 4, 4 and 5, while k % 2 picks the
				// segment start or its midpoint. For example, k = 3 gives segment 3, t 0.5 and a
				// taper position of 3.5/24. Adding 0.0004 sets each wrap just outside the bark.
				int segment = 2 + k / 2;
				Vector3 wrapCenter = Vector3.Lerp(shaft[segment], shaft[segment + 1], (float)(k % 2) * 0.5f);
				m.Torus(wrapCenter, (shaft[segment + 1] - shaft[segment]).normalized, Mathf.Lerp(0.0135f, 0.0085f, ((float)segment + (float)(k % 2) * 0.5f) / 24f) + 0.0004f, 0.0022f, grip, 14, 5);
			}
			// The collar's axis runs from shaft[0] to shaft[2], so it follows the shaft's
			// direction at its end cap.
			m.Torus(shaft[1], (shaft[2] - shaft[0]).normalized, 0.0136f, 0.0026f, bronze, 14, 5);
			m.Ellipsoid(shaft[0], V(0.006f, 0f, 0f), V(0f, 0.0128f, 0f), V(0f, 0f, 0.0128f), bronze, 10, -Mathf.PI / 2f, Mathf.PI / 2f, 0, 0f, Mathf.PI * 2f, false);
			Vector3 tip = shaft[24];
			float[] sides = new float[2] { 1f, -1f };
			foreach (float side in sides)
			{
				Vector3 sprigStart = tip + V(-0.006f, 0.002f, 0f);
				Vector3 sprigEnd = sprigStart + V(RingY, 0.008f, side * 0.015f);
				m.Path(new Vector3[2] { sprigStart, sprigEnd }, (float u) => 0.0026f, bark, 5, true, 1f);
				Vector3 sprigDir = (sprigEnd - sprigStart).normalized;
				Vector3 across = Vector3.Cross(sprigDir, Vector3.up).normalized;
				// Five needle pairs sit at 0.2, 0.36 and so on up to 0.84 along each sprig. Their
				// length shrinks from 0.022 to 0.014 and their width from 0.0075 to 0.0055, so the
				// needles get smaller toward the end.
				for (int n = 0; n < 5; n++)
				{
					Vector3 needleBase = Vector3.Lerp(sprigStart, sprigEnd, 0.2f + 0.16f * (float)n);
					float length = 0.022f - 0.002f * (float)n;
					float width = 0.0075f - 0.0005f * (float)n;
					foreach (float needleSide in new float[2] { 1f, -1f })
					{
						Vector3 needleDir = (sprigDir * 0.55f + across * (needleSide * 0.8f) + Vector3.up * WandGripTop).normalized;
						m.Plate(new List<Vector2>
						{
							new Vector2(0f, 0f),
							new Vector2(0.3f * length, width),
							new Vector2(0.72f * length, 0.7f * width),
							new Vector2(length, 0f),
							new Vector2(0.72f * length, -0.7f * width),
							new Vector2(0.3f * length, -width)
						}, needleBase, needleDir, Vector3.Cross(Vector3.up, needleDir).normalized, 0.0012f, needle, false, 1f);
					}
				}
				// A final, larger needle plate sits at sprigEnd and points along the sprig.
				m.Plate(new List<Vector2>
				{
					new Vector2(0f, 0f),
					new Vector2(0.008f, 0.0065f),
					new Vector2(RingR, 0.0045f),
					new Vector2(0.027f, 0f),
					new Vector2(RingR, -0.0045f),
					new Vector2(0.008f, -0.0065f)
				}, sprigEnd, sprigDir, Vector3.Cross(Vector3.up, sprigDir).normalized, 0.0012f, needle, false, 1f);
			}
			break;
		}
		case "ComponentPouch":
		{
			GearMat pouchLeather = new GearMat(new Color(0.4f, FoldW, 0.16f), 0f, WandGripTop, 0f, "leather");
			// The profile widens to 0.042, narrows to a neck of 0.016 at y 0.07 and flares to a
			// lip of 0.022 at y 0.08. It then turns back inward and down to radius 0.001 at y
			// 0.048, which closes the mouth below the rim.
			m.LatheS(Vector3.zero, Vector3.up, new Vector2[10]
			{
				new Vector2(0.001f, 0f),
				new Vector2(RingY, 0.003f),
				new Vector2(0.042f, 0.022f),
				new Vector2(0.04f, WandPommel),
				new Vector2(0.026f, 0.062f),
				new Vector2(0.016f, 0.07f),
				new Vector2(0.022f, 0.08f),
				new Vector2(0.017f, 0.077f),
				new Vector2(StrapThickF78, 0.05f),
				new Vector2(0.001f, 0.048f)
			}, pouchLeather, 18, 1f, 0.82f);
			m.Torus(V(0f, 0.068f, 0f), V(0.017f, 0f, 0f), V(0f, 0f, 0.014f), 0.0022f, strap, 18, 4, 0f, Mathf.PI * 2f, 1f);
			m.Path(new Vector3[4]
			{
				V(0.016f, 0.068f, 0.004f),
				V(0.026f, 0.06f, 0.016f),
				V(RingY, WandPommel, RingY),
				V(0.034f, RingY, 0.036f)
			}, (float u) => 0.0018f, strap, 4, true, 1f);
			m.Ball(V(0.034f, 0.029f, 0.036f), 0.0035f, GearMat.Metal_(GearMat.Bronze, 0.5f), 6);
			GearMat herb = GearMat.Leather(new Color(0.34f, 0.5f, 0.2f));
			// The angles are 0.2, 1.1, 2.0 and 2.9 rad, all between 0 and π. Every sine is
			// therefore positive, so all four stalks lean toward +z, away from the vial at −z.
			for (int i = 0; i < 4; i++)
			{
				float angle = 0.2f + (float)i * 0.9f;
				Vector3 stalkBase = V(Mathf.Cos(angle) * 0.0123f, 0.056f, Mathf.Sin(angle) * 0.0123f);
				Vector3 stalkMid = V(Mathf.Cos(angle) * 0.0105f, 0.08f, Mathf.Sin(angle) * 0.0105f);
				Vector3 stalkTip = V(Mathf.Cos(angle) * 0.017f, 0.104f, Mathf.Sin(angle) * 0.014f);
				m.Path(new Vector3[3] { stalkBase, stalkMid, stalkTip }, (float u) => 0.0011f, herb, 4, true, 1f);
				m.Ellipsoid(stalkTip, V(0.004f, 0f, 0f), V(0f, 0.006f, 0f), V(0f, 0f, 0.0015f), herb, 6, -Mathf.PI / 2f, Mathf.PI / 2f, 0, 0f, Mathf.PI * 2f, false);
			}
			// The vial's colour has alpha 0.6, so it is partly see-through. The wooden tube that
			// follows starts at the vial's top end, y 0.098, and forms its stopper.
			m.Tube(V(-0.006f, 0.055f, -0.004f), V(-0.009f, 0.098f, -0.006f), 0.0055f, 0.005f, new GearMat(new Color(0.55f, 0.25f, 0.6f, 0.6f), 0f, 0.9f, 0.2f), 10, true);
			m.Tube(V(-0.009f, 0.098f, -0.006f), V(-0.0095f, 0.104f, -0.0065f), 0.0035f, 0.0035f, GearMat.Wood(new Color(0.5f, 0.36f, 0.2f)), 8, true);
			break;
		}
		default:
			// Reached by an id that is listed in PC2C3Ids but has no case here.
			return false;
		}
		return true;
	}
}
