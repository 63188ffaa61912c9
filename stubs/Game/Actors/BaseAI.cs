// Stand-in for the game, written for this plug-in: BaseAI.
using System;
using System.Collections.Generic;
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    public float m_viewRange = 50f;
    public float m_viewAngle = 90f;
    public float m_hearRange = 20f;
    public bool m_passiveAggresive;
    public bool m_aggravatable;
    public bool m_canBeAlerted = true;
    public EffectList m_alertedEffects = new EffectList();
    public EffectList m_idleSound = new EffectList();
    public float m_idleSoundInterval = 5f;
    public float m_idleSoundChance = 0.5f;
    public Pathfinding.AgentType m_pathAgentType = Pathfinding.AgentType.Humanoid;
    public float m_moveMinAngle = 10f;
    public bool m_smoothMovement = true;
    public bool m_avoidFire;
    public bool m_afraidOfFire;
    public bool m_avoidWater = true;
    public bool m_avoidLand;
    public string m_spawnMessage = "";
    public string m_deathMessage = "";
    public string m_alertedMessage = "";
    public float m_fleeRange = 25f;
    public float m_fleeAngle = 45f;
    public float m_fleeInterval = 2f;
    public bool m_randomFly;
    public float m_chanceToTakeoff = 1f;
    public float m_chanceToLand = 1f;
    public float m_groundDuration = 10f;
    public float m_airDuration = 10f;
    public float m_maxLandAltitude = 5f;
    public float m_takeoffTime = 5f;
    public float m_flyAltitudeMin = 3f;
    public float m_flyAltitudeMax = 10f;
    public float m_flyAbsMinAltitude = 32f;
    public float m_randomMoveInterval = 5f;
    public float m_randomMoveRange = 4f;
    public Vector3 m_randomMoveTarget;
    public float m_randomMoveUpdateTimer;
    public bool m_reachedRandomMoveTarget = true;
    public Vector3 m_spawnPoint;
    public Character m_character;

    protected ZNetView m_nview;
    private bool m_alerted;
    private bool m_huntPlayer;
    private bool m_patrol;
    private Vector3 m_patrolPoint;

    public virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_spawnPoint = transform.position;
        m_randomMoveTarget = m_spawnPoint;
        ZDO zdo = GetZDO();
        if (zdo != null)
        {
            m_spawnPoint = zdo.GetVec3("spawnpoint", m_spawnPoint);
            zdo.Set("spawnpoint", m_spawnPoint);
            m_alerted = zdo.GetBool("alert", false);
            m_huntPlayer = zdo.GetBool("huntplayer", false);
            m_patrol = zdo.GetBool("patrol", false);
            m_patrolPoint = zdo.GetVec3("patrolPoint", m_spawnPoint);
        }
    }

    public virtual void FixedUpdate()
    {
        if (m_character == null || m_character.IsDead() || (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()))
        {
            return;
        }
        UpdateAI(Time.fixedDeltaTime);
    }

    protected ZDO GetZDO()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;
    }

    /// <summary>One step of thinking; the creatures override it.</summary>
    public virtual bool UpdateAI(float dt)
    {
        // In this stub, the base step only advances the random-move timer. The game's base
        // UpdateAI also does other per-step work, such as regeneration and taking off and landing
        // for flyers.
        m_randomMoveUpdateTimer += dt;
        return true;
    }

    public virtual Character GetTargetCreature()
    {
        return null;
    }

    internal virtual void OnDamaged(float damage, Character attacker)
    {
        if (m_canBeAlerted)
        {
            SetAlerted(true);
        }
    }

    // ---- alert and hunting ----

    public bool IsAlerted()
    {
        return m_alerted;
    }

    public void SetAlerted(bool alert)
    {
        if (m_alerted == alert)
        {
            return;
        }
        m_alerted = alert;
        ZDO zdo = GetZDO();
        if (zdo != null)
        {
            zdo.Set("alert", alert);
        }
        if (alert && m_alertedEffects != null)
        {
            m_alertedEffects.Create(transform.position, Quaternion.identity, transform);
        }
    }

    public void Alert()
    {
        SetAlerted(true);
    }

    public bool HuntPlayer()
    {
        return m_huntPlayer;
    }

    public void SetHuntPlayer(bool hunt)
    {
        m_huntPlayer = hunt;
        ZDO zdo = GetZDO();
        if (zdo != null)
        {
            zdo.Set("huntplayer", hunt);
        }
    }

    public virtual bool IsSleeping()
    {
        return false;
    }

    // ---- who is an enemy ----

    private static Character.Faction SideOf(Character c)
    {
        return c.IsTamed() ? Character.Faction.Players : c.GetFaction();
    }

    /// <summary>Players fight everything but their own and the dvergr; creatures of different sides fight each other.</summary>
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b)
        {
            return false;
        }
        if (a.m_group.Length > 0 && a.m_group == b.m_group)
        {
            return false;
        }
        Character.Faction fa = SideOf(a);
        Character.Faction fb = SideOf(b);
        if (fa == Character.Faction.Players && fb == Character.Faction.Players)
        {
            Player pa = a as Player;
            Player pb = b as Player;
            return pa != null && pb != null && pa.IsPVPEnabled() && pb.IsPVPEnabled();
        }
        if (fa == Character.Faction.Players || fb == Character.Faction.Players)
        {
            Character other = fa == Character.Faction.Players ? b : a;
            if (SideOf(other) == Character.Faction.Dverger)
            {
                BaseAI ai = other.GetBaseAI();
                return ai != null && ai.m_aggravatable && ai.IsAlerted();
            }
            return true;
        }
        if (fa == fb || fa == Character.Faction.AnimalsVeg || fb == Character.Faction.AnimalsVeg || fa == Character.Faction.Boss || fb == Character.Faction.Boss)
        {
            return false;
        }
        return true;
    }

    public bool IsEnemy(Character other)
    {
        return IsEnemy(m_character, other);
    }

    /// <summary>The nearest living enemy this creature can sense.</summary>
    public Character FindEnemy()
    {
        Humanoid self = m_character as Humanoid;
        if (self != null && self.m_aiCannotTargetOthers)
        {
            return null;
        }
        Character best = null;
        float bestDist = float.MaxValue;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == null || c.IsDead() || !IsEnemy(c))
            {
                continue;
            }
            Humanoid h = c as Humanoid;
            if (h != null && h.m_aiSkipTarget)
            {
                continue;
            }
            if (!CanSenseTarget(c))
            {
                continue;
            }
            float d = Vector3.Distance(c.transform.position, transform.position);
            if (d < bestDist)
            {
                best = c;
                bestDist = d;
            }
        }
        return best;
    }

    // ---- senses ----

    public static bool CanSenseTarget(Transform me, Vector3 eyePoint, float hearRange, float viewRange, float viewAngle, bool alerted, bool passiveAggresive, Character target, bool useRandomChance, bool alwaysSeeTarget)
    {
        if (me == null || target == null)
        {
            return false;
        }
        Player player = target as Player;
        if (player != null && player.InGhostMode())
        {
            return false;
        }
        float d = Vector3.Distance(target.transform.position, me.position);
        if (d < hearRange && (player == null || d < player.GetNoiseRange()))
        {
            return true;
        }
        if (d > viewRange * target.GetStealthFactor())
        {
            return false;
        }
        if (alerted || alwaysSeeTarget)
        {
            return true;
        }
        return Vector3.Angle(me.forward, target.GetCenterPoint() - eyePoint) <= viewAngle * 0.5f;
    }

    public bool CanSenseTarget(Character target)
    {
        return CanHearTarget(target) || CanSeeTarget(target);
    }

    public bool CanHearTarget(Character target)
    {
        if (target == null)
        {
            return false;
        }
        Player player = target as Player;
        if (player != null && player.InGhostMode())
        {
            return false;
        }
        float d = Vector3.Distance(target.transform.position, transform.position);
        return d < m_hearRange && (player == null || d < player.GetNoiseRange());
    }

    public bool CanSeeTarget(Character target)
    {
        if (target == null || m_character == null)
        {
            return false;
        }
        Player player = target as Player;
        if (player != null && player.InGhostMode())
        {
            return false;
        }
        float d = Vector3.Distance(target.transform.position, transform.position);
        if (d > m_viewRange * target.GetStealthFactor())
        {
            return false;
        }
        // No line-of-sight test is made here, so a target behind a wall still counts as seen when
        // it is within range and inside the cone. The game's CanSeeTarget also casts a ray to
        // check that nothing blocks the view.
        return IsAlerted() || Vector3.Angle(transform.forward, target.GetCenterPoint() - m_character.GetEyePoint()) <= m_viewAngle * 0.5f;
    }

    // ---- moving ----

    public void StopMoving()
    {
        if (m_character != null)
        {
            m_character.SetMoveDir(Vector3.zero);
        }
    }

    public void MoveTowards(Vector3 dir, bool run)
    {
        if (m_character == null)
        {
            return;
        }
        dir = dir.normalized;
        m_character.SetMoveDir(dir);
        m_character.SetRun(run);
        if (dir.magnitude > 0.1f)
        {
            m_character.SetLookDir(dir, 0f);
        }
    }

    /// <summary>Walks toward the point; true once within dist of it.</summary>
    public bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        // In this stub, the creature walks straight at the point, so m_pathAgentType,
        // m_avoidWater, m_avoidFire and dt have no effect here. The game's MoveTo finds a path
        // through Pathfinding and follows it.
        Vector3 to = point - transform.position;
        if (m_character == null || !m_character.IsFlying())
        {
            to.y = 0f;
        }
        if (to.magnitude <= dist)
        {
            StopMoving();
            return true;
        }
        MoveTowards(to, run);
        return false;
    }

    public void Follow(GameObject go, float dt)
    {
        if (go == null)
        {
            return;
        }
        float d = Vector3.Distance(go.transform.position, transform.position);
        MoveTo(dt, go.transform.position, 3f, d > 10f);
    }

    public void LookAt(Vector3 point)
    {
        if (m_character != null)
        {
            m_character.SetLookDir(point - m_character.GetEyePoint(), 0f);
        }
    }

    public bool IsLookingAt(Vector3 point, float minAngle, bool inverted = false)
    {
        Vector3 to = point - transform.position;
        to.y = 0f;
        Vector3 forward = transform.forward;
        forward.y = 0f;
        float angle = Vector3.Angle(forward, to);
        return inverted ? angle >= 180f - minAngle : angle <= minAngle;
    }

    public bool IsValidRandomMovePoint(Vector3 point)
    {
        if (m_character != null && m_avoidWater && point.y < m_character.GetLiquidLevel())
        {
            return false;
        }
        return Vector3.Distance(point, m_spawnPoint) <= m_randomMoveRange * 2f + 0.01f;
    }

    // ---- patrol ----

    public void SetPatrolPoint()
    {
        m_patrol = true;
        m_patrolPoint = transform.position;
        ZDO zdo = GetZDO();
        if (zdo != null)
        {
            zdo.Set("patrol", true);
            zdo.Set("patrolPoint", m_patrolPoint);
        }
    }

    public void ResetPatrolPoint()
    {
        m_patrol = false;
        ZDO zdo = GetZDO();
        if (zdo != null)
        {
            zdo.Set("patrol", false);
        }
    }

    public bool GetPatrolPoint(out Vector3 point)
    {
        point = m_patrolPoint;
        return m_patrol;
    }
}
