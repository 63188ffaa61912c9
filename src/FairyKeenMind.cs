using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Jotunn.Utils;

namespace FairyRace
{
    // ===========================================================
    // Sharp Mind: compass + clock readout, cloned from the map's own text
    // ===========================================================
    //
    // The small map's biome label is cloned so the text inherits the map HUD's
    // font at the same size. The readout is hidden in full map mode and
    // anchored under the minimap card. Visibility is driven by SetActive on
    // the cloned object, never by toggling the text component.
    public class FairyKeenMindHud : MonoBehaviour
    {
        private Player _player;
        private GameObject _go;
        private RectTransform _rt;
        /// <summary>
        /// Held as Component and written through reflection, so no compile-time reference to the
        /// text type is needed.
        /// </summary>
        private Component _tmp;             // referenced via PropertyInfo: TMP may not be a dependency
        private PropertyInfo _textProp;
        private float _nextRefresh;
        private float _nextBuild;
        private string _last = "";

        // If cloning the map label fails, fall back to plain IMGUI text.
        private bool _useFallback;
        private GUIStyle _fallbackStyle;

        // Whether the readout is shown through the cloned minimap text.
        public static bool UsingMinimapText;
        public static string LastText = "";

        /// <summary>
        /// Shared scratch buffer for GetWorldCorners, filled and read within one Place call.
        /// </summary>
        private static readonly Vector3[] s_corners = new Vector3[4];

        private void Awake()
        {
            _player = GetComponent<Player>();
            useGUILayout = false;
        }

        private void OnDestroy()
        {
            if (_go != null) Destroy(_go);
        }

        private bool Wanted()
        {
            // Only the local player's HUD is shown, since every Player in the scene gets this
            // component.
            if (_player == null || _player != Player.m_localPlayer) return false;
            var state = _player.GetComponent<FairyFeatState>();
            return state != null && state.Has(FairyFeat.SharpMind);
        }

        private void Hide()
        {
            if (_go != null && _go.activeSelf) _go.SetActive(false);
        }

        private void Update()
        {
            if (!Wanted()) { Hide(); return; }

            var mm = Minimap.instance;
            if (mm == null || mm.m_smallRoot == null) { Hide(); return; }

            if (_go == null && !_useFallback)
            {
                // Built once, retried rarely if the map HUD is not ready yet.
                if (Time.unscaledTime < _nextBuild) return;
                // The next attempt waits 2 seconds whether or not this one succeeds; once the
                // fallback is chosen no further builds run.
                _nextBuild = Time.unscaledTime + 2f;
                Build(mm);
                if (_go == null) return;
            }

            if (_useFallback) return;

            bool show = mm.m_smallRoot.activeInHierarchy
                && mm.m_mode != Minimap.MapMode.Large;      // full map: hide, like the label
            if (_go.activeSelf != show) _go.SetActive(show);
            // Text and position refresh at most four times a second, and only while shown.
            if (!show || Time.unscaledTime < _nextRefresh) return;
            _nextRefresh = Time.unscaledTime + 0.25f;

            Place(mm);
            var now = Readout();
            // The text is written only when the readout changes, which for this format is at most
            // once per in-game minute or heading degree.
            if (now != _last)
            {
                _last = now;
                LastText = now;
                _textProp.SetValue(_tmp, FefLoc.L(now), null);
            }
        }

        // ---- Content: the spec's readout -----------------------------------

        // e.g. "225° SW   15:44". 0-360, 8 points, 24h.
        public string Readout()
        {
            // Unity's eulerAngles.y is already in 0–360, so no wrapping is needed before
            // formatting.
            float yaw = _player.transform.eulerAngles.y;
            string clock = "--:--";
            if (EnvMan.instance != null)
            {
                // A day fraction of 0.655 gives 15.72 hours, shown as 15:43.
                float hours = EnvMan.instance.GetDayFraction() * 24f;
                clock = string.Format("{0:00}:{1:00}",
                    Mathf.FloorToInt(hours) % 24,
                    Mathf.FloorToInt(hours % 1f * 60f));
            }
            // Yaw formatted with {0:0} rounds, so 359.6 shows as 360.
            return string.Format("{0:0}° {1}   {2}", yaw, HeadingToCompass(yaw), clock);
        }

        // ---- Construction: clone the "Meadows" label ------------------------

