// Stand-in for the game, written for this plug-in: SpawnSystem.
using System;
using System.Collections.Generic;
using UnityEngine;

public class SpawnSystem : MonoBehaviour
{
    public class SpawnData
    {
    }
}
