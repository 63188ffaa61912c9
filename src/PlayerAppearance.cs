/*
 * Adds a FairyAppearance component to each Player after Awake and stores per-player appearance
 * values as strings: colors, wing glow, per-part colors, packed shape multipliers and height.
 * PlayerAppearanceCustom writes each value to the player's m_customData under a "fairyrace.ap."
 * key. When this client owns the player's view, it also writes the value to the ZDO under that
 * key's stable hash. The owner reads from m_customData and every other client reads from the ZDO.
 * For the local player, static live-preview values set through the SetLive methods win over stored
 * ones until ClearLiveEdit resets them, so a preview persists only after its Commit method is
 * called. BeardTintApplier locates a beard GameObject once and pushes the beard color into its
 * renderers through property blocks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace FairyRace;

/// <summary>
/// Attaches the <see cref="FairyAppearance"/> component to every player when it wakes.
/// </summary>
[HarmonyPatch(typeof(Player), "Awake")]
public static class Player_Awake_Appearance
{
    /// <summary>
    /// Harmony runs this after Player.Awake, so the player's own components already exist when the
    /// appearance component is added.
    /// </summary>
    private static void Postfix(Player __instance)
    {
        // Returns early when a FairyAppearance is already attached, so a player never carries two
        // of them.
        if (__instance.GetComponent<FairyAppearance>() != null) return;
        __instance.gameObject.AddComponent<FairyAppearance>();
    }
}

/// <summary>
/// Player-customization colors, shape multipliers and height. Values live in the player's
/// m_customData (owner) and are mirrored into the ZDO so remote clients read them from there.
/// While the appearance menu is open, the local player's values come from the live-preview fields.
/// </summary>
public static class PlayerAppearanceCustom
{
    // -- persistence keys ---------------------------------------------------------------
    private const string SkinKey = "fairyrace.ap.skin";
    private const string HairColKey = "fairyrace.ap.haircol";
    private const string EarKey = "fairyrace.ap.ear";
    private const string WingKey = "fairyrace.ap.wing";
    private const string WingGlowKey = "fairyrace.ap.wingglow";
    private const string TailKey = "fairyrace.ap.tail";
    private const string BeardColKey = "fairyrace.ap.beardcol";
    private const string PartKeyPrefix = "fairyrace.ap.part.";
    /// <summary>
    /// Each hash is the stable hash of the matching key string. MirrorToZdo hashes m_customData
    /// keys the same way, so mirrored values and direct ZDO writes land in the same ZDO slot.
    /// </summary>
    private static readonly int SkinHash = "fairyrace.ap.skin".GetStableHashCode();
    private static readonly int HairColHash = "fairyrace.ap.haircol".GetStableHashCode();
    private static readonly int EarHash = "fairyrace.ap.ear".GetStableHashCode();
    private static readonly int WingHash = "fairyrace.ap.wing".GetStableHashCode();
    private static readonly int WingGlowHash = "fairyrace.ap.wingglow".GetStableHashCode();
    private static readonly int TailHash = "fairyrace.ap.tail".GetStableHashCode();
    // Independent beard color.
    private static readonly int BeardColHash = "fairyrace.ap.beardcol".GetStableHashCode();
    // Frame shape multipliers (one key per shape kind).
    private const string ShapeKeyPrefix = "fairyrace.ap.shape.";
    private const string HeightKey = "fairyrace.ap.height";
    private static readonly int HeightHash = "fairyrace.ap.height".GetStableHashCode();
    // Live-preview fast lane (per-frame values while the appearance menu is open; commit on close).
    private static Color? _liveSkin;
    private static Color? _liveHair;
    private static Color? _liveEar;
    private static Color? _liveWing;
    private static Color? _liveTail;
    private static Color? _liveBeard;
    private static float? _liveWingGlow;
    private static float? _liveHeight;
    // Live per-frame part colors.
    private static readonly Dictionary<string, Color> _livePartColors = new();
    // Per-part color key hash (fairyrace.ap.part.<kind>).
    private static readonly Dictionary<string, int> _partHashCache = new();
    // Live per-frame shape multiplier overrides (kind -> packed value).
    private static readonly Dictionary<string, string> _liveShapes = new();
    /// <summary>
    /// Caches the hash of ShapeKeyPrefix + kind so per-frame reads do not rebuild and rehash the
    /// string. Entries are never removed.
    /// </summary>
    private static readonly Dictionary<string, int> _shapeHashCache = new();

    /// <summary>
    /// Drops every preview value so all getters fall back to stored data. Anything not passed to a
    /// Commit method before this call is lost.
    /// </summary>
    public static void ClearLiveEdit()
    {
        _liveSkin = _liveHair = _liveEar = _liveWing = _liveTail = _liveBeard = null;
        _liveWingGlow = null;
        _livePartColors.Clear();
        _liveShapes.Clear();
        _liveHeight = null;
    }

    // ---------------------------------------------------------------------------
    // Live per-frame shape multiplier fast lane.
    // Committed on menu close; cleared on close (revert).
    // ---------------------------------------------------------------------------
    private static int ShapeHash(string kind)
    {
        if (!_shapeHashCache.TryGetValue(kind, out var hash))
        {
            // Example: kind "ear" hashes the string "fairyrace.ap.shape.ear", the same key string
            // GetShapeRaw and CommitShape pass to GetRaw and SetRaw.
            hash = (ShapeKeyPrefix + kind).GetStableHashCode();
            _shapeHashCache[kind] = hash;
        }
        return hash;
    }

    public static void SetLiveShape(string kind, string packed)
    {
        if (string.IsNullOrEmpty(kind)) return;
        // A null packed value becomes the empty string. GetShapeRaw returns a live entry as-is, so
        // even an empty preview hides the stored value.
        _liveShapes[kind] = packed ?? "";
    }

    /// <summary>
    /// No validation happens here; GetHeight replaces NaN or non-positive values with 1 when
    /// reading.
    /// </summary>
    public static void SetLiveHeight(float h) => _liveHeight = h;

    public static string GetShapeRaw(Player player, string kind)
    {
        if (string.IsNullOrEmpty(kind)) return null;
        // The live shape wins only for the local player. Any other player goes straight to stored
        // data.
        if (Live(player) && _liveShapes.TryGetValue(kind, out var packed)) return packed;
        return GetRaw(player, ShapeKeyPrefix + kind, ShapeHash(kind));
    }

    public static void CommitShape(Player player, string kind, string packed)
    {
        if (string.IsNullOrEmpty(kind)) return;
        // A null or empty packed value makes SetRaw delete the m_customData entry and write an
        // empty string to an owned ZDO.
        SetRaw(player, ShapeKeyPrefix + kind, ShapeHash(kind), packed);
    }

    public static float GetHeight(Player player)
    {
        // Priority is the live preview (local player only), then the stored value, then 1.
        // Example: a stored "0" parses to 0, and the next line turns it into 1.
        float h = (Live(player) ? _liveHeight : null) ?? ReadFloat(player, HeightKey, HeightHash) ?? 1f;
        return float.IsNaN(h) || h <= 0f ? 1f : h;
    }

    public static void CommitHeight(Player player, float h)
    {
        // Heights within 0.001 of 1 count as the default, so the key is removed instead of stored.
        // Example: committing 1.0004 clears the entry, and GetHeight then returns its fallback of
        // 1.
        if (Mathf.Abs(h - 1f) < 0.001f)
        {
            SetRaw(player, HeightKey, HeightHash, null);
            return;
        }
        WriteFloat(player, HeightKey, HeightHash, h);
    }

    /// <summary>Copies every stored appearance value from m_customData into the owned ZDO.</summary>
    public static void MirrorToZdo(Player player)
    {
        var nview = player != null ? player.m_nview : null;
        // Returns without writing unless this client owns a valid view and the player has custom
        // data. Only the owner's copy is authoritative.
        if (nview == null || !nview.IsValid() || !nview.IsOwner() || player.m_customData == null) return;

        var zdo = nview.GetZDO();
        foreach (var kv in player.m_customData)
        {
            // Copies only non-empty values under the "fairyrace.ap." prefix. A key missing from
            // m_customData leaves whatever the ZDO already holds untouched.
            if (kv.Key == null || !kv.Key.StartsWith("fairyrace.ap.") || string.IsNullOrEmpty(kv.Value)) continue;
            int hash = kv.Key.GetStableHashCode();
            // Calls Set only when the ZDO string differs, so unchanged values trigger no ZDO
            // write.
            if (zdo.GetString(hash, null) != kv.Value) zdo.Set(hash, kv.Value);
        }
    }

    /// <summary>
    /// Each setter only fills its preview slot. Nothing reaches m_customData or the ZDO until the
    /// matching Commit call.
    /// </summary>
    public static void SetLiveSkin(Color c) => _liveSkin = c;
    public static void SetLiveHair(Color c) => _liveHair = c;
    public static void SetLiveEar(Color c) => _liveEar = c;
    public static void SetLiveWing(Color c) => _liveWing = c;
    public static void SetLiveWingGlow(float g) => _liveWingGlow = g;
    public static void SetLiveTail(Color c) => _liveTail = c;
    public static void SetLiveBeard(Color c) => _liveBeard = c;
    public static void SetLivePartColor(string kind, Color c) => _livePartColors[kind] = c;
    public static void ClearLivePartColor(string kind) => _livePartColors.Remove(kind);

    /// <summary>
    /// The Get variants fall back to a FairyVfx default. The TryGet variants return null when
    /// neither a preview nor a stored color exists, which leaves the fallback choice to the caller.
    /// </summary>
    public static Color GetEarColor(Player player)
        => (Live(player) ? _liveEar : null) ?? ReadColor(player, EarKey, EarHash) ?? FairyVfx.EarSkinTone;

    public static Color? TryGetEarColor(Player player)
        => (Live(player) ? _liveEar : null) ?? ReadColor(player, EarKey, EarHash);

    public static Color GetTailColor(Player player)
        => (Live(player) ? _liveTail : null) ?? ReadColor(player, TailKey, TailHash) ?? FairyVfx.TailColor;

    public static Color? TryGetWingColor(Player player)
        => (Live(player) ? _liveWing : null) ?? ReadColor(player, WingKey, WingHash);

    public static Color? TryGetBeardColor(Player player)
        => (Live(player) ? _liveBeard : null) ?? ReadColor(player, BeardColKey, BeardColHash);

    private static int PartHash(string kind)
    {
        // Same memoization as ShapeHash, but for "fairyrace.ap.part." + kind.
        if (!_partHashCache.TryGetValue(kind, out var hash))
        {
            hash = (PartKeyPrefix + kind).GetStableHashCode();
            _partHashCache[kind] = hash;
        }
        return hash;
    }

    public static Color? TryGetPartColor(Player player, string kind)
    {
        // A null or empty kind always yields null, so no hash is computed for it.
        if (string.IsNullOrEmpty(kind)) return null;
        // For the local player, a live part color is returned before any stored value for this kind.
        if (Live(player) && _livePartColors.TryGetValue(kind, out var live)) return live;
        return ReadColor(player, PartKeyPrefix + kind, PartHash(kind));
    }

    /// <summary>
    /// Wing glow defaults to 1.4 when there is no preview and no parsable stored value.
    /// </summary>
    public static float GetWingGlow(Player player)
        => (Live(player) ? _liveWingGlow : null) ?? ReadFloat(player, WingGlowKey, WingGlowHash) ?? 1.4f;

    /// <summary>
    /// Unlike SetLiveSkin, this accepts null, which clears only the skin preview.
    /// </summary>
    public static void SetLiveSkinForTest(Color? c) => _liveSkin = c;

    /// <summary>
    /// Preview values apply only when the player is the local player. A null player, or any other
    /// player, reads stored data.
    /// </summary>
    private static bool Live(Player player) => player != null && player == Player.m_localPlayer;

    public static Color GetSkinColor(Player player)
        => (Live(player) ? _liveSkin : null) ?? ReadColor(player, SkinKey, SkinHash) ?? FairyVfx.SkinTint;

    public static Color GetHairColor(Player player)
        => (Live(player) ? _liveHair : null) ?? ReadColor(player, HairColKey, HairColHash) ?? FairyVfx.HairTint;

    /// <summary>
    /// Commits write through SetRaw immediately. They do not clear the matching preview field;
    /// ClearLiveEdit does that.
    /// </summary>
    public static void CommitSkin(Player player, Color c) => WriteColor(player, SkinKey, SkinHash, c);
    public static void CommitHair(Player player, Color c) => WriteColor(player, HairColKey, HairColHash, c);
    public static void CommitEar(Player player, Color c) => WriteColor(player, EarKey, EarHash, c);
    public static void CommitTail(Player player, Color c) => WriteColor(player, TailKey, TailHash, c);
    public static void CommitBeard(Player player, Color c) => WriteColor(player, BeardColKey, BeardColHash, c);

    public static void CommitPartColor(Player player, string kind, Color c)
        => WriteColor(player, PartKeyPrefix + kind, PartHash(kind), c);

    /// <summary>
    /// Color and glow are persisted together as two separate keys, so a wing commit always
    /// overwrites both.
    /// </summary>
    public static void CommitWing(Player player, Color c, float glow)
    {
        WriteColor(player, WingKey, WingHash, c);
        WriteFloat(player, WingGlowKey, WingGlowHash, glow);
    }

    // The owner reads its own m_customData; everyone else reads the ZDO.
    private static string GetRaw(Player player, string customDataKey, int zdoHash)
    {
        if (player == null) return null;
        var nview = player.m_nview;
        // The owner never falls back to the ZDO. A missing m_customData key yields null even if
        // the ZDO holds a value.
        if (nview != null && nview.IsValid() && nview.IsOwner())
        {
            if (player.m_customData == null || !player.m_customData.TryGetValue(customDataKey, out var value)) return null;
            return value;
        }
        // Non-owners read the ZDO. A null view or a null ZDO gives null, and the caller then
        // applies its default.
        var zdo = nview != null ? nview.GetZDO() : null;
        return zdo?.GetString(zdoHash, null);
    }

    private static void SetRaw(Player player, string customDataKey, int zdoHash, string value)
    {
        if (player == null) return;
        // Creates m_customData on first write, so a player without custom data can still be
        // committed to.
        player.m_customData ??= new Dictionary<string, string>();
        // Null or empty removes the key, so a cleared value leaves no entry in saved custom data.
        if (string.IsNullOrEmpty(value)) player.m_customData.Remove(customDataKey);
        else player.m_customData[customDataKey] = value;

        var nview = player.m_nview;
        // Only the owner writes the ZDO, and a removal becomes an empty string there, which
        // ReadColor and ReadFloat treat as unset. On a non-owner, only the local m_customData
        // changes.
        if (nview != null && nview.IsValid() && nview.IsOwner())
        {
            nview.GetZDO().Set(zdoHash, value ?? "");
        }
    }

    private static Color? ReadColor(Player player, string customDataKey, int zdoHash)
    {
        var raw = GetRaw(player, customDataKey, zdoHash);
        // An empty string counts as unset. An unparsable string also yields null through
        // StrToColor, so the getter's default applies.
        return string.IsNullOrEmpty(raw) ? null : StrToColor(raw);
    }

    private static void WriteColor(Player player, string customDataKey, int zdoHash, Color c)
        => SetRaw(player, customDataKey, zdoHash, ColorToStr(c));

    private static float? ReadFloat(Player player, string customDataKey, int zdoHash)
    {
        var raw = GetRaw(player, customDataKey, zdoHash);
        if (string.IsNullOrEmpty(raw)) return null;
        // Parses with the invariant culture to match WriteFloat, so a comma-decimal locale still
        // reads "1.4" correctly. Text that fails to parse counts as unset.
        if (!float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var f)) return null;
        return f;
    }

    private static void WriteFloat(Player player, string customDataKey, int zdoHash, float f)
        => SetRaw(player, customDataKey, zdoHash, f.ToString("R", CultureInfo.InvariantCulture));

    /// <summary>
    /// Example: Color(1, 0.5, 0, 1) becomes "1|0.5|0|1", the layout StrToColor splits on '|'.
    /// </summary>
    private static string ColorToStr(Color c)
        => string.Format(CultureInfo.InvariantCulture, "{0:R}|{1:R}|{2:R}|{3:R}", c.r, c.g, c.b, c.a);

    private static Color? StrToColor(string s)
    {
        var parts = s.Split('|');
        // Fewer than three fields, or any unparsable r, g or b field, rejects the whole string
        // with null.
        if (parts.Length < 3) return null;
        if (!float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var r)) return null;
        if (!float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var g)) return null;
        if (!float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var b)) return null;
        float a = 1f;
        // Alpha is optional: "0.2|0.3|0.4" yields alpha 1.
        if (parts.Length >= 4) float.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out a);
        return new Color(r, g, b, a);
    }
}

/// <summary>
/// Best-effort independent BEARD recolor. Finds the beard's GameObject (a VisEquipment field, else a
/// beard-named child) and tints its renderers with <see cref="PlayerAppearanceCustom.TryGetBeardColor"/>
/// through a MaterialPropertyBlock.
/// </summary>
public sealed class BeardTintApplier
{
    /// <summary>
    /// Every property in this list that the beard material actually has receives the tint, so the
    /// list can cover several shader naming schemes at once.
    /// </summary>
    private static readonly string[] CandidateColorProps = new[]
    {
        "_Color", "_BaseColor", "_SkinColor", "_HairColor", "_BeardColor", "_MainColor", "_Tint", "_ColorTint",
    };

    /// <summary>
    /// Field names are tried in this order on the VisEquipment component. The first one whose type
    /// is exactly GameObject is kept.
    /// </summary>
    private static readonly string[] CandidateFieldNames = new[]
    {
        "m_beardItemInstance", "m_beardInstance", "m_beardObject", "m_beard",
    };

    private Component _visEquipment;
    private System.Reflection.FieldInfo _instanceField;
    private Transform _fallbackTransform;
    /// <summary>
    /// Set once resolution has run, so the reflection and hierarchy scans never repeat, even when
    /// they found nothing.
    /// </summary>
    private bool _resolveAttempted;
    /// <summary>
    /// These four flags each limit one log message to a single emission per applier.
    /// </summary>
    private bool _diagnosticLogged;
    private bool _strategy1LoggedOnce;
    private bool _emptyRendererWarned;
    private bool _shaderDiagLogged;

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so this is true when the VisEquipment field was found or
    /// when a beard-named child was found.
    /// </summary>
    public bool IsAvailable => _visEquipment != null && _instanceField != null || _fallbackTransform != null;

    /// <summary>Re-assert (or change) the tint. Safe to call every frame - MaterialPropertyBlock does not mutate shared materials.</summary>
    public void Apply(Player player)
    {
        if (player == null) return;

        var instance = FindBeardInstance(player);
        if (instance == null) return;

        // Renderers are gathered on every call under whatever object FindBeardInstance returns
        // now, so nothing about the mesh is cached.
        var renderers = instance.GetComponentsInChildren<Renderer>();
        if (renderers.Length == 0)
        {
            // Warns once and then returns silently on later frames while the resolved object still
            // has no renderers.
            if (!_emptyRendererWarned)
            {
                _emptyRendererWarned = true;
                Jotunn.Logger.LogWarning($"BeardTintApplier: resolved a beard GameObject (\"{instance.name}\") but it has zero Renderer components in its children - this is the wrong object (likely an anchor/attach-point, not the actual beard mesh), not a same-frame overwrite. Independent beard color will keep doing nothing until the real mesh object is found.");
            }
            return;
        }

        // Read once per call and shared by all renderers. Null means no beard color is set.
        var color = PlayerAppearanceCustom.TryGetBeardColor(player);

        foreach (var r in renderers)
        {
            if (r == null) continue;
            if (!_shaderDiagLogged)
            {
                _shaderDiagLogged = true;
                LogShaderDiagnostic(r);
            }
            // The renderer's current block is read first, so property values already on it survive
            // when only the colors are overwritten.
            var block = new MaterialPropertyBlock();
            r.GetPropertyBlock(block);
            if (color != null)
            {
                // Alpha is forced to 1, so a stored alpha never makes the beard translucent
                // through this tint.
                var tint = new Color(color.Value.r, color.Value.g, color.Value.b, 1f);
                var mat = r.sharedMaterial;
                if (mat != null)
                {
                    foreach (var prop in CandidateColorProps)
                    {
                        if (mat.HasProperty(prop)) block.SetColor(prop, tint);
                    }
                }
                else
                {
                    // With no shared material to query, "_Color" is set as the single guess.
                    block.SetColor("_Color", tint);
                }
            }
            else
            {
                // With no beard color, the whole block is cleared. This removes this tint and any
                // other block values on the renderer, and the material shows its own colors again.
                block.Clear();
            }
            r.SetPropertyBlock(block);
        }
    }

    /// <summary>
    /// Called once per applier, for the first non-null renderer only. Exceptions are caught, so a
    /// failing diagnostic never stops Apply from tinting.
    /// </summary>
    private void LogShaderDiagnostic(Renderer r)
    {
        try
        {
            var mat = r != null ? r.sharedMaterial : null;
            if (mat == null || mat.shader == null)
            {
                Jotunn.Logger.LogWarning($"BeardTintApplier: beard renderer \"{(r != null ? r.name : "<null>")}\" has no material/shader to diagnose.");
                return;
            }
            // Example of the logged text: "_Color=True _BaseColor=False ..." for each candidate
            // property, in list order.
            var sb = new System.Text.StringBuilder($"BeardTintApplier: beard renderer \"{r.name}\" uses shader \"{mat.shader.name}\" - candidate color property presence (report this line back verbatim): ");
            bool anySeen = false;
            foreach (var prop in CandidateColorProps)
            {
                bool has = mat.HasProperty(prop);
                sb.Append(prop).Append("=").Append(has).Append(' ');
                if (has) anySeen = true;
            }
            if (!anySeen)
            {
                sb.Append("- NONE of the known candidates exist on this shader; the real property name isn't in this guess list at all.");
            }
            Jotunn.Logger.LogInfo(sb.ToString());
        }
        catch (Exception e)
        {
            Jotunn.Logger.LogWarning($"BeardTintApplier: shader diagnostic threw: {e.Message}");
        }
    }

    private GameObject FindBeardInstance(Player player)
    {
        // Resolution runs once per applier; the diagnostic scan runs at most once (guarded inside
        // LogDiagnosticOnce by _diagnosticLogged), not on every retry frame.
        if (!_resolveAttempted)
        {
            // Set before scanning, so a failed or throwing scan is not retried on later frames.
            _resolveAttempted = true;

            // Strategy 1 - VisEquipment instance reference.
            foreach (var comp in player.GetComponents<Component>())
            {
                // The component is matched by type name rather than by type, and the first match
                // wins.
                if (comp != null && comp.GetType().Name == "VisEquipment") { _visEquipment = comp; break; }
            }
            if (_visEquipment != null)
            {
                foreach (var fieldName in CandidateFieldNames)
                {
                    var field = _visEquipment.GetType().GetField(fieldName,
                        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                    // The field type must be exactly GameObject. A field typed as Transform or as
                    // an object-valued field would be skipped.
                    if (field != null && field.FieldType == typeof(GameObject)) { _instanceField = field; break; }
                }
            }

            // Strategy 2 - first child whose name contains "beard", as a fallback.
            if (_visEquipment == null || _instanceField == null)
            {
                // The search includes inactive children and the player's own transform, and it
                // takes the first name containing "beard" in any casing.
                foreach (var t in player.GetComponentsInChildren<Transform>(true))
                {
                    if (t == null) continue;
                    if (t.name.IndexOf("beard", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        _fallbackTransform = t;
                        Jotunn.Logger.LogInfo($"BeardTintApplier: strategy 1 (VisEquipment field) didn't resolve - found a beard-named child instead: \"{t.name}\" - using that.");
                        break;
                    }
                }
            }

            bool resolved = _visEquipment != null && _instanceField != null;
            if (resolved && !_strategy1LoggedOnce)
            {
                _strategy1LoggedOnce = true;
                Jotunn.Logger.LogInfo($"BeardTintApplier: strategy 1 resolved - VisEquipment field \"{_instanceField.Name}\" on component \"{_visEquipment.GetType().Name}\". If beard color still doesn't change, the field points at the wrong object (see any zero-renderer warning below) rather than a resolve failure.");
            }
            // The full diagnostic dump is logged only when neither strategy found anything.
            if (!resolved && _fallbackTransform == null) LogDiagnosticOnce(player);
        }

        // The field is read again on each call, so a different GameObject later placed in that
        // field is followed.
        if (_visEquipment != null && _instanceField != null)
        {
            try
            {
                // A null or destroyed GameObject fails the Unity null check, and a throwing read
                // is swallowed. Both fall through to the fallback transform.
                if (_instanceField.GetValue(_visEquipment) is GameObject go && go != null) return go;
            }
            catch { /* fall through to the transform fallback, if any */ }
        }

        return _fallbackTransform != null ? _fallbackTransform.gameObject : null;
    }

    private void LogDiagnosticOnce(Player player)
    {
        // The flag is set before the scan, so a throwing scan still logs at most once.
        if (_diagnosticLogged) return;
        _diagnosticLogged = true;

        try
        {
            var sb = new System.Text.StringBuilder("BeardTintApplier: couldn't resolve the beard mesh instance - independent beard color stays unavailable (beard keeps sharing hair's color, same as before this fix existed) until this is corrected. Diagnostic - every component on the player and any field on each whose name contains \"beard\" (report this back verbatim):");

            var componentsWithBeardFields = new System.Text.StringBuilder();
            bool anyBeardField = false;
            foreach (var comp in player.GetComponents<Component>())
            {
                if (comp == null) continue;
                var t = comp.GetType();
                foreach (var f in t.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
                {
                    if (f.Name.IndexOf("beard", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        anyBeardField = true;
                        // Each value read is guarded on its own, so one unreadable field is
                        // reported inline instead of aborting the dump.
                        object val; try { val = f.GetValue(comp); } catch (Exception ex) { val = "<unreadable: " + ex.Message + ">"; }
                        // Unity objects are printed by name, and destroyed ones print as "null"
                        // because of Unity's overloaded null comparison.
                        componentsWithBeardFields.Append("\n  ").Append(t.Name).Append('.').Append(f.Name).Append(" (").Append(f.FieldType.Name).Append(") = ")
                            .Append(val is UnityEngine.Object uo ? (uo != null ? uo.name : "null") : (val != null ? val.ToString() : "null"));
                    }
                }
            }
            if (!anyBeardField) componentsWithBeardFields.Append("\n  (no field anywhere on this player's components has \"beard\" in its name.)");
            sb.Append(componentsWithBeardFields);

            sb.Append("\n\nFull child hierarchy (name only, for comparing against whatever the equipped beard style's prefab is actually called):");
            int shown = 0;
            foreach (var t in player.GetComponentsInChildren<Transform>(true))
            {
                if (t == null) continue;
                shown++;
                // The hierarchy listing stops after 150 transforms, which keeps the log entry
                // bounded for large player hierarchies.
                if (shown > 150) { sb.Append("\n  ... (truncated at 150)"); break; }
                sb.Append("\n  ").Append(t.name);
            }

            Jotunn.Logger.LogWarning(sb.ToString());
        }
        catch (Exception e)
        {
            Jotunn.Logger.LogWarning("BeardTintApplier: diagnostic scan threw - " + e);
        }
    }

}
