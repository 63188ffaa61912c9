// Stand-in for the game, written for this plug-in: CinematicsManager.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>Cut-scenes; none play in the stand-in.</summary>
public class CinematicsManager : MonoBehaviour
{
    private static bool s_playing;

    public static bool IsPlaying()
    {
        return s_playing;
    }

    public static bool IsStartedPlaying()
    {
        return s_playing;
    }

    public static void Stop()
    {
        s_playing = false;
    }
}
