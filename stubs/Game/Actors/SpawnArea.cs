// Stand-in for the game, written for this plug-in: SpawnArea.
using System;
using System.Collections.Generic;
using UnityEngine;

public class SpawnArea : MonoBehaviour
{
    public void Awake()
    {
    }
}
