// Stand-in for the game, written for this plug-in: Character.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour, IDestructible, Hoverable
{
    public enum Faction
    {
        Players,
        AnimalsVeg,
        ForestMonsters,
        Undead,
        Demon,
        MountainMonsters,
        SeaMonsters,
        PlainsMonsters,
        Boss,
        MistlandsMonsters,
        Dverger,
    }

    public enum GroundTiltType
    {
        None,
        Pitch,
        Full,
    }

    private static readonly List<Character> s_characters = new List<Character>();

    public static int s_animatorFalling = Animator.StringToHash("falling");
    public static int s_groundRayMask;

    public string m_name = "";
    public string m_group = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss;
    public string m_bossEvent = "";
    public string m_defeatSetGlobalKey = "";
    public bool m_tamed;
    public float m_health = 10f;
    public HitData.DamageModifiers m_damageModifiers;
    public WeakSpot[] m_weakSpots;
    public bool m_tolerateWater = true;
    public bool m_tolerateFire;
    public bool m_canSwim = true;
    public bool m_flying;
    public float m_flySlowSpeed = 5f;
    public float m_flyFastSpeed = 12f;
    public float m_flyTurnSpeed = 12f;
    public float m_swimDepth = 1.5f;
    public float m_swimSpeed = 2f;
    public float m_walkSpeed = 1.6f;
    public float m_speed = 4f;
    public float m_runSpeed = 7f;
    public float m_turnSpeed = 300f;
    public float m_runTurnSpeed = 300f;
    public float m_acceleration = 1f;
    public float m_jumpForce = 8f;
    public float m_jumpForceForward = 2f;
    public float m_staggerDamageFactor = 0.5f;
    public bool m_staggerWhenBlocked = true;
    public GroundTiltType m_groundTilt;
    public Transform m_eye;
    public Transform m_head;
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_critHitEffects = new EffectList();
    public EffectList m_backstabHitEffects = new EffectList();
    public EffectList m_deathEffects = new EffectList();
    public Action m_onDeath;

    public ZNetView m_nview;
    public Rigidbody m_body;
    public CapsuleCollider m_collider;
    public Animator m_animator;
    public ZSyncAnimation m_zanim;
    public VisEquipment m_visEquipment;
    public GameObject m_visual;
    public HitData m_lastHit;
    public Vector3 m_moveDir;
    public Quaternion m_lookYaw = Quaternion.identity;
    public Vector3 m_currentVel;
    public bool m_run;
    public bool m_sliding;
    public Collider m_lastGroundCollider;
    public Vector3 m_lastGroundNormal = Vector3.up;
    public Vector3 m_groundTiltNormal = Vector3.up;
    public float m_lastGroundTouch;
    public float m_maxAirAltitude = -10000f;
    public float m_liquidLevel = -10000f;
    public float m_waterLevel = -10000f;

    private float m_fallTimer;
    private float m_airTimer;
    private WaterVolume m_waterVolume;
    protected float m_tarLevel = -10000f;
    private float m_swimTimer;
    private LODGroup m_lodGroup;
    private bool m_lodVisible = true;

    protected Vector3 m_lookDir = Vector3.forward;
    protected bool m_walk;
    protected BaseAI m_baseAI;
    protected SEMan m_seman;
    protected float m_staggerTimer;
    protected float m_staggerDamage;
    protected float m_timeSinceLastAttack = 99999f;
    private int m_level = 1;
    private float m_hp = -1f;
    private float m_maxHp = -1f;
    private bool m_dead;
    private bool m_isTamed;
    private bool m_flyingNow;

    /// <summary>Registers the character and picks up its own components.</summary>
    public virtual void Awake()
    {
        if (!s_characters.Contains(this))
        {
            s_characters.Add(this);
        }
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_collider = GetComponent<CapsuleCollider>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_visEquipment = GetComponent<VisEquipment>();
        m_baseAI = GetComponent<BaseAI>();
        if (m_animator == null)
        {
            m_animator = GetComponentInChildren<Animator>();
        }
        m_seman = new SEMan(this, m_nview);
        m_isTamed = m_tamed;
        m_flyingNow = m_flying;
        ZDO zdo = GetZDO();
        if (zdo != null)
        {
            m_level = zdo.GetInt("level", m_level);
            m_isTamed = zdo.GetBool("tamed", m_isTamed);
        }
    }

    public virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    public virtual void FixedUpdate()
    {
        CustomFixedUpdate(Time.fixedDeltaTime);
    }

    /// <summary>The per-frame work: status effects, ground, motion, stagger, death.</summary>
    public virtual void CustomFixedUpdate(float dt)
    {
        if (!IsOwner())
        {
            return;
        }
        m_timeSinceLastAttack += dt;
        if (m_staggerTimer > 0f)
        {
            m_staggerTimer = Mathf.Max(0f, m_staggerTimer - dt);
        }
        m_staggerDamage = Mathf.Max(0f, m_staggerDamage - GetMaxHealth() * 0.1f * dt);
        if (m_seman != null)
        {
            m_seman.Update(m_nview != null ? m_nview.GetZDO() : null, dt);
        }
        UpdateWater();
        UpdateGroundContact(dt);
        UpdateGroundTilt(dt);
        UpdateMotion(dt);
        CheckDeath();
    }

    protected ZDO GetZDO()
    {
        if (m_nview != null && m_nview.IsValid())
        {
            return m_nview.GetZDO();
        }
        return null;
    }

    public static List<Character> GetAllCharacters()
    {
        return s_characters;
    }

    public static void GetCharactersInRange(Vector3 point, float radius, List<Character> characters)
    {
        foreach (Character c in s_characters)
        {
            if (c != null && Vector3.Distance(c.transform.position, point) < radius)
            {
                characters.Add(c);
            }
        }
    }

    // ---- health ----

    private float GetMaxHealthStored()
    {
        ZDO zdo = GetZDO();
        return zdo != null ? zdo.GetFloat("max_health", m_maxHp) : m_maxHp;
    }

    protected virtual void SetupMaxHealth()
    {
        SetMaxHealth(m_health * Mathf.Max(1, m_level));
    }

    public float GetMaxHealthBase()
    {
        return m_health;
    }

    /// <summary>The set maximum; until one is set, the base health times the level.</summary>
    public float GetMaxHealth()
    {
        float max = GetMaxHealthStored();
        return max < 0f ? m_health * Mathf.Max(1, m_level) : max;
    }

    public virtual void SetMaxHealth(float health)
    {
        m_maxHp = health;
        ZDO zdo = GetZDO();
        if (zdo != null)
        {
            zdo.Set("max_health", health);
        }
        if (GetHealth() > health)
        {
            SetHealth(health);
        }
    }

    public float GetHealth()
    {
        ZDO zdo = GetZDO();
        float hp = zdo != null ? zdo.GetFloat("health", m_hp) : m_hp;
        return hp < 0f ? GetMaxHealth() : hp;
    }

    public void SetHealth(float health)
    {
        health = Mathf.Min(health, GetMaxHealth());
        if (health < 0f)
        {
            health = 0f;
        }
        m_hp = health;
        ZDO zdo = GetZDO();
        if (zdo != null)
        {
            zdo.Set("health", health);
        }
    }

    public float GetHealthPercentage()
    {
        float max = GetMaxHealth();
        return max > 0f ? GetHealth() / max : 0f;
    }

    public virtual void Heal(float hp, bool showText = true)
    {
        if (hp <= 0f || IsDead())
        {
            return;
        }
        // showText is ignored in this stub. In the game, a heal with showText set shows the healed
        // amount as floating text.
        SetHealth(Mathf.Min(GetHealth() + hp, GetMaxHealth()));
    }

    // ---- damage and death ----

    public void Damage(HitData hit)
    {
        if (hit == null)
        {
            return;
        }
        // Calls RPC_Damage directly on this instance, so the hit only lands if this peer owns the
        // character. In the game, Damage sends the hit as an RPC through the network view, so the
        // owning peer applies it.
        RPC_Damage(0L, hit);
    }

    public void RPC_Damage(long sender, HitData hit)
    {
        if (hit == null || IsDead() || !IsOwner())
        {
            return;
        }
        if (IsDamageImmune())
        {
            return;
        }
        Character attacker = hit.GetAttacker();
        if (hit.m_dodgeable && IsDodgeInvincible())
        {
            return;
        }
        if (hit.m_blockable && IsBlocking())
        {
            Humanoid self = this as Humanoid;
            if (self != null && self.BlockAttack(hit, attacker))
            {
                return;
            }
        }
        m_lastHit = hit;
        WeakSpot weakSpot = null;
        short index = FindWeakSpotIndex(hit.m_hitCollider);
        if (index >= 0)
        {
            weakSpot = m_weakSpots[index];
        }
        HitData.DamageModifier mod;
        ApplyResistance(hit, GetDamageModifiers(weakSpot), out mod);
        ApplyArmor(hit);
        ApplyPushback(hit.m_dir, hit.m_pushForce);
        m_staggerDamage += hit.GetTotalDamage() * hit.m_staggerMultiplier;
        if (m_staggerDamageFactor > 0f && m_staggerDamage >= GetMaxHealth() * m_staggerDamageFactor)
        {
            m_staggerDamage = 0f;
            Stagger(hit.m_dir);
        }
        ApplyDamage(hit, true, true, mod);
        if (m_baseAI != null && !IsDead())
        {
            m_baseAI.OnDamaged(hit.GetTotalDamage(), attacker);
        }
    }

    protected virtual bool IsDamageImmune()
    {
        return false;
    }

    public virtual bool IsDodgeInvincible()
    {
        return false;
    }

    protected virtual void ApplyArmor(HitData hit)
    {
    }

    /// <summary>Scales each damage type of the hit by the character's modifier for it.</summary>
    private static void ApplyResistance(HitData hit, HitData.DamageModifiers mods, out HitData.DamageModifier significant)
    {
        significant = HitData.DamageModifier.Normal;
        hit.m_damage.m_blunt = Resist(hit.m_damage.m_blunt, mods.GetModifier(HitData.DamageType.Blunt), ref significant);
        hit.m_damage.m_slash = Resist(hit.m_damage.m_slash, mods.GetModifier(HitData.DamageType.Slash), ref significant);
        hit.m_damage.m_pierce = Resist(hit.m_damage.m_pierce, mods.GetModifier(HitData.DamageType.Pierce), ref significant);
        hit.m_damage.m_chop = Resist(hit.m_damage.m_chop, mods.GetModifier(HitData.DamageType.Chop), ref significant);
        hit.m_damage.m_pickaxe = Resist(hit.m_damage.m_pickaxe, mods.GetModifier(HitData.DamageType.Pickaxe), ref significant);
        hit.m_damage.m_fire = Resist(hit.m_damage.m_fire, mods.GetModifier(HitData.DamageType.Fire), ref significant);
        hit.m_damage.m_frost = Resist(hit.m_damage.m_frost, mods.GetModifier(HitData.DamageType.Frost), ref significant);
        hit.m_damage.m_lightning = Resist(hit.m_damage.m_lightning, mods.GetModifier(HitData.DamageType.Lightning), ref significant);
        hit.m_damage.m_poison = Resist(hit.m_damage.m_poison, mods.GetModifier(HitData.DamageType.Poison), ref significant);
        hit.m_damage.m_spirit = Resist(hit.m_damage.m_spirit, mods.GetModifier(HitData.DamageType.Spirit), ref significant);
    }

    private static float Resist(float damage, HitData.DamageModifier mod, ref HitData.DamageModifier significant)
    {
        if (damage <= 0f)
        {
            return damage;
        }
        if (mod != HitData.DamageModifier.Normal && significant == HitData.DamageModifier.Normal)
        {
            significant = mod;
        }
        switch (mod)
        {
            case HitData.DamageModifier.Resistant: return damage * 0.5f;
            case HitData.DamageModifier.VeryResistant: return damage * 0.25f;
            case HitData.DamageModifier.SlightlyResistant: return damage * 0.75f;
            case HitData.DamageModifier.Weak: return damage * 1.5f;
            case HitData.DamageModifier.VeryWeak: return damage * 2f;
            case HitData.DamageModifier.SlightlyWeak: return damage * 1.25f;
            case HitData.DamageModifier.Immune:
            case HitData.DamageModifier.Ignore: return 0f;
            default: return damage;
        }
    }

    /// <summary>Takes the hit's total damage off the health; the death is the per-frame check's.</summary>
    public virtual void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        if (hit == null || IsDead() || !IsOwner())
        {
            return;
        }
        float total = hit.GetTotalDamage();
        if (triggerEffects && total > 0.5f && m_hitEffects != null)
        {
            m_hitEffects.Create(hit.m_point, Quaternion.identity, transform);
        }
        SetHealth(GetHealth() - total);
    }

    public void CheckDeath()
    {
        if (IsDead())
        {
            return;
        }
        if (GetHealth() <= 0f)
        {
            OnDeath();
        }
    }

    /// <summary>Marks the character dead, raises m_onDeath and removes a creature from the world.</summary>
    public virtual void OnDeath()
    {
        SetDead(true);
        if (m_deathEffects != null)
        {
            GameObject[] made = m_deathEffects.Create(transform.position, transform.rotation, transform);
            if (made != null)
            {
                CharacterDrop drop = GetComponent<CharacterDrop>();
                foreach (GameObject go in made)
                {
                    Ragdoll ragdoll = go != null ? go.GetComponent<Ragdoll>() : null;
                    if (ragdoll != null)
                    {
                        ragdoll.Setup(GetVelocity(), 0f, 0f, 0f, drop);
                    }
                }
            }
        }
        if (m_onDeath != null)
        {
            m_onDeath();
        }
        RemoveAfterDeath();
    }

    protected virtual void RemoveAfterDeath()
    {
        RemoveFromWorld(gameObject);
    }

    /// <summary>Destroys a networked object through the scene (so its ZDO goes too), any other directly.</summary>
    internal static void RemoveFromWorld(GameObject go)
    {
        ZNetView nview = go.GetComponent<ZNetView>();
        if (nview != null && nview.IsValid() && ZNetScene.instance != null)
        {
            nview.Destroy();
        }
        else
        {
            UnityEngine.Object.Destroy(go);
        }
    }

    protected void SetDead(bool dead)
    {
        m_dead = dead;
        ZDO zdo = GetZDO();
        if (zdo != null)
        {
            zdo.Set("dead", dead);
        }
    }

    public bool IsDead()
    {
        return m_dead;
    }

    public short FindWeakSpotIndex(Collider c)
    {
        if (c == null || m_weakSpots == null)
        {
            return -1;
        }
        for (short i = 0; i < m_weakSpots.Length; i++)
        {
            if (m_weakSpots[i] != null && m_weakSpots[i].m_collider == c)
            {
                return i;
            }
        }
        return -1;
    }

    public HitData.DamageModifiers GetDamageModifiers(WeakSpot weakspot = null)
    {
        HitData.DamageModifiers mods = weakspot != null ? weakspot.m_damageModifiers : m_damageModifiers;
        if (m_seman != null)
        {
            m_seman.ApplyDamageMods(ref mods);
        }
        return mods;
    }

    public void ApplyPushback(Vector3 dir, float pushForce)
    {
        if (pushForce <= 0f || m_body == null)
        {
            return;
        }
        Vector3 push = dir;
        push.y = 0f;
        m_body.velocity = m_body.velocity + push.normalized * (pushForce / Mathf.Max(1f, m_body.mass));
    }

    public void Stagger(Vector3 forceDirection)
    {
        if (IsDead())
        {
            return;
        }
        m_staggerTimer = 1f;
        if (m_zanim != null)
        {
            m_zanim.SetTrigger("stagger");
        }
    }

    public bool IsStaggering()
    {
        return m_staggerTimer > 0f;
    }

    // ---- stamina and eitr (kept by the player) ----

    public virtual float GetStamina()
    {
        return 0f;
    }

    public virtual float GetMaxStamina()
    {
        return 0f;
    }

    public virtual void AddStamina(float v)
    {
    }

    public virtual void UseStamina(float v)
    {
    }

    public virtual bool HaveStamina(float amount = 0f)
    {
        return true;
    }

    public virtual float GetEitr()
    {
        return 0f;
    }

    public virtual float GetMaxEitr()
    {
        return 0f;
    }

    public virtual void AddEitr(float v)
    {
    }

    public virtual void UseEitr(float v)
    {
    }

    public virtual bool HaveEitr(float amount = 0f)
    {
        return true;
    }

    // ---- identity ----

    public virtual bool IsPlayer()
    {
        return false;
    }

    public bool IsBoss()
    {
        return m_boss;
    }

    public Faction GetFaction()
    {
        return m_faction;
    }

    public int GetLevel()
    {
        return m_level;
    }

    public void SetLevel(int level)
    {
        if (level < 1)
        {
            return;
        }
        m_level = level;
        ZDO zdo = GetZDO();
        if (zdo != null)
        {
            zdo.Set("level", level);
        }
        SetupMaxHealth();
        SetHealth(GetMaxHealth());
        LevelEffects effects = GetComponentInChildren<LevelEffects>();
        if (effects != null)
        {
            effects.SetupLevelVisualization(level);
        }
    }

    /// <summary>Tamed as its ZDO says, so a creature marked tamed after it woke (a pen animal) is tame.</summary>
    public bool IsTamed()
    {
        ZDO zdo = GetZDO();
        return zdo != null ? zdo.GetBool(ZDOVars.s_tamed, m_isTamed) : m_isTamed;
    }

    public void SetTamed(bool tamed)
    {
        m_isTamed = tamed;
        ZDO zdo = GetZDO();
        if (zdo != null)
        {
            zdo.Set("tamed", tamed);
        }
        if (tamed && m_baseAI != null)
        {
            m_baseAI.SetAlerted(false);
        }
    }

    public bool IsOwner()
    {
        return m_nview == null || !m_nview.IsValid() || m_nview.IsOwner();
    }

    public ZDOID GetZDOID()
    {
        ZDO zdo = GetZDO();
        return zdo != null ? zdo.m_uid : ZDOID.None;
    }

    public BaseAI GetBaseAI()
    {
        return m_baseAI;
    }

    public SEMan GetSEMan()
    {
        return m_seman;
    }

    public virtual string GetHoverName()
    {
        return Localization.instance != null ? Localization.instance.Localize(m_name) : m_name;
    }

    public virtual string GetHoverText()
    {
        return GetHoverName();
    }

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool priority = false)
    {
    }

    public virtual float GetSkillFactor(Skills.SkillType skill)
    {
        return 0f;
    }

    public virtual float GetStealthFactor()
    {
        return 1f;
    }

    public float GetTimeSinceLastAttack()
    {
        return m_timeSinceLastAttack;
    }

    // ---- body points ----

    public float GetHeight()
    {
        float scale = transform.localScale.y;
        return (m_collider != null ? m_collider.height : 1.8f) * scale;
    }

    public float GetRadius()
    {
        float scale = transform.localScale.x;
        return (m_collider != null ? m_collider.radius : 0.5f) * scale;
    }

    public Vector3 GetCenterPoint()
    {
        return transform.position + Vector3.up * (GetHeight() * 0.5f);
    }

    public Vector3 GetTopPoint()
    {
        return transform.position + Vector3.up * GetHeight();
    }

    public Vector3 GetEyePoint()
    {
        return m_eye != null ? m_eye.position : transform.position + Vector3.up * (GetHeight() * 0.9f);
    }

    public Vector3 GetHeadPoint()
    {
        return m_head != null ? m_head.position : GetEyePoint();
    }

    /// <summary>The walking velocity plus what the body carries (jumps, pushes).</summary>
    public Vector3 GetVelocity()
    {
        return m_body != null ? m_currentVel + m_body.velocity : m_currentVel;
    }

    public Vector3 GetLookDir()
    {
        return m_lookDir;
    }

    public void SetLookDir(Vector3 dir, float transitionTime = 0f)
    {
        if (dir.magnitude <= 0.001f)
        {
            return;
        }
        m_lookDir = dir.normalized;
        Vector3 flat = dir;
        flat.y = 0f;
        if (flat.magnitude > 0.001f)
        {
            m_lookYaw = Quaternion.LookRotation(flat.normalized);
        }
    }

    // ---- movement ----

    public void SetMoveDir(Vector3 dir)
    {
        m_moveDir = dir;
    }

    public void SetRun(bool run)
    {
        m_run = run;
    }

    public void SetWalk(bool walk)
    {
        m_walk = walk;
    }

    public bool IsRunning()
    {
        return m_run && !m_walk && m_moveDir.magnitude > 0.1f;
    }

    public bool IsWalking()
    {
        return m_walk && m_moveDir.magnitude > 0.1f;
    }

    public bool CanMove()
    {
        return !IsDead() && !IsStaggering() && !IsAttached();
    }

    public virtual void Jump(bool force = false)
    {
        if (!force && (!IsOnGround() || IsDead() || InAttack()))
        {
            return;
        }
        if (m_zanim != null)
        {
            m_zanim.SetTrigger("jump");
        }
        ForceJump(Vector3.up * m_jumpForce + m_moveDir * m_jumpForceForward, true);
    }

    public void ForceJump(Vector3 vel, bool resetFallTimer = true)
    {
        if (m_body != null)
        {
            m_body.velocity = vel;
        }
        else
        {
            m_currentVel = vel;
        }
        m_airTimer = Mathf.Max(0.2f, 2f * vel.y / 9.81f);
        if (resetFallTimer)
        {
            m_fallTimer = 0f;
            m_maxAirAltitude = transform.position.y;
        }
    }

    /// <summary>On the ground when the feet are at the ground's height there or the body rests on a floor, unless flying, swimming, attached or
    /// in the air after a jump; a body on the ground slows to a stop. In the air it keeps the highest point, and a landing more than 4 m
    /// below it deals fall damage, as the status effects leave it.</summary>
    public void UpdateGroundContact(float dt)
    {
        if (m_airTimer > 0f)
        {
            m_airTimer -= dt;
        }
        float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(transform.position) : transform.position.y;
        // In this stub, being on the ground is judged from the ground height at this point or from
        // a body at rest. In the game, the character learns it stands on the ground from its
        // rigidbody's collision contacts.
        bool grounded = !IsFlying() && !IsSwimming() && !IsAttached() && m_airTimer <= 0f && (transform.position.y <= ground + 0.1f || (m_body != null && m_body.useGravity && m_body.velocity.y == 0f));
        if (grounded)
        {
            if (m_lastGroundTouch > 0f && m_maxAirAltitude - transform.position.y > 4f)
            {
                // a landing from more than 4 m hurts, growing to 100 at 20 m
                float baseDamage = Mathf.Clamp01((m_maxAirAltitude - transform.position.y - 4f) / 16f) * 100f;
                float damage = baseDamage;
                m_seman.ModifyFallDamage(baseDamage, ref damage);
                if (damage > 0f)
                {
                    HitData hit = new HitData();
                    hit.m_damage.m_damage = damage;
                    hit.m_point = transform.position;
                    hit.m_dir = Vector3.up;
                    hit.m_hitType = HitData.HitType.Fall;
                    Damage(hit);
                }
            }
            m_lastGroundTouch = 0f;
            m_fallTimer = 0f;
            m_maxAirAltitude = transform.position.y;
            if (m_body != null)
            {
                m_body.velocity = m_body.velocity * Mathf.Max(0f, 1f - 10f * dt);
            }
        }
        else
        {
            m_lastGroundTouch += dt;
            m_maxAirAltitude = IsSwimming() || IsAttached() ? transform.position.y : Mathf.Max(m_maxAirAltitude, transform.position.y);
        }
    }

    public void UpdateGroundTilt(float dt)
    {
        if (m_groundTilt == GroundTiltType.None)
        {
            return;
        }
        m_groundTiltNormal = m_lastGroundNormal;
    }

    /// <summary>Moves the character along its move direction at the speed of its gait.</summary>
    public void UpdateMotion(float dt)
    {
        if (IsDead() || IsAttached() || !CanMove())
        {
            m_currentVel = Vector3.zero;
            return;
        }
        if (IsSwimming())
        {
            UpdateSwimming(dt);
            return;
        }
        float baseSpeed = IsFlying() ? (m_run ? m_flyFastSpeed : m_flySlowSpeed) : m_walk ? m_walkSpeed : m_run ? m_runSpeed : m_speed;
        float speed = baseSpeed * SpeedFactor(m_run);
        if (m_seman != null)
        {
            m_seman.ModifySpeed(baseSpeed, ref speed, m_moveDir);
        }
        // Move sets the transform and body position straight from the velocity, so m_acceleration
        // has no effect here. The game instead drives the rigidbody's velocity and accelerates
        // toward the target speed.
        Move(m_moveDir * speed, dt);
        UpdateRotation(m_run ? m_runTurnSpeed : m_turnSpeed, dt, true);
    }

    public void UpdateSwimming(float dt)
    {
        m_swimTimer = 0f;
        Vector3 dir = m_moveDir;
        dir.y = 0f;
        Move(dir * m_swimSpeed, dt);
        if (m_body != null)
        {
            // Held at swim depth below the surface.
            m_body.velocity = new Vector3(m_body.velocity.x, (GetLiquidLevel() - m_swimDepth - transform.position.y) * 4f, m_body.velocity.z);
        }
        UpdateRotation(m_turnSpeed, dt, true);
    }

    protected virtual float SpeedFactor(bool run)
    {
        return 1f;
    }

    private void Move(Vector3 velocity, float dt)
    {
        m_currentVel = velocity;
        if (velocity.magnitude <= 0.0001f)
        {
            return;
        }
        Vector3 pos = transform.position + velocity * dt;
        transform.position = pos;
        if (m_body != null)
        {
            m_body.position = pos;
        }
    }

    /// <summary>Turns the body toward the look direction; returns the angle still to turn.</summary>
    public float UpdateRotation(float turnSpeed, float dt, bool smooth)
    {
        Quaternion target = m_moveDir.magnitude > 0.1f && !IsPlayer() ? Quaternion.LookRotation(new Vector3(m_moveDir.x, 0f, m_moveDir.z).normalized) : m_lookYaw;
        Quaternion rot = smooth ? Quaternion.RotateTowards(transform.rotation, target, turnSpeed * dt) : target;
        transform.rotation = rot;
        return Quaternion.Angle(rot, target);
    }

    public bool IsOnGround()
    {
        return m_lastGroundTouch < 0.2f && !IsFlying() && !IsSwimming();
    }

    public bool IsFlying()
    {
        return m_flying && m_flyingNow;
    }

    public void TakeOff()
    {
        if (m_flying)
        {
            m_flyingNow = true;
        }
    }

    public void Land()
    {
        if (m_flying)
        {
            m_flyingNow = false;
        }
    }

    /// <summary>Reads the water surface at the character from the world.</summary>
    private void UpdateWater()
    {
        m_waterLevel = Floating.GetWaterLevel(transform.position, ref m_waterVolume);
        m_liquidLevel = Mathf.Max(m_waterLevel, m_tarLevel);
    }

    public virtual float GetLiquidLevel()
    {
        return m_liquidLevel;
    }

    public bool InWater()
    {
        return GetLiquidLevel() > transform.position.y;
    }

    public bool InLiquidSwimDepth()
    {
        return GetLiquidLevel() - transform.position.y > m_swimDepth;
    }

    public bool IsSwimming()
    {
        return m_canSwim && !IsFlying() && InLiquidSwimDepth();
    }

    public bool InInterior()
    {
        return InInterior(transform.position);
    }

    /// <summary>The dungeons and other interiors sit high above the world.</summary>
    public static bool InInterior(Vector3 position)
    {
        return position.y > 3000f;
    }

    public virtual bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        transform.position = pos;
        transform.rotation = rot;
        if (m_body != null)
        {
            m_body.position = pos;
            m_body.velocity = Vector3.zero;
        }
        m_maxAirAltitude = pos.y;
        return true;
    }

    // ---- states the humanoids and the player fill in ----

    public virtual bool InAttack()
    {
        return false;
    }

    public virtual bool IsBlocking()
    {
        return false;
    }

    public virtual bool IsAttached()
    {
        return false;
    }

    public virtual bool IsRiding()
    {
        return false;
    }

    public virtual bool IsEncumbered()
    {
        return false;
    }

    public virtual bool IsCrouching()
    {
        return false;
    }

    public virtual bool IsSitting()
    {
        return false;
    }

    public virtual bool InCutscene()
    {
        return false;
    }

    public virtual Ship GetStandingOnShip()
    {
        return null;
    }

    public bool HaveRider()
    {
        Tameable tameable = GetComponent<Tameable>();
        return tameable != null && tameable.m_saddle != null && tameable.m_saddle.HaveValidUser();
    }
}
