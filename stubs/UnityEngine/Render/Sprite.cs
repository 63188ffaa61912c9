// Stand-in for UnityEngine, written for this plug-in: Sprite.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Sprite : Object
    {
        public Texture2D texture;
        public Rect rect;
        public Rect textureRect;
        public float pixelsPerUnit = 100f;
        public Vector4 border;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            return Create(texture, rect, pivot, 100f, 0, SpriteMeshType.FullRect, new Vector4(0f, 0f, 0f, 0f));
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            return Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.FullRect, new Vector4(0f, 0f, 0f, 0f));
        }

        /// <summary>
        /// Pivot, extrude and mesh type are ignored here; Unity keeps the pivot and builds the
        /// sprite's mesh from them.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            if (texture == null) return null;
            Sprite s = new Sprite();
            s.texture = texture;
            s.rect = rect;
            s.textureRect = rect;
            s.pixelsPerUnit = pixelsPerUnit;
            s.border = border;
            return s;
        }
    }
}
