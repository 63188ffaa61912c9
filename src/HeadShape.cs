using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace FairyRace;

// Head-shape change as a displacement field: sample points mapped to displacements, one point set per model.
// Each shape lives in headshape_<name>.txt (a dev file wins over the embedded copy); every load problem
// lands in HeadShape.Problems.
//
// File format:
//   model <n>                      the points after this line belong to model n (0 or 1)
//   p x y z dx dy dz               a sample point and its displacement
//   # fullfade                     far vertices take the nearest point's full displacement when pressed
//   # levels <n>                   2..3
//   # headtex <model> <albedo> <normal> <boxminx> <boxminy> <boxmaxx> <boxmaxy>
//   # skinblend <lo> <hi>
//   # headmatch <gain> <sat> <feather> [<fargain>]
//   # jawfold <model> <plane> <squash> <min>
//   # jawsmooth <iters> <lambda> <skin> <min>
//   # skinedge <n>
//   # fade <lo> <hi>
//   # bodyscales <a> <n>
//   # bodycolor <r> <g> <b>
//   # skingain <r> <g> <b>

public class HeadShape
{
	public string Name;
	public string Key;
	public string TexKey;
	public bool FullFade;

	/// <summary>Count of vertices the full-fade fallback took from a point farther than 20mm.</summary>
	public static int FarPressed;

	public float SkinEdge;          // 0..0.4
	public float MatchFeather;      // 0..0.5
	public int JawSmoothIters;      // socket relief iterations
	public float JawSkin;           // socket relief: 0..1
	public string ScalesA;
	public string ScalesN;
	private const float Cell = 0.01f; // 10mm grid cell
	/// <summary>
	/// Model 1 falls back to model 0's count when it has no set.
	/// </summary>
	public int Points(int model) { Set a = m_sets[Mathf.Clamp(model, 0, 1)] ?? m_sets[0]; return a == null ? 0 : a.P.Length; }

	public static HeadShape Get(string name)
	{
		if (string.IsNullOrEmpty(name)) return null;
		// A change of RaceLooks.Version drops every cached shape, failed loads included, so edited
		// files are read again.
		if (s_version != RaceLooks.Version) { s_cache.Clear(); s_version = RaceLooks.Version; }
		if (s_cache.TryGetValue(name, out HeadShape cached)) return cached;
		HeadShape shape = null;
		var file = "headshape_" + name.ToLowerInvariant() + ".txt";
		try
		{
			string text = null, source = null;
			var dev = FefCfg.DevFile(file, null);
			if (System.IO.File.Exists(dev)) { text = System.IO.File.ReadAllText(dev); source = dev; }
			else
			{
				text = FefHeadShapePack.Text(file);
				if (text != null) source = "embedded " + file;
			}
			if (text != null)
			{
				shape = Parse(name, text);
				shape.Source = source;
			}
			else Problems.Add(name + ": no " + file);
		}
		catch (Exception ex) { Problems.Add(name + ": " + ex.Message); Jotunn.Logger.LogWarning("HeadShape " + name + ": " + ex.Message); shape = null; }
		if (shape != null) Jotunn.Logger.LogInfo("HeadShape " + name + ": " + shape.Points(0) + " / " + shape.Points(1) + " points from " + shape.Source);
		// Failed loads are cached as null too, so a missing or broken file is retried only after a
		// version change.
		s_cache[name] = shape;
		// This runs once per load, because later calls return from the cache first. Parse on its
		// own gives a TexKey without the jawskin part.
		if (shape != null) shape.TexKey += ";jawskin" + shape.JawSkin.ToString("F3"); // the tex key carries the relief's kept fraction
		return shape;
	}

