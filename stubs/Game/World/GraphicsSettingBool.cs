// Stand-in for the game, written for this plug-in: GraphicsSettingBool.
using System;
using System.Collections.Generic;
using UnityEngine;

public class GraphicsSettingBool
{
}
