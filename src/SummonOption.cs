using System;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// A creature a summon can call up: an existing creature prefab plus its display data.
    /// </summary>
    public class SummonOption
    {
        public string Prefab;     // the real creature's prefab name
        public string Name;
        public string Cr;
        public string Kind;       // "Medium Beast" etc.; the first word is the size
        public string Trophy;
        public float  CrV;

        /// <summary>
        /// The size is the first word of Kind, and Medium when Kind is empty; "Large Beast" gives
        /// "Large".
        /// </summary>
        public string Size { get { return string.IsNullOrEmpty(Kind) ? "Medium" : Kind.Split(' ')[0]; } }
    }
}
