/*
 * Draws a full-screen debug grid of icons while the static Show flag is set, using a name list
 * built once from spell data, Cond values and four fixed feat or condition names. A Harmony
 * postfix on Game.Start creates one persistent host object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace FairyRace {
  /// <summary>
  /// Dev overlay: while Show is set, draws a grid from the embedded atlas by registry name.
  /// </summary>
  public class FefIconSheet : MonoBehaviour {
    public static bool Show;
    static FefIconSheet s_inst;
    List<string> _names;

    void OnGUI() {
      if (!Show) return;
      if (_names == null) {
        FefSpellData.Build();
        _names = FefSpellData.All.Select(s => "icon_spell_" + s.Id.ToString().ToLowerInvariant()).ToList();
        foreach (Cond c in Enum.GetValues(typeof(Cond))) _names.Add("icon_cond_" + c.ToString().ToLowerInvariant());
        _names.Add("icon_cond_exhaustion");
        _names.Add("icon_feat_turnundead");
        _names.Add("icon_feat_divinesense");
        _names.Add("icon_feat_huntersmark");
      }
      GUI.color = Color.white;
      GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.blackTexture);
      // Cell size fits a 16x8 grid: at 1920x1080, min(120, 135) gives 120 pixels.
      float cell = Mathf.Floor(Mathf.Min(Screen.width / 16f, Screen.height / 8f));
      int i = 0;
      foreach (var n in _names) {
        var t = FairyEmbeddedIcons.GetTexture(n);
        // Row-major layout with a 2-pixel gap: index 17 lands in column 1, row 1.
        var r = new Rect((i % 16) * cell, (i / 16) * cell, cell - 2, cell - 2);
        if (t != null) GUI.DrawTexture(r, t);
        else GUI.Label(r, n);
        i++;
      }
    }

    [HarmonyPatch(typeof(Game), "Start")]
    public static class Spawn {
      static void Postfix() {
        // Keeps repeated Game.Start calls from adding a second overlay.
        if (s_inst != null) return;
        var go = new GameObject("FefIconSheet");
        DontDestroyOnLoad(go);
        s_inst = go.AddComponent<FefIconSheet>();
      }
    }
  }
}