	public static HeadShape Parse(string name, string text)
	{
		var shape = new HeadShape { Name = name };
		var lists = new List<Vector3>[2] { new(), new() };
		var disps = new List<Vector3>[2] { new(), new() };
		int model = 0;          // points after the "model" line belong to that model (default: 0)
		string geomKey = "";    // the geometry line only, for the shape's key
		foreach (var raw in text.Split('\n'))
		{
			// Trim also drops a trailing '\r', so files with CRLF line ends parse the same.
			var t = raw.Trim();
			if (t.Length == 0) continue;
			var s = t.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
			float grx(int i) => float.Parse(s[i], CultureInfo.InvariantCulture);
			float gry(int i) => float.Parse(s[i], CultureInfo.InvariantCulture);
			float grz(int i) => float.Parse(s[i], CultureInfo.InvariantCulture);
			float gsa(int i) => float.Parse(s[i], CultureInfo.InvariantCulture);
			if (t.StartsWith("#"))
			{
				if (s.Length >= 2 && s[1] == "fullfade") shape.FullFade = true;
				else if (s.Length >= 3 && s[1] == "levels") shape.Levels = Mathf.Clamp(int.Parse(s[2], CultureInfo.InvariantCulture), 2, 3);
				else if (s.Length >= 9 && s[1] == "headtex")
					shape.Tex[Mathf.Clamp(int.Parse(s[2], CultureInfo.InvariantCulture), 0, 1)] = new HeadTex { Albedo = s[3], Normal = s[4], Box = Rect.MinMaxRect(grx(5), grx(6), grx(7), grx(8)) };
				else if (s.Length >= 4 && s[1] == "skinblend") { shape.SkinBlendLo = float.Parse(s[2], CultureInfo.InvariantCulture); shape.SkinBlendHi = Mathf.Max(shape.SkinBlendLo + Cell, float.Parse(s[3], CultureInfo.InvariantCulture)); }
				else if (s.Length >= 5 && s[1] == "headmatch") // "gain sat feather" [fargain]
				{
					shape.MatchGain = Mathf.Clamp(float.Parse(s[2], CultureInfo.InvariantCulture), 0.15f, 1.5f);
					if (s.Length >= 6) shape.MatchGainF = Mathf.Clamp(float.Parse(s[5], CultureInfo.InvariantCulture), 0.15f, 1.5f);
					shape.MatchSat = Mathf.Clamp(float.Parse(s[3], CultureInfo.InvariantCulture), 0f, 2f);
					shape.MatchFeather = Mathf.Clamp(float.Parse(s[4], CultureInfo.InvariantCulture), 0f, 0.5f);
				}
				else if (s.Length >= 6 && s[1] == "jawfold") { shape.JawFoldModel = Mathf.Clamp(int.Parse(s[2], CultureInfo.InvariantCulture), 0, 2); shape.JawFoldPlane = float.Parse(s[3], CultureInfo.InvariantCulture); shape.JawFoldSquash = Mathf.Clamp01(float.Parse(s[4], CultureInfo.InvariantCulture)); shape.JawFoldMin = Mathf.Clamp(float.Parse(s[5], CultureInfo.InvariantCulture), 0.05f, 1f); }
				else if (s.Length >= 6 && s[1] == "jawsmooth") { shape.JawSmoothIters = Mathf.Clamp(int.Parse(s[2], CultureInfo.InvariantCulture), 0, 40); shape.JawSmoothLambda = Mathf.Clamp(float.Parse(s[3], CultureInfo.InvariantCulture), 0.05f, 0.9f); shape.JawSkin = Mathf.Clamp01(float.Parse(s[4], CultureInfo.InvariantCulture)); shape.JawSmoothMin = Mathf.Clamp(float.Parse(s[5], CultureInfo.InvariantCulture), 0.05f, 1f); }
				else if (s.Length >= 3 && s[1] == "skinedge") shape.SkinEdge = Mathf.Clamp(float.Parse(s[2], CultureInfo.InvariantCulture), 0f, 0.4f);
				else if (s.Length >= 4 && s[1] == "fade") { shape.FadeLo = Mathf.Clamp(float.Parse(s[2], CultureInfo.InvariantCulture), -0.5f, 0.5f); shape.FadeHi = Mathf.Max(shape.FadeLo + Cell, float.Parse(s[3], CultureInfo.InvariantCulture)); }
				else if (s.Length >= 4 && s[1] == "bodyscales") { shape.ScalesA = s[2]; shape.ScalesN = s[3]; }
				else if (s.Length >= 5 && s[1] == "bodycolor") shape.BodyColor = new Color(grx(2), gry(3), grz(4), 1);
				else if (s.Length >= 5 && s[1] == "skingain") shape.SkinGain = new Color(grx(2), gry(3), grz(4), 1);
				else if (t.Contains(" v")) geomKey = t; // the geometry line feeds the shape's key
			}
			else if (s[0] == "model" && s.Length > 1) model = Mathf.Clamp(int.Parse(s[1], CultureInfo.InvariantCulture), 0, 1);
			else if (s[0] == "p" && s.Length >= 7)
			{
				// "p x y z dx dy dz": the sample point and its displacement
				lists[model].Add(new Vector3(gsa(1), gsa(2), gsa(3)));
				disps[model].Add(new Vector3(gsa(4), gsa(5), gsa(6)));
			}
		}
		for (int m = 0; m < 2; m++)
		{
			if (lists[m].Count == 0) continue;
			var set = new Set { P = lists[m].ToArray(), D = disps[m].ToArray() };
			for (int i = 0; i < set.P.Length; i++)
			{
				var k = Key3(set.P[i]);
				if (!set.Grid.TryGetValue(k, out var b)) { set.Grid[k] = b = new List<int>(); }
				b.Add(i);
			}
			shape.m_sets[m] = set;
		}
		// Get catches this, records it in Problems and caches null.
		if (shape.m_sets[0] == null && shape.m_sets[1] == null) throw new Exception("no points");
		// Skin colour and scales live on the shape: both models share these, the HeadTex entries carry them.
		foreach (var ht in shape.Tex) if (ht != null) { ht.Body = shape.BodyColor; ht.Gain = shape.SkinGain; ht.ScalesA = shape.ScalesA; ht.ScalesN = shape.ScalesN; }
		// The hash of the whole text ties the key to the file's content, while the point counts
		// and Levels are also shown readably.
		shape.Key = "shape:" + name + ":" + shape.Points(0) + ":" + shape.Points(1) + ":" + text.GetHashCode() + ":" + geomKey.GetHashCode() + ":L" + shape.Levels;
		shape.TexKey = "shapetex:" + name + ":" + string.Join(";", shape.Tex.Select(tex => tex == null ? "-" : tex.Albedo + "," + tex.Normal + "," + tex.Box.ToString("F5")).ToArray())
			+ ";body" + shape.BodyColor.ToString("F3") + ";gain" + shape.SkinGain.ToString("F3")
			+ ";scales" + shape.ScalesA + "," + shape.ScalesN
			+ ";blend" + shape.SkinBlendLo.ToString("F3") + "," + shape.SkinBlendHi.ToString("F3")
			+ ";edge" + shape.SkinEdge.ToString("F3")
			+ ";match" + shape.MatchGainF.ToString("F3") + shape.MatchGain.ToString("F3") + "," + shape.MatchSat.ToString("F3") + "," + shape.MatchFeather.ToString("F3");
		return shape;
	}

