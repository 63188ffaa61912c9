using System.Collections.Generic;
using UnityEngine;

namespace FairyRace {
  public static partial class RaceModel {

    // Nearest-rank percentile; sorts the caller's list in place. An empty list gives NaN.
    internal static float Pct(List<float> l, float p) {
      if (l.Count == 0) return float.NaN;
      l.Sort();
      return l[Mathf.Clamp(Mathf.RoundToInt(p * (l.Count - 1)), 0, l.Count - 1)];
    }
  }
}
