/*
 * Records the game view as a motion-JPEG file and can drive the main camera along a scripted path.
 * Ensure creates one persistent host object, whose coroutine waits for each frame's end, captures
 * the screen, encodes it as JPEG at quality 88 and appends the bytes to the stream that Start
 * opened. Stop flushes and closes that stream, and the loop then idles. Cam sets a pose function
 * that a pre-cull hook applies to the main camera every frame, independent of recording.
 */
using BepInEx;
using BepInEx.Bootstrap;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using IO = System.IO;

namespace FairyRace
{
    public class FefTrailerRec : MonoBehaviour
    {
        static FefTrailerRec s_inst;
        static IO.FileStream s_fs;
        static System.Reflection.MethodInfo s_encode;
        /// <summary>
        /// Frames counts encoded frames written and Shots counts files opened, and neither is ever
        /// reset.
        /// </summary>
        public static int Frames, Shots;
        public static bool CleanScreen;
        public static string Dir => IO.Path.Combine(BepInEx.Paths.BepInExRootPath, "fef-trailer");
        public static bool Recording => s_fs != null;

        /// <summary>Host the recorder on an object that survives scene loads, hook the camera
        /// pre-cull callback once and make sure the output folder exists.</summary>
        public static void Ensure()
        {
            if (s_inst != null) return;
            GameObject go = new GameObject("FefTrailerRec");
            DontDestroyOnLoad(go);
            s_inst = go.AddComponent<FefTrailerRec>();
            s_inst.StartCoroutine(s_inst.Loop());
            // If the host object has been destroyed, Ensure runs again, and this flag keeps
            // PreCull from being subscribed twice.
            if (!s_hooked) { Camera.onPreCull += PreCull; s_hooked = true; }
            IO.Directory.CreateDirectory(Dir);
        }

        // The scripted pose is re-applied to the main camera before every cull,
        // using the time elapsed since Cam() was called.
        public static System.Func<float, UnityEngine.Pose> CamPose;
        static float s_camT0; static bool s_hooked;
        public static void Cam(System.Func<float, Pose> pose) { CamPose = pose; s_camT0 = Time.time; }
        static void PreCull(Camera c)
        {
            if (CamPose == null || c == null || c != Camera.main) return;
            // The pose uses time since Cam: called at 10s, a cull at 12.5s evaluates pose(2.5);
            // exceptions are swallowed so rendering continues.
            try { var p = CamPose(Time.time - s_camT0); c.transform.SetPositionAndRotation(p.position, p.rotation); }
            catch { }
        }

        public static void Start(string name)
        {
            // Closing any current file first leaves at most one open stream; FileMode.Create
            // overwrites an existing file of the same name.
            Ensure(); Stop();
            s_fs = new IO.FileStream(IO.Path.Combine(Dir, name + ".mjpg"), IO.FileMode.Create, IO.FileAccess.Write);
            Shots++;
        }
        public static void Stop()
        {
            if (s_fs == null) return;
            try { s_fs.Flush(); s_fs.Dispose(); } catch { }
            s_fs = null;
        }
        static byte[] Jpg(Texture2D t, int q)
        {
            // The encoder is found by reflection and cached; if lookup fails it is retried on each
            // call, null is returned and the frame is skipped.
            if (s_encode == null)
                s_encode = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule")
                    ?.GetMethod("EncodeToJPG", new[] { typeof(Texture2D), typeof(int) });
            return s_encode?.Invoke(null, new object[] { t, q }) as byte[];
        }

        IEnumerator Loop()
        {
            var eof = new WaitForEndOfFrame();
            while (true)
            {
                yield return eof;
                if (s_fs == null) continue;
                Texture2D t = null;
                try
                {
                    t = ScreenCapture.CaptureScreenshotAsTexture();
                    var b = Jpg(t, 88);
                    if (b != null) { s_fs.Write(b, 0, b.Length); Frames++; }
                }
                catch (Exception e) { Jotunn.Logger.LogWarning("trailer frame: " + e.Message); }
                finally { if (t != null) Destroy(t); }
            }
        }

        public static Pose Look(Vector3 from, Vector3 at)
            => new Pose(from, Quaternion.LookRotation((at - from).normalized, Vector3.up));
        /// <summary>
        /// Smoothstep after clamping: 0.25 gives 0.0625 × 2.5 = 0.15625, and 0.5 gives 0.5.
        /// </summary>
        public static float Ease(float x) { x = Mathf.Clamp01(x); return x * x * (3f - 2f * x); }
    }
}
