/*
 * Plain data record for a hire: name, race, class and subclass text plus two flags, with no logic.
 */
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;
using ItemType = ItemDrop.ItemData.ItemType;
using ArmorMat  = ItemDrop.ItemData.ArmorMaterialType;
using ArmorSlot = ItemDrop.ItemData.ArmorBodyParts;

namespace FairyRace
{
    public class HireSpec
    {
        public string Name, Race, Class, Subclass;
        public bool   Female, Custom;
    }
}
