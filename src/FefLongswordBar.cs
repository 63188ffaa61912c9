using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// The longsword with a model of its own (blade, guard, grip and pommel, one object each),
    /// held so the grip sits in the closed hand: the model root is offset by the hold table,
    /// measured against the hand-clip gate, in the item's own frame.
    /// </summary>
    public static class FefLongswordBar
    {
        public const string PrefabName = "FefLongswordBar";
        const string BaseItem = "SwordIron";
        const string Token = "fef_item_longswordbar";

        /// <summary>Where the model root sits, in the item frame: up the blade, out along the fingers, across the palm.</summary>
        public struct HoldOffset
        {
            public float Blade, Finger, Palm;
            /// <summary>The palm offset's sign on the item's x axis (+1 or -1).</summary>
            public float PalmOnItemX;
            /// <summary>The deepest finger joint inside the grip when the table was measured, and the gate's limit.</summary>
            public float MeasuredMm, LimitMm;
        }

        /// <summary>The hold table, as measured against the hand-clip gate.</summary>
        public static HoldOffset Hold => new HoldOffset { Blade = 0.0240f, Finger = 0.0282f, Palm = 0.0069f, PalmOnItemX = 1f, MeasuredMm = 1.6f, LimitMm = 2.5f };

        public static readonly string[] Parts = { "Blade", "Guard", "Grip", "Pommel" };

        public static string Status = "not registered yet";
        public static string FitInfo = "";
        public static string GenStatus = "not built";

        /// <summary>The hold as a local offset of the model root (before its rotation).</summary>
        public static Vector3 HoldInItemFrame(HoldOffset h) => new Vector3(h.Palm * h.PalmOnItemX, h.Blade, h.Finger);

        public static Vector3 HoldLocalPosition(Quaternion modelLocalRotation) => modelLocalRotation * HoldInItemFrame(Hold);

        /// <summary>The grip's centre in the hand frame (across the knuckles, along the fingers, the palm side): the grip is centred on the model root.</summary>
        public static Vector3 GripCentreInHand(HoldOffset h) => HoldInItemFrame(h);

        /// <summary>Builds and adds the item once the game's prefabs are there.</summary>
        public static void Register()
        {
            try
            {
                if (PrefabManager.Instance.GetPrefab(PrefabName) != null) { Status = "already registered"; return; }
                var cfg = new ItemConfig { Name = "$" + Token, Description = "$" + Token + "_desc" };
                var item = new CustomItem(PrefabName, BaseItem, cfg);
                if (item.ItemPrefab == null) { Status = "no " + BaseItem + " to copy"; return; }
                int built = 0;
                foreach (string anchor in new[] { "attach", "attach_back" })
                {
                    Transform at = item.ItemPrefab.transform.Find(anchor);
                    if (at == null) continue;
                    Material mat = null;
                    foreach (Renderer r in at.GetComponentsInChildren<Renderer>(true))
                    {
                        if (mat == null && r.sharedMaterial != null) mat = r.sharedMaterial;
                        r.enabled = false;
                    }
                    BuildModel(at, mat);
                    built++;
                }
                ItemManager.Instance.AddItem(item);
                FefLoc.AddEnglish(LocalizationManager.Instance.GetLocalization(), new Dictionary<string, string>
                {
                    { Token, "Longsword" },
                    { Token + "_desc", "A plain steel longsword, long in the grip, balanced for one hand or two." },
                });
                HoldOffset h = Hold;
                FitInfo = "hold b/f/p " + h.Blade.ToString("0.0000") + "/" + h.Finger.ToString("0.0000") + "/" + h.Palm.ToString("0.0000")
                    + ", gate " + h.MeasuredMm.ToString("0.0") + " of " + h.LimitMm.ToString("0.0") + " mm";
                Status = built > 0 ? "registered (" + built + " anchors)" : "registered, no attach to fit";
            }
            catch (Exception e) { Status = "failed: " + e.Message; Jotunn.Logger.LogWarning("FefLongswordBar: " + e.Message); }
        }

        /// <summary>The model root at the hold offset, with one child per part; the grip is centred on the root.</summary>
        static void BuildModel(Transform anchor, Material mat)
        {
            var root = new GameObject("fef_arm_model");
            root.transform.SetParent(anchor, false);
            root.layer = anchor.gameObject.layer;
            root.transform.localRotation = Quaternion.identity;
            root.transform.localPosition = HoldLocalPosition(root.transform.localRotation);
            // size and centre of each part in the model frame, metres; the blade runs up +y
            Part(root.transform, "Grip", new Vector3(0.028f, 0.20f, 0.028f), Vector3.zero, mat);
            Part(root.transform, "Guard", new Vector3(0.20f, 0.03f, 0.04f), new Vector3(0f, 0.115f, 0f), mat);
            Part(root.transform, "Blade", new Vector3(0.045f, 0.95f, 0.008f), new Vector3(0f, 0.605f, 0f), mat);
            Part(root.transform, "Pommel", new Vector3(0.045f, 0.045f, 0.045f), new Vector3(0f, -0.1225f, 0f), mat);
            GenStatus = "loaded procedural model (" + Parts.Length + " parts)";
        }

        static void Part(Transform root, string name, Vector3 size, Vector3 centre, Material mat)
        {
            var go = new GameObject("FefLSB_" + name);
            go.transform.SetParent(root, false);
            go.layer = root.gameObject.layer;
            go.AddComponent<MeshFilter>().sharedMesh = Box(size, centre, "FefLSB_" + name);
            go.AddComponent<MeshRenderer>().sharedMaterials = new[] { mat != null ? mat : new Material(Shader.Find("Standard")) };
        }

        /// <summary>A box of the given size around centre: four vertices per face so each face shades flat.</summary>
        static Mesh Box(Vector3 size, Vector3 centre, string name)
        {
            Vector3 e = size * 0.5f;
            Vector3[] n = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
            var verts = new List<Vector3>();
            var norms = new List<Vector3>();
            var tris = new List<int>();
            foreach (Vector3 f in n)
            {
                // two axes across the face, chosen so the winding faces outward
                Vector3 u = Mathf.Abs(f.y) > 0.5f ? Vector3.right : Vector3.up;
                Vector3 v = Vector3.Cross(f, u);
                int b = verts.Count;
                foreach (Vector2 c in new[] { new Vector2(-1, -1), new Vector2(1, -1), new Vector2(1, 1), new Vector2(-1, 1) })
                {
                    Vector3 p = f + u * c.x + v * c.y;
                    verts.Add(centre + Vector3.Scale(p, e));
                    norms.Add(f);
                }
                tris.AddRange(new[] { b, b + 2, b + 1, b, b + 3, b + 2 });
            }
            var m = new Mesh { name = name };
            m.SetVertices(verts);
            m.SetNormals(norms);
            m.SetTriangles(tris, 0);
            m.RecalculateBounds();
            return m;
        }
    }
}
