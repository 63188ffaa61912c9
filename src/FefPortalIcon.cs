using System;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace FairyRace
{
    /// <summary>a build-menu icon for the realm portal. Once the game's prefabs are ready, the finished
    /// portal is built on a hidden stage high above the world, photographed by its own camera under its
    /// own pair of lights, and the picture becomes the piece's icon. Done once per session.</summary>
    public static class FefPortalIcon
    {
        private const int Size = 256;
        private static bool s_done;
        public static string LastError = "";

        /// <summary>the finished icon, once it has been rendered.</summary>
        public static Sprite Icon;
        public static Texture2D Tex;

        /// <summary>renders the icon the first time the scene and the local player both exist.</summary>
        public static void Tick()
        {
            if (s_done || ZNetScene.instance == null || Player.m_localPlayer == null) return;
            // The flag is set before rendering, so a failure is logged once and no other attempt
            // is made this session.
            s_done = true; // one go: no retry loop.
            try { Render(); }
            catch (Exception e) { LastError = e.Message; Jotunn.Logger.LogWarning("RealmForge Portal icon: " + e); }
        }

        /// <summary>Build the portal on a stage, put its particles at a settled frame, aim one camera and
        /// two directional lights at it on a layer of their own, render, read the pixels back with the
        /// black background made transparent, and hand the sprite to the portal piece. The stage, camera,
        /// lights and the scene's ambient settings are put back afterwards.</summary>
        public static void Render()
        {
            GameObject prefab = ZNetScene.instance.GetPrefab("FEF_RealmPortal");
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece == null) { LastError = "no piece"; return; }
            // the portal's own base, with the workbench as a fallback.
            RealmTpl table = FefRealmBuild.Tpl(new[] { FefRealmPortalPiece.BaseName, "piece_table", "piece_table_oak" });
            if (table == null) { LastError = "no table template"; return; }
            GameObject stage = new GameObject("fef_icon_stage");
            // The stage sits 9000 m up so that nothing in the world is in front of the camera;
            // layer 31 culling keeps world objects out as well.
            Vector3 at = new Vector3(0f, 9000f, 0f);
            stage.transform.position = at;
            GameObject camObj = null, sun = null, fill = null;
            RenderTexture rt = null;
            Color prevLight = RenderSettings.ambientLight;
            AmbientMode prevMode = RenderSettings.ambientMode;
            bool prevFog = RenderSettings.fog;
            try
            {
                FefRealmPortal.Build(FefRealmBuild.PlaceBase(table, at, Quaternion.identity, Vector3.one, stage.transform).transform, out GameObject _, out int _);
                // everything on the stage goes to layer 31, the only one the camera and lights see.
                foreach (Transform t in stage.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = 31;
                foreach (ParticleSystem ps in stage.GetComponentsInChildren<ParticleSystem>(true))
                {
                    // One second of simulation with a restart puts the particles at a settled
                    // frame before pausing, so the picture isn't taken at their empty first frame.
                    ps.Simulate(1f, true, true);
                    ps.Pause(); // the embers frozen where they are
                }
                bool any = false;
                Bounds b = default;
                foreach (Renderer r in stage.GetComponentsInChildren<Renderer>())
                {
                    // Particle bounds are left out of the framing box so that embers don't shrink
                    // the portal in the picture.
                    if (r is ParticleSystemRenderer) continue;
                    if (!any) { b = r.bounds; any = true; }
                    else b.Encapsulate(r.bounds);
                }
                if (!any) { LastError = "nothing to photograph"; return; }
                camObj = new GameObject("fef_icon_cam");
                Camera cam = camObj.AddComponent<Camera>();
                cam.enabled = false;
                // int.MinValue is only bit 31, so the camera and both lights see layer 31 alone.
                cam.cullingMask = int.MinValue;
                cam.clearFlags = CameraClearFlags.SolidColor;
                cam.backgroundColor = new Color(0, 0, 0, 0);
                cam.renderingPath = RenderingPath.Forward;
                cam.allowHDR = false;
                cam.allowMSAA = true;
                cam.fieldOfView = 26f;
                cam.nearClipPlane = 0.05f;
                cam.farClipPlane = 100f;
                cam.transform.rotation = Quaternion.Euler(32f, -28f, 0f);
                // The distance fits the bounding sphere inside the vertical field of view, and the
                // 0.92 factor brings it slightly closer, so a tight frame can cut the corners.
                float dist = b.extents.magnitude / Mathf.Sin(cam.fieldOfView * 0.5f * Mathf.Deg2Rad) * 0.92f;
                cam.transform.position = b.center - cam.transform.forward * dist;
                sun = new GameObject("fef_icon_sun");
                Light sunLight = sun.AddComponent<Light>();
                sunLight.type = LightType.Directional;
                sunLight.intensity = 1.15f;
                sunLight.color = new Color(1f, 0.95f, 0.88f);
                sunLight.cullingMask = int.MinValue;
                sunLight.shadows = LightShadows.None;
                sun.transform.rotation = Quaternion.Euler(50f, -40f, 0f);
                fill = new GameObject("fef_icon_fill");
                Light fillLight = fill.AddComponent<Light>();
                fillLight.type = LightType.Directional;
                fillLight.intensity = 0.45f;
                fillLight.color = new Color(0.8f, 0.85f, 1f);
                fillLight.cullingMask = int.MinValue;
                fillLight.shadows = LightShadows.None;
                fill.transform.rotation = Quaternion.Euler(20f, 140f, 0f);
                RenderSettings.ambientMode = AmbientMode.Flat;
                RenderSettings.ambientLight = new Color(0.55f, 0.52f, 0.5f);
                RenderSettings.fog = false;
                // A 24-bit depth buffer is needed for the portal's parts to cover each other
                // properly.
                rt = RenderTexture.GetTemporary(Size, Size, 24, RenderTextureFormat.ARGB32);
                cam.targetTexture = rt;
                cam.Render();
                // ReadPixels reads from RenderTexture.active, so the target is made active only
                // for the read and then put back.
                RenderTexture prevActive = RenderTexture.active;
                RenderTexture.active = rt;
                Texture2D tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false) { name = "fef_portal_icon" };
                tex.ReadPixels(new Rect(0, 0, Size, Size), 0, 0);
                // alpha from brightness: the black background becomes transparent.
                Color[] px = tex.GetPixels();
                // Any pixel whose RGB sum is at or below 0.02 becomes fully transparent, very dark
                // parts of the portal included; the rest are fully opaque.
                for (int i = 0; i < px.Length; i++) { Color c = px[i]; px[i].a = c.r + c.g + c.b > 0.02f ? 1f : 0f; }
                tex.SetPixels(px);
                tex.Apply();
                RenderTexture.active = prevActive;
                cam.targetTexture = null;
                Tex = tex;
                Icon = Sprite.Create(tex, new Rect(0, 0, Size, Size), new Vector2(0.5f, 0.5f), 100f);
                Icon.name = "fef_portal_icon";
                // Changing the prefab's Piece changes the build-menu icon for every portal.
                piece.m_icon = Icon;
                LastError = "";
                Jotunn.Logger.LogInfo($"RealmForge Portal: build-menu icon photographed ({Size}px)");
            }
            finally
            {
                RenderSettings.ambientLight = prevLight;
                RenderSettings.ambientMode = prevMode;
                RenderSettings.fog = prevFog;
                if (rt != null) RenderTexture.ReleaseTemporary(rt);
                if (camObj != null) Object.Destroy(camObj);
                if (sun != null) Object.Destroy(sun);
                if (fill != null) Object.Destroy(fill);
                // Object.Destroy waits until the end of the frame, so the stage is still there for
                // the rest of this frame.
                Object.Destroy(stage);
            }
        }
    }
}
