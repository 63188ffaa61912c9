/*
 * Attaches a RodTool reference to a game object as a component.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Jotunn.Managers;
using Logger = Jotunn.Logger;

namespace FairyRace
{
    public class FefRodPiece : MonoBehaviour
    {
        public RodTool Tool;
    }
}
