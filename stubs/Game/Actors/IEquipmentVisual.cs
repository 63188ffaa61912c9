// Stand-in for the game, written for this plug-in: IEquipmentVisual.
using System;
using System.Collections.Generic;
using UnityEngine;

public interface IEquipmentVisual
{
    void Setup(int variant);
}
