// Stand-in for the game, written for this plug-in: PlayerController.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>Reads the game's buttons each frame and hands them to the local player's SetControls, the power key to its
/// ActivateGuardianPower; no input reaches the player while a window (inventory, menu, console, map, text input) is open.</summary>
public class PlayerController : MonoBehaviour
{
    private Player m_character;

    private void Awake()
    {
        m_character = GetComponent<Player>();
    }

    private bool TakeInput()
    {
        return m_character == Player.m_localPlayer && m_character.TakeInput() && !Console.IsVisible() && !InventoryGui.IsVisible() && !Menu.IsVisible() && !TextInput.IsVisible() && !Minimap.IsOpen() && !StoreGui.IsVisible();
    }

    private void Update()
    {
        if (m_character == null || m_character != Player.m_localPlayer)
        {
            return;
        }
        if (!TakeInput())
        {
            m_character.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
            return;
        }
        Vector3 move = new Vector3((ZInput.GetButton("Right") ? 1f : 0f) - (ZInput.GetButton("Left") ? 1f : 0f), 0f, (ZInput.GetButton("Forward") ? 1f : 0f) - (ZInput.GetButton("Backward") ? 1f : 0f));
        m_character.SetControls(move.normalized, ZInput.GetButtonDown("Attack"), ZInput.GetButton("Attack"), ZInput.GetButtonDown("SecondaryAttack"), ZInput.GetButton("SecondaryAttack"),
            ZInput.GetButtonDown("Block"), ZInput.GetButton("Block"), ZInput.GetButtonDown("Jump"), ZInput.GetButtonDown("Crouch"), ZInput.GetButton("Run"), false, false);
        if (ZInput.GetButtonDown("GPower") && m_character.ActivateGuardianPower())
        {
            m_character.Message(MessageHud.MessageType.TopLeft, m_character.GetGuardianPowerName() + " is on; ready again in " + m_character.m_guardianPowerCooldown.ToString("0") + " s");
        }
    }
}
