// Stand-in for the game, written for this plug-in: IDestructible.
using System;
using System.Collections.Generic;
using UnityEngine;

public interface IDestructible
{
    void Damage(HitData hit);
}
