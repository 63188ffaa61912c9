// Stand-in for the game, written for this plug-in: ItemDrop.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public enum AnimationState
        {
            Bow,
            Crossbow,
            OneHanded,
        }
        public enum ArmorBodyParts
        {
        }
        public enum ArmorMaterialType
        {
        }
        public enum HelmetHairType
        {
            Default,
            Full,
            Hat,
            Hidden,
            HiddenHat,
        }
        public enum ItemType
        {
            Ammo,
            AmmoNonEquipable,
            Attach_Atgeir,
            Bow,
            Chest,
            Consumable,
            Customization,
            Fish,
            Hands,
            Helmet,
            Legs,
            Material,
            Misc,
            OneHandedWeapon,
            Shield,
            Shoulder,
            Tool,
            Torch,
            Trinket,
            Trophy,
            TwoHandedWeapon,
            TwoHandedWeaponLeft,
            Utility,
        }
        public class SharedData
        {
        }
    }
}
