/*
 * Builds CPU-readable copies of GPU-only meshes, loads and parses per-prefab rest-pose tables,
 * samples texture alpha, and writes foot-coverage audit rows, all as static members of the partial
 * RaceModel class. ReadableCopyOf reads vertex, index and bone-weight buffers back from the GPU
 * and rebuilds a Mesh from them. On failure it reports the reason through LastReadable instead of
 * throwing. RestFor looks up a prefab's table in the bundle text first and then in the embedded
 * resources, and caches the result per prefab until ForgetRest clears it. AlphaOf and Alpha give a
 * cached alpha grid and nearest-pixel lookups into it, while AuditFeet and ShellAuditTail format
 * tab-separated audit output.
 */
using System.Linq;

namespace FairyRace {
  public static partial class RaceModel {

    /// <summary>
    /// Returns a new Mesh decoded from the GPU buffers of src, or null with LastReadable set to the
    /// reason; on success LastReadable summarises vertex, submesh and bindpose counts plus WbInfo.
    /// </summary>
    public static UnityEngine.Mesh ReadableCopyOf(UnityEngine.Mesh src) {
      try {
        int vc = src.vertexCount;
        var m = new UnityEngine.Mesh { name = src.name + "_rd" };
        // 16-bit indices cannot address vertex 65536 or above, so larger meshes need 32-bit
        // indices in the copy.
        if (vc >= 65536) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
        var attrs = src.GetVertexAttributes();
        var bufs = new System.Collections.Generic.Dictionary<int, byte[]>();
        // Indexed by the VertexAttribute enum value, so each attribute has one slot no matter
        // which stream holds it.
        var offs = new int[32];
        var strd = new int[32];
        var offAcc = new System.Collections.Generic.Dictionary<int, int>();
        // Byte offsets inside each stream build up in attribute order, e.g. Position and Normal of
        // three 4-byte components on stream 0 get offsets 0 and 12.
        foreach (var a in attrs) {
          int off;
          offAcc.TryGetValue(a.stream, out off);
          offs[(int)a.attribute] = off;
          strd[(int)a.attribute] = a.stream;
          offAcc[a.stream] = off + FormatBytes(a.format) * a.dimension;
        }
        // Each stream's buffer is read back only once, even when several attributes share that
        // stream.
        foreach (var a in attrs) {
          if (bufs.ContainsKey(a.stream)) continue;
          using (var gb = src.GetVertexBuffer(a.stream)) {
            if (gb == null) { LastReadable = "no vertex buffer stream " + a.stream; return null; }
            var b = ReadBuffer(gb);
            if (b == null) { LastReadable = "vertex readback error stream " + a.stream; return null; }
            bufs[a.stream] = b;
          }
        }
        // ReadAttr unpacks one attribute into a flat float array with a.dimension values per
        // vertex; attributes that no case below matches are not copied.
        foreach (var a in attrs) {
          int stride = src.GetVertexBufferStride(a.stream);
          var b = bufs[a.stream];
          int off = offs[(int)a.attribute];
          var v = ReadAttr(b, off, stride, vc, a.format, a.dimension);
          switch (a.attribute) {
            case UnityEngine.Rendering.VertexAttribute.Position: {
              var arr = new UnityEngine.Vector3[vc];
              for (int i = 0; i < vc; i++)
                arr[i] = new UnityEngine.Vector3(
                  v[i * a.dimension], v[i * a.dimension + 1], v[i * a.dimension + 2]);
              m.vertices = arr; break;
            }
            case UnityEngine.Rendering.VertexAttribute.Normal: {
              var arr = new UnityEngine.Vector3[vc];
              for (int i = 0; i < vc; i++)
                arr[i] = new UnityEngine.Vector3(
                  v[i * a.dimension], v[i * a.dimension + 1], v[i * a.dimension + 2]);
              m.normals = arr; break;
            }
            // Tangents and colours stored with only three components get 1 as their fourth value.
            case UnityEngine.Rendering.VertexAttribute.Tangent: {
              var arr = new UnityEngine.Vector4[vc];
              for (int i = 0; i < vc; i++)
                arr[i] = new UnityEngine.Vector4(
                  v[i * a.dimension], v[i * a.dimension + 1], v[i * a.dimension + 2],
                  a.dimension > 3 ? v[i * a.dimension + 3] : 1f);
              m.tangents = arr; break;
            }
            case UnityEngine.Rendering.VertexAttribute.Color: {
              var arr = new UnityEngine.Color[vc];
              for (int i = 0; i < vc; i++)
                arr[i] = new UnityEngine.Color(
                  v[i * a.dimension], v[i * a.dimension + 1], v[i * a.dimension + 2],
                  a.dimension > 3 ? v[i * a.dimension + 3] : 1f);
              m.colors = arr; break;
            }
            // Only UV channels 0 to 3 are copied, each cut down to two components, with v set to 0
            // for one-component data.
            case UnityEngine.Rendering.VertexAttribute.TexCoord0:
            case UnityEngine.Rendering.VertexAttribute.TexCoord1:
            case UnityEngine.Rendering.VertexAttribute.TexCoord2:
            case UnityEngine.Rendering.VertexAttribute.TexCoord3: {
              var arr = new UnityEngine.Vector2[vc];
              for (int i = 0; i < vc; i++)
                arr[i] = new UnityEngine.Vector2(
                  v[i * a.dimension], a.dimension > 1 ? v[i * a.dimension + 1] : 0f);
              // The channel number is the offset from TexCoord0, e.g. TexCoord2 goes to UV channel
              // 2.
              m.SetUVs((int)a.attribute - (int)UnityEngine.Rendering.VertexAttribute.TexCoord0, arr);
              break;
            }
          }
        }
        int subs = src.subMeshCount;
        m.subMeshCount = subs;
        using (var ib = src.GetIndexBuffer()) {
          if (ib == null) { LastReadable = "no index buffer"; return null; }
          var b = ReadBuffer(ib);
          if (b == null) { LastReadable = "index readback error"; return null; }
          bool u32 = src.indexFormat == UnityEngine.Rendering.IndexFormat.UInt32;
          for (int s = 0; s < subs; s++) {
            var sm = src.GetSubMesh(s);
            var arr = new int[sm.indexCount];
            for (int k = 0; k < sm.indexCount; k++) {
              // Each index is read at (indexStart + k) times the index width, e.g. 16-bit with
              // indexStart 6 and k 1 reads bytes 14 and 15.
              uint i = u32
                ? System.BitConverter.ToUInt32(b, (sm.indexStart + k) * 4)
                : System.BitConverter.ToUInt16(b, (sm.indexStart + k) * 2);
              // baseVertex is added so the copy's indices point straight at its own vertex array.
              arr[k] = (int)i + sm.baseVertex;
            }
            // Bounds are not computed per submesh here because RecalculateBounds runs once after
            // all data is set.
            m.SetIndices(arr, sm.topology, s, false);
          }
        }
        // Bone weights are read only for skinned meshes, meaning those with at least one bindpose.
        var bindposes = src.bindposes;
        if (bindposes != null && bindposes.Length > 0) {
          using (var bw = src.GetBoneWeightBuffer(UnityEngine.SkinWeights.FourBones)) {
            if (bw == null) { LastReadable = "no bone weight buffer"; return null; }
            var b = ReadBuffer(bw);
            // Diagnostic text; dividing bytes by vertices and by 8 counts one 4-byte weight plus
            // one 4-byte index as a single weight.
            WbInfo = bw.count + " x " + bw.stride + " B (" + (b == null ? -1 : b.Length)
              + " B, " + (vc > 0 && b != null ? ((float)b.Length / vc / 8).ToString("0.00") : "?")
              + " weights per vertex)";
            // Four bones per vertex at 8 bytes each needs 32 bytes per vertex, so e.g. 1000
            // vertices need at least 32000 bytes.
            if (b == null || b.Length < vc * 32) {
              LastReadable = "bone weight readback error (" + (b == null ? -1 : b.Length)
                + " bytes for " + vc + " verts)";
              return null;
            }
            var bw8 = new UnityEngine.BoneWeight[vc];
            for (int i = 0; i < vc; i++) {
              // Each 32-byte record holds four float weights followed by four Int32 bone indices.
              int p = i * 32;
              var w = new UnityEngine.BoneWeight();
              w.weight0 = System.BitConverter.ToSingle(b, p);
              w.weight1 = System.BitConverter.ToSingle(b, p + 4);
              w.weight2 = System.BitConverter.ToSingle(b, p + 8);
              w.weight3 = System.BitConverter.ToSingle(b, p + 12);
              w.boneIndex0 = System.BitConverter.ToInt32(b, p + 16);
              w.boneIndex1 = System.BitConverter.ToInt32(b, p + 20);
              w.boneIndex2 = System.BitConverter.ToInt32(b, p + 24);
              w.boneIndex3 = System.BitConverter.ToInt32(b, p + 28);
              bw8[i] = w;
            }
            m.boneWeights = bw8;
          }
          m.bindposes = bindposes;
        }
        m.RecalculateBounds();
        LastReadable = "ok " + vc + " verts, " + subs + " submeshes, bindposes "
          + (bindposes == null ? 0 : bindposes.Length) + ", weight buffer " + WbInfo;
        return m;
      } catch (System.Exception e) {
        LastReadable = "failed: " + e.Message;
        return null;
      }
    }


