// Stand-in for the game, written for this plug-in: AudioMan.
using System;
using System.Collections.Generic;
using UnityEngine;

public class AudioMan : MonoBehaviour
{
    public static AudioMan instance;

    private void Awake()
    {
        instance = this;
    }

    public void Start()
    {
    }
}