	//----- sampling

	public class HeadTex { public string Albedo, Normal; public Rect Box; public Color Body = new Color(0, 0, 0, 0), Gain = Color.white; public string ScalesA, ScalesN; }
	private class Set { public Vector3[] P, D; public readonly Dictionary<long, List<int>> Grid = new(); }
	private readonly Set[] m_sets = new Set[2];
	private static readonly Dictionary<string, HeadShape> s_cache = new(StringComparer.OrdinalIgnoreCase);
	private static int s_version = -1;
	public static readonly List<string> Problems = new(); // one line per shape that failed to load
	private static long Key3(Vector3 p) => Key3(Mathf.FloorToInt(p.x / Cell), Mathf.FloorToInt(p.y / Cell), Mathf.FloorToInt(p.z / Cell));
	/// <summary>
	/// Each cell index is offset by 4096 before packing. For example, point (0.015, -0.003, 0.02)
	/// lies in cells (1, -1, 2), packed as (4097 &lt;&lt; 32) | (4095 &lt;&lt; 16) | 4098.
	/// </summary>
	private static long Key3(int x, int y, int z) => ((long)(x + 4096) << 32) | ((long)(y + 4096) << 16) | (z + 4096);

	#region calibration

	public string Source = "";
	public int Levels = 2;           // 2..3
	public float MatchGain = 1f, MatchSat = 1f, MatchGainF = -1f;
	public float SkinBlendLo = 0.1f, SkinBlendHi = 0.4f;
	public float FadeLo = 0.02f, FadeHi = 0.1f;
	public int JawFoldModel = -1;
	public float JawFoldPlane = 0.044f, JawFoldSquash = 0.1f, JawFoldMin = 0.5f;
	public float JawSmoothLambda = 0.5f, JawSmoothMin = 0.15f;
	public Color SkinGain = Color.white, BodyColor = new(0, 0, 0, 0);
	public readonly HeadTex[] Tex = new HeadTex[2];            // the shape's own head paint, per model

