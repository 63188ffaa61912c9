// Stand-in for Jotunn, written for this plug-in: RenderManager.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jotunn.Managers
{
    /// <summary>
    /// Icon renders of prefabs: a queued request is answered on a later frame with a sprite of the
    /// asked size (the engine stand-in draws nothing into it).
    /// </summary>
    public class RenderManager
    {
        private static RenderManager s_instance;
        public static RenderManager Instance => s_instance ?? (s_instance = new RenderManager());

        private readonly Queue<(RenderRequest Request, Action<Sprite> Callback)> m_queue = new Queue<(RenderRequest, Action<Sprite>)>();

        public bool EnqueueRender(RenderRequest renderRequest, Action<Sprite> callback)
        {
            if (renderRequest?.Target == null || callback == null) return false;
            m_queue.Enqueue((renderRequest, callback));
            return true;
        }

        /// <summary>Answers the requests queued before this frame; run by Jotunn's component each frame.</summary>
        internal void Update()
        {
            int count = m_queue.Count;
            for (int i = 0; i < count; i++)
            {
                (RenderRequest request, Action<Sprite> callback) = m_queue.Dequeue();
                var texture = new Texture2D(request.Width, request.Height, TextureFormat.RGBA32, false);
                texture.Apply();
                Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, request.Width, request.Height), new Vector2(0.5f, 0.5f));
                sprite.name = request.Target != null ? request.Target.name : "render";
                try { callback(sprite); }
                catch (Exception e) { Logger.LogError("Render callback threw: " + e); }
            }
        }

        public class RenderRequest
        {
            public GameObject Target;
            public int Width = 128;
            public int Height = 128;
            public Quaternion Rotation = Quaternion.identity;
            public float FieldOfView = 0.5f;
            public float DistanceMultiplier = 1f;

            public RenderRequest(GameObject target)
            {
                Target = target;
            }
        }
    }
}
