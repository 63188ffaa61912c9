/*
 * Developer console handlers that stage, inspect and adjust objects in the running game. Each
 * takes the split command words and appends reply lines to res, mostly prefixed "ok", "FAIL" or
 * "note". LastSpawn is the shared subject. tubedump reads its renderers, the tint/normal/smooth
 * commands edit its material instances (falling back to the local player), and csubject swaps it
 * with the player while parking the creature in s_subjectCreature. Tuning keeps one TuneState,
 * s_tune, bound to a single object, so first-seen colours and recorded values last only while the
 * target stays the same. Trophy photos and tuning run as coroutines because they wait between
 * steps.
 */
using System.Collections.Generic;
using UnityEngine;
using System;
using System.Collections;
using System.Text;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using Jotunn.Commands;
using Jotunn.Managers;
using UnityEngine.EventSystems;

namespace FairyRace
{
    // Development-only helpers: trophy photos, material dumps, live part tuning,
    // UI tooltip staging and preview-subject switching.
    public static partial class FefDevLoop
    {
        // ---- trophy face photos -------------------------------------------------
        //
        // `trophy face <item id> <tag>` drops the item beside the player (on the
        // stage floor when it is on), freezes its physics and particles, settles it
        // on the floor and shoots a front and a three-quarter JPG, framed along the
        // "fef_trophy_model" child's axes when the item has one.
        private static IEnumerator TrophyFaceCmd(string[] args, List<string> res)
        {
            // args[0] and args[1] are the command words, so the item id is args[2] and the file
            // tag is args[3]. Fewer than four words, or no local player, fails before anything is
            // spawned.
            CultureInfo ci = CultureInfo.InvariantCulture;
            Player player = Player.m_localPlayer;
            if (player == null || args.Length < 4)
            {
                res.Add("FAIL trophy face <item id> <tag>");
                yield break;
            }
            ObjectDB db = ObjectDB.instance;
            GameObject prefab = db != null ? db.GetItemPrefab(args[2]) : null;
            if (prefab == null)
            {
                res.Add("FAIL trophy face: no item " + args[2]);
                yield break;
            }

            Transform pt = player.transform;
            // Flattening the player's forward onto the ground keeps placement and framing level
            // when the player looks up or down. A near-vertical forward falls back to world
            // forward.
            Vector3 fw = pt.forward;
            fw.y = 0f;
            fw = fw.sqrMagnitude > 1e-06f ? fw.normalized : Vector3.forward;
            // In Unity's left-handed axes, up × forward points to the player's right, so the item
            // lands 1 m to the right and 2 cm above the floor height.
            Vector3 rt = Vector3.Cross(Vector3.up, fw);
            Vector3 feet = pt.position;
            float floor = StageOn ? StagePos.y : feet.y;
            GameObject go = UnityEngine.Object.Instantiate(prefab, new Vector3(feet.x + rt.x * 1f, floor + 0.02f, feet.z + rt.z * 1f), Quaternion.identity);
            ItemDrop drop = go.GetComponent<ItemDrop>();
            // Turning off auto pickup keeps the player from collecting the item while it sits
            // beside them.
            if (drop != null)
                drop.m_autoPickup = false;

            // Particles are cleared and their renderers hidden, so effects neither show in the
            // photos nor widen the bounds measured below.
            foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                Renderer psRenderer = ps.GetComponent<Renderer>();
                if (psRenderer != null)
                    psRenderer.enabled = false;
            }
            // Kinematic bodies without gravity and disabled colliders keep the item where it is
            // put, so nothing moves it after the lift below.
            foreach (Rigidbody body in go.GetComponentsInChildren<Rigidbody>(true))
            {
                body.useGravity = false;
                body.isKinematic = true;
            }
            foreach (Collider col in go.GetComponentsInChildren<Collider>(true))
                col.enabled = false;

            yield return new WaitForSeconds(ItemShotFill);