    /// <summary>
    /// Lists the prefab names that have an embedded rest table, taking the resource names that
    /// start with RestResPrefix and end in .txt and stripping both parts.
    /// </summary>
    public static System.Collections.Generic.List<string> RestPrefabs() {
      var asm = typeof(RaceModel).Assembly;
      return asm.GetManifestResourceNames()
        .Where(r => r.StartsWith(RestResPrefix, System.StringComparison.OrdinalIgnoreCase)
          && r.EndsWith(".txt", System.StringComparison.OrdinalIgnoreCase))
        .Select(r => r.Substring(RestResPrefix.Length, r.Length - RestResPrefix.Length - 4))
        .OrderBy(r => r)
        .ToList();
    }


    /// <summary>
    /// Returns the first three non-grip lines of a rest table, or null when there are fewer than
    /// three; it always sets LastGripLine and LastWingLine as a side effect.
    /// </summary>
    static string[] SplitRest(string txt) {
      // Empty entries are dropped before trimming, so a line of only spaces or a carriage return
      // becomes an empty string that still counts as a line.
      var all = txt.Split(new[] { '\n' }, System.StringSplitOptions.RemoveEmptyEntries)
        .Select(l => l.Trim()).ToArray();
      // Every line starting with "grip " is taken out of the table and joined into one
      // space-separated string, or null if there is none.
      LastGripLine = all.Any(l => l.StartsWith("grip ")) ? string.Join(" ", all.Where(l => l.StartsWith("grip ")).ToArray()) : null;
      var lines = all.Where(l => !l.StartsWith("grip ")).ToArray();
      // The fourth non-grip line, if present, is the wing line; lines after it are ignored.
      LastWingLine = lines.Length >= 4 ? lines[3] : null;
      if (lines.Length < 3) return null;
      return new[] { lines[0], lines[1], lines[2] };
    }

