// Stand-in for the game, written for this plug-in: Attack.
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class Attack
{
    public enum AttackType
    {
        Horizontal,
        Vertical,
        Projectile,
        None,
        Area,
        TriggerProjectile,
    }

    public AttackType m_attackType;
    public string m_attackAnimation = "";
    public int m_attackRandomAnimations;
    public int m_attackChainLevels;
    public bool m_toggleFlying;
    public float m_attackStamina = 20f;
    public float m_attackEitr;
    public float m_attackHealth;
    public float m_attackHealthPercentage;
    public float m_attackRange = 1.5f;
    public float m_attackHeight = 0.6f;
    public float m_attackHeightChar1;
    public float m_attackHeightChar2;
    public float m_attackOffset;
    public float m_attackAngle = 90f;
    public float m_attackRayWidth;
    public float m_attackRayWidthCharExtra;
    public float m_maxYAngle;
    public string m_attackOriginJoint = "";
    public GameObject m_attackProjectile;
    public GameObject m_spawnOnTrigger;
    public float m_projectileVel = 10f;
    public bool m_bowDraw;
    public float m_drawDurationMin;
    public string m_drawAnimationState = "";
    public string m_reloadAnimation = "";
    public bool m_requiresReload;
    public float m_reloadTime = 2f;
    public float m_damageMultiplier = 1f;
    public float m_forceMultiplier = 1f;
    public float m_staggerMultiplier = 1f;
    public float m_raiseSkillAmount = 1f;
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_startEffect = new EffectList();
    public EffectList m_triggerEffect = new EffectList();

    public Humanoid m_character;
    public ItemDrop.ItemData m_weapon;

    private ItemDrop.ItemData m_ammoItem;
    private float m_attackDrawPercentage;
    private float m_time;
    private bool m_triggered;
    private bool m_done;

    public Attack Clone()
    {
        return (Attack)MemberwiseClone();
    }

    public float GetAttackStamina()
    {
        float skill = m_character != null && m_weapon != null ? m_character.GetSkillFactor(m_weapon.m_shared.m_skillType) : 0f;
        return m_attackStamina * (1f - skill * 0.33f);
    }

    public float GetAttackEitr(Character character, ItemDrop.ItemData weapon)
    {
        float skill = character != null && weapon != null ? character.GetSkillFactor(weapon.m_shared.m_skillType) : 0f;
        return m_attackEitr * (1f - skill * 0.33f);
    }

    private float GetAttackHealth()
    {
        float health = m_attackHealth;
        if (m_attackHealthPercentage > 0f && m_character != null)
        {
            health += m_character.GetHealth() * m_attackHealthPercentage / 100f;
        }
        return health;
    }

    /// <summary>Pays the attack's costs and plays its animation; false when it cannot be paid.</summary>
    public bool Start(Humanoid character, Rigidbody body, ZSyncAnimation zanim, CharacterAnimEvent animEvent, VisEquipment visEquipment, ItemDrop.ItemData weapon, Attack previousAttack, float timeSinceLastAttack, float attackDrawPercentage)
    {
        if (character == null || weapon == null)
        {
            return false;
        }
        m_character = character;
        m_weapon = weapon;
        m_attackDrawPercentage = attackDrawPercentage;
        Player player = character as Player;
        if (m_requiresReload && player != null && !player.IsWeaponLoaded())
        {
            return false;
        }
        if ((m_attackType == AttackType.Projectile || m_attackType == AttackType.TriggerProjectile) && !string.IsNullOrEmpty(weapon.m_shared.m_ammoType))
        {
            m_ammoItem = FindAmmo();
            if (m_ammoItem == null)
            {
                character.Message(MessageHud.MessageType.Center, "$msg_outof " + weapon.m_shared.m_ammoType, 0, null);
                return false;
            }
        }
        float stamina = GetAttackStamina();
        if (stamina > 0f && !character.HaveStamina(stamina + 0.1f))
        {
            return false;
        }
        float eitr = GetAttackEitr(character, weapon);
        if (eitr > 0f && !character.HaveEitr(eitr + 0.1f))
        {
            return false;
        }
        float health = GetAttackHealth();
        if (health > 0f && character.GetHealth() <= health)
        {
            return false;
        }
        character.UseStamina(stamina);
        character.UseEitr(eitr);
        if (health > 0f)
        {
            character.SetHealth(character.GetHealth() - health);
        }
        if (zanim != null && !string.IsNullOrEmpty(m_attackAnimation))
        {
            zanim.SetTrigger(m_attackAnimation);
        }
        if (m_startEffect != null)
        {
            m_startEffect.Create(character.transform.position, character.transform.rotation, character.transform);
        }
        if (m_requiresReload && player != null)
        {
            player.ResetLoadedWeapon();
        }
        m_time = 0f;
        m_triggered = false;
        m_done = false;
        return true;
    }

    private ItemDrop.ItemData FindAmmo()
    {
        ItemDrop.ItemData ammo = m_character.m_ammoItem;
        if (ammo != null && ammo.m_shared.m_ammoType == m_weapon.m_shared.m_ammoType && m_character.GetInventory().ContainsItem(ammo))
        {
            return ammo;
        }
        foreach (ItemDrop.ItemData item in m_character.GetInventory().GetAllItems())
        {
            if (item != m_weapon && item.m_shared.m_ammoType == m_weapon.m_shared.m_ammoType && (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.AmmoNonEquipable))
            {
                return item;
            }
        }
        return null;
    }

    /// <summary>Moves the attack on; it lands a third of a second in and is over after six tenths.</summary>
    internal void Update(float dt)
    {
        if (m_done)
        {
            return;
        }
        m_time += dt;
        // The hit lands at a fixed 0.3 seconds and the attack ends at 0.6; in the game the trigger
        // comes from an event of the attack animation, so the timing follows the animation.
        if (!m_triggered && m_time >= 0.3f)
        {
            m_triggered = true;
            OnAttackTrigger();
        }
        if (m_time >= 0.6f)
        {
            m_done = true;
        }
    }

    internal bool IsDone()
    {
        return m_done || m_character == null;
    }

    private void OnAttackTrigger()
    {
        if (m_character == null || m_character.IsDead())
        {
            return;
        }
        Transform t = m_character.transform;
        if (m_triggerEffect != null)
        {
            m_triggerEffect.Create(t.position, t.rotation, t);
        }
        if (m_spawnOnTrigger != null)
        {
            UnityEngine.Object.Instantiate(m_spawnOnTrigger, t.position, t.rotation);
        }
        if (m_attackType == AttackType.Projectile || m_attackType == AttackType.TriggerProjectile)
        {
            FireProjectile();
        }
        else if (m_attackType != AttackType.None)
        {
            DoMeleeAttack();
        }
    }

    private HitData MakeHit()
    {
        HitData hit = new HitData();
        hit.m_damage = m_weapon.GetDamage();
        hit.m_damage.Modify(m_damageMultiplier);
        hit.m_damage.Modify(m_character.GetRandomSkillFactor(m_weapon.m_shared.m_skillType));
        hit.m_pushForce = m_weapon.m_shared.m_attackForce * m_forceMultiplier;
        hit.m_staggerMultiplier = m_staggerMultiplier;
        hit.m_skill = m_weapon.m_shared.m_skillType;
        hit.m_skillRaiseAmount = m_raiseSkillAmount;
        hit.m_hitType = m_character.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit;
        hit.SetAttacker(m_character);
        SEMan seman = m_character.GetSEMan();
        if (seman != null)
        {
            seman.ModifyAttack(m_weapon.m_shared.m_skillType, ref hit);
        }
        return hit;
    }

    /// <summary>Hits each enemy and each building piece within reach in front of the attacker.</summary>
    private void DoMeleeAttack()
    {
        Transform t = m_character.transform;
        Vector3 origin = t.position + Vector3.up * m_attackHeight;
        Vector3 forward = m_character.GetLookDir();
        forward.y = 0f;
        if (forward.magnitude < 0.01f)
        {
            forward = t.forward;
        }
        bool hitAny = false;
        // Targets are chosen by distance and angle among all characters and WearNTear pieces; the
        // game finds them with sphere casts against colliders, which also reach other destructible
        // objects.
        foreach (Character c in new List<Character>(Character.GetAllCharacters()))
        {
            if (c == null || c == m_character || c.IsDead() || !BaseAI.IsEnemy(m_character, c))
            {
                continue;
            }
            Vector3 to = c.GetCenterPoint() - origin;
            if (to.magnitude - c.GetRadius() > m_attackRange + m_attackRayWidth)
            {
                continue;
            }
            Vector3 flat = to;
            flat.y = 0f;
            if (m_attackType != AttackType.Area && flat.magnitude > 0.01f && Vector3.Angle(forward, flat) > Mathf.Max(m_attackAngle * 0.5f, 30f))
            {
                continue;
            }
            HitData hit = MakeHit();
            hit.m_point = c.GetCenterPoint();
            hit.m_dir = to.normalized;
            if (m_hitEffect != null)
            {
                m_hitEffect.Create(hit.m_point, Quaternion.identity, null);
            }
            c.Damage(hit);
            hitAny = true;
        }
        foreach (WearNTear piece in UnityEngine.Object.FindObjectsByType<WearNTear>(FindObjectsSortMode.None))
        {
            Vector3 to = piece.transform.position - t.position;
            Vector3 flat = new Vector3(to.x, 0f, to.z);
            if (to.magnitude > m_attackRange + m_attackRayWidth || (m_attackType != AttackType.Area && flat.magnitude > 0.01f && Vector3.Angle(forward, flat) > Mathf.Max(m_attackAngle * 0.5f, 30f)))
            {
                continue;
            }
            HitData hit = MakeHit();
            hit.m_point = piece.transform.position;
            hit.m_dir = to.normalized;
            piece.Damage(hit);
        }
        Player player = m_character as Player;
        if (hitAny && player != null)
        {
            player.RaiseSkill(m_weapon.m_shared.m_skillType, m_raiseSkillAmount);
        }
    }

    /// <summary>Sends the weapon's (or the ammunition's) projectile along the look direction.</summary>
    private void FireProjectile()
    {
        GameObject prefab = m_attackProjectile;
        HitData hit = MakeHit();
        if (m_ammoItem != null)
        {
            if (m_ammoItem.m_shared.m_attack != null && m_ammoItem.m_shared.m_attack.m_attackProjectile != null)
            {
                prefab = m_ammoItem.m_shared.m_attack.m_attackProjectile;
            }
            hit.m_damage.Add(m_ammoItem.GetDamage());
            m_character.GetInventory().RemoveItem(m_ammoItem, 1);
        }
        if (prefab == null)
        {
            return;
        }
        Vector3 dir = m_character.GetLookDir();
        Vector3 origin = m_character.GetEyePoint() + dir * 0.5f;
        float speed = m_projectileVel * (m_bowDraw ? Mathf.Lerp(0.2f, 1f, m_attackDrawPercentage) : 1f);
        // Exactly one projectile leaves along the look direction; the game can fire several per
        // attack with an accuracy spread.
        GameObject go = UnityEngine.Object.Instantiate(prefab, origin, Quaternion.LookRotation(dir));
        Projectile projectile = go.GetComponent<Projectile>();
        if (projectile != null)
        {
            hit.m_ranged = true;
            projectile.Setup(m_character, dir * speed, -1f, hit, m_weapon, m_ammoItem);
        }
    }
}
