/*
 * Plays an acid burst at a character that has died once a coroutine delay of PickerHoldSeconds has
 * passed.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace FairyRace
{
    public partial class FairyTraits : MonoBehaviour
    {
        void AcidBurstOnDeath(Character c)
        {
            if ((Object)c != (Object)null)
                StartCoroutine(Delayed(PickerHoldSeconds, delegate
                {
                    // The burst fires only if the character is destroyed or dead by then. A
                    // destroyed one uses the player's position.
                    if ((Object)c == (Object)null || c.IsDead())
                        FefVisuals.Burst((Object)c != (Object)null ? c.GetCenterPoint() : _player.transform.position, Dmg5.Acid, 2.5f, true);
                }));
        }
    }
}
