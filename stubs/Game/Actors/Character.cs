// Stand-in for the game, written for this plug-in: Character.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour
{
    public enum Faction
    {
        AnimalsVeg,
        Boss,
        Demon,
        Dverger,
        ForestMonsters,
        MistlandsMonsters,
        MountainMonsters,
        PlainsMonsters,
        Players,
        SeaMonsters,
        Undead,
    }
}
