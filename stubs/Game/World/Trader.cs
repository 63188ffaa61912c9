// Stand-in for the game, written for this plug-in: Trader.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Trader : MonoBehaviour
{
    public class TradeItem
    {
    }
}
