// Stand-in for the game, written for this plug-in: DropTable.
using System;
using System.Collections.Generic;
using UnityEngine;

public class DropTable
{
}
