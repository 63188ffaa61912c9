/*
 * Targeting shapes, where None is zero and means no shape.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    public enum TargetShape { None, Single, Bolt, Area, Cone, Line, Aura, Ally, Self }
}
