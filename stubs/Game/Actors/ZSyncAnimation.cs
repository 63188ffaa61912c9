// Stand-in for the game, written for this plug-in: ZSyncAnimation.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZSyncAnimation : MonoBehaviour
{
    private Animator m_animator;

    public void Awake()
    {
        m_animator = GetComponentInChildren<Animator>();
    }

    public void SetTrigger(string name)
    {
        // Only the local animator is set here; the game's class sends the trigger to every peer.
        RPC_SetTrigger(0L, name);
    }

    public void RPC_SetTrigger(long sender, string name)
    {
        if (m_animator != null && !string.IsNullOrEmpty(name))
        {
            m_animator.SetTrigger(name);
        }
    }

    public void SetBool(string name, bool value)
    {
        SetBool(Animator.StringToHash(name), value);
    }

    public void SetBool(int hash, bool value)
    {
        if (m_animator != null)
        {
            m_animator.SetBool(hash, value);
        }
    }
}
