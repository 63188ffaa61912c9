/*
 * Seventeen item kinds, with Potion as the default.
 */
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    public enum SrdKind { Potion, Food, Throwable, Worn, Charged, Rune, Material, Consumable, Relic, Wondrous, Focus, Wear, Aid, Continuous, Glue, Meat, Status }
}
