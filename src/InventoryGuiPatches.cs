/*
 * Adds a Character Sheet button to the inventory's tab row by cloning the Achievements tab button.
 * Install finds that button and the Trophies button by the method names of their persistent
 * onClick listeners. It spreads the existing same-row children evenly over their current span with
 * one extra slot, puts the clone in the last slot, rewires its click to toggle the sheet, and
 * gives it a bundled sprite or a green tint. It also tries to retitle its tooltip through
 * reflection. The clone's name serves as a marker, so a repeat Install on the same row returns
 * early. LogAllTabButtons, LogCloneHierarchy, LogPanelHierarchy and AppendHierarchy only build
 * diagnostic text for the log.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace FairyRace
{


    public static class FairyCharacterSheetTabInstaller
    {
        /// <summary>
        /// Used both as the clone's GameObject name and as the marker for the duplicate check and
        /// the row-mate scan.
        /// </summary>
        private const string CloneName = "FairyCharacterSheetTabButton";

        // Clones the Achievements tab button into a Character Sheet tab, spreading the row's
        // buttons evenly so the new one fits in after them.
        public static void Install(InventoryGui gui)
        {
            // Searches inactive children too, but only listeners assigned as persistent calls are
            // visible, so a button wired purely in code is not found.
            Button achButton = FindButtonByMethod(gui.transform, "OnOpenAchievements");
            if (achButton == null)
            {
                Jotunn.Logger.LogWarning(
                    "FairyCharacterSheetTabInstaller: couldn't find the Achievements tab button " +
                    "(searched InventoryGui's children for a Button whose onClick calls \"OnOpenAchievements\") - " +
                    "the tab-row buttons may live outside InventoryGui's own transform. Skipping the real tab " +
                    "button this round; the character sheet is still reachable via its keybind " +
                    "(FairyCharacterSheet/CharacterSheetKey, default L).");
                // Passing null skips the LayoutGroup report, which needs the Achievements button's
                // parent.
                LogAllTabButtons(gui.transform, null);
                return;
            }

            // Running Install again finds the earlier clone and returns before anything is moved,
            // so the row is not re-spread and no second button appears.
            if (achButton.transform.parent.Find(CloneName) != null)
                return;

            LogAllTabButtons(gui.transform, achButton);

            // Step is Achievements minus Trophies: Trophies at x 300 and Achievements at 400 gives
            // (100, 0). Step is used only in the no-row-mates branch and in the log.
            Button trophiesButton = FindButtonByMethod(gui.transform, "OnOpenTrophies");
            RectTransform achRt = (RectTransform)achButton.transform;
            Vector2 step = trophiesButton != null
                ? achRt.anchoredPosition - ((RectTransform)trophiesButton.transform).anchoredPosition
                : new Vector2(100f, 0f);

            // Same-row siblings: children of the Achievements button's parent within 2 units of its height.
            List<RectTransform> rowMates = new List<RectTransform>();
            float rowY = achRt.anchoredPosition.y;
            foreach (Transform child in achButton.transform.parent)
            {
                if (child.name == CloneName)
                    continue;
                RectTransform rt = child as RectTransform;
                // Any RectTransform child at that height counts, button or not. The Achievements
                // button itself passes with a difference of 0.
                if (rt == null || Mathf.Abs(rt.anchoredPosition.y - rowY) > 2f)
                    continue;
                rowMates.Add(rt);
            }

            Vector2 clonePos;
            if (rowMates.Count == 0)
            {
                clonePos = achRt.anchoredPosition + step;
                Jotunn.Logger.LogWarning(
                    "FairyCharacterSheetTabInstaller: row-redistribution found no same-row siblings (unexpected) - " +
                    "falling back to a simple one-step placement.");
            }
            else
            {
                // Example: mates at x 0, 100, 200 and 300 give 5 slots and spacing 300 / 4 = 75.
                // The mates move to 0, 75, 150 and 225, and the clone takes 300, so the row keeps
                // its span and squeezes. With one mate, first equals last, spacing is 0 and the
                // clone lands on the same x.
                rowMates.Sort((a, b) => a.anchoredPosition.x.CompareTo(b.anchoredPosition.x));
                float first = rowMates[0].anchoredPosition.x;
                float last = rowMates[rowMates.Count - 1].anchoredPosition.x;
                int slots = rowMates.Count + 1;
                float spacing = slots > 1 ? (last - first) / (slots - 1) : 0f;

                StringBuilder sb = new StringBuilder();
                sb.AppendLine(string.Format(
                    "FairyCharacterSheetTabInstaller: redistributing {0} existing row sibling(s) (span {1:F0} to {2:F0}) " +
                    "plus our own tab across {3} evenly-spaced slots ({4:F1} units apart, was {5:F0}):",
                    rowMates.Count, first, last, slots, spacing, step.x));
                for (int i = 0; i < rowMates.Count; i++)
                {
                    Vector2 oldPos = rowMates[i].anchoredPosition;
                    Vector2 newPos = oldPos;
                    // Only x changes; each mate keeps its own y.
                    newPos.x = first + i * spacing;
                    rowMates[i].anchoredPosition = newPos;
                    sb.AppendLine(string.Format("  \"{0}\" {1:F0} -> {2:F0}", rowMates[i].name, oldPos.x, newPos.x));
                }
                // first + count * spacing equals last, the rightmost mate's old x, placed at the
                // Achievements row height.
                clonePos = new Vector2(first + rowMates.Count * spacing, rowY);
                sb.AppendLine(string.Format("  (new) \"{0}\" -> {1:F0}", CloneName, clonePos.x));
                Jotunn.Logger.LogInfo(sb.ToString());
            }

            // Instantiate copies the source's components, including its persistent click listeners
            // and its active state. The next steps replace the listeners and force the clone
            // active.
            GameObject clone = UnityEngine.Object.Instantiate(achButton.gameObject, achButton.transform.parent);
            clone.name = CloneName;
            ((RectTransform)clone.transform).anchoredPosition = clonePos;

            Button cloneButton = clone.GetComponent<Button>();
            // A fresh event drops every listener copied from Achievements, so a click only toggles
            // the sheet.
            cloneButton.onClick = new Button.ButtonClickedEvent();
            cloneButton.onClick.AddListener(FairyCharacterSheetGui.ToggleForLocalPlayer);

            // Prefers a child named Image, then falls back to an Image on the clone's root. If
            // neither exists, the clone keeps the Achievements look and loadedIcon stays false.
            Image icon = clone.transform.Find("Image")?.GetComponent<Image>();
            if (icon == null)
                icon = clone.GetComponent<Image>();

            bool loadedIcon = false;
            if (icon != null)
            {
                Sprite sprite = null;
                try
                {
                    // A null Bundle yields a null sprite through the null-conditional, and an
                    // exception is caught below; both lead to the tint branch.
                    sprite = FairyVfx.Bundle?.LoadAsset<Sprite>("icon_charsheet");
                }
                catch (Exception ex)
                {
                    Jotunn.Logger.LogWarning("FairyCharacterSheetTabInstaller: LoadAsset(\"icon_charsheet\") threw - " + ex?.ToString());
                }

                if (sprite != null)
                {
                    icon.sprite = sprite;
                    // White leaves the sprite's own colours unmodified.
                    icon.color = Color.white;
                    loadedIcon = true;
                }
                else
                {
                    Color tint = new Color(0.55f, 1f, 0.7f, 1f);
                    icon.color = tint;
                    ColorBlock colors = cloneButton.colors;
                    colors.normalColor = tint;
                    colors.highlightedColor = tint;
                    colors.selectedColor = tint;
                    // Pressed keeps 85% of each channel: 0.55 becomes 0.4675 and 1 becomes 0.85.
                    // Disabled keeps the colour at half alpha.
                    colors.pressedColor = new Color(tint.r * 0.85f, tint.g * 0.85f, tint.b * 0.85f, tint.a);
                    colors.disabledColor = new Color(tint.r, tint.g, tint.b, tint.a * 0.5f);
                    cloneButton.colors = colors;
                }
            }

            TrySetTooltipText(clone, "Character Sheet");
            clone.SetActive(true);
            LogCloneHierarchy(clone);

            foreach (Transform t in gui.transform.GetComponentsInChildren<Transform>(true))
            {
                // Every transform with one of these four names is dumped, inactive ones included,
                // down to five levels below it.
                if (t.name == "Achievements" || t.name == "AchFrame" || t.name == "Skills" || t.name == "SkillsFrame")
                    LogPanelHierarchy(t, 5);
            }

            Jotunn.Logger.LogInfo(string.Format(
                "FairyCharacterSheetTabInstaller: installed a tab button at {0} (Achievements was at {1}, step={2}, Trophies {3}) - {4}. " +
                "Round 4 position fix places it one step past Achievements (the confirmed last real tab) rather than past Trophies - " +
                "not yet independently confirmed against the PvP toggle's position, since PvP wasn't found by this Button search " +
                "(likely a Toggle, not a Button).",
                clonePos, achRt.anchoredPosition, step,
                trophiesButton != null ? "found" : "NOT found - step is a fallback guess",
                loadedIcon
                    ? "loaded the real icon_charsheet sprite"
                    : "icon_charsheet not found in the AssetBundle yet, using the green-tinted Achievements icon as a fallback (run Fairy Mod/Build CharacterSheet Icon Sprite + Build fairyrace AssetBundle in the Unity Editor, then rebuild)"));
        }

        private static void TrySetTooltipText(GameObject clone, string text)
        {
            // Matches by exact type name, so a subclass with another name is skipped. Every
            // component found gets its own pass and log line.
            foreach (Component component in clone.GetComponentsInChildren<Component>(true))
            {
                if (component == null || component.GetType().Name != "UITooltip")
                    continue;

                Type t = component.GetType();
                int setCount = 0;
                // Every string member whose name contains "text" in any case is overwritten, not
                // just one. Non-public fields here come only from the component's own type, not
                // from its base classes.
                foreach (System.Reflection.FieldInfo field in t.GetFields(System.Reflection.BindingFlags.Public
                    | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance))
                {
                    if (field.FieldType != typeof(string) ||
                        field.Name.IndexOf("text", StringComparison.OrdinalIgnoreCase) < 0)
                        continue;

                    field.SetValue(component, text);
                    setCount++;
                }

                foreach (System.Reflection.PropertyInfo prop in t.GetProperties(System.Reflection.BindingFlags.Public
                    | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance))
                {
                    if (prop.PropertyType != typeof(string) || !prop.CanWrite ||
                        prop.Name.IndexOf("text", StringComparison.OrdinalIgnoreCase) < 0)
                        continue;

                    prop.SetValue(component, text, null);
                    setCount++;
                }

                Jotunn.Logger.LogInfo(
                    "FairyCharacterSheetTabInstaller: found UITooltip on the clone, set " + setCount + " string " +
                    "field/property member(s) whose name contains \"text\" (0 means the real field is named " +
                    "something else - harmless, the tooltip just still says \"Achievements\" until that's found).");
            }
        }

        /// <summary>
        /// Returns the first match in GetComponentsInChildren order. Only the method name is
        /// compared, not the listener's target object.
        /// </summary>
        private static Button FindButtonByMethod(Transform root, string methodName)
        {
            foreach (Button button in root.GetComponentsInChildren<Button>(true))
            {
                int count = button.onClick.GetPersistentEventCount();
                for (int i = 0; i < count; i++)
                {
                    if (button.onClick.GetPersistentMethodName(i) == methodName)
                        return button;
                }
            }

            return null;
        }

        private static void LogAllTabButtons(Transform root, Button achButton)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("FairyCharacterSheetTabInstaller diagnostics - every Button under InventoryGui:");
            foreach (Button button in root.GetComponentsInChildren<Button>(true))
            {
                RectTransform rect = button.transform as RectTransform;
                StringBuilder methods = new StringBuilder();
                int count = button.onClick.GetPersistentEventCount();
                for (int i = 0; i < count; i++)
                {
                    if (i > 0) methods.Append(",");
                    methods.Append(button.onClick.GetPersistentMethodName(i));
                }

                sb.AppendLine(string.Format("  \"{0}\" parent=\"{1}\" siblingIndex={2} pos={3} onClick=[{4}]",
                    button.name,
                    button.transform.parent != null ? button.transform.parent.name : "(none)",
                    button.transform.GetSiblingIndex(),
                    rect != null ? rect.anchoredPosition.ToString() : "(no RectTransform)",
                    methods.Length > 0 ? methods.ToString() : "(no persistent listeners - wired via code, not the Inspector, so this search can't see it)"));
            }

            if (achButton != null && achButton.transform.parent != null)
            {
                Transform parent = achButton.transform.parent;
                // GetComponent with the LayoutGroup base type also finds horizontal, vertical and
                // grid layout groups.
                bool hasLayout = parent.GetComponent<LayoutGroup>() != null;
                sb.AppendLine(string.Format("  achButton's parent \"{0}\": childCount={1}, has a LayoutGroup component={2}{3}",
                    parent.name, parent.childCount, hasLayout,
                    hasLayout ? " (if true, this auto-arranges children by sibling order and can silently override a manually-set anchoredPosition - likely explanation if the clone lands somewhere other than where its anchoredPosition was set to)" : ""));
            }

            Jotunn.Logger.LogInfo(sb.ToString());
        }

        private static void LogCloneHierarchy(GameObject clone)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("FairyCharacterSheetTabInstaller diagnostics - clone hierarchy after setup:");
            foreach (Image image in clone.GetComponentsInChildren<Image>(true))
            {
                sb.AppendLine(string.Format("  Image on \"{0}\" (isRootOfClone={1}) sprite=\"{2}\" color={3}",
                    image.gameObject.name, image.gameObject == clone,
                    image.sprite != null ? image.sprite.name : "(null)", image.color));
            }

            // Broader than TrySetTooltipText: any component type whose name contains "Tooltip" is
            // listed, which shows what the reflection pass could have targeted.
            foreach (Component component in clone.GetComponentsInChildren<Component>(true))
            {
                if (component != null && component.GetType().Name.IndexOf("Tooltip", StringComparison.OrdinalIgnoreCase) >= 0)
                    sb.AppendLine("  Tooltip-like component: " + component.GetType().FullName + " on \"" + component.gameObject.name + "\"");
            }

            Jotunn.Logger.LogInfo(sb.ToString());
        }

        private static void LogPanelHierarchy(Transform root, int maxDepth)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"FairyCharacterSheetTabInstaller diagnostics - hierarchy under \"{root.name}\" (depth<={maxDepth}):");
            AppendHierarchy(root, 0, maxDepth, sb);
            Jotunn.Logger.LogInfo(sb.ToString());
        }

        private static void AppendHierarchy(Transform t, int depth, int maxDepth, StringBuilder sb)
        {
            // Stops after maxDepth levels below the root, so LogPanelHierarchy's depth of 5 prints
            // six levels in all.
            if (depth > maxDepth)
                return;

            RectTransform rect = t as RectTransform;
            StringBuilder components = new StringBuilder();
            foreach (Component c in t.GetComponents<Component>())
            {
                // Missing scripts show up as null components and are left out of the list.
                if (c == null) continue;
                if (components.Length > 0) components.Append(",");
                components.Append(c.GetType().Name);
            }

            sb.AppendLine($"{new string(' ', depth * 2)}\"{t.name}\" active={t.gameObject.activeSelf} " +
                $"pos={(rect != null ? rect.anchoredPosition.ToString() : "(n/a)")} " +
                $"size={(rect != null ? rect.sizeDelta.ToString() : "(n/a)")} " +
                $"components=[{components}]");

            // Depth-first over all children, active or not, with two spaces of indent per level.
            for (int i = 0; i < t.childCount; i++)
                AppendHierarchy(t.GetChild(i), depth + 1, maxDepth, sb);
        }
    }
}
