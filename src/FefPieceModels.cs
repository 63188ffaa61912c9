/*
 * Replaces the visible models of two build pieces with procedurally built meshes: a planked chest
 * with a barrel lid, and a twig nest. DressChest measures the chest's closed-state bounds through
 * ShownBounds, hides every non-particle renderer, and adds two child models from ChestMesh, one
 * shut and one open, which it stores in the Container's m_closed and m_open fields. DressNest
 * destroys the prefab's Chair, its root colliders and all its children, then adds one model from
 * NestMesh along with a slab collider, twelve rim colliders and four snap points, and points
 * WearNTear's states at that model. Both take their material template from GearMaterials.Template
 * or, failing that, from TemplateFrom, and write a summary to ChestReport or NestReport.
 */
using System.Collections.Generic;

using Jotunn.Managers;

using UnityEngine;

namespace FairyRace
{
    public static class FefPieceModels
    {
        /// <summary>
        /// Outer radius of the nest in metres; BowlY, BowlR and NestMesh scale from it, as do the
        /// slab and snap points in DressNest.
        /// </summary>
        public const float NestR = 0.85f;
        public const float NestH = 0.42f;
        /// <summary>
        /// Height of the nest's base above the prefab origin; DressNest uses it for the model
        /// offset, the rim collider centres and the snap point height.
        /// </summary>
        public const float NestLift = 0.22f;

        /// <summary>
        /// Human-readable summaries set by DressChest and DressNest; each stays empty until its
        /// method has run.
        /// </summary>
        public static string ChestReport = "";
        public static string NestReport = "";

        // The bounds of the vanilla model as shown closed, in the prefab's local space.
        private static Bounds ShownBounds(GameObject prefab)
        {
            Transform root = prefab.transform;
            bool any = false;
            Bounds b = default(Bounds);
            // Visits every mesh with a renderer, inactive ones included, and grows one
            // axis-aligned box in the root's local space.
            foreach (MeshFilter mf in prefab.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.GetComponent<MeshRenderer>() == null || mf.sharedMesh == null) continue;
                // The lower-cased names of every ancestor up to, but not including, the root are
                // joined into a path, so a mesh is skipped if any name on its chain contains
                // 'open', 'worn', 'broken' or 'destruct'.
                string path = "";
                for (Transform t = mf.transform; t != null && t != root; t = t.parent)
                    path += t.name.ToLowerInvariant() + "/";
                if (path.Contains("open") || path.Contains("worn") || path.Contains("broken") || path.Contains("destruct")) continue;
                Bounds mb = mf.sharedMesh.bounds;
                // The three low bits of k choose the sign on x, y and z, which lists all eight
                // corners; transforming corners rather than the box keeps rotated children
                // correct. E.g. k=5 (binary 101) gives (+x, -y, +z).
                for (int k = 0; k < 8; k++)
                {
                    Vector3 corner = mb.center + Vector3.Scale(mb.extents,
                        new Vector3((k & 1) == 0 ? -1f : 1f, (k & 2) == 0 ? -1f : 1f, (k & 4) == 0 ? -1f : 1f));
                    Vector3 p = root.InverseTransformPoint(mf.transform.TransformPoint(corner));
                    // The first corner seeds a zero-size box, because encapsulating into
                    // default(Bounds) would also take in the origin.
                    if (!any) { b = new Bounds(p, Vector3.zero); any = true; }
                    else b.Encapsulate(p);
                }
            }
            // With no usable mesh it returns a 1.1 x 0.6 x 0.6 box resting on the origin (centre y
            // 0.3, half-height 0.3).
            if (!any) return new Bounds(new Vector3(0f, 0.3f, 0f), new Vector3(1.1f, 0.6f, 0.6f));
            return b;
        }

