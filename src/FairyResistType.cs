/*
 * Names the four resistance types, with Fire as the default.
 */
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    public enum FairyResistType { Fire, Frost, Lightning, Poison }
}
