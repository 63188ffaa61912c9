// Stand-in for the game, written for this plug-in: UserInfo.
using System;
using System.Collections.Generic;
using UnityEngine;

public class UserInfo
{
}
