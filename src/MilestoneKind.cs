/*
 * Four milestone kinds, with Boss as the default.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    public enum MilestoneKind { Boss, Item, Dungeon, Event }
}
