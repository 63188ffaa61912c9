/*
 * Puts the Sets array for Shield, picked by variant, on the MeshRenderer and records the chosen
 * index in Shown.
 */
using UnityEngine;

namespace FairyRace
{
    public class FefShieldFace : MonoBehaviour, IEquipmentVisual
    {
        public string Shield;
        public int Shown = -1;
        public static readonly System.Collections.Generic.Dictionary<string, Material[][]> Sets = new System.Collections.Generic.Dictionary<string, Material[][]>();

        public void Setup(int variant)
        {
            Material[][] arr;
            // A null key, a missing entry or an empty array leaves both materials and Shown
            // unchanged.
            if (Shield == null || !Sets.TryGetValue(Shield, out arr) || arr.Length == 0) return;
            // Variant 7 with three arrays uses index 2, and a negative variant uses 0.
            int i = Mathf.Clamp(variant, 0, arr.Length - 1);
            var mr = GetComponent<MeshRenderer>();
            if (mr != null) mr.sharedMaterials = arr[i];
            // Updated even when no MeshRenderer is found.
            Shown = i;
        }
    }
}