	#endregion

	// The displacement to add to a body-local vertex u: the inverse-square weighted average of the sample
	// points within 10mm (a point on the vertex wins outright). Otherwise, with FullFade and pressFar, the
	// nearest point's full displacement (searched over the whole set when no cell nearby holds one); else the
	// nearest nearby point's displacement, faded out over one more cell.
	public Vector3 Delta(Vector3 u, int model, bool pressFar = false)
	{
		// A model with no points of its own borrows model 0's set, then model 1's; with neither,
		// every vertex stays put.
		var s = m_sets[Mathf.Clamp(model, 0, 1)] ?? m_sets[0] ?? m_sets[1];
		if (s == null) return Vector3.zero;
		int cx = Mathf.FloorToInt(u.x / Cell), cy = Mathf.FloorToInt(u.y / Cell), cz = Mathf.FloorToInt(u.z / Cell);
		var sum = Vector3.zero; float wsum = 0; float bestD = float.MaxValue; int nearest = -1;
		for (int i = -1; i <= 1; i++) for (int j = -1; j <= 1; j++) for (int k = -1; k <= 1; k++)
			if (s.Grid.TryGetValue(Key3(cx + i, cy + j, cz + k), out var b)) foreach (int idx in b)
			{
				var dd = (s.P[idx] - u).sqrMagnitude;
				if (dd < bestD) { bestD = dd; nearest = idx; }
				// 1e-4 is 10mm squared, so only points within one cell's width get a weight. The
				// 3x3x3 block of cells around u holds every such point, because a cell is 10mm
				// wide.
				if (!(dd > 1e-4f))
				{
					// A point within 0.01mm (squared distance 1e-10) is returned as is, which also
					// keeps the 1/dd weight finite.
					if (dd < 1e-10f) return s.D[idx];
					float w = 1f / dd; sum += s.D[idx] * w; wsum += w;
				}
			}
		if (wsum > 0) return sum / wsum;
		if (FullFade && pressFar)
		{
			// A full scan runs only when the 27 cells held no point at all; otherwise the nearest
			// point found in them is used.
			if (nearest < 0) for (int i = 0; i < s.P.Length; i++) { var dd = (s.P[i] - u).sqrMagnitude; if (dd < bestD) { bestD = dd; nearest = i; } }
			// 4e-4 is 20mm squared, the distance past which the plain fade would already have
			// reached zero.
			if (nearest >= 0) { if (bestD > 4e-4f) FarPressed++; return s.D[nearest]; }
		}
		// The nearest point's displacement fades linearly from full at 10mm to zero at 20mm; at
		// 15mm it is halved.
		return nearest >= 0 ? s.D[nearest] * Mathf.Clamp01(1 - (Mathf.Sqrt(bestD) - Cell) / Cell) : Vector3.zero;
	}
}
