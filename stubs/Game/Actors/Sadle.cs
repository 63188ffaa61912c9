// Stand-in for the game, written for this plug-in: Sadle.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Lets a seated player steer the mount. The rider's ID is kept in the network record when that is
/// valid, and is cleared once that player no longer controls this saddle. Forward input walks, or
/// runs while stamina is above zero. Running drains stamina, at the swim rate when swimming;
/// otherwise stamina regenerates at the hungry or fed rate. Stamina is clamped to the maximum, and
/// an unset value reads as full.
/// </summary>
public class Sadle : MonoBehaviour, Interactable, Hoverable
{
    public enum Speed
    {
        Stop,
        Walk,
        Run,
    }

    public string m_hoverText = "";
    public float m_maxUseRange = 10f;
    public Transform m_attachPoint;
    public Vector3 m_detachOffset = new Vector3(0f, 0.5f, 0f);
    public string m_attachAnimation = "attach_lox";
    public float m_maxStamina = 100f;
    public float m_runStaminaDrain = 10f;
    public float m_swimStaminaDrain = 10f;
    public float m_staminaRegen = 10f;
    public float m_staminaRegenHungry = 10f;
    public Speed m_speed;
    public Vector3 m_controlDir;

    private Character m_character;
    private Tameable m_tambable;
    private ZNetView m_nview;
    private long m_user;
    private float m_stamina = -1f;

    public void Awake()
    {
        m_character = GetComponentInParent<Character>();
        m_tambable = GetComponentInParent<Tameable>();
        m_nview = GetComponentInParent<ZNetView>();
    }

    public void Update()
    {
        float dt = Time.deltaTime;
        if (m_user != 0L && !HaveValidUser())
        {
            SetUser(0L);
        }
        bool hungry = m_tambable != null && m_tambable.IsHungry();
        if (m_speed != Speed.Run || m_user == 0L)
        {
            SetStamina(GetStamina() + (hungry ? m_staminaRegenHungry : m_staminaRegen) * dt);
        }
    }

    private ZDO GetZDO()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;
    }

    public Character GetCharacter()
    {
        return m_character;
    }

    public float GetStamina()
    {
        ZDO zdo = GetZDO();
        float stamina = zdo != null ? zdo.GetFloat("stamina", m_stamina) : m_stamina;
        return stamina < 0f ? m_maxStamina : stamina;
    }

    public void SetStamina(float stamina)
    {
        m_stamina = Mathf.Clamp(stamina, 0f, m_maxStamina);
        ZDO zdo = GetZDO();
        if (zdo != null)
        {
            zdo.Set("stamina", m_stamina);
        }
    }

    public long GetUser()
    {
        ZDO zdo = GetZDO();
        return zdo != null ? zdo.GetLong("user", m_user) : m_user;
    }

    private void SetUser(long user)
    {
        m_user = user;
        ZDO zdo = GetZDO();
        if (zdo != null)
        {
            zdo.Set("user", user);
        }
    }

    public bool HaveValidUser()
    {
        long user = GetUser();
        if (user == 0L)
        {
            return false;
        }
        foreach (Player p in Player.GetAllPlayers())
        {
            if (p != null && p.GetPlayerID() == user && p.GetDoodadController() == this)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Seats the player on the saddle and hands it the steering.</summary>
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || m_character == null)
        {
            return false;
        }
        Player player = character as Player;
        if (player == null)
        {
            return false;
        }
        Vector3 seat = m_attachPoint != null ? m_attachPoint.position : transform.position;
        if (Vector3.Distance(player.transform.position, seat) > m_maxUseRange)
        {
            return false;
        }
        if (HaveValidUser() && GetUser() != player.GetPlayerID())
        {
            player.Message(MessageHud.MessageType.Center, "$msg_inuse", 0, null);
            return false;
        }
        SetUser(player.GetPlayerID());
        player.StartDoodadControl(this);
        player.AttachStart(m_attachPoint, m_character.gameObject, false, false, false, m_attachAnimation, m_detachOffset, null);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    internal void OnUseStop(Player player)
    {
        if (player != null && GetUser() == player.GetPlayerID())
        {
            SetUser(0L);
        }
        m_speed = Speed.Stop;
        if (m_character != null)
        {
            m_character.SetMoveDir(Vector3.zero);
        }
    }

    /// <summary>Steers the mount: forward input walks or runs it along the look direction.</summary>
    public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block)
    {
        if (m_character == null)
        {
            return;
        }
        Vector3 flat = lookDir;
        flat.y = 0f;
        if (flat.magnitude > 0.01f)
        {
            m_controlDir = flat.normalized;
        }
        if (moveDir.z > 0.1f || autoRun)
        {
            m_speed = (run || autoRun) && GetStamina() > 0f ? Speed.Run : Speed.Walk;
        }
        else if (moveDir.z < -0.1f || block)
        {
            m_speed = Speed.Stop;
        }
        if (m_speed == Speed.Run)
        {
            SetStamina(GetStamina() - (m_character.IsSwimming() ? m_swimStaminaDrain : m_runStaminaDrain) * Time.deltaTime);
        }
        m_character.SetRun(m_speed == Speed.Run);
        m_character.SetMoveDir(m_speed == Speed.Stop ? Vector3.zero : m_controlDir);
        m_character.SetLookDir(m_controlDir, 0f);
    }

    public string GetHoverName()
    {
        return m_hoverText;
    }

    public string GetHoverText()
    {
        return m_hoverText;
    }
}
