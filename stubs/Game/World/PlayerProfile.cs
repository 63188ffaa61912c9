// Stand-in for the game, written for this plug-in: PlayerProfile.
using System;
using System.Collections.Generic;
using UnityEngine;

public class PlayerProfile
{
}
