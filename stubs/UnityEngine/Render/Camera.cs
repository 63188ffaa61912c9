// Stand-in for UnityEngine, written for this plug-in: Camera.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Keeps its settings and projects points from its transform and field of view; renders nothing.</summary>
    public class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);

        public static CameraCallback onPreCull;

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public RenderingPath renderingPath { get; set; } = RenderingPath.UsePlayerSettings;
        public RenderTexture targetTexture { get; set; }
        public bool useOcclusionCulling = true;

        public RenderingPath actualRenderingPath
        {
            get { return renderingPath == RenderingPath.UsePlayerSettings ? RenderingPath.Forward : renderingPath; }
        }

        /// <summary>The enabled cameras of active objects, deepest (last drawn) last.</summary>
        public static Camera[] allCameras
        {
            get
            {
                List<Camera> r = new List<Camera>();
                foreach (GameObject go in EngineLoop.LiveGameObjects())
                {
                    if (go == null || !go.activeInHierarchy) continue;
                    foreach (Component c in go.m_Components)
                    {
                        Camera cam = c as Camera;
                        if (cam != null && cam.enabled) r.Add(cam);
                    }
                }
                r.Sort((a, b) => a.depth.CompareTo(b.depth));
                return r.ToArray();
            }
        }

        /// <summary>The first enabled camera tagged MainCamera.</summary>
        public static Camera main
        {
            get
            {
                foreach (Camera c in allCameras)
                {
                    if (c.CompareTag("MainCamera")) return c;
                }
                return null;
            }
        }

        internal int pixelWidth
        {
            get { return targetTexture != null ? targetTexture.width : Screen.width; }
        }

        internal int pixelHeight
        {
            get { return targetTexture != null ? targetTexture.height : Screen.height; }
        }

        /// <summary>
        /// Always derived from the pixel size in this stub, while in Unity aspect is public and can
        /// be set.
        /// </summary>
        internal float aspect
        {
            get { return pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f; }
        }

        /// <summary>Viewport coordinates (0..1 across the view) and the depth along the view direction.</summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Transform t = transform;
            Vector3 p = Quaternion.Inverse(t.rotation) * (position - t.position);
            float hx, hy;
            if (orthographic)
            {
                hy = orthographicSize;
                hx = hy * aspect;
            }
            else
            {
                hy = p.z * (float)Math.Tan(fieldOfView * 0.5f * Math.PI / 180.0);
                hx = hy * aspect;
            }
            return new Vector3(0.5f + 0.5f * p.x / hx, 0.5f + 0.5f * p.y / hy, p.z);
        }

        /// <summary>Pixel coordinates (from the bottom left) and the depth along the view direction.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
        }

        /// <summary>Copies the other camera's settings, its transform's place and its layer.</summary>
        public void CopyFrom(Camera other)
        {
            fieldOfView = other.fieldOfView;
            nearClipPlane = other.nearClipPlane;
            farClipPlane = other.farClipPlane;
            orthographic = other.orthographic;
            orthographicSize = other.orthographicSize;
            depth = other.depth;
            cullingMask = other.cullingMask;
            clearFlags = other.clearFlags;
            backgroundColor = other.backgroundColor;
            allowHDR = other.allowHDR;
            allowMSAA = other.allowMSAA;
            renderingPath = other.renderingPath;
            targetTexture = other.targetTexture;
            useOcclusionCulling = other.useOcclusionCulling;
            transform.position = other.transform.position;
            transform.rotation = other.transform.rotation;
            gameObject.layer = other.gameObject.layer;
        }

        /// <summary>Raises onPreCull, then clears the target to the background color when asked to; nothing is drawn.</summary>
        public void Render()
        {
            if (onPreCull != null) onPreCull(this);
            if (targetTexture != null && clearFlags == CameraClearFlags.SolidColor)
            {
                Color[] px = targetTexture.ReadablePixels();
                for (int i = 0; i < px.Length; i++) px[i] = backgroundColor;
            }
        }

        /// <summary>
        /// Draws nothing and ignores faceMask: it returns true for any non-null cubemap, where
        /// Unity renders the chosen faces and can return false.
        /// </summary>
        public bool RenderToCubemap(Cubemap cubemap, int faceMask)
        {
            if (onPreCull != null) onPreCull(this);
            return cubemap != null;
        }

        /// <summary>
        /// Likewise draws nothing and returns true for any non-null target.
        /// </summary>
        public bool RenderToCubemap(RenderTexture cubemap, int faceMask)
        {
            if (onPreCull != null) onPreCull(this);
            return cubemap != null;
        }
    }
}
