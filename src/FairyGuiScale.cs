using UnityEngine;

namespace FairyRace
{
    // Screens are laid out at 1080p and stretched to the screen by scaling the GUI
    // matrix, so text and panels keep their proportions at any resolution. The
    // coordinates the screens work in stay as they are.
    public static class FairyGuiScale
    {
        public static float Scale
        {
            // Relative to a 1080-pixel-tall screen, clamped: 720p gives 0.667, raised to 0.75;
            // 1440p gives 1.333; 4320p gives 4, lowered to 2.5.
            get { return Mathf.Clamp(Screen.height / 1080f, 0.75f, 2.5f); }
        }

        // Returns the previous matrix; give it back with GUI.matrix = ... when done.
        public static Matrix4x4 Push(out float sw, out float sh)
        {
            Matrix4x4 saved = GUI.matrix;
            float s = Scale;
            GUI.matrix = Matrix4x4.Scale(new Vector3(s, s, 1));
            // Width and height in unscaled coordinates: on 2560x1440 at scale 1.333 the screen is
            // 1920x1080 to the caller.
            sw = Screen.width / s;
            sh = Screen.height / s;
            return saved;
        }

        public static void Backdrop(Rect r)
        {
            Color c = GUI.color;
            // Tints the white texture to a nearly opaque dark backdrop; the caller's GUI.color is
            // put back afterwards.
            GUI.color = new Color(0.07f, 0.07f, 0.06f, 0.94f);
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = c;
        }
    }
}
