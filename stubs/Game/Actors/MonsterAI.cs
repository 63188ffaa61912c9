// Stand-in for the game, written for this plug-in: MonsterAI.
using System;
using System.Collections.Generic;
using UnityEngine;

public class MonsterAI : BaseAI
{
    public float m_alertRange = 9999f;
    public bool m_fleeIfHurtWhenTargetCantBeReached = true;
    public bool m_fleeIfNotAlerted;
    public float m_fleeIfLowHealth;
    public bool m_circulateWhileCharging;
    public bool m_enableHuntPlayer;
    public bool m_attackPlayerObjects = true;
    public float m_minAttackInterval;
    public bool m_sleeping;
    public EffectList m_wakeupEffects = new EffectList();
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
    public float m_consumeRange = 2f;
    public float m_consumeSearchRange = 5f;
    public float m_consumeSearchInterval = 10f;
    public float m_consumeSearchTimer;
    public ItemDrop m_consumeTarget;
    public Action<ItemDrop> m_onConsumedItem;
    public Character m_targetCreature;
    public StaticTarget m_targetStatic;
    public float m_timeSinceHurt = 99999f;
    public float m_timeSinceSensedTargetCreature;
    public float m_updateTargetTimer;

    private GameObject m_follow;

    public override void Awake()
    {
        base.Awake();
        ZDO zdo = GetZDO();
        if (zdo != null)
        {
            m_sleeping = zdo.GetBool("sleeping", m_sleeping);
        }
    }

    /// <summary>Goes for the target it senses and swings when in reach, else eats, follows the follow target or stands.</summary>
    public override bool UpdateAI(float dt)
    {
        // Unlike the game's MonsterAI, this stub never flees, circles while charging, hunts
        // players or attacks static targets. It only chases and swings at a sensed creature, eats,
        // follows or stands. The fields for fleeing, circling, hunting and wakeup range are kept,
        // but this method does not read them.
        if (!base.UpdateAI(dt))
        {
            return false;
        }
        if (m_character.HaveRider())
        {
            return true; // a rider in the saddle steers it (Sadle.ApplyControlls)
        }
        m_timeSinceHurt += dt;
        ZDO zdo = GetZDO();
        if (zdo != null)
        {
            m_sleeping = zdo.GetBool("sleeping", m_sleeping);
        }
        if (m_sleeping)
        {
            return true;
        }
        Humanoid humanoid = m_character as Humanoid;
        bool canHear;
        bool canSee;
        UpdateTarget(humanoid, dt, out canHear, out canSee);
        if (m_targetCreature != null && (canHear || canSee))
        {
            ItemDrop.ItemData weapon = humanoid != null ? SelectBestAttack(humanoid, dt) : null;
            Vector3 at = m_targetCreature.transform.position;
            if (weapon != null && Vector3.Distance(at, transform.position) - m_targetCreature.GetRadius() > weapon.m_shared.m_aiAttackRange)
            {
                MoveTo(dt, at, 0f, true);
                return true;
            }
            StopMoving();
            LookAt(m_targetCreature.GetCenterPoint());
            if (weapon != null && IsLookingAt(at, weapon.m_shared.m_aiAttackMaxAngle, weapon.m_shared.m_aiInvertAngleCheck))
            {
                DoAttack(m_targetCreature, false);
            }
            return true;
        }
        if (UpdateConsumeItem(dt))
        {
            return true;
        }
        if (m_follow != null)
        {
            Follow(m_follow, dt);
        }
        else
        {
            // nothing to follow: it stands where it is
            StopMoving();
        }
        return true;
    }

    /// <summary>A hungry creature walks to food it likes that lies near, and eats it.</summary>
    private bool UpdateConsumeItem(float dt)
    {
        if (m_consumeItems == null || m_consumeItems.Count == 0)
        {
            return false;
        }
        Tameable tameable = GetComponent<Tameable>();
        if (tameable != null && !tameable.IsHungry())
        {
            m_consumeTarget = null;
            return false;
        }
        m_consumeSearchTimer += dt;
        if (m_consumeSearchTimer > m_consumeSearchInterval)
        {
            m_consumeSearchTimer = 0f;
            m_consumeTarget = FindClosestConsumableItem(m_consumeSearchRange);
        }
        if (m_consumeTarget == null)
        {
            return false;
        }
        if (MoveTo(dt, m_consumeTarget.transform.position, m_consumeRange, false))
        {
            ItemDrop eaten = m_consumeTarget;
            m_consumeTarget = null;
            if (eaten.m_itemData.m_stack > 1)
            {
                eaten.SetStack(eaten.m_itemData.m_stack - 1);
            }
            else
            {
                UnityEngine.Object.Destroy(eaten.gameObject);
            }
            if (m_onConsumedItem != null)
            {
                m_onConsumedItem(eaten);
            }
        }
        return true;
    }

    private ItemDrop FindClosestConsumableItem(float maxRange)
    {
        ItemDrop best = null;
        float bestDist = maxRange;
        foreach (ItemDrop drop in ItemDrop.s_instances)
        {
            if (drop == null || !IsConsumable(drop))
            {
                continue;
            }
            float d = Vector3.Distance(drop.transform.position, transform.position);
            if (d < bestDist)
            {
                best = drop;
                bestDist = d;
            }
        }
        return best;
    }

