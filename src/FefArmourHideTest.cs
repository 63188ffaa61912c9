/*
 * Shown switches RaceModel.HideArmour off for the local player and returns a handle whose Dispose
 * writes the earlier value back. Each direction sets the switch first, then calls
 * FefArmourHide.Reset and then Tick.
 */
using System;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace FairyRace
{
    // test handle: switch the armour hiding off until disposed, then restore the old setting
    public static class FefArmourHideTest
    {
        public static IDisposable Shown()
        {
            // The old value is captured before the write, so disposing restores whatever was set,
            // even when it was already false.
            Restore r = new Restore(RaceModel.HideArmour);
            RaceModel.HideArmour = false;
            FefArmourHide.Reset();
            FefArmourHide.Tick(Player.m_localPlayer);
            return r;
        }

        private sealed class Restore : IDisposable
        {
            private readonly bool _was;

            public Restore(bool was)
            {
                this._was = was;
            }

            public void Dispose()
            {
                RaceModel.HideArmour = this._was;
                FefArmourHide.Reset();
                FefArmourHide.Tick(Player.m_localPlayer);
            }
        }
    }
}