        // === Container: a planked chest with a barrel lid, corner posts and a hasp at the front ======
        public static void DressChest(GameObject prefab)
        {
            Container cont = prefab.GetComponent<Container>();
            Bounds vb = ShownBounds(prefab);
            float W = vb.size.x, D = vb.size.z, H = vb.size.y;
            // W is forced to be the longer horizontal side, so the generated chest always lies
            // along local x; y0, the bottom of the measured bounds, becomes the base of the new
            // models.
            if (W < D) { float t = W; W = D; D = t; }
            float y0 = vb.min.y;

            int hidden = 0;
            // Every renderer, active or not, is turned off except particle renderers, so particle
            // effects remain while the old geometry disappears; hidden counts them for the report.
            foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer) continue;
                r.enabled = false; hidden++;
            }

            // When GearMaterials has no template this falls back to TemplateFrom, which can return
            // null if none of its prefabs are found.
            Material tpl = GearMaterials.Template ?? TemplateFrom();
            Vector3 ls = prefab.transform.lossyScale;

            // Local helper that builds one child holding a ChestMesh, centred on the measured
            // footprint at its bottom; it captures vb, y0, W, D, H, ls and tpl from the enclosing
            // method.
            GameObject Make(string name, bool open)
            {
                GameObject g = new GameObject(name);
                g.transform.SetParent(prefab.transform, false);
                g.layer = prefab.layer;
                g.transform.localPosition = new Vector3(vb.center.x, y0, vb.center.z);
                // The inverse of the lossy scale cancels the prefab's own scaling so the mesh
                // keeps its size in metres; each axis is clamped to at least 0.001 so a zero scale
                // cannot divide by zero.
                g.transform.localScale = new Vector3(
                    1f / Mathf.Max(0.001f, ls.x), 1f / Mathf.Max(0.001f, ls.y), 1f / Mathf.Max(0.001f, ls.z));

                GearMesh m = ChestMesh(W, D, H, open);
                g.AddComponent<MeshFilter>().sharedMesh = m.Build(name);
                g.AddComponent<MeshRenderer>().sharedMaterials = m.Materials(tpl);
                return g;
            }

            GameObject closed = Make("fef_cchest_closed", false);
            GameObject opened = Make("fef_cchest_open", true);
            // Only the closed model starts active. Without a Container, the open model is never
            // used and stays hidden.
            opened.SetActive(false);
            if (cont != null) { cont.m_closed = closed; cont.m_open = opened; }

            // Triangle counts are the index count divided by three.
            ChestReport = "chest built: vanilla bounds centre " + vb.center.ToString("F2") +
                " size " + vb.size.ToString("F2") + ", " + hidden + " vanilla renderers hidden, closed " +
                closed.GetComponent<MeshFilter>().sharedMesh.triangles.Length / 3 + " tris, open " +
                opened.GetComponent<MeshFilter>().sharedMesh.triangles.Length / 3 + " tris";
        }

        /// <summary>
        /// Dims the colour to 95% and tags it 'leather'; Twig below uses the same recipe.
        /// </summary>
        private static GearMat Oak(Color c) { return new GearMat(c * 0.95f, 0f, 0.30f, 0f, "leather"); }

        /// <summary>
        /// Builds the chest in a frame whose origin is the centre of its base, with x along width
        /// W, z along depth D and y up to height H. The lower 62% is the planked rim and the rest
        /// is the lid's height; e.g. H=0.8 gives rimH 0.496 and lidH 0.304. open swings the lid and
        /// shows the lining instead of a top board.
        /// </summary>
        public static GearMesh ChestMesh(float W, float D, float H, bool open)
        {
            GearMesh m = new GearMesh();
            GearMat oak = Oak(new Color(0.40f, 0.27f, 0.15f));
            GearMat oak2 = Oak(new Color(0.34f, 0.22f, 0.12f));
            GearMat dark = Oak(new Color(0.20f, 0.13f, 0.08f));
            GearMat iron = GearMat.Metal_(new Color(0.24f, 0.24f, 0.26f), 0.45f);
            GearMat brass = GearMat.Metal_(new Color(0.74f, 0.56f, 0.26f), 0.6f);
            GearMat lining = GearMat.Cloth(new Color(0.46f, 0.10f, 0.10f), "weave");

            float rimH = H * 0.62f;
            float lidH = H - rimH;
            float w = 0.045f;
            // w is the plinth thickness and also the height at which the rim planks start; x0 and
            // z0 are half the width and half the depth.
            float x0 = W * 0.5f, z0 = D * 0.5f;
            // a plinth to stand on
            m.Box(new Vector3(0f, w * 0.5f, 0f), new Vector3(W, w, D), dark);

            // ---- rim: vertical planks all round -----
            int planks = Mathf.Max(6, Mathf.RoundToInt(W / 0.085f));
            // There is about one plank per 0.085 m of width, and never fewer than six; 0.04 is
            // left at each end for the corner posts. E.g. W=1.2 gives 14 planks at a pitch of
            // (1.2-0.08)/14 = 0.08.
            float pp = (W - 0.08f) / planks;
            for (int i = 0; i < planks; i++)
            {
                // Each plank is 0.004 narrower than its pitch to leave a visible seam, and the
                // front and back copies are centred 0.012 inside the edge so their 0.026 thickness
                // ends about flush with it.
                float x = -x0 + 0.04f + pp * (i + 0.5f);
                // Alternating shades make the planks read as separate boards; the end walls start
                // on the other shade.
                GearMat g = (i % 2 == 0) ? oak : oak2;
                m.Box(new Vector3(x, w + (rimH - w) * 0.5f, z0 - 0.012f), new Vector3(pp - 0.004f, rimH - w, 0.026f), g);
                m.Box(new Vector3(x, w + (rimH - w) * 0.5f, -z0 + 0.012f), new Vector3(pp - 0.004f, rimH - w, 0.026f), g);
            }
            // The end walls repeat the pattern along the depth, with at least four boards.
            int cols = Mathf.Max(4, Mathf.RoundToInt(D / 0.085f));
            float cc = (D - 0.08f) / cols;
            for (int i = 0; i < cols; i++)
            {
                float z = -z0 + 0.04f + cc * (i + 0.5f);
                GearMat g = (i % 2 == 0) ? oak2 : oak;
                m.Box(new Vector3(x0 - 0.012f, w + (rimH - w) * 0.5f, z), new Vector3(0.026f, rimH - w, cc - 0.004f), g);
                m.Box(new Vector3(-x0 + 0.012f, w + (rimH - w) * 0.5f, z), new Vector3(0.026f, rimH - w, cc - 0.004f), g);
            }

            // a dark core inside the planks, corner posts and iron corner caps
            m.Box(new Vector3(0f, rimH * 0.5f, 0f), new Vector3(W - 0.05f, rimH * 0.9f, D - 0.05f), dark);
            // Each of the four corners gets a dark post plus iron caps at the top and bottom of
            // the rim.
            foreach (float sx in new float[] { -1f, 1f })
                foreach (float sz in new float[] { -1f, 1f })
                {
                    m.Box(new Vector3(sx * (x0 - 0.022f), rimH * 0.5f + w * 0.5f, sz * (z0 - 0.022f)), new Vector3(0.05f, rimH - w * 0f, 0.05f), dark);
                    m.Box(new Vector3(sx * (x0 - 0.012f), rimH - 0.03f, sz * (z0 - 0.012f)), new Vector3(0.036f, 0.07f, 0.036f), iron);
                    m.Box(new Vector3(sx * (x0 - 0.012f), w + 0.035f, sz * (z0 - 0.012f)), new Vector3(0.036f, 0.07f, 0.036f), iron);
                }
            // Dark rails run along the top edge of the front and the back.
            m.Box(new Vector3(0f, rimH - 0.012f, z0 - 0.004f), new Vector3(W, 0.030f, 0.030f), dark);
            m.Box(new Vector3(0f, rimH - 0.012f, -z0 + 0.004f), new Vector3(W, 0.030f, 0.030f), dark);

            // iron handles on the ends
            foreach (float sx in new float[] { -1f, 1f })
            {
                // Each end handle is swept only from PI to 2PI, half of an ellipse 0.065 across
                // along z and 0.04 along y; the two small boxes at z=±0.065 match its span.
                m.Torus(new Vector3(sx * (x0 + 0.012f), rimH * 0.6f, 0f), Vector3.forward * 0.065f,
                    Vector3.up * 0.04f, 0.009f, iron, 14, 5, Mathf.PI, Mathf.PI * 2f, 1f);
                m.Box(new Vector3(sx * (x0 + 0.006f), rimH * 0.6f, -0.065f), new Vector3(0.022f, 0.03f, 0.03f), iron);
                m.Box(new Vector3(sx * (x0 + 0.006f), rimH * 0.6f, 0.065f), new Vector3(0.022f, 0.03f, 0.03f), iron);
            }
            // hasp on the front, with a brass buckle over it
            float fy = z0 + 0.002f;
            // fy lies just in front of the front planks; the hasp, buckle and pin are stacked
            // outward from it by a few millimetres each so their faces do not overlap.
            m.Box(new Vector3(0f, rimH - 0.045f, fy + 0.006f), new Vector3(0.08f, 0.10f, 0.014f), iron);
            m.Cabochon(new Vector3(0f, rimH - 0.070f, fy + 0.014f), Vector3.forward, 0.012f, 0.012f, 0.008f, brass, 8);
            m.Box(new Vector3(0f, rimH - 0.082f, fy + 0.016f), new Vector3(0.005f, 0.022f, 0.004f), dark);
            // a brass plate under the hasp with a raised emblem
            m.Box(new Vector3(0f, rimH * 0.38f, fy + 0.004f), new Vector3(0.2f, 0.17f, 0.012f), brass);
            // The emblem is one wider dark cabochon below and four smaller ones on an arc above
            // it, all on the brass plate.
            Vector3 emblem = new Vector3(0f, rimH * 0.38f, fy + 0.012f);
            m.Cabochon(emblem + new Vector3(0f, -0.016f, 0f), Vector3.forward, 0.036f, 0.028f, 0.01f, dark, 10);
            foreach (Vector2 pt in new Vector2[] { new Vector2(-0.047f, 0.025f), new Vector2(-0.016f, 0.05f), new Vector2(0.016f, 0.05f), new Vector2(0.047f, 0.025f) })
                m.Cabochon(emblem + new Vector3(pt.x, pt.y, 0f), Vector3.forward, 0.014f, 0.017f, 0.01f, dark, 8);

            // ---- the barrel lid, open or shut ----------------------------------------
            // the lid is a half-barrel; opened, it pivots on its back hinge.
            Matrix4x4 lidM = open
                ? Matrix4x4.TRS(new Vector3(0f, rimH, -z0), Quaternion.Euler(-110f, 0f, 0f), Vector3.one)
                : Matrix4x4.TRS(new Vector3(0f, rimH, -z0), Quaternion.identity, Vector3.one);
            // Until the matching Pop after the lid, every shape is placed relative to lidM, whose
            // origin is the top back edge of the rim at (0, rimH, -z0); open adds a -110 degree
            // turn about x.
            m.Push(lidM);
            // Because the lid frame sits at the back edge, offsetting by z0 puts the drum's axis
            // back over the middle of the chest.
            Vector3 o = new Vector3(0f, 0f, z0);   // the axis of the drum
            // The 15 boards sample a half-ellipse from angle 0 to PI with semi-axes z0 across and
            // lidH up. Each board is a box along the chord between two neighbouring samples,
            // lengthened 8% so the boards overlap and sunk 0.012. E.g. with z0=0.3 and lidH=0.3,
            // board 0 runs from (0.3, 0) to about (0.293, 0.062).
            int boards = 15;
            for (int i = 0; i < boards; i++)
            {
                float a = Mathf.PI * (i + 0)  / boards, b = Mathf.PI * (i + 1) / boards;
                Vector2 pa = new Vector2(Mathf.Cos(a) * z0, Mathf.Sin(a) * lidH);
                Vector2 pb = new Vector2(Mathf.Cos(b) * z0, Mathf.Sin(b) * lidH);
                float chord = (pb - pa).magnitude * 1.08f;
                Vector3 mid = new Vector3(0f, (pa.y + pb.y) * 0.5f - 0.012f, (pa.x + pb.x) * 0.5f);
                float ang = Mathf.Atan2(pb.y - pa.y, pb.x - pa.x) * Mathf.Rad2Deg;
                // ang is measured in the (z, y) plane, and turning by -ang about x carries the
                // box's z length along the chord.
                m.Push(o + mid, Quaternion.Euler(-ang, 0f, 0f));
                m.Box(Vector3.zero, new Vector3(W - 0.02f, 0.03f, chord), (i % 2 == 0) ? oak : oak2);
                m.Pop();
            }
            // end ribs close the drum at both ends
            foreach (float sx in new float[] { -1f, 1f })
            {
                // Each end is closed by seven stacked strips whose width follows the ellipse at
                // the strip's top, z0*sqrt(1-(t1/lidH)^2); the 0.02 floor under the root keeps the
                // top strip about 0.28*z0 wide instead of zero.
                for (int i = 0; i < 7; i++)
                {
                    float t0 = lidH * (i / 7f), t1 = lidH * ((i + 1) / 7f);
                    float xr = z0 * Mathf.Sqrt(Mathf.Max(0.02f, 1f - Mathf.Pow(t1 / lidH, 2f)));
                    m.Box(o + new Vector3(sx * (x0 - 0.012f), (t0 + t1) * 0.5f, 0f),
                        new Vector3(0.024f, t1 - t0 + 0.002f, xr * 2f * 0.985f), dark);
                }
            }
            // iron hoops over the drum
            foreach (float yv in new float[] { -x0 * 0.78f, 0f, x0 * 0.78f })
                m.Torus(o + Vector3.right * yv, Vector3.forward * (z0 + 0.008f), Vector3.up * (lidH + 0.008f),
                    0.014f, iron, 24, 6, 0f, Mathf.PI, 0.45f);
            // end caps + hinges where the lid meets the rim
            foreach (float sx in new float[] { -x0, x0 })
                m.Box(o + new Vector3(sx * 0.995f, 0.012f, 0f), new Vector3(0.030f, 0.030f, D), dark);
            // The two hinges at ±0.55*x0 put a leaf and a knuckle tube at the lid frame's origin,
            // the pivot, so they stay in place when the lid swings.
            foreach (float sx in new float[] { -x0 * 0.55f, x0 * 0.55f })
            {
                m.Box(new Vector3(sx, 0.010f, 0.005f), new Vector3(0.09f, 0.03f, 0.03f), iron);
                m.Tube(new Vector3(sx - 0.045f, 0.012f, -0.004f), new Vector3(sx + 0.045f, 0.012f, -0.004f),
                    0.011f, 0.011f, iron, 8, true);
            }
            // the hasp plate on the front of the drum
            m.Box(o + new Vector3(0f, -0.012f, z0 + 0.004f), new Vector3(0.05f, 0.12f, 0.012f), iron);
            // Closes the lid frame; the shapes after this are back in chest space.
            m.Pop();

            // Opened, a red lining fills the top of the rim between the inner faces; shut, a thin
            // dark board caps the rim under the lid.
            if (open)
            {
                // the lining showing, and the rim's inner face
                m.Box(new Vector3(0f, rimH - 0.025f, 0f), new Vector3(W - 0.07f, 0.05f, D - 0.07f), lining);
                m.Box(new Vector3(0f, rimH - 0.001f, z0 - 0.03f), new Vector3(W - 0.06f, 0.006f, 0.04f), dark);
                m.Box(new Vector3(0f, rimH - 0.001f, -z0 + 0.03f), new Vector3(W - 0.06f, 0.006f, 0.04f), dark);
            }
            else
            {
                m.Box(new Vector3(0f, rimH + 0.002f, 0f), new Vector3(W - 0.01f, 0.01f, D - 0.01f), dark);
            }
            return m;
        }

        // === Flyer nest: a domed twig bed with a hollow centre =========================
        private static GearMat Twig(Color c) { return new GearMat(c * 0.95f, 0f, 0.30f, 0f, "leather"); }

        public static void DressNest(GameObject prefab)
        {
            // The counters only feed NestReport.
            int removedChildren = 0, removedCols = 0;
            Chair ch = prefab.GetComponent<Chair>();
            // DestroyImmediate removes things at once, so the GetComponents calls and child count
            // below no longer see what was removed.
            if (ch != null) UnityEngine.Object.DestroyImmediate(ch);
            foreach (Collider c in prefab.GetComponents<Collider>())
            {
                UnityEngine.Object.DestroyImmediate(c); removedCols++;
            }
            // Children are deleted from the last index down so that each removal does not shift
            // the indices still to visit.
            for (int i = prefab.transform.childCount - 1; i >= 0; i--)
            {
                UnityEngine.Object.DestroyImmediate(prefab.transform.GetChild(i).gameObject); removedChildren++;
            }
            // Renderers on the root itself are disabled rather than removed.
            foreach (Renderer r in prefab.GetComponents<Renderer>()) r.enabled = false;

            int layer = prefab.layer;
            GearMesh m = NestMesh();
            Material tpl = GearMaterials.Template ?? TemplateFrom();
            GameObject model = new GameObject("fef_nest_model");
            model.transform.SetParent(prefab.transform, false);
            model.layer = layer;
            Vector3 ls = prefab.transform.lossyScale;
            model.transform.localScale = new Vector3(1f / Mathf.Max(0.001f, ls.x), 1f / Mathf.Max(0.001f, ls.y), 1f / Mathf.Max(0.001f, ls.z));
            // the bed's underside comes about 0.22 above the placement point — a padded bed, not a floor rug
            model.transform.localPosition = new Vector3(0f, NestLift / Mathf.Max(0.001f, ls.y), 0f);
            Mesh mesh = m.Build("fef_flyernest");
            model.AddComponent<MeshFilter>().sharedMesh = mesh;
            model.AddComponent<MeshRenderer>().sharedMaterials = m.Materials(tpl);

            // Collision in sections: a wide slab over the whole nest, and a ring of
            // wall segments around the bowl.
            BoxCollider slab = prefab.AddComponent<BoxCollider>();
            // The slab is 1.5*NestR square (about 1.28 m) and spans heights 0.22 to 0.42 in prefab
            // space.
            slab.center = new Vector3(0f, 0.32f, 0f);
            slab.size = new Vector3(NestR * 1.5f, 0.2f, NestR * 1.5f);
            float rr = 0.765f;                                       // wall ring radius
            // Each of the 12 segments takes a twelfth of the ring's circumference, 2*PI*0.765/12 ≈
            // 0.40, and is widened 5% so neighbours overlap at the joints.
            float segW = 6.2831855f * rr / 12f;
            for (int i = 0; i < 12; i++)
            {
                float a = i * Mathf.PI * 2f / 12f;
                GameObject seg = new GameObject("fef_nest_rim" + i) { layer = layer };
                seg.transform.SetParent(prefab.transform, false);
                // Segments sit at angle a measured from +z toward +x and are turned by the same
                // angle, so each box's 0.2 depth points outward along the radius.
                seg.transform.localPosition = new Vector3(Mathf.Sin(a) * rr, 0f, Mathf.Cos(a) * rr);
                seg.transform.localRotation = Quaternion.Euler(0f, a * Mathf.Rad2Deg, 0f);
                BoxCollider bc = seg.AddComponent<BoxCollider>();
                // Each wall covers heights NestLift to NestLift+0.4.
                bc.center = new Vector3(0f, NestLift + 0.2f, 0f);
                bc.size = new Vector3(segW * 1.05f, 0.4f, 0.2f);
            }
            // Snap points the player can drop a structure onto.
            int snaps = 0;
            for (int i = 0; i < 4; i++)
            {
                // Four snap points sit a quarter turn apart, 0.98*NestR out, at NestLift height,
                // and are left inactive.
                float a = i * Mathf.PI * 0.5f;
                GameObject sp = new GameObject("_snappoint" + i);
                sp.transform.SetParent(prefab.transform, false);
                sp.layer = layer;
                sp.transform.localPosition = new Vector3(Mathf.Sin(a) * NestR * 0.98f, NestLift, Mathf.Cos(a) * NestR * 0.98f);
                // Setting a tag that is not defined throws in Unity; the try lets the loop go on,
                // and snaps counts only the tags that were set.
                try { sp.tag = "snappoint"; snaps++; } catch { }
                sp.SetActive(false);
            }

            WearNTear wnt = prefab.GetComponent<WearNTear>();
            // All three wear states point at the same model, so whichever state WearNTear shows,
            // it is this mesh; the wet variant is cleared.
            if (wnt != null) { wnt.m_new = model; wnt.m_worn = model; wnt.m_broken = model; wnt.m_wet = null; }

            // Triangles are counted as the index count divided by three.
            NestReport = "nest built: " + removedChildren + " vanilla children and " + removedCols + " root colliders removed, " +
                mesh.triangles.Length / 3 + " tris, bounds " + mesh.bounds.size.ToString("F2") + ", " + snaps + " snap points, 13 colliders";
        }

        /// <summary>
        /// Looks up three prefabs in order through Jotunn's PrefabManager and returns the first
        /// shared material that has a _Color property; missing prefabs are skipped, and if nothing
        /// matches it returns null.
        /// </summary>
        private static Material TemplateFrom()
        {
            foreach (string name in new string[] { "piece_chair02", "wood_stool", "piece_workbench" })
            {
                GameObject p = PrefabManager.Instance.GetPrefab(name);
                if (p == null) continue;
                foreach (Renderer r in p.GetComponentsInChildren<Renderer>(true))
                    if (r.sharedMaterial != null && r.sharedMaterial.HasProperty("_Color")) return r.sharedMaterial;
            }
            return null;
        }

        // Bowl profile: height above the ground as a function of radius (m), and the inverse.
        public static float BowlY(float r)
        {
            // Height rises as 0.075 + 0.31*t²*(0.55+0.45t) with t = r/r0, r0 = 0.86*NestR ≈ 0.731,
            // going from 0.075 at the centre to 0.385 at r0 and staying flat beyond it. E.g. r =
            // r0/2: t = 0.5 gives 0.31*0.25*0.775 ≈ 0.060, so about 0.135.
            float r0 = NestR * 0.86f, h = 0.31f;
            float t = Mathf.Clamp01(r / r0);
            return 0.075f + h * t * t * (0.55f + 0.45f * t);
        }
        public static float BowlR(float y)
        {
            // Inverts BowlY by bisection over 0..r0, which works because BowlY rises steadily
            // there; 14 halvings shrink 0.731 m to about 0.045 mm. Heights below 0.075 come out
            // near 0, and heights above 0.385 come out near r0.
            float lo = 0f, hi = NestR * 0.86f;
            for (int i = 0; i < 14; i++) { float mid = (lo + hi) * 0.5f; if (BowlY(mid) < y) lo = mid; else hi = mid; }
            return (lo + hi) * 0.5f;
        }

        public static GearMesh NestMesh()
        {
            // Builds the whole nest around the origin with y up. The fixed seed 7 makes every call
            // give the same twigs, straw and feathers, and R() is drawn in a fixed order, so
            // adding or removing one draw moves all the shapes after it.
            GearMesh m = new GearMesh();
            System.Random rng = new System.Random(7);
            System.Func<float> R = () => (float)rng.NextDouble();
            float r = NestR;
            Color[] twigC = { new Color(0.34f, 0.23f, 0.13f), new Color(0.42f, 0.30f, 0.17f), new Color(0.28f, 0.19f, 0.11f),
                              new Color(0.48f, 0.36f, 0.21f), new Color(0.38f, 0.27f, 0.15f) };
            GearMat[] twigs = new GearMat[twigC.Length];
            for (int i = 0; i < twigC.Length; i++) twigs[i] = Twig(twigC[i]);
            GearMat rope = new GearMat(new Color(0.24f, 0.17f, 0.11f), 0f, 0f, 0f, "stone");
            GearMat hay = new GearMat(new Color(0.58f, 0.50f, 0.33f), 0f, 0f, 0f, "linen");
            GearMat straw = new GearMat(new Color(0.44f, 0.37f, 0.24f), 0f, 0f, 0f, "linen");
            GearMat down = GearMat.Fur(new Color(0.93f, 0.90f, 0.82f));

            // the bowl's profile: narrower low down, widening toward the rim
            System.Func<float, float> rr = (float h) =>
                r * Mathf.Lerp(0.50f, 1.0f, Mathf.Pow(Mathf.Clamp01(h / 0.38f), 0.55f));
            // rr widens from 0.5*r at h=0 to r from h=0.38 up, and the 0.55 power puts most of the
            // widening low down; rimR trims the lathe profile to 93% of it. E.g. h=0.07:
            // (0.07/0.38)^0.55 ≈ 0.394, so rr ≈ 0.85*0.697 ≈ 0.593.
            float rimR = 0.93f;

            // the rim lashing, its underside
            m.Lathe(Vector3.zero, Vector3.up, new List<Vector2>
            {
                new Vector2(0f, -0.30f), new Vector2(r * 0.20f, -0.28f), new Vector2(r * 0.33f, -0.22f),
                new Vector2(r * 0.40f, -0.12f), new Vector2(rr(0f)*rimR, 0.00f), new Vector2(rr(0.07f)*rimR, 0.07f),
                new Vector2(rr(0.20f)*rimR, 0.20f), new Vector2(rr(0.36f)*rimR, 0.36f), new Vector2(r*0.9f, 0.40f),
                new Vector2(r*0.86f, 0.385f),
            }, twigs[3], 32, 1f, 1f);

            // the twig bowl: a rope layer and a hay layer just inside it
            int layers = 14;
            // Each Revolve layer maps s from its top height down to BowlY(0) and turns that height
            // into a radius with BowlR, so its surface follows the BowlY profile; the hay layer is
            // raised 0.02 and starts lower, at 0.365 instead of 0.385.
            m.Revolve(Vector3.zero, (float s) => BowlR(Mathf.Lerp(0.385f, BowlY(0f), s)), 0.385f, BowlY(0f), layers, 36, rope);
            m.Revolve(new Vector3(0f, 0.02f, 0f), (float s) => BowlR(Mathf.Lerp(0.365f, BowlY(0f), s)), 0.365f, BowlY(0f), layers, 36, hay);
            // Twigs wound round the bowl at rising heights, wavering as they go.
            int staves = 28;
            for (int i = 0; i < staves; i++)
            {
                // The 28 twigs step their base height evenly from 0.035 to 0.385 with up to
                // ±0.0125 jitter; even and odd ones wind in opposite directions over PI to 1.9*PI
                // radians.
                float t = (i + 0.5f) / staves;
                float h0 = Mathf.Lerp(0.035f, 0.385f, t) + (R() - 0.5f) * 0.025f;
                float wob = R() * Mathf.PI * 2f, len = Mathf.PI * (1.0f + R() * 0.9f);
                float side = (i % 2 == 0) ? 1f : -1f;
                // Twigs based above 0.34 are 20% thicker.
                float dia = Mathf.Lerp(0.016f, 0.026f, R()) * (h0 > 0.34f ? 1.2f : 1f);
                List<Vector3> path = new List<Vector3>();
                float bend = R() * 6f;
                for (int k = 0; k <= 16; k++)
                {
                    float f = k / 16f, a = wob + side * len * f;
                    // Each of the 17 samples wavers by ±0.022 in height and by ±2.5% plus ±0.012
                    // in radius around rr at that height; y is kept at 0.02 or more.
                    float rho = h0 + Mathf.Sin(a * 3f + bend) * 0.022f;
                    float rr2 = rr(rho) * (1f + (R() - 0.5f) * 0.05f) + 0.012f * Mathf.Sin(a * 5f + bend * 2f);
                    path.Add(new Vector3(Mathf.Sin(a) * rr2, Mathf.Max(0.02f, rho), Mathf.Cos(a) * rr2));
                }
                // Thickness swells from 0.75*dia at the ends to 1.25*dia halfway along.
                m.Path(path, (float s) => dia * (0.75f + 0.5f * Mathf.Sin(Mathf.Clamp01(s) * Mathf.PI)), twigs[i % twigs.Length], 6, true, 1f);
            }
            // A ring of twigs pushed through the bowl and out past the rim, side by side.
            for (int i = 0; i < 20; i++)
            {
                // The 20 spokes each jitter their angle forward by up to 0.7 of an 18° slot, then
                // run from 45-60% of r inside the bowl to 105-125% outside, rising and tapering to
                // 55% as they go.
                float a = (i + R() * 0.7f) * Mathf.PI * 2f / 20f;
                Vector3 dir = new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a));
                float ro = r * (0.45f + R() * 0.15f), ri = r * (1.05f + R() * 0.2f);
                Vector3 from = dir * ro + Vector3.up * (0.22f + R() * 0.08f);
                Vector3 to = dir * ri + Vector3.up * (0.34f + R() * 0.14f);
                float dia = 0.011f + R() * 0.008f;
                GearMat tw = twigs[(i + 2) % twigs.Length];
                m.Tube(from, to, dia, dia * 0.55f, tw, 6, true);
                // a side twig on every third one
                if (i % 3 == 0)
                {
                    // On i = 0, 3, ..., 18 (seven spokes) a branch leaves at 70% of the way out,
                    // turned 35° to one side and tilted up, 0.16 long.
                    Vector3 mid = Vector3.Lerp(from, to, 0.7f);
                    Vector3 outDir = Quaternion.AngleAxis(R() > 0.5f ? 35f : -35f, Vector3.up) * dir;
                    Vector3 end = mid + (outDir + Vector3.up * 0.5f).normalized * 0.16f;
                    m.Tube(mid, end, dia * 0.6f, dia * 0.3f, tw, 5, true);
                }
            }
            // A ring of twigs laid around the top, each pointing outward and up.
            for (int i = 0; i < 16; i++)
            {
                // The 16 rim twigs start at random angles at 0.92*r and height 0.37.
                float a = R() * Mathf.PI * 2f;
                Vector3 dir = new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a));
                Vector3 from = dir * (r * 0.92f) + Vector3.up * 0.37f;
                Vector3 to = from + dir * (0.20f + R() * 0.2f) + Vector3.up * (0.10f + R() * 0.16f);
                float dia = 0.011f + R() * 0.006f;
                m.Tube(from, to, dia, dia * 0.45f, twigs[i % twigs.Length], 5, true);
            }
            // Two bound twig crowns around the rim.
            for (int i = 0; i < 2; i++)
            {
                List<Vector3> path = new List<Vector3>();
                float a0 = i * Mathf.PI, bend = R() * 6f;
                for (int k = 0; k <= 24; k++)
                {
                    // The two crowns start half a turn apart and each runs 1.05 turns over 25
                    // points, so its ends overlap; the second lies 0.02*r wider and 0.010 higher.
                    float a = a0 + Mathf.PI * 2f * k / 24f * 1.05f;
                    float rr2 = r * (0.90f + 0.02f * i) + 0.015f * Mathf.Sin(a * 4f + bend);
                    path.Add(new Vector3(Mathf.Sin(a) * rr2, 0.395f + 0.012f * Mathf.Sin(a * 3f + bend) + 0.010f * i, Mathf.Cos(a) * rr2));
                }
                m.Path(path, (float s) => 0.030f, twigs[i * 2], 7, true, 1f);
            }
            // Loose straw tufts tossed toward the centre, not settled but not standing up either.
            for (int i = 0; i < 60; i++)
            {
                // The 60 tufts start within 0.66*r; taking the square root of the draw spreads
                // them evenly over the disc's area instead of bunching them at the centre.
                float a0 = R() * Mathf.PI * 2f, r0 = Mathf.Sqrt(R()) * r * 0.66f, ay = a0 + (R() - 0.5f) * 2.4f;
                List<Vector3> strand = new List<Vector3>();
                float len = 0.16f + R() * 0.20f, wy = r0, wa = a0, wave = (R() - 0.5f) * 1.2f;
                for (int k = 0; k <= 6; k++)
                {
                    // On each step the strand is held in polar form (wy radius, wa angle), moved
                    // len/6 along a heading that drifts by wave, and its radius capped at 0.76*r;
                    // its height follows BowlY plus a small rise per step.
                    strand.Add(new Vector3(Mathf.Sin(wa) * wy, BowlY(wy) + 0.030f + 0.012f * R() + 0.008f * k, Mathf.Cos(wa) * wy));
                    float ss = len / 6f, aa = ay + wave * k / 6f;
                    Vector2 xz = new Vector2(Mathf.Sin(wa) * wy + Mathf.Sin(aa) * ss, Mathf.Cos(wa) * wy + Mathf.Cos(aa) * ss);
                    wy = Mathf.Min(r * 0.76f, xz.magnitude); wa = Mathf.Atan2(xz.x, xz.y);
                }
                float dia = 0.0055f;
                // Every third tuft is straw and the rest hay; thickness tapers to 30% at the tip.
                m.Path(strand, (float s) => dia * (1f - 0.7f * Mathf.Clamp01(s)), (i % 3 == 0) ? straw : hay, 4, true, 1f);
            }
            // Disturbed down, hackled up. Short spines on loose chords rather than full drapes.
            for (int i = 0; i < 90; i++)
            {
                float a0 = R() * Mathf.PI * 2f, r0 = Mathf.Sqrt(R()) * r * 0.60f, ay = R() * Mathf.PI * 2f;
                List<Vector3> spine = new List<Vector3>();
                float len = 0.07f + R() * 0.07f, sign = (R() > 0.5f ? 1f : -1f) * (1.5f + R());
                // For the 90 down spines, wy and wa hold x and z directly rather than a radius and
                // an angle; the heading turns by sign, between 1.5 and 2.5 radians either way,
                // over the length of the spine.
                float wy = Mathf.Sin(a0) * r0, wa = Mathf.Cos(a0) * r0;
                for (int k = 0; k <= 5; k++)
                {
                    // Height sits 0.045 above BowlY at the point's distance from the centre, with
                    // a small sine ripple.
                    spine.Add(new Vector3(wy, BowlY(Mathf.Sqrt(wy * wy + wa * wa)) + 0.045f + 0.012f * Mathf.Sin(k * 1.1f), wa));
                    float a1 = ay + sign * k / 5f;
                    wy += Mathf.Sin(a1) * len / 5f; wa += Mathf.Cos(a1) * len / 5f;
                }
                float dia = 0.0075f;
                m.Path(spine, (float s) => dia * (1f - 0.8f * Mathf.Clamp01(s)), down, 4, true, 1f);
            }

            // Feathers on straw quills tumbled over the bed.
            GearMat[] blanket = { GearMat.Cloth(new Color(0.93f, 0.89f, 0.78f), "weave"),
                                  GearMat.Cloth(new Color(0.62f, 0.58f, 0.52f), "weave"),
                                  GearMat.Cloth(new Color(0.40f, 0.32f, 0.24f), "weave") };
            for (int i = 0; i < 7; i++)
            {
                // Seven feathers are spaced a seventh of a turn apart with up to 0.5 rad of
                // jitter, between 0.30 and 0.50 of r out, just above the bed.
                float a = i * Mathf.PI * 2f / 7f + R() * 0.5f;
                Vector3 dir = new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a));
                float d = r * (0.30f + R() * 0.20f);
                Vector3 at = dir * d + Vector3.up * (BowlY(d) + 0.050f);
                float len = 0.25f + R() * 0.30f;
                // bend, the quill's direction, is the outward direction swung by up to ±40° about
                // y plus an upward part len, normalised; tw is the quill length, 0.20 to 0.28.
                Vector3 bend = (Quaternion.AngleAxis(R() * 80f - 40f, Vector3.up) * dir + Vector3.up * len).normalized;
                float tw = 0.20f + R() * 0.08f;
                // n and b2 complete a frame around the quill, so the vane is a thin ellipsoid
                // centred on the quill's midpoint with half-axes 0.024 across, tw/2 along and
                // 0.004 thick.
                Vector3 n = Vector3.Cross(bend, Vector3.up).normalized, b2 = Vector3.Cross(n, bend).normalized;
                GearMat c = blanket[i % blanket.Length];
                m.Tube(at, at + bend * tw, 0.0035f, 0.0015f, straw, 4, true);
                m.Ellipsoid(at + bend * tw * 0.5f, n * 0.024f, bend * (tw * 0.5f), b2 * 0.004f, c, 8, -Mathf.PI * 0.5f, Mathf.PI * 0.5f, 0, 0f, Mathf.PI * 2f, false);
            }
            return m;
        }
    }
}
