// Stand-in for UnityEngine, written for this plug-in: SystemInfo.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>This machine as the engine reports it, with the null graphics device of a headless run.</summary>
    public class SystemInfo
    {
        public static string operatingSystem { get { return RuntimeInformation.OSDescription; } }
        public static string processorType { get { return RuntimeInformation.ProcessArchitecture + " (" + Environment.ProcessorCount + " threads)"; } }
        public static string graphicsDeviceName { get { return "Null Device"; } }
        public static GraphicsDeviceType graphicsDeviceType { get { return GraphicsDeviceType.Null; } }
        public static bool supportsAsyncGPUReadback { get { return false; } }
    }
}
