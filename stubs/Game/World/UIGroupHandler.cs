// Stand-in for the game, written for this plug-in: UIGroupHandler.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>A group of UI elements that can have the gamepad's focus.</summary>
public class UIGroupHandler : MonoBehaviour
{
    private bool m_active;

    public bool IsActive => m_active;

    public void SetActive(bool active)
    {
        m_active = active;
    }
}
