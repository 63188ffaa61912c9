// Stand-in for the game, written for this plug-in: ItemStyle.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ItemStyle : MonoBehaviour
{
}
