/*
 * Damage kinds and their effects, with None as the default effect.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    public enum RaceDamageKind { Fire, Frost, Poison, Spirit, Lightning }

    public enum RaceDamageEffect { None, ResistOneTier, Immune }
}
