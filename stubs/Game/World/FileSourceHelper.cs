// Stand-in for the game, written for this plug-in: FileSourceHelper.
using System;
using System.Collections.Generic;
using UnityEngine;

public class FileSourceHelper
{
}
