// Stand-in for the game, written for this plug-in: Projectile.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Projectile : MonoBehaviour
{
}
