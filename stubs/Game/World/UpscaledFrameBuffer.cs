// Stand-in for the game, written for this plug-in: UpscaledFrameBuffer.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>Renders the 3D view at a set height and scales it up.</summary>
public class UpscaledFrameBuffer : MonoBehaviour
{
    private static bool m_autoTargetResolution = true;
    private static uint m_targetResolutionVertical = 1080u;
}
