// Stand-in for the game, written for this plug-in: FootStep.
using System;
using System.Collections.Generic;
using UnityEngine;

public class FootStep : MonoBehaviour
{
}
