using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace FairyRace;

/// <summary>The hotkey page's addition to the game's own Controls screen: one more
/// box in the keybinding grid, with a "Fifth Edition Fantasy keys" link in it.</summary>
public class FairyKeybindRows : MonoBehaviour
{
    /// <summary>How many times an entry has been added (0 while everything is stock).</summary>
    public static int Built;

    public static void Build(Valheim.SettingsGui.KeyboardMouseSettings settings)
    {
        try
        {
            // Needs at least two stock rows; the first serves as the template for the copy.
            if (settings == null || settings.m_keys == null || settings.m_keys.Count < 2) return;
            // Only once per settings panel.
            if (settings.GetComponent<FairyKeybindRows>() != null) return;
            // The component doubles as the once-per-panel marker checked just above.
            settings.gameObject.AddComponent<FairyKeybindRows>().Create(settings);
            // Counts successful additions only; a thrown exception leaves it unchanged.
            Built++;
        }
        catch (Exception e) { Jotunn.Logger.LogWarning($"FairyKeybinds: couldn't add the link to the Controls menu: {e}"); }
    }

    private void Create(Valheim.SettingsGui.KeyboardMouseSettings settings)
    {
        // The game's own boxes, as they stand, are the template: their grid, their box
        // look, their size. Everything is copied off the first box and the text swapped.
        var rowT = settings.m_keys[0].m_keyTransform;
        var parent = rowT.parent as RectTransform;
        var grid = parent.GetComponent<UnityEngine.UI.GridLayoutGroup>();
        // With a vertical grid, the row count is fixed to as many rows as fit
        // in the panel's height.
        float spacing = grid ? grid.cellSize.y + grid.spacing.y : rowT.rect.height + 4.0f;
        float rootH = parent.sizeDelta.y;
        if (grid != null && grid.startAxis == UnityEngine.UI.GridLayoutGroup.Axis.Vertical)
        {
            // The count of rows that fit is (height - vertical padding + spacing) / step, since n
            // rows take n steps minus one spacing. E.g. height 400, padding 20, cell 40, spacing
            // 10: (400-20+10)/50 = 7.8, so 7 rows, never fewer than 1.
            int fits = Mathf.Max(1, Mathf.FloorToInt((rootH - (float)grid.padding.vertical + grid.spacing.y) / spacing));
            grid.constraint = UnityEngine.UI.GridLayoutGroup.Constraint.FixedRowCount;
            grid.constraintCount = fits;
        }
        // Stop the panel refitting itself to its content and give it one more row
        // of height (plus a margin) for the added box.
        foreach (var fitter in parent.GetComponents<UnityEngine.UI.ContentSizeFitter>()) fitter.enabled = false;
        // The fitters are turned off first; left on, they would resize the panel back over this
        // new height.
        parent.sizeDelta = new Vector2(parent.sizeDelta.x, rootH + spacing + 16.0f);
        var link = Instantiate(rowT.gameObject, parent);
        link.name = "FairyKeybindLink";
        link.SetActive(true);
        // Localize components are removed by type name; kept, they would replace the new text with
        // the copied row's localised text.
        foreach (var c in link.GetComponentsInChildren<Component>(true))
            if (c != null && c.GetType().Name == "Localize") Destroy(c);
        // Kept out of the grid's layout; it is placed by hand below.
        link.AddComponent<UnityEngine.UI.LayoutElement>().ignoreLayout = true;
        var rt = (RectTransform)link.transform;
        // Pivot and anchors at the top-left corner, so the position below counts down from the
        // panel's top edge.
        rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0.0f, 1.0f);
        rt.sizeDelta = grid ? grid.cellSize : rt.sizeDelta;
        // Under the panel's old bottom edge, on the grid's left padding.
        rt.anchoredPosition = new Vector2(grid ? grid.padding.left : 0.0f, -(rootH + 8.0f));
        var b = link.GetComponentInChildren<UnityEngine.UI.Button>(true);
        // The button's own label is skipped so that the description text gets the title.
        var desc = FirstText(link.transform, b != null ? b.transform : null);
        SetText(desc, "<color=#E8B04A><b>Fifth Edition Fantasy keys</b></color>");
        if (b == null) return;
        // A fresh event drops the listeners copied from the template row, which would otherwise
        // fire the stock rebinding.
        b.onClick = new UnityEngine.UI.Button.ButtonClickedEvent();
        // Only usable with a character loaded
        bool inGame = Player.m_localPlayer != null;
        // Set once at build time; loading or leaving a character afterwards does not update this
        // panel.
        SetText(FirstText(b.transform, null), inGame ? "Open →" : "In game");
        b.interactable = inGame;
        b.onClick.AddListener(OpenHotkeys);
    }

    /// <summary>Confirm and close the game's settings, close the menu and open the
    /// mod's settings window on the Hotkeys page.</summary>
    public static void OpenHotkeys()
    {
        // Checked again here as well as through the button's interactable flag.
        if (Player.m_localPlayer == null) return;
        // Closing the settings through OnOk means changes made there are applied, not thrown away.
        // A failure is only logged, so the window still opens.
        try { if (Valheim.SettingsGui.Settings.instance != null) Valheim.SettingsGui.Settings.instance.OnOk(); } catch (Exception e) { Jotunn.Logger.LogWarning($"FairyKeybinds: {e.Message}"); }
        try { if (Menu.instance != null && Menu.IsVisible()) Menu.instance.Hide(); } catch { }
        FefSettingsWindow.Current = FefSettingsCatalog.Page.Hotkeys;
        FefSettingsWindow.Open();
    }

    private static Component FirstText(Transform root, Transform exclude)
    {
        // Matched by type name, so no compile-time reference to TextMeshPro is needed; the first
        // component in hierarchy order, inactive included, wins.
        foreach (var c in root.GetComponentsInChildren<Component>(true))
            if (c != null && c.GetType().Name.StartsWith("TextMeshPro")
                && (exclude == null || !c.transform.IsChildOf(exclude))) return c;
        return null;
    }

    private static void SetText(Component tmp, string text)
    {
        if (tmp == null) return;
        PropertyInfo p = tmp.GetType().GetProperty("text");
        // Goes through reflection for the same reason; the text is passed through FefLoc.L first.
        if (p != null && p.CanWrite) p.SetValue(tmp, FefLoc.L(text), null);
    }
}

[HarmonyPatch(typeof(Valheim.SettingsGui.KeyboardMouseSettings), "Initialize")]
public static class KeyboardMouseSettings_Initialize_FairyKeybinds_Patch
{
    /// <summary>
    /// Runs after every Initialize call; Build itself stops a second box from being added.
    /// </summary>
    private static void Postfix(Valheim.SettingsGui.KeyboardMouseSettings __instance)
        => FairyKeybindRows.Build(__instance);
}