    private bool IsConsumable(ItemDrop drop)
    {
        foreach (ItemDrop food in m_consumeItems)
        {
            if (food != null && food.m_itemData.m_shared.m_name == drop.m_itemData.m_shared.m_name)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Drops a dead target, or one not sensed for 30 s (and calms down), and, with none, takes the nearest enemy it senses
    /// and is alerted.</summary>
    public void UpdateTarget(Humanoid humanoid, float dt, out bool canHearTarget, out bool canSeeTarget)
    {
        m_updateTargetTimer -= dt;
        if (m_targetCreature != null && (m_targetCreature.IsDead() || !IsEnemy(m_targetCreature)))
        {
            m_targetCreature = null;
        }
        if (m_updateTargetTimer <= 0f)
        {
            m_updateTargetTimer = 2f;
            if (m_targetCreature == null)
            {
                m_targetCreature = FindEnemy();
                if (m_targetCreature != null && m_canBeAlerted)
                {
                    SetAlerted(true);
                }
            }
        }
        canHearTarget = m_targetCreature != null && CanHearTarget(m_targetCreature);
        canSeeTarget = m_targetCreature != null && CanSeeTarget(m_targetCreature);
        if (canHearTarget || canSeeTarget)
        {
            m_timeSinceSensedTargetCreature = 0f;
        }
        else
        {
            m_timeSinceSensedTargetCreature += dt;
            if (m_targetCreature != null && m_timeSinceSensedTargetCreature > 30f)
            {
                // lost for half a minute: it forgets the target and calms down
                m_targetCreature = null;
                SetAlerted(false);
            }
        }
    }

    internal override void OnDamaged(float damage, Character attacker)
    {
        base.OnDamaged(damage, attacker);
        m_timeSinceHurt = 0f;
        if (m_sleeping)
        {
            Wakeup();
        }
        if (attacker != null && m_targetCreature == null && IsEnemy(attacker))
        {
            m_targetCreature = attacker;
        }
    }

    private void Wakeup()
    {
        m_sleeping = false;
        ZDO zdo = GetZDO();
        if (zdo != null)
        {
            zdo.Set("sleeping", false);
        }
        if (m_wakeupEffects != null)
        {
            m_wakeupEffects.Create(transform.position, transform.rotation, transform);
        }
    }

    public override bool IsSleeping()
    {
        return m_sleeping;
    }

    public override Character GetTargetCreature()
    {
        return m_targetCreature;
    }

    public void SetTarget(Character attacker)
    {
        if (attacker != null && attacker != m_character)
        {
            m_targetCreature = attacker;
            m_targetStatic = null;
        }
    }

    public GameObject GetFollowTarget()
    {
        return m_follow;
    }

    public void SetFollowTarget(GameObject go)
    {
        m_follow = go;
        ZDO zdo = GetZDO();
        if (zdo != null)
        {
            Player player = go != null ? go.GetComponent<Player>() : null;
            zdo.Set("follow", player != null ? player.GetPlayerName() : "");
        }
    }

    // ---- fighting ----

    /// <summary>Has the humanoid wear the weapon that suits its target, and returns the one in hand.</summary>
    public ItemDrop.ItemData SelectBestAttack(Humanoid humanoid, float dt)
    {
        if (humanoid == null)
        {
            return null;
        }
        humanoid.EquipBestWeapon(m_targetCreature, m_targetStatic, null, null);
        return humanoid.GetCurrentWeapon();
    }

    public bool CanUseAttack(ItemDrop.ItemData item)
    {
        if (item == null || m_character == null)
        {
            return false;
        }
        ItemDrop.ItemData.SharedData shared = item.m_shared;
        if (m_character.IsFlying() ? !shared.m_aiWhenFlying : m_character.IsSwimming() ? !shared.m_aiWhenSwiming : !shared.m_aiWhenWalking)
        {
            return false;
        }
        return Time.time - item.m_lastAttackTime >= shared.m_aiAttackInterval;
    }

    public bool DoAttack(Character target, bool isFriend)
    {
        Humanoid humanoid = m_character as Humanoid;
        ItemDrop.ItemData weapon = humanoid != null ? humanoid.GetCurrentWeapon() : null;
        if (weapon == null || !CanUseAttack(weapon))
        {
            return false;
        }
        if (!humanoid.StartAttack(target, false))
        {
            return false;
        }
        weapon.m_lastAttackTime = Time.time;
        return true;
    }

    // ---- moving ----

    public bool Flee(float dt, Vector3 from)
    {
        Vector3 away = transform.position - from;
        away.y = 0f;
        if (away.magnitude < 0.01f)
        {
            away = -transform.forward;
        }
        MoveTowards(away, true);
        return true;
    }

    public void IdleMovement(float dt)
    {
        if (m_randomMoveUpdateTimer > m_randomMoveInterval)
        {
            m_randomMoveUpdateTimer = 0f;
            Vector2 offset = UnityEngine.Random.insideUnitCircle * m_randomMoveRange;
            Vector3 point = m_spawnPoint + new Vector3(offset.x, 0f, offset.y);
            if (IsValidRandomMovePoint(point))
            {
                m_randomMoveTarget = point;
                m_reachedRandomMoveTarget = false;
            }
        }
        if (!m_reachedRandomMoveTarget)
        {
            m_reachedRandomMoveTarget = MoveTo(dt, m_randomMoveTarget, 0.5f, false);
        }
    }

    public bool MoveAndAvoid(float dt, Vector3 point, float dist, bool run)
    {
        // In the game this steers around obstacles on the way. Here it is a plain MoveTo, so it
        // moves the same way MoveTo does.
        return MoveTo(dt, point, dist, run);
    }

    public bool HavePath(Vector3 target)
    {
        return Pathfinding.instance == null || Pathfinding.instance.HavePath(transform.position, target, m_pathAgentType);
    }

    public void LookTowards(Vector3 dir)
    {
        if (m_character != null)
        {
            m_character.SetLookDir(dir, 0f);
        }
    }

    public bool IsLookingTowards(Vector3 dir, float maxAngle)
    {
        Vector3 forward = transform.forward;
        forward.y = 0f;
        dir.y = 0f;
        return Vector3.Angle(forward, dir) <= maxAngle;
    }
}
