// Stand-in for Jotunn, written for this plug-in: GUIManager.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace Jotunn.Managers
{
    /// <summary>
    /// Mods' uGUI: the CustomGUIFront canvas, the game's fonts and sprites by name, and wood panels,
    /// texts and buttons built as GameObjects with the UI components. BlockInput keeps the player
    /// from taking input while a mod's window is open.
    /// </summary>
    public class GUIManager
    {
        private static GUIManager s_instance;
        public static GUIManager Instance => s_instance ?? (s_instance = new GUIManager());

        /// <summary>A screen-space canvas in front of the game's GUI, made when Jotunn wakes.</summary>
        public static GameObject CustomGUIFront { get; private set; }

        internal static bool InputBlocked { get; private set; }

        public Color ValheimOrange = new Color(1f, 0.631f, 0.235f, 1f);

        public Font AveriaSerifBold => FindFont("AveriaSerifLibre-Bold");
        public Font Norse => FindFont("Norse");
        public Font NorseBold => FindFont("Norsebold");

        private readonly Dictionary<string, Sprite> m_sprites = new Dictionary<string, Sprite>();

        internal void Init()
        {
            if (CustomGUIFront != null) return;
            CustomGUIFront = new GameObject("CustomGUIFront", typeof(RectTransform));
            Object.DontDestroyOnLoad(CustomGUIFront);
            Canvas canvas = CustomGUIFront.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 1;
        }

        /// <summary>While blocked the player takes no input and the cursor is free.</summary>
        public static void BlockInput(bool block)
        {
            InputBlocked = block;
            Cursor.visible = block;
        }

        /// <summary>A loaded sprite of the game by name; null when there is none.</summary>
        public Sprite GetSprite(string spriteName)
        {
            if (m_sprites.TryGetValue(spriteName, out Sprite sprite) && sprite != null) return sprite;
            sprite = Resources.FindObjectsOfTypeAll<Sprite>().FirstOrDefault(s => s.name == spriteName);
            if (sprite != null) m_sprites[spriteName] = sprite;
            return sprite;
        }

        private static Font FindFont(string fontName)
        {
            return Resources.FindObjectsOfTypeAll<Font>().FirstOrDefault(f => f.name == fontName);
        }

        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width = 0f, float height = 0f, bool draggable = true)
        {
            GameObject panel = Create("Woodpanel", parent, anchorMin, anchorMax, position, width, height);
            Image image = panel.AddComponent<Image>();
            image.sprite = GetSprite("woodpanel_trophys");
            image.type = Image.Type.Sliced;
            return panel;
        }

        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, Font font, int fontSize, Color color, bool outline, Color outlineColor, float width, float height, bool addContentSizeFitter)
        {
            GameObject go = Create("Text", parent, anchorMin, anchorMax, position, width, height);
            Text label = go.AddComponent<Text>();
            label.text = text;
            label.font = font;
            label.fontSize = fontSize;
            label.color = color;
            if (outline)
            {
                Outline shadow = go.AddComponent<Outline>();
                shadow.effectColor = outlineColor;
                shadow.effectDistance = new Vector2(1f, -1f);
            }
            if (addContentSizeFitter) go.AddComponent<ContentSizeFitter>();
            return go;
        }

        /// <summary>A button (Image and Button) with a child "Text" that holds its label.</summary>
        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width = 150f, float height = 40f)
        {
            GameObject go = Create("Button", parent, anchorMin, anchorMax, position, width, height);
            Image image = go.AddComponent<Image>();
            image.sprite = GetSprite("button");
            image.type = Image.Type.Sliced;
            Button button = go.AddComponent<Button>();
            button.targetGraphic = image;
            GameObject label = CreateText(text, go.transform, new Vector2(0f, 0f), new Vector2(1f, 1f), Vector2.zero, AveriaSerifBold, 16, Color.white, true, Color.black, 0f, 0f, false);
            label.GetComponent<Text>().alignment = TextAnchor.MiddleCenter;
            return go;
        }

        private static GameObject Create(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rect = (RectTransform)go.transform;
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(width, height);
            return go;
        }
    }
}
