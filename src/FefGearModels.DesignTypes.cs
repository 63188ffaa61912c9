/*
 * Builds shape data for fitted gear meshes. It measures boot shaft slices from the shin, samples a
 * fit along each foot, and collects finished designs. The nested helper classes hold shared
 * settings such as k, a mesh, radii and materials. Their methods either return fixed or lerped
 * widths multiplied by k, or pass those settings on to the stud, plate and band builders.
 * BootFootFit.Measure probes the body with FootSlab to find sole height, length and heel, then
 * fills 18 evenly spaced slices that At and BotAt interpolate afterwards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using UnityEngine;
using Logger = Jotunn.Logger;
using FairyRace;

namespace FairyRace
{
  public static partial class FefGearModels
  {
    #region Boots

private sealed partial class bpw
        {
            /// <summary>
            /// Returns one shaft slice at height y in shin space as (centre x, centre z, radius x,
            /// radius z), or null when the base Section call fails. The height is first raised to
            /// at least 0.07 k. Centre x is negated for the left side.
            /// </summary>
            internal Vector4? shc(float y)
            {
                float a = Mathf.Max(y, 0.07f * k);
                Matrix4x4 c = shin.inverse;
                Vector3 d = c.MultiplyPoint3x4(b.P(other + "Foot"));
                Vector3 e = c.MultiplyPoint3x4(b.P(other + "Leg"));
                // f is the point on the line from the other foot to the other leg at height a. For
                // example, with d.y 0, e.y 0.4 and a 0.1, t is 0.25. When both points sit within
                // 0.0001 of the same height, the division would blow up, so the foot point is used
                // instead.
                Vector3 f = Mathf.Abs(e.y - d.y) > 0.0001f ? Vector3.Lerp(d, e, (a - d.y) / (e.y - d.y)) : d;
                Vector3 g = default;
                float h, i;
                // The base section uses a reach of 0.15 k and the other-leg point f. If it fails,
                // the whole slice is dropped.
                if (!b.Section(shin, a, FollowCap * k, 0.15f * k, out g, out h, out i, new Vector3(0f, a, 0f), f))
                {
                    return null;
                }
                if (!Diag("nogrow19"))
                {
                    // The weight m is 0 at or below 0.1 k and rises smoothly to 1 at 0.2 k. With k
                    // 1 and a 0.15, the clamp gives 0.5 and SmoothStep also returns 0.5.
                    float m = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((a - 0.1f * k) / (0.1f * k)));
                    // A second section with the wider 0.26 k reach is blended in by m. If that
                    // call fails, the narrow result stays as it was.
                    if (m > 0f && b.Section(shin, a, FollowCap * k, 0.26f * k, out var n, out var o, out var p, new Vector3(0f, a, 0f), f))
                    {
                        // The trace is logged only once the blend is above 0.9, so old and new
                        // centre and radii can be compared.
                        if (RaceModel.BootTrace && m > 0.9f)
                        {
                            Logger.LogInfo((object)("bootmeas t19 grow " + (left ? "L" : "R") + " y " + a.ToString("0.000") + " old c(" + g.x.ToString("0.000") + "," + g.z.ToString("0.000") + ") r(" + h.ToString("0.000") + "," + i.ToString("0.000") + ") new c(" + n.x.ToString("0.000") + "," + n.z.ToString("0.000") + ") r(" + o.ToString("0.000") + "," + p.ToString("0.000") + ")"));
                        }
                        g = Vector3.Lerp(g, n, m);
                        h = Mathf.Lerp(h, o, m);
                        i = Mathf.Lerp(i, p, m);
                    }
                }
                // q is a margin added to both radii. It is 0.013 k when a foot fit exists,
                // BootHideFoot is on and the toe is closed; otherwise it is 0.007 k.
                float q = ((ffit != null && RaceModel.BootHideFoot && !st.OpenToe) ? 0.013f : 0.007f) * k;
                if (softBoot && !Diag("oldmargin"))
                {
                    // For soft boots the margin shrinks toward 0.004 k as height rises from 0.04
                    // k. The span is the larger of FollowCap k and shaftHq minus 0.04 k. With k 1,
                    // FollowCap 0.1 and shaftHq 0.3, the span is 0.26, so at a 0.17 q sits
                    // halfway.
                    q = Mathf.Lerp(q, 0.004f * k, Mathf.Clamp01((a - 0.04f * k) / Mathf.Max(FollowCap * k, shaftHq - 0.04f * k)));
                }
                if (ffit != null && !softBoot)
                {
                    // r goes from 0 at 0.09 k to 1 at 0.39 k. Low on the shaft, the radii are
                    // widened to fit the foot slice read at z 0. Radius x becomes at least 1.05
                    // times its half width plus 0.008 k. Radius z becomes at least half of Heel
                    // plus 0.04 k. This widening fades out as r reaches 1.
                    float r = Mathf.Clamp01((a - 0.09f * k) / (0.3f * k));
                    ffit.At(0f, out var _, out var s, out var t);
                    h = Mathf.Lerp(Mathf.Max(h, s * 1.05f + 0.008f * k), h, r);
                    i = Mathf.Lerp(Mathf.Max(i, (ffit.Heel + 0.04f * k) * 0.5f), i, r);
                }
                return new Vector4(left ? (0f - g.x) : g.x, g.z, h + q, i + q);
            }
        }

/// <summary>
/// Wraps a slice function, keeping its centre but replacing both radii with the fixed clothRx and
/// clothRz. A null slice stays null.
/// </summary>
private sealed class bpx
        {
            public Func<float, Vector4?> fitSlice;
            public float clothRx;
            public float clothRz;
            internal Vector4? shd(float y)
            {
                Vector4? vector = fitSlice(y);
                if (!vector.HasValue)
                {
                    return null;
                }
                return new Vector4(vector.Value.x, vector.Value.y, clothRx, clothRz);
            }
        }
        #endregion

/// <summary>
/// Holds the mesh, radii, height h, materials and waist array that its methods share. Each method
/// adds one decoration to m through Studs, StrapStuds, StrapPlates or the band builder.
/// </summary>
private sealed class bqc
        {
            public float k;
            public GearMesh m;
            public float rx;
            public float rz;
            public float h;
            public GearMat metal;
            public string id;
            public float[] waist;
            public GearMat accent;
            /// <summary>
            /// shk and shl both ignore u and return 0.0022 k.
            /// </summary>
            internal float shk(float u)
            {
                return 0.0022f * k;
            }
            internal float shl(float u)
            {
                return 0.0022f * k;
            }
            internal void shm()
            {
                // shm and shn place matching rows of 28 studs at plus and minus 0.72 h.
                Studs(m, rx, rz, h * 0.72f, 0.004f * k, 28, metal);
            }
            internal void shn()
            {
                Studs(m, rx, rz, (0f - h) * 0.72f, 0.004f * k, 28, metal);
            }
            internal void sho()
            {
                FefPotionModels.GiantBeltBandF710(m, id, waist, rx, rz, h, k);
            }
            internal void shq()
            {
                StrapStuds(m, waist, rx, rz, h * 0.2f, 0.006f * k, 10, metal);
            }
            internal void shr()
            {
                // shr, shs and shu differ only in plate count: 8, 6 and 10.
                StrapPlates(m, waist, rx, rz, h, 8, metal, k);
            }
            internal void shs()
            {
                StrapPlates(m, waist, rx, rz, h, 6, metal, k);
            }
            internal void sht()
            {
                StrapStuds(m, waist, rx, rz, 0f, 0.005f * k, 14, metal);
            }
            internal void shu()
            {
                StrapPlates(m, waist, rx, rz, h, 10, metal, k);
            }
            internal void shv()
            {
                // shv and shw add mirrored rows of 20 studs at plus and minus 0.55 h, using the
                // accent material instead of metal.
                StrapStuds(m, waist, rx, rz, h * 0.55f, 0.0035f * k, 20, accent);
            }
            internal void shw()
            {
                StrapStuds(m, waist, rx, rz, (0f - h) * 0.55f, 0.0035f * k, 20, accent);
            }
        }

private sealed class bqd
        {
            public float r;
            public float k;
            public Func<float, float> shx;
            public Func<float, float> shy;
            public Func<float, float> shz;
            /// <summary>
            /// sia, sib and sie ignore u and return 0.75, 0.3 and 0.28 of r.
            /// </summary>
            internal float sia(float u)
            {
                return r * 0.75f;
            }
            internal float sib(float u)
            {
                return r * 0.3f;
            }
            internal Vector2[] sic(Vector2[] pr)
            {
                // Returns a new array with each point multiplied by k; the input array is not
                // changed.
                Vector2[] array = new Vector2[pr.Length];
                for (int i = 0; i < pr.Length; i++)
                {
                    array[i] = pr[i] * k;
                }
                return array;
            }
            internal float sie(float u)
            {
                return r * 0.28f;
            }
            internal float sif(float u)
            {
                return 0.00085f * k;
            }
            internal float sih(float u)
            {
                // sih tapers linearly from 0.0012 k at u 0 to 0.0004 k at u 1, giving 0.0008 k at
                // u 0.5. sii does the same from 0.0016 k to 0.0006 k.
                return Mathf.Lerp(0.0012f, 0.0004f, u) * k;
            }
            internal float sii(float u)
            {
                return Mathf.Lerp(0.0016f, 0.0006f, u) * k;
            }
        }

/// <summary>
/// Every method here ignores u and returns a constant between 0.0005 k and 0.0011 k.
/// </summary>
private sealed class bqe
        {
            public float k;
            public Func<float, float> sij;
            public Func<float, float> sik;
            public Func<float, float> sil;
            internal float sim(float u)
            {
                return 0.0009f * k;
            }
            internal float sin(float u)
            {
                return 0.0005f * k;
            }
            internal float sio(float u)
            {
                return 0.0005f * k;
            }
            internal float sip(float u)
            {
                return 0.0009f * k;
            }
            internal float siq(float u)
            {
                return 0.0007f * k;
            }
            internal float sir(float u)
            {
                return 0.0006f * k;
            }
            internal float sis(float u)
            {
                return 0.0006f * k;
            }
            internal float sit(float u)
            {
                return 0.0005f * k;
            }
            internal float siu(float u)
            {
                return 0.0011f * k;
            }
        }

private sealed class bqg
        {
            public bool crow;
            public Vector3 hc;
            public CircletRow circ;
            public bool fit;
            public GearBody b;
            public Matrix4x4 head;
            public float k;
            public float seatScale;
            public float ey;
            public float ex;
            public float ez;
            public Func<float, float> siw;
            public Func<float, float> six;
            public Func<float, float> siy;
            public Func<float, float> siz;
            public Func<float, float> sja;
            /// <summary>
            /// Gives the centre and radii at height y, checking three sources in order. First the
            /// stored CircletRow when crow is set, then a measured head section when fit is set and
            /// Section succeeds, otherwise an ellipsoid around hc with semi-axes ex, ey and ez.
            /// </summary>
            internal void sjb(float y, float pad, out Vector3 c, out float rx, out float rz)
            {
                if (crow)
                {
                    c = new Vector3(hc.x, y, hc.z);
                    // The row radii are divided by 1000 before use, and pad is not added in this
                    // branch.
                    rx = circ.Rx / 1000f;
                    rz = circ.Rz / 1000f;
                }
                else if (fit && b.Section(head, y, WrapBand * k, 0.25f * k, out c, out rx, out rz, new Vector3(hc.x, y, hc.z)))
                {
                    rx = rx * seatScale + pad;
                    rz = rz * seatScale + pad;
                    // The centre height is overwritten with y so every branch returns a centre at
                    // the requested height.
                    c.y = y;
                }
                else
                {
                    // The ellipse factor is the square root of 1 minus ((y minus hc.y) over ey)
                    // squared. For y 0.6 ey above the centre, that is sqrt(0.64), or 0.8. The
                    // floor of 0.05 keeps the factor at least about 0.224, so the radii never
                    // reach zero at or beyond the poles.
                    float num = Mathf.Sqrt(Mathf.Max(0.05f, 1f - Mathf.Pow((y - hc.y) / ey, 2f)));
                    c = new Vector3(hc.x, y, hc.z);
                    rx = ex * num + pad;
                    rz = ez * num + pad;
                }
            }
            internal float sjc(float u)
            {
                return 0.0045f * k;
            }
            internal float sjd(float u)
            {
                return 0.0025f * k;
            }
            internal float sje(float u)
            {
                return 0.001f * k;
            }
            internal float sjf(float u)
            {
                return 0.001f * k;
            }
            internal float sjg(float u)
            {
                return 0.004f * k;
            }
            internal float sjh(float u)
            {
                return 0.0035f * k;
            }
            internal float sji(float u)
            {
                return 0.0018f * k;
            }
            internal float sjj(float u)
            {
                return 0.004f * k;
            }
        }

/// <summary>
/// All fields are reference types, so copies of this struct share the same dictionaries, sets,
/// stack and arrays.
/// </summary>
[StructLayout(LayoutKind.Auto)]
        private struct bqh
        {
            public Dictionary<int, Vector3> memo;

            public HashSet<int> cells;

            public Dictionary<int, HashSet<int>> sl;

            public HashSet<int> seenC;

            public Stack<int> stk;

            public int[] lo;

            public int[] hi;
        }

  }

public struct CircletRow
  {
    public Vector3 Mm;

    public float Rx;

    public float Rz;

    public float Pitch;
    /// <summary>
    /// The radii and pitch are formatted with the invariant culture; Mm uses Vector3's own F0
    /// formatting.
    /// </summary>
    public override string ToString() => "centre mm " + Mm.ToString("F0") + " rx " + Rx.ToString("0", CultureInfo.InvariantCulture) + " rz " + Rz.ToString("0", CultureInfo.InvariantCulture) + " pitch " + Pitch.ToString("0.0", CultureInfo.InvariantCulture);
  }

  /// <summary>
  /// Orbit is in degrees per second and stays 0 for pieces added through Add.
  /// </summary>
  public class GearPiece
  {
    public string Bone;
    public string Tune;
    public Matrix4x4 Frame;
    public GearMesh Mesh;
    public float Orbit;
    public Vector3 OrbitCentre;
    public Vector3 OrbitAxis;
    public int WingSide;
  }

  public class GearDesign
  {
    public string Id;
    public readonly List<GearPiece> Pieces = new List<GearPiece>();
    public CapeSpec Cape;
    /// <summary>
    /// ShaftHide starts as two zero vectors.
    /// </summary>
    public Vector2[] ShaftHide = new Vector2[2];
    public bool HidesFoot;
    /// <summary>
    /// Null or empty meshes are skipped without notice, so Pieces never holds them.
    /// </summary>
    public void Add(string bone, string tune, Matrix4x4 frame, GearMesh mesh)
    {
      if (mesh != null && !mesh.Empty)
      {
        Pieces.Add(new GearPiece
        {
          Bone = bone,
          Tune = tune,
          Frame = frame,
          Mesh = mesh
        });
      }
    }
    /// <summary>
    /// Uses the same filter as Add and also records the orbit centre, axis and speed.
    /// </summary>
    public void AddOrbit(string bone, string tune, Matrix4x4 frame, GearMesh mesh, Vector3 centre, Vector3 axis, float degPerSec)
    {
      if (mesh != null && !mesh.Empty)
      {
        Pieces.Add(new GearPiece
        {
          Bone = bone,
          Tune = tune,
          Frame = frame,
          Mesh = mesh,
          Orbit = degPerSec,
          OrbitCentre = centre,
          OrbitAxis = axis
        });
      }
    }
  }

  public class BootStyle
  {
    public float Shaft = 0.5f;

    public GearMat Main;

    public GearMat Sole;

    public GearMat Trim;

    public float Pointy;

    public float Curl;

    public float Heel;

    public bool FurCuff;

    public bool FoldCuff;

    public bool Wings;

    public bool Spring;

    public bool Laces;

    public bool Bolt;

    public bool Spikes;

    public bool RuneRing;

    public bool SpiderLegs;

    public bool Straps;

    public bool Buckle;

    public bool OpenToe;

    public float Flare;

    public GearMat? Accent;

    public GearMat? Lace;

    public const float MatteGloss = 0.03f;
    /// <summary>
    /// Returns a shallow copy in which each material that is non-metallic (Metal 0.3 or less), not
    /// glowing and opaque has Smooth capped at 0.03. GearMat is nullable, so it is a value type and
    /// the original style's materials stay untouched.
    /// </summary>
    public BootStyle Matte()
      {
        GearMat P(GearMat g) { if (g.Metal <= 0.3f && g.Glow <= 0.01f && g.C.a > 0.99f) g.Smooth = Mathf.Min(g.Smooth, MatteGloss); return g; }
        var r = (BootStyle)MemberwiseClone();
        r.Main = P(Main); r.Sole = P(Sole); r.Trim = P(Trim);
        if (Accent.HasValue) r.Accent = P(Accent.Value);
        if (Lace.HasValue) r.Lace = P(Lace.Value);
        return r;
      }
  }

  public static class GearVecExt
  {
    /// <summary>
    /// Returns a new list; the input points are not changed.
    /// </summary>
    public static List<Vector2> Scale(this IList<Vector2> pts, float k)
    {
      List<Vector2> list = new List<Vector2>(pts.Count);
      foreach (Vector2 pt in pts)
      {
        list.Add(pt * k);
      }
      return list;
    }
  }

  /// <summary>
  /// Z, Cx, Hw, Top and Bot are parallel arrays, one entry per slice. Z rises with the index, and
  /// At and BotAt rely on that order.
  /// </summary>
  public class BootFootFit
  {
    public float Sole;
    public float Len;
    public float Heel;
    public float[] Z;
    public float[] Cx;
    public float[] Hw;
    public float[] Top;
    public float[] Bot;
    public bool Left;
    public const float Margin = 0.008f;

    /// <summary>
    /// Bot is interpolated piecewise linearly over Z and held at the end values outside the range.
    /// The 1e-5 floor guards against zero-length gaps. For example, Z [0, 0.1] with Bot [-0.2,
    /// -0.1] gives -0.15 at z 0.05.
    /// </summary>
    public float BotAt(float z)
      {
        if (z <= Z[0]) return Bot[0];
        for (var i = 1; i < Z.Length; i++)
          if (z <= Z[i]) return Mathf.Lerp(Bot[i - 1], Bot[i], (z - Z[i - 1]) / Mathf.Max(1e-5f, Z[i] - Z[i - 1]));
        return Bot[Z.Length - 1];
      }
    /// <summary>
    /// Uses the same interpolation and clamping as BotAt, applied to Cx, Hw and Top together.
    /// </summary>
    public void At(float z, out float cx, out float hw, out float top)
        {
          if (z <= Z[0]) { cx = Cx[0]; hw = Hw[0]; top = Top[0]; return; }
          for (var i = 1; i < Z.Length; i++)
            if (z <= Z[i])
            {
              var t = (z - Z[i - 1]) / Mathf.Max(1e-5f, Z[i] - Z[i - 1]);
              cx = Mathf.Lerp(Cx[i - 1], Cx[i], t); hw = Mathf.Lerp(Hw[i - 1], Hw[i], t); top = Mathf.Lerp(Top[i - 1], Top[i], t);
              return;
            }
          var last = Z.Length - 1; cx = Cx[last]; hw = Hw[last]; top = Top[last];
        }
    public static BootFootFit Measure(GearBody b, Matrix4x4 foot, float k, float toeZ, float pointy, bool left)
      {
        if (b == null || !b.HasSurf) return null;
        var probe = Margin * k;
        var reach = 0.2f * k;
        var flare = 0.05f * k;
        var back = -0.5f * k;
        var inv = foot.inverse;
        var s = b.Side(left);
        var o = b.Side(!left);
        var mine = inv.MultiplyPoint3x4(b.P(s + "ToeBase"));
        var anchors = new[] { Vector3.zero, mine, inv.MultiplyPoint3x4(b.P(o + "Foot")), inv.MultiplyPoint3x4(b.P(o + "ToeBase")) };
        // home lies 0.032 k below this side's toe base and bounds every later sole value.
        var home = mine.y - 32f / 1000f * k;
        if (!b.FootSlab(foot, toeZ * 0.575f, toeZ * 0.425f, reach, back, 30f / 1000f * k, out _, out _, out var soleAt, out _, anchors)) return null;
        // The sole is soleAt minus 0.002 k, clamped to between home minus 0.02 k and home plus
        // 0.05 k. It is then rejected unless it lies between -0.3 k and -0.05 k.
        var sole = Mathf.Clamp(soleAt - 2f / 1000f * k, home - 20f / 1000f * k, home + 50f / 1000f * k);
        if (sole > -0.05f * k || sole < -0.3f * k) return null;
        // Scans forward from toeZ up to 0.3 k past it, in steps of probe (0.008 k). Each hit sets
        // len to z plus 0.004 k, so the farthest hit wins.
        var len = toeZ; for (float z = toeZ; z <= toeZ + 0.3f * k; z += probe) if (b.FootSlab(foot, z, probe, reach, sole - 0.01f * k, sole + 140f / 1000f * k, out _, out _, out _, out _, anchors)) len = z + 4f / 1000f * k;
        // Scans backward from 0 to -0.22 k in the same way, so the farthest hit behind sets heel.
        var heel = 30f / 1000f * k; for (var z = 0f; z >= -0.22f * k; z -= probe) if (b.FootSlab(foot, z, probe, reach, sole - 0.01f * k, sole + 0.06f * k, out _, out _, out _, out _, anchors)) heel = -z + 4f / 1000f * k;
        // Len is padded by 0.015 k plus 0.02 k times pointy; with k 1, len 0.2 and pointy 1, Len
        // is 0.235. Heel is clamped to between 0.04 k and 0.2 k.
        var f = new BootFootFit { Left = left, Sole = sole }; f.Len = len + 15f / 1000f * k + 20f / 1000f * k * pointy; f.Heel = Mathf.Clamp(heel + probe, 40f / 1000f * k, 0.2f * k);
        var n = 18; f.Z = new float[n]; f.Cx = new float[n]; f.Hw = new float[n]; f.Top = new float[n]; f.Bot = new float[n];
        // The 18 slices run from 0.025 k in front of the heel end to 0.025 k behind the tip.
        var ok = new bool[n]; var good = 0; var z0 = -f.Heel + 25f / 1000f * k; var z1 = f.Len - 25f / 1000f * k;
        for (var i = 0; i < n; i++)
        {
          var z = Mathf.Lerp(z0, z1, i / (float)(n - 1)); f.Z[i] = z;
          var w = new float[5];
          // A slice counts only if FootSlab succeeds and the inner width is over 0.02 k. Its top
          // is capped by w[3].
          if (b.FootSlab(foot, z, 0.012f * k, reach, sole - 0.04f * k, flare, out var ilo, out var ihi, out var lo, out var hi, anchors, w) && ihi - ilo > 0.02f * k)
          {
            hi = Mathf.Min(w[3], hi + 10f / 1000f * k);
            f.Cx[i] = left ? -0.5f * (ilo + ihi) : 0.5f * (ilo + ihi); f.Hw[i] = 0.5f * (ihi - ilo); f.Top[i] = hi; f.Bot[i] = lo; ok[i] = true; good++;
            // From z 0.03 k forward, a taller probe may raise Top, but by no more than 0.05 k.
            if (z >= 0.03f * k && b.FootSlab(foot, z, 0.02f * k, 0.2f * k, sole - 0.04f * k, 0.14f * k, out _, out _, out _, out var jhi, anchors)) f.Top[i] = Mathf.Clamp(jhi, hi, hi + 50f / 1000f * k);
          }
        }
        if (good < 3) return null;
        for (var i = 0; i < n; i++) if (!ok[i])
        {
          // A missing slice is lerped between its nearest good neighbours. With good slices at 2
          // and 5, slice 3 gets t of 1/3 because the spacing is even. If only one side has a good
          // slice, its values are copied.
          var a = i - 1; while (a >= 0 && !ok[a]) a--; var bIdx = i + 1; while (bIdx < n && !ok[bIdx]) bIdx++;
          if (a < 0) a = bIdx; if (bIdx >= n) bIdx = a; var t = a == bIdx ? 0f : (f.Z[i] - f.Z[a]) / (f.Z[bIdx] - f.Z[a]);
          f.Cx[i] = Mathf.Lerp(f.Cx[a], f.Cx[bIdx], t); f.Hw[i] = Mathf.Lerp(f.Hw[a], f.Hw[bIdx], t); f.Top[i] = Mathf.Lerp(f.Top[a], f.Top[bIdx], t); f.Bot[i] = Mathf.Lerp(f.Bot[a], f.Bot[bIdx], t);
        }
        // below starts at 0, so it only picks up negative Bot values. The sole then drops to 0.002
        // k under the lowest one, within the home bounds.
        var below = 0f; for (var i = 0; i < n; i++) below = Mathf.Min(below, f.Bot[i]);
        f.Sole = Mathf.Clamp(Mathf.Min(f.Sole, below - 2f / 1000f * k), home - 40f / 1000f * k, home + 50f / 1000f * k);
        return f;
      }
  }
}
