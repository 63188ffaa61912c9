/*
 * Checks whether an id is in FefSrdItemsData.F2Ids by scanning the array.
 */
using System;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

namespace FairyRace
{
    public static partial class FefPotionModels
    {
        /// <summary>
        /// Matching uses string equality, so it is exact and case-sensitive.
        /// </summary>
        public static bool IsF2(string id) => Array.IndexOf(FefSrdItemsData.F2Ids, id) >= 0;
    }
}
