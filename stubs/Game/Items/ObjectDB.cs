// Stand-in for the game, written for this plug-in: ObjectDB.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
}