            Renderer[] rends = go.GetComponentsInChildren<Renderer>()
                .Where(r => r.enabled && !(r is ParticleSystemRenderer))
                .ToArray();
            if (rends.Length == 0)
            {
                UnityEngine.Object.Destroy(go);
                res.Add("FAIL trophy face: no renderer on " + prefab.name);
                yield break;
            }
            // Bounds start from the first renderer because a default Bounds would drag the world
            // origin into the union.
            Bounds bounds = rends[0].bounds;
            foreach (Renderer r in rends)
                bounds.Encapsulate(r.bounds);
            // The lift sets the lowest point on the floor: with floor 30.0 and bounds.min.y 29.93
            // the item rises 0.07 m. The centre shifts by the same amount, so the bounds need no
            // recompute.
            float lift = floor - bounds.min.y;
            go.transform.position += Vector3.up * lift;
            bounds.center += Vector3.up * lift;

            yield return null;

            // The named child supplies the facing. Without it, the camera looks from the -fw side,
            // with world up and the player's right as the side axis.
            Transform model = go.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "fef_trophy_model");
            Vector3 face = model != null ? model.forward.normalized : -fw;
            Vector3 mUp = model != null ? model.up.normalized : Vector3.up;
            Vector3 mRt = model != null ? model.right.normalized : rt;
            string how = model != null
                ? "model forward (3D, may point up when the item lies flat), camera up = model up"
                : "fallback -player forward (no model child)";

            Vector3 at = bounds.center;
            // The largest dimension is fitted to half the view: extent 1 m gives 1 / tan(12.5°) ≈
            // 4.51 m. Anything under about 0.58 m is held at the 2.6 m minimum.
            float extent = Mathf.Max(bounds.size.x, bounds.size.y, bounds.size.z);
            // half of the 25 degree field of view
            float d = Mathf.Max(2.6f, extent / Mathf.Tan(0.21816616f));
            // The look-at point is pulled 45% of the way from the item centre toward the player at
            // centre height. With the item 1 m to the right, this aims 0.45 m toward the player.
            Vector3 aim = at + (new Vector3(feet.x, at.y, feet.z) - at) * 0.45f;

            // Waiting for the end of the frame lets the current frame finish rendering before the
            // shots are taken.
            yield return new WaitForEndOfFrame();

            Directory.CreateDirectory(PhotoDir);
            string frontName = args[3] + "_front.jpg";
            string q34Name = args[3] + "_q34.jpg";

            Vector3 frontPos = at + face * d;
            // A facing that points downward would put the camera at or below the floor, so its
            // height is clamped to 15 cm above it.
            if (frontPos.y < floor + 0.15f)
                frontPos.y = floor + 0.15f;
            FefSelfTest180.Shot(frontName, frontPos, aim, 25f, PhotoPx, PhotoDir, mUp);

            // The side axis is flipped when needed, so the three-quarter view always swings toward
            // the player's right whichever way the model's right points.
            Vector3 side = Vector3.Dot(mRt, rt) >= 0f ? mRt : -mRt;
            Vector3 diag = (face * 0.7071f + side * 0.7071f).normalized;
            // 20 degrees above the diagonal
            Vector3 q34Pos = at + (diag * Mathf.Cos(0.34906584f) + mUp * Mathf.Sin(0.34906584f)) * d;
            if (q34Pos.y < floor + 0.15f)
                q34Pos.y = floor + 0.15f;
            FefSelfTest180.Shot(q34Name, q34Pos, aim, 25f, PhotoPx, PhotoDir, mUp);

