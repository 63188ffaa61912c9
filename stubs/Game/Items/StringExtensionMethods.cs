// Stand-in for the game, written for this plug-in: StringExtensionMethods.
using System;
using System.Collections.Generic;
using UnityEngine;

public class StringExtensionMethods
{
}