    /// <summary>
    /// Clears every rest-table cache and the last missing-table name, so the next RestFor call
    /// reads the tables again.
    /// </summary>
    public static void ForgetRest() {
      WingLines.Clear(); GripLines.Clear(); WingCache.Clear(); RestCache.Clear(); RestWarned.Clear();
      RestSource.Clear(); LastNoTable = null;
    }


    /// <summary>
    /// Returns a failure message naming the most recent prefab without a rest table, or null when
    /// no table was missing.
    /// </summary>
    public static string NoTableFail() {
      return LastNoTable == null ? null : ("FAIL no rest table for " + LastNoTable + " (rest tables travel in the fefraces bundle; rebuild the bundle through race_integrate, then reload fefraces)");
    }


    /// <summary>
    /// Returns the three rest lines of a prefab, or null, and stores its wing and grip lines, its
    /// source and any missing-table state as side effects.
    /// </summary>
    public static string[] RestFor(string prefab) {
      string[] cached;
      // A cached null means the table was already found missing; LastNoTable is set again so
      // NoTableFail still reports it.
      if (RestCache.TryGetValue(prefab, out cached)) {
        if (cached == null) LastNoTable = prefab;
        return cached;
      }
      string[] lines = null;
      string from = null;
      try {
        // The bundle text takes priority over the embedded resource; an exception while reading
        // the bundle jumps to the catch and skips the embedded lookup.
        string asText = RestBundleText(prefab);
        if (asText != null) { lines = SplitRest(asText); if (lines != null) { from = "bundle"; WingLines[prefab] = LastWingLine; GripLines[prefab] = LastGripLine; } }
        if (lines == null) {
        System.Reflection.Assembly asm = typeof(RaceModel).Assembly;
        string resName = asm.GetManifestResourceNames().FirstOrDefault(r =>
          r.Equals(RestResPrefix + prefab + ".txt", System.StringComparison.OrdinalIgnoreCase));
        if (resName != null)
          using (var sr = new System.IO.StreamReader(asm.GetManifestResourceStream(resName))) {
            lines = SplitRest(sr.ReadToEnd());
            if (lines != null) { from = "embedded"; WingLines[prefab] = LastWingLine; GripLines[prefab] = LastGripLine; }
          }
        }
      } catch (System.Exception e) {
        Jotunn.Logger.LogWarning("RaceModel rest: reading the table of " + prefab + " failed: " + e.Message);
      }
      // A missing table is recorded in RestWarned and LastNoTable; a found table records whether
      // it came from the bundle or the embedded resource.
      if (lines == null) {
        RestWarned.Add(prefab);
        LastNoTable = prefab;
      } else RestSource[prefab] = from;
      if (lines == null)
        Jotunn.Logger.LogWarning("RaceModel rest: NO rest table for " + prefab
          + " (not in the fefraces bundle as a TextAsset, no EmbeddedAssets/restpose/" + prefab
          + ".txt): the body plays on the vanilla bones, joints and feet will be off."
          + " Rebuild it through tools/race_integrate.py.");
      else Jotunn.Logger.LogInfo("RaceModel rest: table of " + prefab + " from the " + from);
      // Null results are cached too, so the warning above is logged only once per prefab until
      // ForgetRest runs.
      RestCache[prefab] = lines;
      return lines;
    }

