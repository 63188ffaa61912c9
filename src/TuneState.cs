using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// The dev tune of one object's materials: the colour each material property had when first
    /// tinted, and the tint, normal scale and smoothness last set per part, keyed by the text typed.
    /// A new object starts a new state.
    /// </summary>
    internal sealed class TuneState
    {
        public GameObject Owner;
        public readonly Dictionary<int, Color> BaseColor = new Dictionary<int, Color>();
        public readonly Dictionary<string, Vector3> Tint = new Dictionary<string, Vector3>();
        public readonly Dictionary<string, float> Normal = new Dictionary<string, float>();
        public readonly Dictionary<string, float> Smooth = new Dictionary<string, float>();
    }
}
