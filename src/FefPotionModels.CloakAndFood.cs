/*
 * Builds procedural meshes by appending geometry to a caller-supplied GearMesh: a two-layer arched
 * emblem, a cloak, and food models, plus an id check and an id-to-builder dispatch for the food.
 * Every builder writes only into the mesh it is given and asks it for a new submesh for each
 * material it uses. The cloak is driven by one parametric surface function that is sampled on
 * grids for the cloth, lining and patches, and along lines for the collar, trims and hems. Its
 * geometry is built between a Push and a matching Pop on the mesh. The food builders compose
 * ellipsoids, tubes, balls and swept paths, with values from Hs placing the surface details.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace;

/// <summary>
/// Procedural world models for the elixir altar: the food models, the cloak and the door emblem.
/// </summary>
public static partial class FefPotionModels
{
    /// <summary>
    /// Small arched door emblem: a gold arch plate with a glowing blue inset, facing along <paramref name="outw"/>.
    /// </summary>
    public static void HelmDoorF710(GearMesh m, Vector3 pos, Vector3 outw, float k, GearMat gold)
    {
        // Returns the two base corners (-w, y0) and (w, y0), then nine points on a half circle of
        // radius w centred at (0, y0 + hgt), running from the right side over the top to the left.
        // For the outer plate (w 0.0115, hgt 0.01, y0 -0.0145) the base sits at y -0.0145, the
        // curve starts at -0.0045 and the apex is at 0.007, all before scaling by k.
        List<Vector2> Arch(float w, float hgt, float y0)
        {
            List<Vector2> pts = new List<Vector2> { new Vector2(-w, y0), new Vector2(w, y0) };
            for (int i = 0; i <= 8; i++)
            {
                float a = Mathf.PI * i / 8f;
                pts.Add(new Vector2(Mathf.Cos(a) * w, y0 + hgt + Mathf.Sin(a) * w));
            }
            return pts;
        }

        // Right is perpendicular to world up and outw. When outw is nearly vertical the cross
        // product is shorter than 0.1, so world right is used instead.
        Vector3 right = Vector3.Cross(Vector3.up, outw).normalized;
        if (right.sqrMagnitude < 0.01f) right = Vector3.right;
        Vector3 up = Vector3.Cross(outw, right).normalized;
        // Checks the handedness of the right and up pair against outw and negates right when up ×
        // right points away from outw; up is not recomputed afterwards.
        if (Vector3.Dot(Vector3.Cross(up, right), outw) < 0f) right = -right;

        // Both outlines, offsets along outw and thicknesses are multiplied by k, so k scales the
        // whole emblem uniformly. The blue inset is a smaller arch placed further out along outw
        // than the gold plate.
        m.Plate(GearVecExt.Scale(Arch(0.0115f, 0.01f, -0.0145f), k), pos + outw * 0.0008f * k, right, up, 0.002f * k, gold, true);
        m.Plate(GearVecExt.Scale(Arch(0.0078f, 0.0095f, -0.0118f), k), pos + outw * 0.002f * k, right, up, 0.0008f * k,
            GearMat.Shine(new Color(0.45f, 0.75f, 1f), 1.4f), false);
    }

    /// <summary>
    /// Mountebank's cloak: a wavy double-sided cloth shell with a dark lining, raised coloured patches, a rolled collar
    /// with gold trim, hemmed edges and a jewelled gold clasp.
    /// </summary>
    private static void Mountebank(GearMesh m)
    {
        // u runs from -1 to 1 across the cloak and v from 0 at the collar to 1 at the bottom. The
        // half width grows from 0.23 to 0.26 and y falls 0.34 over v, while z adds a u² curl, a
        // bulge that grows with v, and sine folds whose amplitude grows with v. Lift is added to
        // z, not along the normal. Example: at u = ±1, v = 0 the corners sit at x ±0.23 and drop
        // 0.05 in y, curling about 0.08 forward before the ripples.
        Vector3 Shell(float u, float v, float lift)
        {
            float halfWidth = Mathf.Lerp(0.23f, 0.26f, v);
            float x = u * halfWidth;
            float z = 0.1f * u * u * (0.8f - 0.35f * v) + 0.05f * Mathf.Pow(v, 1.6f)
                + 0.02f * (1f - 0.5f * u * u) * Mathf.Sin(v * Mathf.PI)
                + 0.012f * v * Mathf.Sin(u * 7f + v * 2f)
                + (0.01f + 0.032f * Mathf.Pow(v, 0.9f)) * Mathf.Sin(u * 8.5f + v * 4.5f)
                + (0.006f + 0.03f * v) * Mathf.Sin(u * 13.3f - v * 3f + 0.7f);
            float y = -v * 0.34f + 0.004f * Mathf.Abs(u) * v * v - 0.05f * u * u * (1f - v) * (1f - v)
                + 0.016f * v * Mathf.Sin(u * 8.5f + v * 4.5f + 1.2f);
            return new Vector3(x, y, z + lift);
        }

        // The lining samples a slightly inset shell and uses a negative lift between -0.034 and
        // about -0.086, so it sits behind the cloth and drops deeper toward the lower corners.
        Vector3 Lining(float u, float v) =>
            Shell(u * 0.97f, v * 0.965f, -0.034f - 0.03f * v * v - 0.015f * u * u + 0.007f * Mathf.Sin(u * 8.5f + v * 4.5f + 0.6f))
            + new Vector3(0f, 0.004f, 0f);

        // Takes central differences with a step of 0.02 and clamps them to the parameter range, so
        // border samples use one-sided differences. Lift is 0 here, so the patches and trims
        // raised off the shell reuse the unlifted normal.
        Vector3 ShellNormal(float u, float v) =>
            Vector3.Cross(Shell(u, Mathf.Min(1f, v + 0.02f), 0f) - Shell(u, Mathf.Max(0f, v - 0.02f), 0f),
                Shell(Mathf.Min(1f, u + 0.02f), v, 0f) - Shell(Mathf.Max(-1f, u - 0.02f), v, 0f)).normalized;

        // Same finite-difference normal as for the shell, but the differences include the lining's
        // varying lift.
        Vector3 LiningNormal(float u, float v) =>
            Vector3.Cross(Lining(u, Mathf.Min(1f, v + 0.02f)) - Lining(u, Mathf.Max(0f, v - 0.02f)),
                Lining(Mathf.Min(1f, u + 0.02f), v) - Lining(Mathf.Max(-1f, u - 0.02f), v)).normalized;

        Color[] patchColors = { new Color(0.72f, 0.1f, 0.13f), new Color(0.9f, 0.68f, 0.14f), new Color(0.13f, 0.3f, 0.62f) };
        GearMat cloth = new GearMat(new Color(0.5f, 0.1f, 0.13f), 0f, 0.1f, 0f, "weave");
        GearMat trim = GearMat.Metal_(GearMat.Gold, 0.7f);

        // Everything up to the Pop at the end is built in this frame: a rotation of -58° about x,
        // then a lift of 0.13 in y.
        m.Push(Matrix4x4.Translate(new Vector3(0f, 0.13f, 0f)) * Matrix4x4.Rotate(Quaternion.Euler(-58f, 0f, 0f)));

        // Outer cloth, both faces
        const int cols = 44, rows = 18;
        // Each grid point gets two vertices with the same position and uv but opposite normals.
        // The inner triangles use reversed winding, so both faces of the single-layer cloth are
        // lit from their own side. The grid has 45×19 points, and each of its 44×18 cells gives
        // four triangles.
        int clothSub = m.Sub(cloth);
        int[] outer = new int[(cols + 1) * (rows + 1)];
        int[] inner = new int[outer.Length];
        for (int r = 0; r <= rows; r++)
        {
            for (int c = 0; c <= cols; c++)
            {
                float v = (float)r / rows;
                float u = (float)c / cols * 2f - 1f;
                Vector3 p = Shell(u, v, 0f);
                Vector3 n = ShellNormal(u, v);
                Vector2 uv = new Vector2((float)c / cols, v);
                outer[r * (cols + 1) + c] = m.Vert(p, n, uv);
                inner[r * (cols + 1) + c] = m.Vert(p, -n, uv);
            }
        }
        for (int r = 0; r < rows; r++)
        {
            for (int c = 0; c < cols; c++)
            {
                // Indices are row-major with cols+1 points per row: i1 is the right neighbour, i2
                // the point below and i3 the diagonal.
                int i0 = r * (cols + 1) + c, i1 = i0 + 1, i2 = i0 + cols + 1, i3 = i2 + 1;
                m.Tri(clothSub, outer[i0], outer[i1], outer[i2]);
                m.Tri(clothSub, outer[i1], outer[i3], outer[i2]);
                m.Tri(clothSub, inner[i0], inner[i2], inner[i1]);
                m.Tri(clothSub, inner[i1], inner[i2], inner[i3]);
            }
        }

        // Darker lining just behind the cloth
        int liningSub = m.Sub(new GearMat(new Color(0.4f, 0.07f, 0.11f), 0f, 0.05f, 0f, null));
        // Same two-sided grid as the cloth, on the lining surface. The back face uses the negated
        // normal and reversed winding.
        int[] liningBack = new int[(cols + 1) * (rows + 1)];
        int[] liningFront = new int[liningBack.Length];
        for (int r = 0; r <= rows; r++)
        {
            for (int c = 0; c <= cols; c++)
            {
                float v = (float)r / rows;
                float u = (float)c / cols * 2f - 1f;
                Vector3 n = LiningNormal(u, v);
                Vector2 uv = new Vector2((float)c / cols, v);
                liningBack[r * (cols + 1) + c] = m.Vert(Lining(u, v), -n, uv);
                liningFront[r * (cols + 1) + c] = m.Vert(Lining(u, v), n, uv);
            }
        }
        for (int r = 0; r < rows; r++)
        {
            for (int c = 0; c < cols; c++)
            {
                int i0 = r * (cols + 1) + c, i1 = i0 + 1, i2 = i0 + cols + 1, i3 = i2 + 1;
                m.Tri(liningSub, liningBack[i0], liningBack[i2], liningBack[i1]);
                m.Tri(liningSub, liningBack[i1], liningBack[i2], liningBack[i3]);
                m.Tri(liningSub, liningFront[i0], liningFront[i1], liningFront[i2]);
                m.Tri(liningSub, liningFront[i1], liningFront[i3], liningFront[i2]);
            }
        }

        // Raised coloured patches, three rows of four, skipping the lower outer corners
        for (int row = 0; row < 3; row++)
        {
            for (int col = 0; col < 4; col++)
            {
                // Patches are 0.5 wide in u with 0.008 gaps, and 0.32 tall in v from 0.04, minus
                // 0.01. jag moves only the inner seams, so each column's seams are staggered while
                // the gap stays 0.01. Example col 0 (jag ≈ 0.038): row 0 spans v 0.04–0.388 and
                // row 1 starts at 0.398.
                float jag = 0.045f * Mathf.Sin(col * 2.3f + 1f);
                float v0 = 0.04f + row * 0.32f + (row > 0 ? jag : 0f);
                float v1 = 0.04f + (row + 1) * 0.32f - 0.01f + (row < 2 ? jag : 0f);
                float u0 = -1f + col * 0.5f + 0.008f;
                float u1 = -1f + (col + 1) * 0.5f - 0.008f;
                float uc = (u0 + u1) * 0.5f;
                float vc = (v0 + v1) * 0.5f;
                if (uc * uc * 0.55f + vc * vc * 0.5f > 0.97f && vc > 0.6f) continue;

                // Takes the fractional part of a scaled sine, which gives a fixed value in [0,1)
                // for each patch, so the jitter is the same on every build.
                float seed = Mathf.Abs(Mathf.Sin(col * 12.9898f + row * 78.233f) * 43758.547f) % 1f;
                // Adjacent colour indices differ: the index advances 1 per column and 2 per row,
                // so row 0 gives 0,1,2,0 and row 1 gives 2,0,1,2. Each colour is lightened 12%
                // toward white.
                int patchSub = m.Sub(new GearMat(Color.Lerp(patchColors[(col + 2 * row) % 3], Color.white, 0.12f), 0f, 0.2f, 0.18f, null));
                float[] cu = { u0, u1, u0, u1 };
                float[] cv = { v0, v0, v1, v1 };
                // The corners are jittered by up to 0.02 in u and 0.012 in v, and v is kept at
                // 0.01 or more.
                for (int i = 0; i < 4; i++)
                {
                    cu[i] += 0.02f * Mathf.Sin(seed * 40f + i * 1.7f + col);
                    cv[i] += 0.012f * Mathf.Sin(seed * 90f + i * 2.9f + row);
                    cv[i] = Mathf.Clamp(cv[i], 0.01f, 1f);
                }

                // An 8×7 grid per face is bilinearly interpolated between the four jittered
                // corners, 0 and 1 on the v0 edge and 2 and 3 on the v1 edge. u and v are clamped
                // inside the cloth border, and a lift of 0.009 sets the patch in front of the
                // cloth.
                int[] front = new int[56];
                int[] back = new int[front.Length];
                for (int py = 0; py <= 6; py++)
                {
                    for (int px = 0; px <= 7; px++)
                    {
                        float fx = px / 7f;
                        float fy = py / 6f;
                        float u = Mathf.Clamp(Mathf.Lerp(Mathf.Lerp(cu[0], cu[1], fx), Mathf.Lerp(cu[2], cu[3], fx), fy), -0.95f, 0.95f);
                        float v = Mathf.Clamp(Mathf.Lerp(Mathf.Lerp(cv[0], cv[1], fx), Mathf.Lerp(cv[2], cv[3], fx), fy), 0f, 0.99f);
                        Vector3 p = Shell(u, v, 0.009f);
                        Vector3 n = ShellNormal(u, v);
                        front[py * 8 + px] = m.Vert(p, n, new Vector2(fx, fy));
                        back[py * 8 + px] = m.Vert(p, -n, new Vector2(fx, fy));
                    }
                }
                for (int py = 0; py < 6; py++)
                {
                    for (int px = 0; px < 7; px++)
                    {
                        // Same cell indexing as the cloth grid, with a stride of 8.
                        int i0 = py * 8 + px, i1 = i0 + 1, i2 = i0 + 8, i3 = i2 + 1;
                        m.Tri(patchSub, front[i0], front[i1], front[i2]);
                        m.Tri(patchSub, front[i1], front[i3], front[i2]);
                        m.Tri(patchSub, back[i0], back[i2], back[i1]);
                        m.Tri(patchSub, back[i1], back[i2], back[i3]);
                    }
                }
            }
        }

        // Rolled collar with its gold trim, and gold trim along the bottom edge
        List<Vector3> collar = new List<Vector3>();
        List<Vector3> collarTrim = new List<Vector3>();
        List<Vector3> hemTrim = new List<Vector3>();
        for (int i = 0; i <= 48; i++)
        {
            float t = i / 48f;
            float u = t * 2f - 1f;
            Vector3 c = Shell(u * 1.02f, 0f, 0.012f);
            c.y += 0.006f * (1f - u * u);
            collar.Add(c);
            float taper = 0.3f + 0.7f * Mathf.Clamp01(5f * Mathf.Min(t, 1f - t));
            Vector3 tp = Shell(u * 0.93f, 0f, 0.012f * taper);
            tp.y += 0.006f * (1f - u * u * 0.8649f);
            collarTrim.Add(tp + new Vector3(0f, 0.012f * taper, 0.004f * taper));
        }
        // The gold hem trim takes 97 samples along the bottom edge, pulled in to 98.5% of the
        // width.
        for (int i = 0; i <= 96; i++) hemTrim.Add(Shell((i / 96f * 2f - 1f) * 0.985f, 1f, 0.004f));

        // e rises from 0 to 1 over the first and last 0.05 of the path parameter. The radius
        // 0.014·sqrt(1-(1-e)²) gives rounded ends with a floor of 0.00028. Example: at u 0.025, e
        // is 0.5 and the radius is 0.014·0.866 ≈ 0.0121.
        m.Path(collar, u =>
        {
            float e = Mathf.Clamp01(Mathf.Min(u, 1f - u) / 0.05f);
            return 0.014f * Mathf.Sqrt(Mathf.Max(0.0004f, 1f - (1f - e) * (1f - e)));
        }, new GearMat(new Color(0.55f, 0.1f, 0.14f), 0f, 0.2f, 0.08f, null), 8, true);
        m.Path(collarTrim, u => 0.0035f, trim, 5, false);
        m.Path(hemTrim, u => 0.004f, trim, 5, false);

        // Hems down both sides and along the bottom
        GearMat hem = new GearMat(new Color(0.5f, 0.07f, 0.11f), 0f, 0.2f, 0.05f, null);
        // The side hems run along u = ±1 from v 0.07 to 0.97, set 0.007 behind the cloth. Their
        // radius ramps from 8% to full over the first and last sixth of the parameter.
        for (int side = -1; side <= 1; side += 2)
        {
            List<Vector3> edge = new List<Vector3>();
            for (int i = 0; i <= 14; i++) edge.Add(Shell(side, 0.07f + 0.9f * i / 14f, -0.007f));
            m.Path(edge, u => 0.0115f * (0.08f + 0.92f * Mathf.Clamp01(6f * Mathf.Min(u, 1f - u))), hem, 8, true);
        }
        List<Vector3> bottom = new List<Vector3>();
        // The bottom hem follows the same edge as the gold trim, but behind the cloth and raised
        // 0.012, with a slightly thicker radius.
        for (int i = 0; i <= 96; i++) bottom.Add(Shell((i / 96f * 2f - 1f) * 0.985f, 1f, -0.007f) + new Vector3(0f, 0.012f, 0f));
        m.Path(bottom, u => 0.0125f * (0.08f + 0.92f * Mathf.Clamp01(6f * Mathf.Min(u, 1f - u))), hem, 8, true);

        // Gold clasp with a red gem at the neck
        Vector3 clasp = Shell(0f, 0.02f, 0.03f);
        m.Tube(clasp, clasp + new Vector3(0f, 0f, 0.008f), 0.02f, 0.02f, trim, 16, true);
        m.Gem(clasp + new Vector3(0f, 0f, 0.008f), Vector3.forward, 0.012f, GearMat.Gem(new Color(0.9f, 0.15f, 0.35f), 0.8f), 8, 0.45f, 0.9f, 0.55f, 1f);
        // Ends the frame pushed before the cloth.
        m.Pop();
    }

    /// <summary>
    /// A null id returns false. Other ids match if they are in FoodModelIds or if IsFoodModel2
    /// accepts them.
    /// </summary>
    public static bool IsFoodModel(string id) => id != null && (System.Array.IndexOf(FoodModelIds, id) >= 0 || IsFoodModel2(id));

    /// <summary>
    /// Builds the food model for the given item id; returns false when no food model matches.
    /// </summary>
    private static bool PotionFood(GearMesh m, string id)
    {
        // Raw and cooked variants share one builder and differ only by the flag. Any id not listed
        // here is passed on to PotionFood2, and its result is returned.
        switch (id)
        {
            case "MeatDrumstick": Drumstick(m, false); return true;
            case "DrumstickRoast": Drumstick(m, true); return true;
            case "MeatFrogLegs": FrogLegs(m, false); return true;
            case "FrogLegsFried": FrogLegs(m, true); return true;
            case "MeatCrab": CrabClaw(m, false); return true;
            case "CrabSteamed": CrabClaw(m, true); return true;
            case "MeatSnake": SnakeCoil(m, false); return true;
            case "SnakeGrilled": SnakeCoil(m, true); return true;
            case "Rations": RationsPack(m); return true;
        }

        return PotionFood2(m, id);
    }

    /// <summary>
    /// Raw or roasted drumstick: a meat ellipsoid tapering into a bone shaft with a knob and a double knuckle at the end,
    /// speckled with grain; the roast gets two char streaks, the raw cut a pale fat strand.
    /// </summary>
    private static void Drumstick(GearMesh m, bool cooked)
    {
        GearMat meat = cooked
            ? new GearMat(new Color(0.55f, 0.3f, 0.12f), 0f, 0.62f, 0f, null)
            : new GearMat(new Color(0.9f, 0.6f, 0.52f), 0f, 0.28f, 0f, null);
        GearMat grain = cooked ? new GearMat(new Color(0.36f, 0.17f, 0.06f), 0f, 0.55f, 0f, null) : new GearMat(new Color(0.8f, 0.46f, 0.42f), 0f, 0.28f, 0f, null);
        GearMat bone = Matte(0.9f, 0.86f, 0.76f, 0.35f);
        GearMat bh = Matte(cooked ? 0.7f : 0.92f, cooked ? 0.56f : 0.82f, cooked ? 0.42f : 0.78f, 0.45f);

        // cx is the x centre of the meat body. The taper, the specks and the fibre are all placed
        // relative to it.
        float cx = -0.035f;
        m.Ellipsoid(new Vector3(cx, 0.034f, 0f), Vector3.right * 0.058f, Vector3.up * 0.033f, Vector3.forward * 0.037f, meat, 16, -Mathf.PI / 2f, Mathf.PI / 2f);

        // Meat tapering from the body towards the bone
        List<Vector3> mp = Curve(t => new Vector3(Mathf.Lerp(cx + 0.005f, 0.055f, t), Mathf.Lerp(0.033f, 0.017f, t), 0f), 10);
        m.Path(mp, u => Mathf.Lerp(0.031f, 0.0105f, Mathf.Pow(u, 0.8f)), meat, 14, true);
        // Bone shaft with a knob where it leaves the meat and a double knuckle at the end
        m.Tube(new Vector3(0.05f, 0.017f, 0f), new Vector3(0.106f, 0.019f, 0f), 0.0072f, 0.0068f, bone, 10, true);
        m.Ellipsoid(new Vector3(0.052f, 0.017f, 0f), Vector3.right * 0.006f, Vector3.up * 0.0105f, Vector3.forward * 0.0105f, bh, 10, -Mathf.PI / 2f, Mathf.PI / 2f);
        for (int side = -1; side <= 1; side += 2) m.Ball(new Vector3(0.11f, 0.019f, side * 0.0062f), 0.0088f, bone, 10);

        // Grain specks over the meat surface, skipping the underside: dots when raw, streaks when cooked
        for (int i = 0; i < 26; i++)
        {
            // Specks fall between cx-0.045 and 0.02. k is the squared cross-section scale of an
            // ellipsoid with x semi-axis 0.06, so sy and sz put each speck on that surface.
            // Example: at tx = cx-0.045 the ratio is 0.75, k is 0.4375, and the semi-axes shrink
            // to 0.661 of full. Angles with a sine below -0.35 are underneath and are skipped.
            float ang = Hs(i + 11) * 6.2832f;
            float tx = Mathf.Lerp(cx - 0.045f, 0.02f, Hs(i + 23));
            float k = Mathf.Clamp01(1f - Mathf.Pow((tx - cx) / 0.06f, 2f));
            float sy = 0.033f * Mathf.Sqrt(k), sz = 0.037f * Mathf.Sqrt(k);
            if (Mathf.Sin(ang) < -0.35f) continue;
            Vector3 gp = new Vector3(tx, 0.034f + Mathf.Sin(ang) * sy, Mathf.Cos(ang) * sz);
            if (cooked) m.Ellipsoid(gp, Vector3.right * (0.006f + 0.006f * Hs(i + 5)), Vector3.up * 0.0026f, Vector3.forward * 0.0045f, grain, 6, -Mathf.PI / 2f, Mathf.PI / 2f);
            else m.Ball(gp, 0.0016f, grain, 5);
        }

        if (cooked)
        {
            // Two streaks at z ±0.012 follow a sine arc that hugs the top of the body.
            for (int s = -1; s <= 1; s += 2)
                m.Path(Curve(t => new Vector3(Mathf.Lerp(-0.07f, 0.03f, t), 0.034f + 0.031f * Mathf.Sin(Mathf.Lerp(0.5f, 2.6f, t)) * 0.97f, s * 0.012f), 8),
                    u => 0.0022f, grain, 5, true);
        }
        else
        {
            List<Vector3> fibre = Curve(t => new Vector3(Mathf.Lerp(cx - 0.05f, 0.02f, t), 0.034f + 0.0315f * Mathf.Sin(Mathf.Lerp(0.3f, 2.8f, t)), 0.004f), 10);
            m.Path(fibre, u => 0.0024f, Matte(0.96f, 0.9f, 0.76f, 0.5f), 5, true);
        }

    }

    /// <summary>
    /// Raw or fried frog legs: a hip blob with two legs, each bending at the knee and ending in a four-toed webbed foot;
    /// the fried version gets charred spots along the legs, the raw one a pale strip behind the hip.
    /// </summary>
    private static void FrogLegs(GearMesh m, bool fried)
    {
        GearMat skin = fried
            ? new GearMat(new Color(0.78f, 0.5f, 0.18f), 0f, 0.4f, 0f, null)
            : new GearMat(new Color(0.92f, 0.66f, 0.6f), 0f, 0.3f, 0f, null);
        GearMat goose = fried ? Matte(0.66f, 0.4f, 0.13f, 0.2f) : Matte(0.86f, 0.68f, 0.64f, 0.4f);
        GearMat leaf = fried ? Matte(0.58f, 0.36f, 0.12f, 0.4f) : new GearMat(new Color(0.46f, 0.56f, 0.3f), 0f, 0.5f, 0f, null);

        // For each sign s the leg is mirrored in z. Its first half runs from hip to knee with a
        // 0.004 upward arch, and its second half from knee to ankle with a 0.002 arch.
        Vector3 hip = new Vector3(-0.06f, 0.012f, 0f);
        m.Ellipsoid(hip, Vector3.right * 0.016f, Vector3.up * 0.011f, Vector3.forward * 0.02f, skin, 12, -Mathf.PI / 2f, Mathf.PI / 2f);
        float[] sides = { -1f, 1f };
        foreach (float s in sides)
        {
            Vector3 knee = new Vector3(0f, 0.012f, s * 0.026f), ankle = new Vector3(0.062f, 0.008f, s * 0.034f), end = new Vector3(0.09f, 0.006f, s * 0.04f);
            List<Vector3> leg = Curve(t =>
            {
                if (t < 0.5f) return Vector3.Lerp(hip + new Vector3(0.006f, 0f, s * 0.008f), knee, t * 2f) + Vector3.up * (0.004f * Mathf.Sin(t * Mathf.PI * 2f));
                return Vector3.Lerp(knee, ankle, t * 2f - 1f) + Vector3.up * (0.002f * Mathf.Sin((t * 2f - 1f) * Mathf.PI));
            }, 16);
            // Thick thigh tapering to a thin shank, each with a slight bulge
            System.Func<float, float> taper = u => u < 0.5f
                ? Mathf.Lerp(0.0135f, 0.0092f, u * 2f) * (1f + 0.22f * Mathf.Sin(u * Mathf.PI * 2f))
                : Mathf.Lerp(0.0092f, 0.0056f, u * 2f - 1f) * (1f + 0.15f * Mathf.Sin((u * 2f - 1f) * Mathf.PI));
            m.Path(leg, taper, skin, 12, true);
            m.Path(new[] { ankle, end }, u => Mathf.Lerp(0.005f, 0.0036f, u), leaf, 8, true);
            // Four toes, the third the longest, with webbing spread between them
            List<Vector3> tips = new List<Vector3>();
            for (int toe = 0; toe < 4; toe++)
            {
                // For s = 1 the toe angles are -0.5, -0.12, 0.26 and 0.64 radians, with an outward
                // z bias of 0.25 before normalising. Lengths are 0.028, plus 0.0048 for toe 1 and
                // 0.008 for toe 2, and the tips sit 0.003 lower than the end.
                float a = (-0.5f + toe * 0.38f) * s;
                Vector3 dir = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a) + s * 0.25f).normalized;
                Vector3 tip = end + dir * (0.028f + 0.008f * (toe == 2 ? 1f : toe == 1 ? 0.6f : 0f)) + Vector3.down * 0.003f;
                tips.Add(tip);
                m.Path(new[] { end, Vector3.Lerp(end, tip, 0.55f) + Vector3.up * 0.0012f, tip }, u => Mathf.Lerp(0.0026f, 0.0012f, u), leaf, 6, true);
                m.Ball(tip, 0.0019f, leaf, 6);
            }

            // The web outline uses world x and z: the foot end, then points 80% of the way to each
            // tip. On the negative side the tip order is reversed after the first point, so the
            // mirrored outline winds the same way as the other side.
            List<Vector2> web = new List<Vector2> { new Vector2(end.x, end.z) };
            foreach (Vector3 tip in tips) web.Add(new Vector2(Mathf.Lerp(end.x, tip.x, 0.8f), Mathf.Lerp(end.z, tip.z, 0.8f)));
            if (s < 0f) web.Reverse(1, web.Count - 1);
            m.Plate(web, new Vector3(0f, 0.0035f, 0f), Vector3.right, Vector3.forward, 0.0012f, new GearMat(leaf.C * 0.92f, 0f, 0.5f, 0f, null), false);

            if (fried) // Charred spots along the leg
            {
                for (int i = 0; i < 22; i++)
                {
                    // Different Hs offsets per side keep the two legs' spots distinct. Each spot
                    // snaps to the nearest leg point and sits within ±1.1 rad of up, at 0.92 of
                    // the local radius, so the flattened ellipsoid half-embeds in the leg. The
                    // offset uses world up and forward, not the leg's own frame.
                    float t = Hs(i + (s > 0 ? 40 : 70));
                    int ring = Mathf.Clamp(Mathf.RoundToInt(t * (leg.Count - 1)), 0, leg.Count - 1);
                    float ang = Mathf.Lerp(-1.1f, 1.1f, Hs(i + 9));
                    float off = taper(t) * 0.92f;
                    Vector3 pp = leg[ring] + Vector3.up * (Mathf.Cos(ang) * off) + Vector3.forward * (Mathf.Sin(ang) * off);
                    Vector3 outw = (pp - leg[ring]).normalized;
                    m.Ellipsoid(pp, Vector3.Cross(outw, Vector3.right).normalized * 0.0024f, outw * 0.0011f, Vector3.right * 0.002f,
                        goose, 5, -Mathf.PI / 2f, Mathf.PI / 2f);
                }
            }
        }
        // Pale strip behind the hip on the raw legs
        if (!fried)
        {
            // Raw legs get a short pale strip running from 0.012 to 0.022 behind the hip in -x.
            m.Path(new[] { hip + new Vector3(-0.012f, 0.004f, 0f), hip + new Vector3(-0.022f, 0.002f, 0f) }, u => 0.003f, Matte(0.95f, 0.92f, 0.86f, 0.4f), 6, true);
        }
    }
}