            res.Add("photo " + Path.Combine(PhotoDir, frontName));
            res.Add("photo " + Path.Combine(PhotoDir, q34Name));
            res.Add("ok trophy face " + args[2] + " face dir " + face.ToString("F2") + " up " + mUp.ToString("F2")
                + " (" + how + ") size "
                + bounds.size.x.ToString("0.###", ci) + "x"
                + bounds.size.y.ToString("0.###", ci) + "x"
                + bounds.size.z.ToString("0.###", ci)
                + " m, camera " + d.ToString("0.00", ci) + " m");
            // The early no-renderer exit also destroys the item, while a missing player or item
            // never spawns one.
            UnityEngine.Object.Destroy(go);
        }

        // ---- raider tube-material dump --------------------------------------
        //
        // `tubedump [<tag>]` lists, for the last spawn, every mesh renderer on a
        // "RaceLook" material or named like a tail, plus the body (the skinned mesh
        // with the most vertices): shader, _Color, _MainTex name/size/average,
        // gloss, metallic, bump map, emission and vertex colours. The lines go to
        // the reply and to fef-tubedump-<tag>.txt in the BepInEx folder.

        private static string TubeDumpPath(Transform t)
        {
            // Builds a root-first path by prepending parents, e.g. "Raider/Visual/Body". Once the
            // text reaches 160 characters no more ancestors are added, so very deep paths lose
            // their top levels.
            StringBuilder sb = new StringBuilder(t.name);
            for (Transform parent = t.parent; parent != null && sb.Length < 160; parent = parent.parent)
                sb.Insert(0, parent.name + "/");
            return sb.ToString();
        }

        private static string TubeDumpTex(Texture tex)
        {
            CultureInfo ci = CultureInfo.InvariantCulture;
            if (tex == null)
                return "tex=null";
            string s = "tex=" + tex.name + " " + tex.width.ToString() + "x" + tex.height.ToString();
            try
            {
                // Blitting into a 64×64 sRGB temporary and reading that back lets textures that
                // are not CPU-readable still be averaged.
                RenderTexture tmp = RenderTexture.GetTemporary(64, 64, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                RenderTexture prev = RenderTexture.active;
                Graphics.Blit(tex, tmp);
                RenderTexture.active = tmp;
                Texture2D read = new Texture2D(64, 64, TextureFormat.RGBA32, false);
                read.ReadPixels(new Rect(0f, 0f, 64f, 64f), 0, 0);
                read.Apply();
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(tmp);
                Color[] px = read.GetPixels();
                UnityEngine.Object.Destroy(read);
                float sr = 0f, sg = 0f, sb = 0f;
                foreach (Color c in px)
                {
                    sr += c.r;
                    sg += c.g;
                    sb += c.b;
                }
                // The average covers all 4096 read-back pixels. px0 is the first of them, the
                // bottom-left pixel of the downscaled copy.
                float n = px.Length;
                s += string.Format(ci, " avg=({0:0.000},{1:0.000},{2:0.000}) px0=({3:0.000},{4:0.000},{5:0.000})",
                    sr / n, sg / n, sb / n, px[0].r, px[0].g, px[0].b);
            }
            catch (Exception e)
            {
                // On any failure while reading, the line keeps the name and size and gives the
                // exception type instead of averages.
                s = s + " unreadable(" + e.GetType().Name + ")";
            }
            return s;
        }

        private static string TubeDumpLine(Renderer r, string tag)
        {
            CultureInfo ci = CultureInfo.InvariantCulture;
            StringBuilder sb = new StringBuilder(tag + " " + TubeDumpPath(r.transform));
            // The count covers every material slot, but all details below come from the first
            // material only.
            Material[] mats = r.sharedMaterials;
            Material mat = r.sharedMaterial;
            sb.Append(" mats=" + mats.Length.ToString());
            if (mat == null)
                return sb.Append(" material=null").ToString();

            // Each property appears only when the shader has it, so lines from different shaders
            // carry different fields. Bumpmap and emission are always written.
            sb.Append(" material=" + mat.name + " shader=" + (mat.shader != null ? mat.shader.name : "null"));
            if (mat.HasProperty("_Color"))
            {
                Color c = mat.GetColor("_Color");
                sb.Append(string.Format(ci, " _Color=({0:0.000},{1:0.000},{2:0.000},{3:0.000})", c.r, c.g, c.b, c.a));
            }
            sb.Append(" " + TubeDumpTex(mat.HasProperty("_MainTex") ? mat.GetTexture("_MainTex") : null));
            if (mat.HasProperty("_Glossiness"))
                sb.Append(string.Format(ci, " _Glossiness={0:0.00}", mat.GetFloat("_Glossiness")));
            if (mat.HasProperty("_Metallic"))
                sb.Append(string.Format(ci, " _Metallic={0:0.00}", mat.GetFloat("_Metallic")));
            sb.Append(" bumpmap=" + (mat.HasProperty("_BumpMap") && mat.GetTexture("_BumpMap") != null ? "yes" : "no")
                + " emission=" + (mat.IsKeywordEnabled("_EMISSION") ? "on" : "off"));

            // The mesh comes from the MeshFilter for plain renderers and from the skinned renderer
            // itself otherwise. Any other renderer kind reports mesh=null.
            Mesh mesh = null;
            if (r is MeshRenderer)
            {
                MeshFilter mf = r.GetComponent<MeshFilter>();
                mesh = mf != null ? mf.sharedMesh : null;
            }
            else
            {
                SkinnedMeshRenderer smr = r as SkinnedMeshRenderer;
                if (smr != null)
                    mesh = smr.sharedMesh;
            }

            if (mesh == null)
            {
                sb.Append(" mesh=null");
            }
            else
            {
                Color[] cols = mesh.colors;
                if (cols == null || cols.Length == 0)
                {
                    sb.Append(" vcol=none verts=" + mesh.vertexCount.ToString());
                }
                else
                {
                    // Vertex colours are averaged per channel. A mesh without colours reports
                    // vcol=none plus its vertex count.
                    float cr = 0f, cg = 0f, cb = 0f;
                    foreach (Color c in cols)
                    {
                        cr += c.r;
                        cg += c.g;
                        cb += c.b;
                    }
                    sb.Append(string.Format(ci, " vcol=avg({0:0.000},{1:0.000},{2:0.000}) verts={3}",
                        cr / cols.Length, cg / cols.Length, cb / cols.Length, mesh.vertexCount));
                }
            }
            return sb.ToString();
        }

        private static void TubeDumpCmd(string[] args, List<string> res)
        {
            // The tag defaults to "now" and only names the output file.
            string tag = args.Length > 1 ? args[1] : "now";
            GameObject go = LastSpawn;
            if (go == null)
            {
                res.Add("FAIL tubedump: nothing spawned");
                return;
            }

            List<string> lines = new List<string>();
            // Inactive children are included. A tube is a mesh renderer whose first material name
            // starts with RaceLook (case-sensitive) or whose own name contains "tail" in any case.
            // Skinned tails are not scanned here.
            foreach (MeshRenderer mr in go.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (mr.sharedMaterial == null)
                    continue;
                if (mr.sharedMaterial.name.StartsWith("RaceLook") || mr.name.ToLowerInvariant().Contains("tail"))
                    lines.Add(TubeDumpLine(mr, "tube"));
            }

            SkinnedMeshRenderer body = null;
            int most = 0;
            // On a vertex-count tie the first skinned mesh found stays the body. Meshes with zero
            // vertices are never picked.
            foreach (SkinnedMeshRenderer smr in go.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (smr.sharedMesh != null && smr.sharedMesh.vertexCount > most)
                {
                    most = smr.sharedMesh.vertexCount;
                    body = smr;
                }
            }
            if (body != null)
                lines.Add(TubeDumpLine(body, "body"));
            if (lines.Count == 0)
                lines.Add("tubedump: no renderers under " + go.name);

            foreach (string line in lines)
                res.Add(line);
            // Any file error is ignored, and the reply still carries every line.
            try
            {
                File.WriteAllLines(Path.Combine(BepInEx.Paths.BepInExRootPath, "fef-tubedump-" + tag + ".txt"), lines.ToArray());
            }
            catch
            {
            }
        }

        // ---- per-part tint/normal/smoothness tuning ------------------------------
        //
        //   tint    [<Creature>] <part> r,g,b  -> multiplies the part's colours
        //   normal  [<Creature>] <part> <scale> -> _BumpScale on every matching material
        //   smooth  [<Creature>] <part> <value> -> first smoothness property found
        //   tune-list / tune-dump               -> parts, and the values set so far
        //
        // A part matches by renderer or material name. Tints always apply to the
        // colour first seen, so repeated tints do not compound.

        private static TuneState TuneFor(GameObject go)
        {
            // Targeting a different object replaces the single state, dropping the previous
            // object's remembered base colours and recorded values.
            if (s_tune == null || s_tune.Owner != go)
                s_tune = new TuneState { Owner = go };
            return s_tune;
        }

        private static IEnumerable<Material> MatchingMaterials(GameObject go, string part)
        {
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer)
                    continue;
                // Reading materials hands back per-renderer instances, so edits affect this
                // renderer and not other objects sharing the asset.
                Material[] mats = r.materials;
                bool hit = false;
                foreach (Material m in mats)
                {
                    if (m == null)
                        continue;
                    // A renderer-name match takes all of its materials; otherwise each material
                    // matches by its own name. Both checks are case-insensitive substrings, so
                    // "tail" matches "Tail_L" and "ponytail".
                    if (r.name.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0
                        || m.name.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        hit = true;
                        yield return m;
                    }
                }
                // The iterator resumes here only when the caller asks for the next material, so
                // the array is assigned back after this renderer's yielded materials have been
                // edited.
                if (hit)
                    r.materials = mats;
            }
        }

        public static int ApplyTint(GameObject go, string part, Vector3 mul)
        {
            TuneState state = TuneFor(go);
            int count = 0;
            foreach (Material m in MatchingMaterials(go, part))
            {
                // The key mixes the material instance ID with the property name's hash, giving one
                // entry per colour property per material.
                int id = m.GetInstanceID();
                foreach (string prop in ColorProps)
                {
                    if (!m.HasProperty(prop))
                        continue;
                    int key = id ^ prop.GetHashCode();
                    Color baseColor;
                    // The first-seen colour is stored and reused, so tints replace rather than
                    // compound. Base (0.8,0.5,0.4) tinted 1.2,1,0.5 gives (0.96,0.5,0.2), and a
                    // later 1,1,1 restores it. Alpha is kept.
                    if (!state.BaseColor.TryGetValue(key, out baseColor))
                    {
                        baseColor = m.GetColor(prop);
                        state.BaseColor[key] = baseColor;
                    }
                    m.SetColor(prop, new Color(baseColor.r * mul.x, baseColor.g * mul.y, baseColor.b * mul.z, baseColor.a));
                    // Counting is per colour property, so one material with two colour properties
                    // counts twice.
                    count++;
                }
            }
            // Values are recorded for the dump only when something matched, so a misspelt part
            // leaves earlier entries alone.
            if (count > 0)
                state.Tint[part] = mul;
            return count;
        }

        public static int ApplyNormal(GameObject go, string part, float scale)
        {
            TuneState state = TuneFor(go);
            int count = 0;
            foreach (Material m in MatchingMaterials(go, part))
            {
                if (!m.HasProperty("_BumpScale"))
                    continue;
                m.SetFloat("_BumpScale", scale);
                // The normal-map keyword is switched on only with a bump texture and a positive
                // scale. A scale of 0 or below leaves the keyword as it was.
                if (m.HasProperty("_BumpMap") && m.GetTexture("_BumpMap") != null && scale > 0f)
                    m.EnableKeyword("_NORMALMAP");
                count++;
            }
            if (count > 0)
                state.Normal[part] = scale;
            return count;
        }

        public static int ApplySmooth(GameObject go, string part, float value)
        {
            TuneState state = TuneFor(go);
            int count = 0;
            foreach (Material m in MatchingMaterials(go, part))
            {
                // Only the first property in SmoothProps order that the material has is set, so
                // each material counts once.
                foreach (string prop in SmoothProps)
                {
                    if (m.HasProperty(prop))
                    {
                        m.SetFloat(prop, value);
                        count++;
                        break;
                    }
                }
            }
            if (count > 0)
                state.Smooth[part] = value;
            return count;
        }

        private static string Num(float f)
        {
            // Gives up to three decimals with a dot: 1.25 → "1.25", 0.33333 → "0.333", 2 → "2".
            return f.ToString("0.###", CultureInfo.InvariantCulture);
        }

        public static string TuneDump(GameObject go)
        {
            // Because this goes through TuneFor, dumping an object other than the tuned one starts
            // a fresh state and prints empty lists.
            TuneState state = TuneFor(go);
            StringBuilder sb = new StringBuilder();
            // The result has three quoted, semicolon-joined lists, e.g. PartTints =
            // "tail=1.2,1,0.5" ; PartTune normal "tail=0.8" ; PartTune smooth "".
            sb.Append("PartTints = \"")
              .Append(string.Join(";", state.Tint.Select(kv => kv.Key + "=" + Num(kv.Value.x) + "," + Num(kv.Value.y) + "," + Num(kv.Value.z))))
              .Append("\"");
            sb.Append(" ; PartTune normal \"")
              .Append(string.Join(";", state.Normal.Select(kv => kv.Key + "=" + Num(kv.Value))))
              .Append("\"");
            sb.Append(" ; PartTune smooth \"")
              .Append(string.Join(";", state.Smooth.Select(kv => kv.Key + "=" + Num(kv.Value))))
              .Append("\"");
            return sb.ToString();
        }

        public static string TuneList(GameObject go)
        {
            List<string> parts = new List<string>();
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer)
                    continue;
                List<string> names = new List<string>();
                foreach (Material m in r.sharedMaterials)
                {
                    // Unity appends " (Instance)" to instantiated material names. Stripping it
                    // lists asset names, which still match parts by substring.
                    if (m != null)
                        names.Add(m.name.Replace(" (Instance)", ""));
                }
                parts.Add(r.name + "[" + string.Join(",", names) + "]");
            }
            return string.Join("; ", parts);
        }

        private static bool ParseTriple(string s, out Vector3 v)
        {
            // v stays Vector3.one on failure. Parts are trimmed, so "1.2, 1,0.5" gives
            // (1.2,1,0.5), while "1.2,1" or comma decimals fail.
            v = Vector3.one;
            string[] parts = s.Split(',');
            if (parts.Length != 3)
                return false;
            float[] vals = new float[3];
            for (int i = 0; i < 3; i++)
            {
                if (!float.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out vals[i]))
                    return false;
            }
            v = new Vector3(vals[0], vals[1], vals[2]);
            return true;
        }

        // Drops the command word; with one argument more than expected the first is
        // a creature name, checked against the last spawn only for a warning.
        private static string[] TuneArgs(string[] args, int valueCount, out string warn)
        {
            warn = null;
            List<string> rest = args.Skip(1).ToList();
            // After the command word, one extra argument in front is the creature. "tint Troll
            // tail 1,1,1" leaves three, so Troll is dropped. tune-list passes -1, so a single word
            // there is taken as the creature. The creature never changes the target.
            if (rest.Count == valueCount + 2)
            {
                string creature = rest[0];
                rest.RemoveAt(0);
                // The warning appears only when a spawn exists and its name does not contain the
                // creature name, ignoring case.
                if (LastSpawn != null && LastSpawn.name.IndexOf(creature, StringComparison.OrdinalIgnoreCase) < 0)
                    warn = " (note: last spawn is " + LastSpawn.name + ", not " + creature + ")";
            }
            return rest.ToArray();
        }

        private static IEnumerator Tune(string cmd, string[] args, List<string> res)
        {
            GameObject tgt = LastSpawn != null
                ? LastSpawn
                : Player.m_localPlayer != null ? Player.m_localPlayer.gameObject : null;
            if (tgt == null)
            {
                res.Add("FAIL nothing spawned (spawn <creature> first)");
                yield break;
            }

            string warn;
            if (cmd == "tune-dump")
            {
                // tune-dump parses the creature word but, unlike tune-list, leaves the warning out
                // of its reply.
                TuneArgs(args, -1, out warn);
                res.Add("ok tune-dump " + TuneDump(tgt));
                yield break;
            }
            if (cmd == "tune-list")
            {
                TuneArgs(args, -1, out warn);
                res.Add("ok tune-list " + TuneList(tgt) + warn);
                yield break;
            }
            if (cmd == "tint")
            {
                string[] rest = TuneArgs(args, 1, out warn);
                Vector3 mul;
                // Exactly a part and a value must remain after TuneArgs; anything else, or a bad
                // triple, replies with the usage line.
                if (rest.Length != 2 || !ParseTriple(rest[1], out mul))
                {
                    res.Add("FAIL tint [<Creature>] <part> r,g,b");
                    yield break;
                }
                int n = ApplyTint(tgt, rest[0], mul);
                yield return new WaitForSeconds(0.3f);
                // A tint that matched nothing lists the target's renderers and materials, so a
                // working part name can be picked.
                res.Add((n > 0 ? "ok " : "FAIL ") + "tint '" + rest[0] + "' x" + Num(mul.x) + "," + Num(mul.y) + "," + Num(mul.z)
                    + " on " + n.ToString() + " colour(s)" + warn
                    + (n > 0 ? "" : "; parts here: " + TuneList(tgt)));
                yield break;
            }
            // Any command word other than these five ends with no reply line.
            if (cmd == "normal" || cmd == "smooth")
            {
                string[] rest = TuneArgs(args, 1, out warn);
                float v;
                if (rest.Length != 2 || !float.TryParse(rest[1], NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                {
                    res.Add("FAIL " + cmd + " [<Creature>] <part> <value>");
                    yield break;
                }
                int n = cmd == "normal" ? ApplyNormal(tgt, rest[0], v) : ApplySmooth(tgt, rest[0], v);
                yield return new WaitForSeconds(0.3f);
                // FAIL here covers both a part that matched nothing and matches that lack the
                // property.
                res.Add((n > 0 ? "ok " : "FAIL (no such property on the part) ") + cmd + " '" + rest[0] + "' = " + Num(v)
                    + " on " + n.ToString() + " material(s)" + warn);
                yield break;
            }
        }

        // Time of day for a named light preset, or -1 when the name is unknown.
        private static float LightPresetTime(string name)
        {
            // Matching ignores case and treats null as empty, so unknown or missing names give -1.
            // Callers must check for it before using the value as a time.
            switch ((name ?? "").ToLowerInvariant())
            {
                case "noon":
                case "day":
                case "studio":
                    return 0.5f;
                case "morning":
                    return 0.3f;
                case "evening":
                    return 0.7f;
                case "dusk":
                    return 0.78f;
                case "dawn":
                    return 0.22f;
                case "night":
                    return 0f;
                default:
                    return -1f;
            }
        }

        // `uishot tooltip inv`: with the inventory open, fill the tooltip of the
        // first inventory item and start its hover, so the next shot carries it.
        private static void UiShotInvTooltip(Player p, List<string> res)
        {
            InventoryGui gui = InventoryGui.instance;
            InventoryGrid grid = gui != null ? gui.m_playerGrid : null;
            // Without a visible inventory grid there is no element to hover, so this only adds a
            // note and returns.
            if (grid == null || !InventoryGui.IsVisible())
            {
                res.Add("note uishot tooltip inv: the inventory is not open (uishot <tag> ribbon inventory first)");
                return;
            }
            Inventory inv = p.GetInventory();
            List<ItemDrop.ItemData> items = inv.GetAllItems();
            if (items.Count == 0)
            {
                res.Add("note uishot tooltip inv: inventory empty");
                return;
            }
            // The first item in the inventory list is used, which need not be the top-left cell.
            // Its element is found from its grid position and the inventory width.
            ItemDrop.ItemData item = items[0];
            InventoryElement element = grid.GetElement(item.m_gridPos.x, item.m_gridPos.y, inv.GetWidth());
            UITooltip tip = element != null ? element.m_tooltip : null;
            if (tip == null)
            {
                res.Add("note uishot tooltip inv: no UITooltip on the element");
                return;
            }

            // Setting the text directly lets the hover below show this item's name and tooltip
            // without a real pointer.
            tip.Set(item.m_shared.m_name, item.GetTooltip(-1), grid.m_tooltipAnchor, default(Vector2));
            BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            // OnHoverStart is found by reflection, public or not, by its single GameObject
            // parameter.
            MethodInfo hoverStart = tip.GetType().GetMethod("OnHoverStart", flags, null, new Type[] { typeof(GameObject) }, null);
            GameObject hoverObj = tip.gameObject;
            try
            {
                // The root canvas becomes the hover object when its transform is a RectTransform;
                // otherwise the tooltip's own object is used. Lookup errors are ignored.
                Canvas canvas = tip.GetComponentInParent<Canvas>();
                if (canvas != null && canvas.rootCanvas != null && canvas.rootCanvas.transform is RectTransform)
                    hoverObj = canvas.rootCanvas.gameObject;
            }
            catch
            {
            }

            if (hoverStart != null)
            {
                hoverStart.Invoke(tip, new object[] { hoverObj });
                // Reading the static m_current afterwards confirms whether the hover started on
                // this tooltip.
                FieldInfo current = tip.GetType().GetField("m_current", BindingFlags.Static | BindingFlags.NonPublic);
                res.Add("note uishot tooltip inv: UITooltip.m_current is "
                    + (current != null && current.GetValue(null) == (object)tip ? "this element (shows after 0.5 s)" : "NOT this element"));
            }
            else
            {
                // Without OnHoverStart, OnPointerEnter is tried with fresh event data from the
                // current event system.
                MethodInfo pointerEnter = tip.GetType().GetMethod("OnPointerEnter", flags);
                if (pointerEnter != null)
                    pointerEnter.Invoke(tip, new object[] { new PointerEventData(EventSystem.current) });
                else
                    res.Add("note uishot tooltip inv: UITooltip has no hover-start method");
            }
            res.Add("note uishot tooltip inv: " + item.m_shared.m_name);
        }

        //   csubject        — make the kept creature the subject again
        //   csubject player — make the local player the subject, keeping the
        //                     current creature for a later `csubject`
        private static void SubjectCmd(string[] args, Player p, List<string> res)
        {
            if (args.Length > 1 && args[1].Equals("player", StringComparison.OrdinalIgnoreCase))
            {
                if (p == null)
                {
                    res.Add("FAIL csubject: no local player");
                    return;
                }
                // The creature is parked only when it is not the player, so a repeated csubject
                // player keeps the creature instead of overwriting it.
                if (LastSpawn != null && LastSpawn != p.gameObject)
                    s_subjectCreature = LastSpawn;
                LastSpawn = p.gameObject;
                res.Add("ok csubject player (creature kept: " + (s_subjectCreature != null ? s_subjectCreature.name : "none") + ")");
                return;
            }
            // Unity's null check turns a parked creature destroyed since then into a plain null
            // subject. Clearing the slot means the creature is restored once.
            LastSpawn = s_subjectCreature != null ? s_subjectCreature : null;
            s_subjectCreature = null;
            res.Add("ok csubject creature " + (LastSpawn != null ? LastSpawn.name : "none"));
        }
    }
}
