// Stand-in for the game, written for this plug-in: CharacterAnimEvent.
using System;
using System.Collections.Generic;
using UnityEngine;

public class CharacterAnimEvent : MonoBehaviour
{
    public Animator m_animator;
    public Character m_character;

    public void Awake()
    {
        m_character = GetComponentInParent<Character>();
        m_animator = GetComponent<Animator>();
    }

    public void LateUpdate()
    {
        if (m_animator != null && m_character != null)
        {
            OnAnimatorIK(0);
        }
    }

    /// <summary>The inverse-kinematics pass: a living character's head follows where it looks.</summary>
    public void OnAnimatorIK(int layerIndex)
    {
        if (m_animator == null || m_character == null)
        {
            return;
        }
        m_animator.SetLookAtWeight(m_character.IsDead() ? 0f : 1f);
    }
}
