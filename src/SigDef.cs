/*
 * Plain data for one sigil: its id, name, style, kind, range, duration, cooldown and weapon
 * filter.
 */
using System;
using UnityEngine;

namespace FairyRace
{
    /// <summary>A sigil definition.</summary>
    public class SigDef
    {
        public string Id;
        public string Name;
        public string Style;
        public SigKind Kind;
        public float Range;
        public float Duration;
        public float Cooldown;
        public string WeaponFilter;
    }
}