        private void Build(Minimap mm)
        {
            try
            {
                var field = AccessTools.Field(typeof(Minimap), "m_biomeNameSmall");
                var vanilla = field != null ? field.GetValue(mm) as Component : null;
                var parent = mm.m_smallRoot.transform.parent != null
                    ? mm.m_smallRoot.transform.parent : mm.m_smallRoot.transform;
                if (vanilla == null)
                {
                    _useFallback = true;
                    UsingMinimapText = false;
                    return;
                }

                // worldPositionStays false keeps the label's local layout, so it inherits the map
                // HUD's scale.
                _go = Instantiate(vanilla.gameObject, parent, false);
                _go.name = "FEF_SharpMind";

                // Keep only the root transform and the TMP text component.
                foreach (var tr in _go.GetComponentsInChildren<Transform>(true))
                    if (tr != _go.transform) Destroy(tr.gameObject);

                foreach (var c in _go.GetComponents<Component>())
                {
                    // Transform and CanvasRenderer are kept because the text cannot render without
                    // them.
                    if (c == null || c is Transform || c is CanvasRenderer) continue;
                    // Duck-typed on the concrete type name, so no TMP assembly
                    // reference is needed: it has a writable `text` property.
                    if (c.GetType().Name.StartsWith("TextMeshPro")) { _tmp = c; continue; }
                    Destroy(c);
                }
                // Without a text component there is nothing to write to, so the clone is discarded
                // and IMGUI takes over.
                if (_tmp == null) { Destroy(_go); _go = null; _useFallback = true; return; }

                var t = _tmp.GetType();
                _textProp = t.GetProperty("text");
                SetProp(t, "enableWordWrapping", false);
                SetProp(t, "raycastTarget", false);

                // Top-right tweak if the alignment enum can be parsed generically;
                // the label's own alignment is already close enough if not.
                var ap = t.GetProperty("alignment");
                if (ap != null && ap.PropertyType.IsEnum)
                    try { ap.SetValue(_tmp, Enum.Parse(ap.PropertyType, "TopRight"), null); } catch { }
                var op = t.GetProperty("overflowMode");
                if (op != null && op.PropertyType.IsEnum)
                    try { op.SetValue(_tmp, Enum.Parse(op.PropertyType, "Overflow"), null); } catch { }

                _rt = _go.transform as RectTransform;
                // Anchors collapsed to the centre so that the position set in Place alone decides
                // where the box sits.
                _rt.anchorMin = _rt.anchorMax = new Vector2(0.5f, 0.5f);
                // A top-right pivot makes the box hang down and to the left from the map corner.
                _rt.pivot = new Vector2(1f, 1f);
                _rt.sizeDelta = new Vector2(320f, 32f);

                _go.SetActive(true);
                // Drawn last among its siblings so the rest of the map HUD does not cover it.
                _go.transform.SetAsLastSibling();

                _last = "";
                UsingMinimapText = true;
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[FEF] Sharp Mind readout: " + ex.Message);
                // The partly built clone is destroyed so a half-configured object never stays on
                // screen.
                if (_go != null) Destroy(_go);
                _go = null;
                _useFallback = true;
                UsingMinimapText = false;
            }
        }

        private void SetProp(Type type, string name, object value)
        {
            var p = type.GetProperty(name);
            // Missing, read-only or throwing properties are skipped silently.
            if (p != null && p.CanWrite) try { p.SetValue(_tmp, value, null); } catch { }
        }

        private void Place(Minimap mm)
        {
            // Just under the small-map card's bottom-right corner.
            RectTransform mapRect = mm.m_mapImageSmall != null
                ? mm.m_mapImageSmall.rectTransform : mm.m_smallRoot.transform as RectTransform;
            if (mapRect == null || _rt == null) return;
            // World corners in bottom-left, top-left, top-right, bottom-right.
            mapRect.GetWorldCorners(s_corners);
            // The gap is scaled by the canvas scale factor so it stays constant
            // in canvas units.
            var canvas = _rt.GetComponentInParent<Canvas>();
            float scale = canvas != null ? canvas.scaleFactor : 1f;
            // A 6-unit gap at scale factor 1.5 is 9 screen pixels.
            _rt.position = new Vector3(s_corners[3].x, s_corners[3].y - 6f * scale, s_corners[3].z);
        }

        private void OnGUI()
        {
            // Drawing only on Repaint keeps the label from being emitted for layout and input
            // events as well.
            if (!_useFallback || Event.current.type != EventType.Repaint || !Wanted()) return;
            if (Minimap.instance != null && Minimap.instance.m_mode == Minimap.MapMode.Large) return;
            if (_fallbackStyle == null)
            {
                _fallbackStyle = new GUIStyle(GUI.skin.label);
                _fallbackStyle.fontSize = 16;
                _fallbackStyle.alignment = TextAnchor.UpperRight;
                _fallbackStyle.normal.textColor = Color.white;
            }
            var now = Readout();
            LastText = now;
            // Fixed screen position, 330 pixels from the right edge and 290 down, not tied to
            // where the map actually is.
            Rect r = new Rect(Screen.width - 330, 290f, 320f, 26f);
            GUI.Label(r, FefLoc.L(now), _fallbackStyle);
        }

        private static string HeadingToCompass(float deg)
        {
            string[] dirs = { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };
            // Rounding makes each point cover ±22.5°; 350° rounds to 8, and % 8 maps it back to N.
            int idx = Mathf.RoundToInt(deg / 45f) % 8;
            return dirs[idx];
        }
    }

    [HarmonyPatch(typeof(Player), "Awake")]
    public static class Player_Awake_KeenMind
    {
        static void Postfix(Player __instance)
        {
            // The check keeps a second HUD from being added if Awake runs again on the same
            // object.
            if (__instance.GetComponent<FairyKeenMindHud>() == null)
                __instance.gameObject.AddComponent<FairyKeenMindHud>();
        }
    }
}
