// Stand-in for the game, written for this plug-in: Bed.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>A bed: Use at night lies the player down in it, asleep; the night passes in their sleep (the clock moves
/// on to the morning), then they wake (SetSleeping(false)) and get up.</summary>
public class Bed : MonoBehaviour, Interactable
{
    private double m_wakeAt;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        Player player = user as Player;
        if (hold || player == null || player.IsAttached() || ZNet.instance == null || EnvMan.instance == null)
        {
            return false;
        }
        if (!EnvMan.IsNight())
        {
            player.Message(MessageHud.MessageType.Center, "You can only sleep at night");
            return false;
        }
        double day = EnvMan.instance.m_dayLengthSec;
        m_wakeAt = (Math.Floor(ZNet.instance.GetTimeSeconds() / day - 0.25) + 1.25) * day; // the next morning (a quarter into a day)
        player.AttachStart(transform, gameObject, true, true, false, "attach_bed", Vector3.up * 0.5f);
        player.SetSleeping(true);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null || !player.IsSleeping() || player.m_attachPoint != transform)
        {
            return;
        }
        if (ZNet.instance.GetTimeSeconds() < m_wakeAt)
        {
            ZNet.instance.SetNetTime(m_wakeAt);
            return;
        }
        player.SetSleeping(false);
        player.AttachStop();
    }
}
