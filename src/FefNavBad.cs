/*
 * Pairs two positions with a count and a time value named Until.
 */
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    public struct FefNavBad
    {
        public Vector3 A;
        public Vector3 B;
        public int Count;
        public float Until;
    }
}