    /// <summary>
    /// Parses entries of the form "name x y z" separated by ';' into a name-to-vector map; a later
    /// entry with the same name overwrites an earlier one.
    /// </summary>
    public static System.Collections.Generic.Dictionary<string, UnityEngine.Vector3> ParseRest(string s) {
      var d = new System.Collections.Generic.Dictionary<string, UnityEngine.Vector3>();
      var inv = System.Globalization.CultureInfo.InvariantCulture;
      foreach (var part in s.Split(new[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries)) {
        var kv = part.Split(' ');
        // Only exactly four single-space-separated tokens count, so "; b 1 2 3" with a space after
        // the semicolon is skipped; a bad number makes float.Parse throw.
        if (kv.Length != 4) continue;
        float lx = float.Parse(kv[1], inv), ly = float.Parse(kv[2], inv), lz = float.Parse(kv[3], inv);
        // Axes are remapped as (x, y, z) to (-x, z, -y), e.g. "Hips 1 2 3" gives (-1, 3, -2).
        d[kv[0]] = new UnityEngine.Vector3(-lx, lz, -ly);
      }
      return d;
    }



    /// <summary>
    /// True only for a non-null key that contains '@' and for which FitFor reports the RingFit
    /// switch as set.
    /// </summary>
    public static bool RingFitOn(string keyArm) {
      return keyArm != null && keyArm.IndexOf('@') >= 0
        && FitFor(FitSw.RingFit, keyArm);
    }


    /// <summary>
    /// Turns "FEF_Race_&lt;name&gt;_X" into a fit key by dropping the 9-character prefix and the
    /// last two characters, e.g. "FEF_Race_Elf_F" gives FitKeyOf("Elf", 1); only a trailing "_F"
    /// gives 1.
    /// </summary>
    static string RobeKeyOfPrefab(string prefab) {
      if (string.IsNullOrEmpty(prefab) || !prefab.StartsWith("FEF_Race_", System.StringComparison.Ordinal)
        || prefab.Length < 12) return null;
      return FitKeyOf(prefab.Substring(9, prefab.Length - 11),
        prefab.EndsWith("_F", System.StringComparison.Ordinal) ? 1 : 0);
    }
    /// <summary>
    /// RobeShrinkMode 0 turns shrinking off and 2 turns it on for every prefab; any other mode
    /// shrinks only prefabs whose fit key matches the first entry of some RobeShrinkOn row.
    /// </summary>
    public static bool RobeShrinkFor(string prefab) {
      if (RobeShrinkMode == 0) return false;
      if (RobeShrinkMode == 2) return true;
      string k = RobeKeyOfPrefab(prefab);
      if (k == null) return false;
      foreach (string[] d in RobeShrinkOn)
        if (RobeKeyOfPrefab(d[0]) == k) return true;
      return false;
    }
    /// <summary>
    /// Same decision as RobeShrinkFor, but takes a fit key that has already been computed.
    /// </summary>
    public static bool RobeShrinkForKey(string fitKey) {
      if (RobeShrinkMode == 0) return false;
      if (RobeShrinkMode == 2) return true;
      if (fitKey == null) return false;
      foreach (string[] d in RobeShrinkOn)
        if (RobeKeyOfPrefab(d[0]) == fitKey) return true;
      return false;
    }

    /// <summary>
    /// Returns the texture's size and row-major alpha bytes, cached by instance ID; a null texture
    /// gives a zero size and null bytes.
    /// </summary>
    internal static System.Collections.Generic.KeyValuePair<UnityEngine.Vector2Int, byte[]> AlphaOf(UnityEngine.Texture t) {
      if (t == null) return new System.Collections.Generic.KeyValuePair<UnityEngine.Vector2Int, byte[]>(UnityEngine.Vector2Int.zero, null);
      System.Collections.Generic.KeyValuePair<UnityEngine.Vector2Int, byte[]> hit;
      if (s_alpha.TryGetValue(t.GetInstanceID(), out hit)) return hit;
      // Sides are capped at 1024 and the Blit scales the whole image down, e.g. 2048x512 is read
      // as 1024x512.
      int w = UnityEngine.Mathf.Min(t.width, 1024), h = UnityEngine.Mathf.Min(t.height, 1024);
      var rt = UnityEngine.RenderTexture.GetTemporary(w, h, 0,
        UnityEngine.RenderTextureFormat.ARGB32, UnityEngine.RenderTextureReadWrite.Linear);
      // The active render texture is saved and put back, because ReadPixels reads from whichever
      // target is active.
      var old = UnityEngine.RenderTexture.active;
      UnityEngine.Graphics.Blit(t, rt);
      UnityEngine.RenderTexture.active = rt;
      var tex = new UnityEngine.Texture2D(w, h, UnityEngine.TextureFormat.RGBA32, false, true);
      tex.ReadPixels(new UnityEngine.Rect(0, 0, w, h), 0, 0);
      tex.Apply(false);
      UnityEngine.RenderTexture.active = old;
      UnityEngine.RenderTexture.ReleaseTemporary(rt);
      if (ShellDumpDir != null)
        try { System.IO.File.WriteAllBytes(System.IO.Path.Combine(ShellDumpDir, "shelltex_" + t.name + ".png"),
          UnityEngine.ImageConversion.EncodeToPNG(tex)); }
        catch (System.Exception e) { Jotunn.Logger.LogWarning("shell dump failed: " + e.Message); }
      var px = tex.GetPixels32();
      UnityEngine.Object.Destroy(tex);
      var a = new byte[px.Length];
      int opaque = 0;
      // Alpha above 76 out of 255 counts as opaque, but only for the logged percentage; the stored
      // bytes stay unchanged.
      for (int i = 0; i < px.Length; i++) { a[i] = px[i].a; if (px[i].a > 76) opaque++; }
      var res = new System.Collections.Generic.KeyValuePair<UnityEngine.Vector2Int, byte[]>(new UnityEngine.Vector2Int(w, h), a);
      s_alpha[t.GetInstanceID()] = res;
      Jotunn.Logger.LogInfo("RaceModel shell: read alpha of " + t.name + " " + w + "x" + h
        + ", " + (100f * opaque / UnityEngine.Mathf.Max(1, px.Length)).ToString("0.0") + " % opaque");
      return res;
    }

    /// <summary>
    /// Looks up the nearest pixel's alpha in 0..1, or 0 when no alpha data exists.
    /// </summary>
    internal static float Alpha(System.Collections.Generic.KeyValuePair<UnityEngine.Vector2Int, byte[]> t, UnityEngine.Vector2 uv) {
      if (t.Value == null) return 0f;
      // UVs wrap by dropping the integer part, e.g. u 1.25 reads 0.25 and u -0.25 reads 0.75.
      float u = uv.x - UnityEngine.Mathf.Floor(uv.x), v = uv.y - UnityEngine.Mathf.Floor(uv.y);
      if (ShellFlipV) v = 1f - v;
      int px = UnityEngine.Mathf.Clamp(UnityEngine.Mathf.FloorToInt(u * t.Key.x), 0, t.Key.x - 1);
      int py = UnityEngine.Mathf.Clamp(UnityEngine.Mathf.FloorToInt(v * t.Key.y), 0, t.Key.y - 1);
      return t.Value[py * t.Key.x + px] / 255f;
    }

    /// <summary>
    /// Samples the triangle at each AuditBary barycentric weight and returns the covered fraction,
    /// e.g. 4 covered of 10 samples gives 0.4.
    /// </summary>
    public static float VanillaPaintShare(UnityEngine.Vector2 a, UnityEngine.Vector2 b, UnityEngine.Vector2 c,
      System.Func<UnityEngine.Vector2, bool> covered) {
      int n = 0;
      foreach (var w in AuditBary) if (covered(a * w.x + b * w.y + c * w.z)) n++;
      return (float)n / AuditBary.Length;
    }

    static string FootSide(string n) {
      return n.StartsWith("Left") ? "Left" : (n.StartsWith("Right") ? "Right" : null);
    }
    static bool IsFootBone(string n) {
      return n.EndsWith("Foot") || n.Contains("Toe");
    }
    /// <summary>
    /// Length of the up vector mapped through the first non-null bone and its bindpose, giving
    /// world units per mesh unit; it is at least 1e-6 and falls back to 1.
    /// </summary>
    static float MeshUnit(UnityEngine.Transform[] bones, UnityEngine.Matrix4x4[] bp) {
      for (int j = 0; j < bones.Length && j < bp.Length; j++)
        if (bones[j] != null)
          return UnityEngine.Mathf.Max(1e-6f, (bones[j].localToWorldMatrix * bp[j]).MultiplyVector(UnityEngine.Vector3.up).magnitude);
      return 1f;
    }
    /// <summary>
    /// Appends one tab-separated row per side that has foot vertices, comparing foot size, toe
    /// bones and per-triangle coverage of the race mesh (rv) against the vanilla mesh (vv).
    /// </summary>
    internal static void AuditFeet(string mesh, string tex, float unit,
      UnityEngine.Vector3[] rv, int[] rtri, UnityEngine.BoneWeight[] rbw, UnityEngine.Transform[] rbones,
      UnityEngine.Vector3[] vv, UnityEngine.BoneWeight[] vbw, UnityEngine.Transform[] vbones, UnityEngine.Matrix4x4[] vbp,
      byte[] tState, float[] tVp) {
      var inv = System.Globalization.CultureInfo.InvariantCulture;
      var sb = new System.Text.StringBuilder();
      string now = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
      // K and Kv scale lengths by 100 times the unit of each mesh, and A scales areas by the
      // square of that factor.
      float K = unit * 100f, Kv = MeshUnit(vbones, vbp) * 100f, A = unit * unit * 10000f;
      foreach (var side in new[] { "Left", "Right" }) {
        // A vertex belongs to this side's foot only through its first bone influence: the bone
        // name must start with the side and end in "Foot" or contain "Toe".
        System.Func<UnityEngine.BoneWeight, UnityEngine.Transform[], bool> ownF =
          (w, bs) => {
            int b0 = w.boneIndex0;
            string n0 = (b0 >= 0 && b0 < bs.Length && bs[b0] != null) ? bs[b0].name : "";
            return FootSide(n0) == side && IsFootBone(n0);
          };
        System.Func<UnityEngine.BoneWeight, UnityEngine.Transform[], bool> ownT =
          (w, bs) => {
            int b0 = w.boneIndex0;
            string n0 = (b0 >= 0 && b0 < bs.Length && bs[b0] != null) ? bs[b0].name : "";
            return FootSide(n0) == side && n0.Contains("Toe");
          };
        var lo = new UnityEngine.Vector3(1e9f, 1e9f, 1e9f);
        var hi = -lo; var ulo = lo; var uhi = -lo;
        int ownF_ = 0, ownT_ = 0, uown = 0;
        var toeBones = new System.Collections.Generic.HashSet<int>();
        var utoeBones = new System.Collections.Generic.HashSet<int>();
        for (int i = 0; i < rv.Length; i++)
          if (ownF(rbw[i], rbones)) { lo = UnityEngine.Vector3.Min(lo, rv[i]); hi = UnityEngine.Vector3.Max(hi, rv[i]);
            ownF_++; if (ownT(rbw[i], rbones)) { ownT_++; toeBones.Add(rbw[i].boneIndex0); } }
        for (int i = 0; i < vv.Length; i++)
          if (ownF(vbw[i], vbones)) { ulo = UnityEngine.Vector3.Min(ulo, vv[i]); uhi = UnityEngine.Vector3.Max(uhi, vv[i]);
            uown++; if (ownT(vbw[i], vbones)) utoeBones.Add(vbw[i].boneIndex0); }
        // A side without foot vertices on the race mesh adds no row.
        if (ownF_ == 0) continue;
        var d = (hi - lo) * K;
        var ud = uown > 0 ? (uhi - ulo) * Kv : UnityEngine.Vector3.zero;
        float toe = (float)ownT_ / ownF_;
        // E.g. 30 toe vertices out of 200 foot vertices on 4 toe bones gives a share of 0.15,
        // which counts as "toed".
        string shape = toeBones.Count == 0 ? "toeless (hoof, paw or blob)"
          : (toeBones.Count >= 3 && toe > 0.08f ? "toed" : "few toes");
        int tris = 0; float area = 0f, vp = 0f;
        float bWt = 0f, fVp = 0f, bFree = 0f, tBind = 0f, tBindVp = 0f,
          tShell = 0f, tFree = 0f;
        // The three ratios stay at 1 when the foot has no toe vertices or a sampled band is empty.
        float susL = 1f, susW = 1f, susT = 1f;
        if (ownT_ > 0) {
          float cy = 0f; int cn = 0;
          for (int i = 0; i < rv.Length; i++)
            if (ownT(rbw[i], rbones)) { cy += rv[i].y; cn++; }
          // Toes above the box middle mean t is measured from the bottom; otherwise it is measured
          // from the top, so t near 1 is always the toe end.
          bool fromTop = cy / cn > (lo.y + hi.y) * 0.5f;
          float height = hi.y - lo.y;
          var tLo = new UnityEngine.Vector3(1e9f, 1e9f, 1e9f); var tHi = -tLo;
          var wLo = tLo; var wHi = -tLo;
          for (int i = 0; i < rv.Length; i++)
            if (ownF(rbw[i], rbones)) {
              float t = fromTop ? (rv[i].y - lo.y) / UnityEngine.Mathf.Max(1e-9f, height)
                                : (hi.y - rv[i].y) / UnityEngine.Mathf.Max(1e-9f, height);
              // The toe-end band (t at least 0.8) gives length and thickness ratios, and the
              // middle band (0.4 to 0.6) gives the width ratio.
              if (t >= 0.8f) { tLo = UnityEngine.Vector3.Min(tLo, rv[i]); tHi = UnityEngine.Vector3.Max(tHi, rv[i]); }
              else if (t >= 0.4f && t <= 0.6f) { wLo = UnityEngine.Vector3.Min(wLo, rv[i]); wHi = UnityEngine.Vector3.Max(wHi, rv[i]); }
            }
          // A band that got no vertex keeps its inverted ±1e9 box, which this comparison detects.
          if (tHi.x >= tLo.x) {
            susL = (tHi.x - tLo.x) / UnityEngine.Mathf.Max(1e-9f, hi.x - lo.x);
            susT = (tHi.z - tLo.z) / UnityEngine.Mathf.Max(1e-9f, hi.z - lo.z);
          }
          if (wHi.x >= wLo.x)
            susW = (wHi.z - wLo.z) / UnityEngine.Mathf.Max(1e-9f, hi.z - lo.z);
        }
        // tState and tVp hold one entry per triangle; only triangles whose three corners are all
        // foot vertices are counted, each weighted by its scaled area.
        for (int s = 0; s < tState.Length; s++) {
          bool feet = true;
          for (int k = 0; k < 3 && feet; k++) feet = ownF(rbw[rtri[s * 3 + k]], rbones);
          if (!feet) continue;
          var g = 0.5f * UnityEngine.Vector3.Cross(rv[rtri[s * 3 + 1]] - rv[rtri[s * 3]], rv[rtri[s * 3 + 2]] - rv[rtri[s * 3]]).magnitude * A;
          tris++; area += g; float r = UnityEngine.Mathf.Max(0f, tVp[s]); vp += g * r;
          // tState 2 or higher counts as bound; r is the triangle's tVp value with negatives
          // clamped to 0.
          bool bound = tState[s] >= 2;
          if (bound) bWt += g; if (!bound) fVp += g * r; else bFree += g * (1f - r);
          // Bound triangles mostly outside (r below 0.5) and unbound triangles mostly inside (r at
          // least 0.5) are totalled apart.
          if (bound) { if (r < 0.5f) { tBind += g * (1f - r); tBindVp += g * r; } }
          else if (r >= 0.5f) { tShell += g * r; tFree += g * (1f - r); }
        }
        // The foot size is written as height (y) first, then x and z, for the race mesh and then
        // the vanilla mesh.
        sb.Append(now).Append('\t').Append(mesh).Append('\t').Append(tex).Append('\t').Append(side).Append('\t')
          .Append(d.y.ToString("0.0", inv)).Append('\t').Append(d.x.ToString("0.0", inv)).Append('\t').Append(d.z.ToString("0.0", inv))
          .Append('\t').Append(ud.y.ToString("0.0", inv)).Append('\t').Append(ud.x.ToString("0.0", inv)).Append('\t').Append(ud.z.ToString("0.0", inv))
          .Append('\t').Append(toeBones.Count).Append('\t').Append(utoeBones.Count).Append('\t').Append(toe.ToString("0.000", inv))
          .Append('\t').Append(shape).Append('\t').Append(tris).Append('\t').Append(area.ToString("0.0", inv))
          .Append('\t').Append(bWt.ToString("0.0", inv)).Append('\t').Append(vp.ToString("0.0", inv))
          .Append('\t').Append(fVp.ToString("0.0", inv)).Append('\t').Append(bFree.ToString("0.0", inv))
          .Append('\t').Append(tBind.ToString("0.0", inv)).Append('\t').Append(tBindVp.ToString("0.0", inv))
          .Append('\t').Append(tShell.ToString("0.0", inv)).Append('\t').Append(tFree.ToString("0.0", inv))
          .Append('\t').Append(susL.ToString("0.00", inv)).Append('\t').Append(susT.ToString("0.00", inv)).Append('\t').Append(susW.ToString("0.00", inv))
          .Append('\n');
      }
      // Nothing is written when neither side had foot vertices.
      if (sb.Length == 0) return;
      string root = BepInEx.Paths.BepInExRootPath;
      System.IO.File.AppendAllText(System.IO.Path.Combine(root, "fef-shell-audit-feet.tsv"), sb.ToString());
      // The column header file is rewritten on each call, while the rows file only grows.
      System.IO.File.WriteAllText(System.IO.Path.Combine(root, "fef-shell-audit-feet-columns.txt"),
        string.Join("\t", ShellAuditFeetColumns) + "\n");
    }

    /// <summary>
    /// Returns four tab-separated fields: "yes" when at least half of knownArea is covered, the
    /// share, and both areas, e.g. 30 of 40 gives "yes\t0.750\t30.0\t40.0"; a knownArea of zero or
    /// less gives "na" and an empty share.
    /// </summary>
    public static string ShellAuditTail(float vpArea, float knownArea) {
      var inv = System.Globalization.CultureInfo.InvariantCulture;
      if (knownArea <= 0f) return "na\t\t0.0\t0.0";
      float share = vpArea / knownArea;
      return (share >= 0.5f ? "yes" : "no") + "\t" + share.ToString("0.000", inv) + "\t"
        + vpArea.ToString("0.0", inv) + "\t" + knownArea.ToString("0.0", inv);
    }
  }
}
