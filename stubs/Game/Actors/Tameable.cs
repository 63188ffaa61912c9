// Stand-in for the game, written for this plug-in: Tameable.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Every three seconds, a fed, unalerted creature loses three seconds of taming time, and reaching
/// zero tames it. Eating an item resets the feeding timer, and a creature with no feeding recorded
/// counts as hungry. Name, feeding time, taming time and saddle state use the network record when
/// valid, and fields otherwise. Interacting with a tamed, commandable creature toggles whether it
/// follows the user. Using the saddle item on a tamed creature fits the saddle once and takes one
/// item.
/// </summary>
public class Tameable : MonoBehaviour, Interactable, Hoverable
{
    public float m_fedDuration = 30f;
    public float m_tamingTime = 1800f;
    public bool m_commandable;
    public EffectList m_sootheEffect = new EffectList();
    public ItemDrop m_saddleItem;
    public Sadle m_saddle;
    public ZNetView m_nview;

    private Character m_character;
    private MonsterAI m_monsterAI;
    private long m_lastFed;
    private float m_tameTimeLeft = -1f;
    private float m_updateTimer;
    private bool m_haveSaddle;
    private string m_name = "";

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_monsterAI = GetComponent<MonsterAI>();
        if (m_monsterAI != null)
        {
            m_monsterAI.m_onConsumedItem += OnConsumedItem;
        }
        ZDO zdo = GetZDO();
        if (zdo != null)
        {
            m_name = zdo.GetString("TamedName", "");
        }
        if (m_saddle != null)
        {
            m_saddle.gameObject.SetActive(HaveSaddleSet());
        }
    }

    public void Update()
    {
        if (m_saddle != null && m_saddle.gameObject.activeSelf != HaveSaddleSet())
        {
            m_saddle.gameObject.SetActive(HaveSaddleSet());
        }
        m_updateTimer += Time.deltaTime;
        if (m_updateTimer >= 3f)
        {
            m_updateTimer = 0f;
            TamingUpdate();
        }
    }

    private ZDO GetZDO()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;
    }

    private static DateTime Now()
    {
        return ZNet.instance != null ? ZNet.instance.GetTime() : DateTime.Now;
    }

    private float GetTameTimeLeft()
    {
        ZDO zdo = GetZDO();
        float left = zdo != null ? zdo.GetFloat("TameTimeLeft", m_tameTimeLeft) : m_tameTimeLeft;
        return left < 0f ? m_tamingTime : left;
    }

    private void SetTameTimeLeft(float left)
    {
        m_tameTimeLeft = left;
        ZDO zdo = GetZDO();
        if (zdo != null)
        {
            zdo.Set("TameTimeLeft", left);
        }
    }

    private bool HaveSaddleSet()
    {
        ZDO zdo = GetZDO();
        return zdo != null ? zdo.GetBool("HaveSaddle", m_haveSaddle) : m_haveSaddle;
    }

    /// <summary>Brings a fed, calm creature closer to tame; it is tamed when the time runs out.</summary>
    public void TamingUpdate()
    {
        if (m_character == null || IsTamed() || IsHungry() || (m_monsterAI != null && m_monsterAI.IsAlerted()))
        {
            return;
        }
        float left = GetTameTimeLeft() - 3f;
        SetTameTimeLeft(left);
        if (left <= 0f)
        {
            Tame();
        }
    }

    public void Tame()
    {
        if (m_character == null)
        {
            return;
        }
        m_character.SetTamed(true);
        SetTameTimeLeft(0f);
        if (m_monsterAI != null)
        {
            m_monsterAI.SetAlerted(false);
            m_monsterAI.m_targetCreature = null;
        }
        if (m_sootheEffect != null)
        {
            m_sootheEffect.Create(transform.position, transform.rotation, null);
        }
    }

    public bool IsTamed()
    {
        return m_character != null && m_character.IsTamed();
    }

    public bool IsHungry()
    {
        ZDO zdo = GetZDO();
        long lastFed = zdo != null ? zdo.GetLong("TameLastFeeding", m_lastFed) : m_lastFed;
        return (Now() - new DateTime(lastFed)).TotalSeconds > m_fedDuration;
    }

    public void ResetFeedingTimer()
    {
        m_lastFed = Now().Ticks;
        ZDO zdo = GetZDO();
        if (zdo != null)
        {
            zdo.Set("TameLastFeeding", m_lastFed);
        }
    }

    public void OnConsumedItem(ItemDrop item)
    {
        ResetFeedingTimer();
        if (m_sootheEffect != null)
        {
            m_sootheEffect.Create(transform.position, transform.rotation, null);
        }
    }

    public bool HaveSaddle()
    {
        return m_saddle != null && HaveSaddleSet();
    }

    public void SetSaddle(bool enabled)
    {
        m_haveSaddle = enabled;
        ZDO zdo = GetZDO();
        if (zdo != null)
        {
            zdo.Set("HaveSaddle", enabled);
        }
        if (m_saddle != null)
        {
            m_saddle.gameObject.SetActive(enabled);
        }
    }

    public string GetStatusString()
    {
        if (IsTamed())
        {
            return IsHungry() ? "$hud_tame, $hud_tamehungry" : "$hud_tame, $hud_tamehappy";
        }
        return IsHungry() ? "$hud_tamehungry" : "$hud_tameinprogress";
    }

    public string GetHoverName()
    {
        if (m_name.Length > 0)
        {
            return m_name;
        }
        return m_character != null ? m_character.GetHoverName() : "";
    }

    public string GetHoverText()
    {
        return GetHoverName() + " ( " + GetStatusString() + " )";
    }

    public void SetText(string text)
    {
        m_name = text ?? "";
        ZDO zdo = GetZDO();
        if (zdo != null)
        {
            zdo.Set("TamedName", m_name);
        }
    }

    /// <summary>A tamed, commandable creature follows the user, or stays when it already does.</summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || user == null || !IsTamed() || !m_commandable || m_monsterAI == null)
        {
            return false;
        }
        if (m_monsterAI.GetFollowTarget() == user.gameObject)
        {
            m_monsterAI.SetFollowTarget(null);
            m_monsterAI.SetPatrolPoint();
            user.Message(MessageHud.MessageType.Center, GetHoverName() + " $hud_tamestay", 0, null);
        }
        else
        {
            m_monsterAI.ResetPatrolPoint();
            m_monsterAI.SetFollowTarget(user.gameObject);
            user.Message(MessageHud.MessageType.Center, GetHoverName() + " $hud_tamefollow", 0, null);
        }
        return true;
    }

    /// <summary>Takes the saddle item from the user and puts the saddle on.</summary>
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (user == null || item == null || m_saddleItem == null || !IsTamed())
        {
            return false;
        }
        if (item.m_shared.m_name != m_saddleItem.m_itemData.m_shared.m_name)
        {
            return false;
        }
        if (HaveSaddle())
        {
            user.Message(MessageHud.MessageType.Center, GetHoverName() + " $hud_saddle_already", 0, null);
            return true;
        }
        SetSaddle(true);
        user.GetInventory().RemoveItem(item, 1);
        return true;
    }
}
