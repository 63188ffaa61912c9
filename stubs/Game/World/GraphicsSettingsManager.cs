// Stand-in for the game, written for this plug-in: GraphicsSettingsManager.
using System;
using System.Collections.Generic;
using UnityEngine;

public class GraphicsSettingsManager
{
}
