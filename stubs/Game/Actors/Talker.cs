// Stand-in for the game, written for this plug-in: Talker.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Talker : MonoBehaviour
{
    public enum Type
    {
        Whisper,
        Normal,
        Shout,
    }
}
