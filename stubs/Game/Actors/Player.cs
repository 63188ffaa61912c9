// Stand-in for the game, written for this plug-in: Player.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Player : Humanoid
{
    public class Food
    {
        public string m_name = "";
        public ItemDrop.ItemData m_item;
        public float m_time;
        public float m_health;
        public float m_stamina;
        public float m_eitr;

        public bool CanEatAgain()
        {
            return m_item == null || m_time < m_item.m_shared.m_foodBurnTime / 2f;
        }
    }

    public class MinorActionData
    {
        public enum ActionType
        {
            Equip,
            Unequip,
            Reload,
        }

        public ActionType m_type;
        public ItemDrop.ItemData m_item;
        public string m_doneAnimation = "";
        public float m_duration;
        public float m_time;
    }

    public enum RequirementMode
    {
        CanBuild,
        IsKnown,
        CanAlmostBuild,
    }

    public enum PlacementStatus
    {
        Valid,
        Invalid,
        BlockedbyPlayer,
        NoBuildZone,
        PrivateZone,
        MoreSpace,
        NoTeleportArea,
        ExtensionMissingStation,
        WrongBiome,
        NeedCultivated,
        NeedDirt,
        NotInDungeon,
        NoRayHits,
    }

    private static readonly List<Player> s_players = new List<Player>();

    public static Player m_localPlayer;
    public static bool m_debugMode;
    public static bool m_enableAutoPickup = true;

    public float m_baseHP = 25f;
    public float m_baseStamina = 50f;
    public float m_maxCarryWeight = 300f;
    public float m_staminaRegen = 6f;
    public float m_eitr;
    public float m_eitrRegenTimer;
    public float m_foodRegenTimer;
    public float m_fallTimer;
    public float m_drownDamageTimer;
    public float m_nearFireTimer;
    public float m_stealthFactor = 1f;
    public float m_lookPitch;
    public float m_guardianPowerCooldown;
    public StatusEffect m_guardianSE;
    public float m_teleportCooldown = 1000f;
    public bool m_teleporting;
    public float m_teleportTimer;
    public bool m_attached;
    public Transform m_attachPoint;
    public bool m_attackHold;
    public bool m_debugFly;
    public bool m_noPlacementCost;
    public string m_beardItem = "";
    public string m_hairItem = "";
    public Vector3 m_skinColor = Vector3.one;
    public Vector3 m_hairColor = Vector3.one;
    public List<Food> m_foods = new List<Food>();
    public List<MinorActionData> m_actionQueue = new List<MinorActionData>();
    public HashSet<string> m_knownRecipes = new HashSet<string>();
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public PieceTable m_buildPieces;
    public CraftingStation m_currentStation;
    public GameObject m_placementGhost;
    public GameObject m_placementMarkerInstance;
    public PlacementStatus m_placementStatus = PlacementStatus.Invalid;

    private readonly HashSet<string> m_knownMaterial = new HashSet<string>();
    private Skills m_skills;
    private long m_playerID;
    private string m_playerName = "Stranger";
    private float m_stamina = -1f;
    private float m_maxStamina;
    private float m_maxEitr;
    private float m_staminaRegenTimer;
    private float m_foodUpdateTimer;
    private string m_guardianPower = "";
    private int m_modelIndex;
    private bool m_godMode;
    private bool m_ghostMode;
    private bool m_sleeping;
    private bool m_crouchToggled;
    private bool m_inDodge;
    private float m_dodgeTimer;
    private bool m_weaponLoaded;
    private string m_emoteState = "";
    private bool m_attachedToBed;
    private bool m_attachedToShip;
    private string m_attachAnimation = "";
    private Vector3 m_detachOffset;
    private MonoBehaviour m_doodadController;
    private Piece m_selectedPiece;

    public override void Awake()
    {
        m_faction = Faction.Players;
        if (string.IsNullOrEmpty(m_name))
        {
            m_name = "Human";
        }
        base.Awake();
        if (!s_players.Contains(this))
        {
            s_players.Add(this);
        }
        m_skills = GetComponent<Skills>();
        if (m_skills == null)
        {
            m_skills = gameObject.AddComponent<Skills>();
        }
        if (m_stamina < 0f)
        {
            UpdateFood(0f, true);
            m_stamina = m_maxStamina;
            m_eitr = m_maxEitr;
        }
    }

    public override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this)
        {
            m_localPlayer = null;
        }
    }

    public static List<Player> GetAllPlayers()
    {
        return s_players;
    }

    public static Player GetClosestPlayer(Vector3 point, float maxRange)
    {
        Player best = null;
        float bestDist = maxRange;
        foreach (Player p in s_players)
        {
            if (p == null)
            {
                continue;
            }
            float d = Vector3.Distance(p.transform.position, point);
            if (d < bestDist)
            {
                best = p;
                bestDist = d;
            }
        }
        return best;
    }

    /// <summary>Names the player; the host calls it when it spawns one.</summary>
    public void SetPlayerID(long playerID, string name)
    {
        m_playerID = playerID;
        m_playerName = name;
        ZDO zdo = GetZDO();
        if (zdo != null)
        {
            zdo.Set("playerID", playerID);
            zdo.Set("playerName", name);
        }
    }

    public long GetPlayerID()
    {
        return m_playerID;
    }

    public string GetPlayerName()
    {
        return m_playerName;
    }

    public override string GetHoverName()
    {
        return GetPlayerName();
    }

    public override bool IsPlayer()
    {
        return true;
    }

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool priority = false)
    {
        if (this == m_localPlayer && MessageHud.instance != null)
        {
            MessageHud.instance.ShowMessage(type, msg, amount, icon);
        }
    }

    public void OnSpawned(bool spawnValkyrie)
    {
        // The spawnValkyrie argument is ignored in this stub. In the game, true starts the intro
        // flight that brings a new player into the world.
        UpdateKnownRecipesList();
        UpdateAvailablePiecesList();
    }

    // ---- per frame ----

    public void Update()
    {
        if (!IsOwner())
        {
            return;
        }
        float dt = Time.deltaTime;
        m_teleportCooldown += dt;
        m_nearFireTimer += dt;
        if (Fireplace.IsBurningNear(transform.position, 3f))
        {
            m_nearFireTimer = 0f; // a burning fire within 3 m warms the player
        }
        if (m_guardianPowerCooldown > 0f)
        {
            m_guardianPowerCooldown = Mathf.Max(0f, m_guardianPowerCooldown - dt);
        }
        if (TakeInput() && ZInput.GetButtonDown("Use"))
        {
            Interact(GetHoverInteractable(), false, ZInput.GetButton("AltPlace"));
        }
        UpdateTeleport(dt);
        UpdateActionQueue(dt);
        if ((object)m_doodadController != null && m_doodadController == null)
        {
            StopDoodadControl(); // the seat is gone with its mount: the rider is off
        }
        UpdateAttach();
        UpdatePlacement(TakeInput(), dt);
        // The hotbar buttons use the items of the inventory's first row.
        for (int i = 1; i <= 8; i++)
        {
            if (TakeInput() && ZInput.GetButtonDown("Hotbar" + i))
            {
                UseHotbarItem(i);
            }
        }
        AutoPickup();
    }

    /// <summary>Picks up the loose items lying within two metres.</summary>
    private void AutoPickup()
    {
        if (!m_enableAutoPickup || IsDead() || IsTeleporting() || InPlaceMode())
        {
            return;
        }
        foreach (ItemDrop drop in new List<ItemDrop>(ItemDrop.s_instances))
        {
            if (drop != null && drop.m_autoPickup && Vector3.Distance(drop.transform.position, transform.position + Vector3.up) < 2f && drop.CanPickup(true))
            {
                Pickup(drop.gameObject, true, true);
            }
        }
    }

    public override void CustomFixedUpdate(float dt)
    {
        base.CustomFixedUpdate(dt);
        if (!IsOwner() || IsDead())
        {
            return;
        }
        UpdateFood(dt, false);
        UpdateStats(dt);
        UpdateStealth(dt);
        UpdateDodge(dt);
        EdgeOfWorldKill(dt);
        if (IsSwimming())
        {
            OnSwimming(m_currentVel, dt);
        }
    }

    /// <summary>Regenerates stamina, eitr and health from food.</summary>
    public void UpdateStats(float dt)
    {
        if (IsDead())
        {
            return;
        }
        float staminaMul = 1f;
        float healthMul = 1f;
        float eitrMul = 1f;
        if (m_seman != null)
        {
            m_seman.ModifyStaminaRegen(ref staminaMul);
            m_seman.ModifyHealthRegen(ref healthMul);
            m_seman.ModifyEitrRegen(ref eitrMul);
        }
        m_staminaRegenTimer -= dt;
        if (m_staminaRegenTimer <= 0f && m_stamina < m_maxStamina)
        {
            m_stamina = Mathf.Min(m_maxStamina, m_stamina + m_staminaRegen * staminaMul * dt);
        }
        m_eitrRegenTimer -= dt;
        if (m_eitrRegenTimer <= 0f && m_eitr < m_maxEitr)
        {
            m_eitr = Mathf.Min(m_maxEitr, m_eitr + 2f * eitrMul * dt);
        }
        m_foodRegenTimer += dt;
        if (m_foodRegenTimer >= 10f)
        {
            m_foodRegenTimer = 0f;
            float regen = 0f;
            foreach (Food food in m_foods)
            {
                if (food.m_item != null)
                {
                    regen += food.m_item.m_shared.m_foodRegen;
                }
            }
            if (regen > 0f)
            {
                Heal(regen * healthMul, true);
            }
        }
    }

    public void UpdateStealth(float dt)
    {
        float target = IsCrouching() ? 0.5f : 1f;
        m_stealthFactor = Mathf.MoveTowards(m_stealthFactor, target, dt);
        ZDO zdo = GetZDO();
        if (zdo != null)
        {
            zdo.Set("Stealth", m_stealthFactor);
        }
    }

    public void UpdateDodge(float dt)
    {
        if (!m_inDodge)
        {
            return;
        }
        m_dodgeTimer += dt;
        if (m_dodgeTimer > 0.8f)
        {
            m_inDodge = false;
        }
    }

    public void EdgeOfWorldKill(float dt)
    {
        if (IsDead())
        {
            return;
        }
        Vector3 p = transform.position;
        if (new Vector2(p.x, p.z).magnitude > 10500f)
        {
            HitData hit = new HitData();
            hit.m_damage.m_damage = 99999f;
            hit.m_hitType = HitData.HitType.Undefined;
            Damage(hit);
        }
    }

    public void OnSwimming(Vector3 targetVel, float dt)
    {
        if (targetVel.magnitude > 0.1f)
        {
            float use = 5f * dt;
            if (m_seman != null)
            {
                m_seman.ModifySwimStaminaUsage(5f * dt, ref use);
            }
            UseStamina(use);
        }
        if (GetStamina() <= 0f)
        {
            m_drownDamageTimer += dt;
            if (m_drownDamageTimer > 1f)
            {
                m_drownDamageTimer = 0f;
                HitData hit = new HitData();
                hit.m_damage.m_damage = Mathf.Ceil(GetMaxHealth() / 20f);
                hit.m_hitType = HitData.HitType.Drowning;
                Damage(hit);
            }
        }
        else
        {
            m_drownDamageTimer = 0f;
        }
    }

    private void UpdateTeleport(float dt)
    {
        if (!m_teleporting)
        {
            return;
        }
        m_teleportTimer += dt;
        if (m_teleportTimer > 0.5f)
        {
            m_teleporting = false;
            m_teleportCooldown = 0f;
        }
    }

    private void UpdateActionQueue(float dt)
    {
        if (m_actionQueue.Count == 0)
        {
            return;
        }
        MinorActionData action = m_actionQueue[0];
        action.m_time += dt;
        if (action.m_time < action.m_duration)
        {
            return;
        }
        m_actionQueue.RemoveAt(0);
        if (action.m_type == MinorActionData.ActionType.Reload)
        {
            m_weaponLoaded = true;
        }
        else if (action.m_type == MinorActionData.ActionType.Equip)
        {
            EquipItem(action.m_item, true);
        }
        else
        {
            UnequipItem(action.m_item, true);
        }
        if (!string.IsNullOrEmpty(action.m_doneAnimation) && m_zanim != null)
        {
            m_zanim.SetTrigger(action.m_doneAnimation);
        }
    }

    private void UpdateAttach()
    {
        if (m_attached && m_attachPoint != null)
        {
            transform.position = m_attachPoint.position;
            transform.rotation = m_attachPoint.rotation;
        }
    }

    // ---- controls ----

    public bool TakeInput()
    {
        return !IsDead() && !InCutscene() && !IsTeleporting();
    }

    /// <summary>Takes one frame of input: movement, attacks, block, jump, crouch, run and dodge; riding, the seat takes the movement, run and block, and an attack gets the rider off.</summary>
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        if (IsDead())
        {
            return;
        }
        Sadle sadle = m_doodadController as Sadle;
        if (sadle != null && (attack || secondaryAttack))
        {
            // An attack that reaches the game while riding gets the rider off.
            StopDoodadControl();
        }
        else if (sadle != null)
        {
            // Riding: the movement, run and block go to the seat, which steers the mount.
            sadle.ApplyControlls(movedir, m_lookDir, run, autoRun, blockHold);
            movedir = Vector3.zero;
            run = autoRun = block = blockHold = false;
        }
        m_moveDir = movedir.magnitude > 0.01f ? m_lookYaw * movedir : Vector3.zero;
        m_run = run || autoRun;
        if (crouch && !IsSwimming())
        {
            SetCrouch(!m_crouchToggled);
        }
        if (InPlaceMode())
        {
            // A build tool's clicks place and open the build menu (UpdatePlacement, the Hud), they neither swing nor block.
            attack = attackHold = secondaryAttack = block = blockHold = false;
        }
        m_blocking = block || blockHold;
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        bool drawn = weapon != null && weapon.m_shared.m_attack != null && weapon.m_shared.m_attack.m_bowDraw;
        if (drawn && attackHold)
        {
            m_attackDrawTime = Mathf.Max(0f, m_attackDrawTime) + Time.deltaTime;
        }
        else if (drawn && m_attackHold && m_attackDrawTime > 0f)
        {
            StartAttack(null, false);
            m_attackDrawTime = -1f;
        }
        else if (attack)
        {
            if (weapon != null && weapon.m_shared.m_attack != null && weapon.m_shared.m_attack.m_requiresReload && !m_weaponLoaded)
            {
                QueueReloadAction();
            }
            else
            {
                StartAttack(null, false);
            }
        }
        if (secondaryAttack && weapon != null && weapon.HaveSecondaryAttack())
        {
            StartAttack(null, true);
        }
        m_attackHold = attackHold;
        if (jump)
        {
            Jump(false);
        }
        if (dodge)
        {
            Dodge(m_moveDir);
        }
    }

    private void Dodge(Vector3 dir)
    {
        if (m_inDodge || InAttack() || !IsOnGround() || !HaveStamina(10f))
        {
            return;
        }
        UseStamina(10f);
        m_inDodge = true;
        m_dodgeTimer = 0f;
        if (m_zanim != null)
        {
            m_zanim.SetTrigger("dodge");
        }
    }

    public override bool InDodge()
    {
        return m_inDodge;
    }

    public override bool IsDodgeInvincible()
    {
        return m_inDodge && m_dodgeTimer < 0.5f;
    }

    public void SetMouseLook(Vector2 mouseLook)
    {
        m_lookYaw = m_lookYaw * Quaternion.Euler(0f, mouseLook.x, 0f);
        m_lookPitch = Mathf.Clamp(m_lookPitch - mouseLook.y, -89f, 89f);
        UpdateLookDir();
    }

    public void SetMouseLookForward(bool includePitch = true)
    {
        m_lookYaw = Quaternion.Euler(0f, transform.rotation.eulerAngles.y, 0f);
        if (includePitch)
        {
            m_lookPitch = 0f;
        }
        UpdateLookDir();
    }

    private void UpdateLookDir()
    {
        m_lookDir = m_lookYaw * Quaternion.Euler(m_lookPitch, 0f, 0f) * Vector3.forward;
    }

    public void FaceLookDirection()
    {
        transform.rotation = m_lookYaw;
    }

    public void SetVelocity(Vector3 velocity)
    {
        if (m_body != null)
        {
            m_body.velocity = velocity;
        }
        else
        {
            m_currentVel = velocity;
        }
    }

    public void SetCrouch(bool crouch)
    {
        m_crouchToggled = crouch;
    }

    public override bool IsCrouching()
    {
        return m_crouchToggled;
    }

    public float GetJogSpeedFactor()
    {
        return 1f + GetEquipmentMovementModifier();
    }

    public float GetRunSpeedFactor()
    {
        // In this stub the run factor equals the jog factor: one plus the equipment modifier. In
        // the game, running speed also grows with the run skill.
        return 1f + GetEquipmentMovementModifier();
    }

    protected override float SpeedFactor(bool run)
    {
        return run ? GetRunSpeedFactor() : GetJogSpeedFactor();
    }

    public float GetEquipmentMovementModifier()
    {
        float sum = 0f;
        foreach (ItemDrop.ItemData item in new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem })
        {
            if (item != null)
            {
                sum += item.m_shared.m_movementModifier;
            }
        }
        return sum;
    }

    public float GetNoiseRange()
    {
        if (IsCrouching())
        {
            return 5f * m_stealthFactor;
        }
        return IsRunning() ? 30f : 15f;
    }

    public override float GetStealthFactor()
    {
        return m_stealthFactor;
    }

    public bool IsDrawingBow()
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        return m_attackDrawTime > 0f && weapon != null && weapon.m_shared.m_attack != null && weapon.m_shared.m_attack.m_bowDraw;
    }

    // ---- stamina, eitr, health ----

    public override float GetStamina()
    {
        return Mathf.Max(0f, m_stamina);
    }

    public override float GetMaxStamina()
    {
        return m_maxStamina;
    }

    public float GetStaminaPercentage()
    {
        return m_maxStamina > 0f ? GetStamina() / m_maxStamina : 0f;
    }

    public override void AddStamina(float v)
    {
        m_stamina = Mathf.Min(m_maxStamina, GetStamina() + v);
    }

    public override void UseStamina(float v)
    {
        if (v <= 0f)
        {
            return;
        }
        m_stamina = Mathf.Max(0f, GetStamina() - v);
        m_staminaRegenTimer = 1f;
    }

    public override bool HaveStamina(float amount = 0f)
    {
        return GetStamina() > amount;
    }

    public override float GetEitr()
    {
        return m_eitr;
    }

    public override float GetMaxEitr()
    {
        return m_maxEitr;
    }

    public override void AddEitr(float v)
    {
        m_eitr = Mathf.Min(m_maxEitr, m_eitr + v);
    }

    public override void UseEitr(float v)
    {
        if (v <= 0f)
        {
            return;
        }
        m_eitr = Mathf.Max(0f, m_eitr - v);
        m_eitrRegenTimer = 1f;
    }

    public override bool HaveEitr(float amount = 0f)
    {
        return m_eitr > amount;
    }

    protected override void SetupMaxHealth()
    {
        float hp;
        float stamina;
        float eitr;
        GetTotalFoodValue(out hp, out stamina, out eitr);
        SetMaxHealth(m_baseHP + hp, false);
    }

    public void SetMaxHealth(float health, bool flashBar)
    {
        // flashBar is ignored here. In the game it flashes the health bar on the HUD when the
        // maximum rises.
        SetMaxHealth(health);
    }

    public float GetMaxAdrenaline()
    {
        return 0f;
    }

    // ---- food ----

    public List<Food> GetFoods()
    {
        return m_foods;
    }

    public void GetTotalFoodValue(out float hp, out float stamina, out float eitr)
    {
        hp = 0f;
        stamina = 0f;
        eitr = 0f;
        foreach (Food food in m_foods)
        {
            hp += food.m_health;
            stamina += food.m_stamina;
            eitr += food.m_eitr;
        }
    }

    /// <summary>Burns the foods down and, each second or when a food ends, sets max health, stamina and eitr from what is eaten.</summary>
    public void UpdateFood(float dt, bool forceUpdate)
    {
        bool changed = forceUpdate;
        for (int i = m_foods.Count - 1; i >= 0; i--)
        {
            m_foods[i].m_time -= dt;
            if (m_foods[i].m_time <= 0f)
            {
                m_foods.RemoveAt(i);
                changed = true;
            }
        }
        m_foodUpdateTimer += dt;
        if (m_foodUpdateTimer >= 1f)
        {
            m_foodUpdateTimer -= 1f;
            changed = true;
        }
        if (!changed && dt > 0f)
        {
            return;
        }
        float hp;
        float stamina;
        float eitr;
        GetTotalFoodValue(out hp, out stamina, out eitr);
        SetMaxHealth(m_baseHP + hp, true);
        m_maxStamina = m_baseStamina + stamina;
        m_maxEitr = eitr;
        m_stamina = Mathf.Min(m_stamina, m_maxStamina);
        m_eitr = Mathf.Min(m_eitr, m_maxEitr);
    }

    public void ClearFood()
    {
        m_foods.Clear();
        UpdateFood(0f, true);
    }

    private bool EatFood(ItemDrop.ItemData item)
    {
        ItemDrop.ItemData.SharedData shared = item.m_shared;
        string name = item.m_dropPrefab != null ? item.m_dropPrefab.name : shared.m_name;
        Food food = m_foods.Find(f => f.m_name == name);
        if (food != null)
        {
            if (!food.CanEatAgain())
            {
                return false;
            }
        }
        else
        {
            if (m_foods.Count >= 3)
            {
                food = m_foods.Find(f => f.CanEatAgain());
                if (food == null)
                {
                    return false;
                }
                m_foods.Remove(food);
            }
            food = new Food();
            m_foods.Add(food);
        }
        food.m_name = name;
        food.m_item = item;
        food.m_time = shared.m_foodBurnTime;
        food.m_health = shared.m_food;
        food.m_stamina = shared.m_foodStamina;
        food.m_eitr = shared.m_foodEitr;
        UpdateFood(0f, true);
        return true;
    }

    /// <summary>Eats or drinks one of the item: food values, its status effect, and one less in the stack.</summary>
    public bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        // checkWorldLevel is ignored in this stub. In the game, when it is set, an item from a
        // lower world level is refused with a message.
        if (inventory == null || item == null || !inventory.ContainsItem(item))
        {
            return false;
        }
        ItemDrop.ItemData.SharedData shared = item.m_shared;
        bool isFood = shared.m_food > 0f || shared.m_foodStamina > 0f || shared.m_foodEitr > 0f;
        if (!isFood && shared.m_consumeStatusEffect == null)
        {
            return false;
        }
        if (isFood && !EatFood(item))
        {
            Message(MessageHud.MessageType.Center, "$msg_nomore", 0, null);
            return false;
        }
        if (shared.m_consumeStatusEffect != null && m_seman != null)
        {
            m_seman.AddStatusEffect(shared.m_consumeStatusEffect, true);
        }
        inventory.RemoveItem(item, 1);
        return true;
    }

    // ---- skills, recipes, pieces ----

    public Skills GetSkills()
    {
        return m_skills;
    }

    public override float GetSkillFactor(Skills.SkillType skill)
    {
        return m_skills != null ? m_skills.GetSkillFactor(skill) : 0f;
    }

    public float GetSkillLevel(Skills.SkillType skill)
    {
        return m_skills != null ? m_skills.GetSkillLevel(skill) : 0f;
    }

    public void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
        if (m_skills != null)
        {
            m_skills.RaiseSkill(skill, value);
        }
    }

    public bool IsRecipeKnown(string name)
    {
        return m_knownRecipes.Contains(name);
    }

    public bool IsKnownMaterial(string name)
    {
        return m_knownMaterial.Contains(name);
    }

    public void AddKnownPiece(Piece piece)
    {
        if (piece != null && m_knownRecipes.Add(piece.m_name))
        {
            UpdateAvailablePiecesList();
        }
    }

    /// <summary>Learns the recipes whose materials have all been seen.</summary>
    public void UpdateKnownRecipesList()
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
        {
            m_knownMaterial.Add(item.m_shared.m_name);
        }
        if (ObjectDB.instance == null)
        {
            return;
        }
        foreach (Recipe recipe in ObjectDB.instance.m_recipes)
        {
            if (recipe != null && recipe.m_enabled && recipe.m_item != null && HaveRequirementItems(recipe, true, 0))
            {
                m_knownRecipes.Add(recipe.m_item.m_itemData.m_shared.m_name);
            }
        }
    }

    public void GetAvailableRecipes(ref List<Recipe> available)
    {
        if (available == null)
        {
            available = new List<Recipe>();
        }
        if (ObjectDB.instance == null)
        {
            return;
        }
        foreach (Recipe recipe in ObjectDB.instance.m_recipes)
        {
            if (recipe == null || !recipe.m_enabled || recipe.m_item == null)
            {
                continue;
            }
            if (!NoCostCheat() && !IsRecipeKnown(recipe.m_item.m_itemData.m_shared.m_name))
            {
                continue;
            }
            if (recipe.m_craftingStation != null && (m_currentStation == null || m_currentStation.m_name != recipe.m_craftingStation.m_name))
            {
                continue;
            }
            available.Add(recipe);
        }
    }

    public bool HaveRequirementItems(Recipe piece, bool discover, int qualityLevel, int amount = 1)
    {
        if (piece == null)
        {
            return false;
        }
        foreach (Piece.Requirement req in piece.m_resources)
        {
            if (req.m_resItem == null)
            {
                continue;
            }
            string name = req.m_resItem.m_itemData.m_shared.m_name;
            if (discover)
            {
                if (req.m_amount > 0 && !IsKnownMaterial(name))
                {
                    return false;
                }
            }
            else if (m_inventory.CountItems(name) < req.GetAmount(qualityLevel) * amount)
            {
                return false;
            }
        }
        return true;
    }

    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (piece == null)
        {
            return false;
        }
        if (mode == RequirementMode.IsKnown)
        {
            return m_knownRecipes.Contains(piece.m_name);
        }
        if (NoCostCheat())
        {
            return true;
        }
        foreach (Piece.Requirement req in piece.m_resources)
        {
            if (req.m_resItem == null)
            {
                continue;
            }
            string name = req.m_resItem.m_itemData.m_shared.m_name;
            if (mode == RequirementMode.CanAlmostBuild ? !m_knownMaterial.Contains(name) && m_inventory.CountItems(name) == 0 : m_inventory.CountItems(name) < req.m_amount)
            {
                return false;
            }
        }
        return true;
    }

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (Piece.Requirement req in requirements)
        {
            if (req.m_resItem == null)
            {
                continue;
            }
            int amount = req.GetAmount(qualityLevel) * multiplier;
            if (amount > 0)
            {
                m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, amount, itemQuality);
            }
        }
    }

    public bool NoCostCheat()
    {
        return m_noPlacementCost;
    }

    public CraftingStation GetCurrentCraftingStation()
    {
        return m_currentStation;
    }

    public bool InPlaceMode()
    {
        m_buildPieces = m_rightItem != null ? m_rightItem.m_shared.m_buildPieces : null;
        return m_buildPieces != null;
    }

    public void UpdateAvailablePiecesList()
    {
        if (m_buildPieces != null)
        {
            m_buildPieces.UpdateAvailable(m_knownRecipes, this, false, m_noPlacementCost);
        }
    }

    public Piece GetSelectedPiece()
    {
        return InPlaceMode() ? m_selectedPiece : null;
    }

    public bool SetSelectedPiece(Piece p)
    {
        if (p == null || !InPlaceMode() || !m_buildPieces.m_pieces.Contains(p.gameObject))
        {
            return false;
        }
        m_selectedPiece = p;
        UpdatePlacementGhost(false);
        return true;
    }

    public void UpdatePlacement(bool takeInput, float dt)
    {
        if (!InPlaceMode() || IsDead())
        {
            if (m_placementGhost != null)
            {
                UnityEngine.Object.Destroy(m_placementGhost);
                m_placementGhost = null;
            }
            return;
        }
        if (m_selectedPiece == null || !m_buildPieces.m_pieces.Contains(m_selectedPiece.gameObject))
        {
            m_selectedPiece = m_buildPieces.m_pieces.Count > 0 ? m_buildPieces.m_pieces[0].GetComponent<Piece>() : null;
        }
        UpdatePlacementGhost(false);
        // The click pays for what it placed.
        if (takeInput && ZInput.GetButtonDown("Attack") && !Hud.IsPieceSelectionVisible() && TryPlacePiece(m_selectedPiece) && !NoCostCheat())
        {
            ConsumeResources(m_selectedPiece.m_resources, 0, -1, 1);
        }
    }

    /// <summary>Keeps the ghost of the selected piece two metres ahead and rates the spot.</summary>
    public void UpdatePlacementGhost(bool flashGuardStone)
    {
        if (m_selectedPiece == null)
        {
            m_placementStatus = PlacementStatus.Invalid;
            return;
        }
        if (m_placementGhost == null || m_placementGhost.name != m_selectedPiece.name)
        {
            if (m_placementGhost != null)
            {
                UnityEngine.Object.Destroy(m_placementGhost);
            }
            // A copy of the piece that never joins the network nor shapes the ground.
            bool active = m_selectedPiece.gameObject.activeSelf;
            m_selectedPiece.gameObject.SetActive(false);
            ZNetView.m_forceDisableInit = true;
            m_placementGhost = UnityEngine.Object.Instantiate(m_selectedPiece.gameObject);
            m_selectedPiece.gameObject.SetActive(active);
            m_placementGhost.name = m_selectedPiece.name;
            foreach (TerrainOp op in m_placementGhost.GetComponentsInChildren<TerrainOp>(true))
            {
                UnityEngine.Object.DestroyImmediate(op);
            }
            foreach (Transform t in m_placementGhost.GetComponentsInChildren<Transform>(true))
            {
                t.gameObject.layer = Piece.s_ghostLayer;
            }
            m_placementGhost.SetActive(true);
            ZNetView.m_forceDisableInit = false;
        }
        Vector3 forward = transform.forward;
        forward.y = 0f;
        m_placementGhost.transform.position = transform.position + forward.normalized * 2f;
        m_placementGhost.transform.rotation = transform.rotation;
        // In this stub the spot is always rated Valid once a piece is selected. The game rates it
        // with ground rays, build zones, space, biome and station checks, and gives the other
        // PlacementStatus values. Here TryPlacePiece only fails on missing materials.
        m_placementStatus = PlacementStatus.Valid;
    }

    /// <summary>
    /// Empty in this stub. In the game it tints the ghost's materials to show whether the spot is
    /// valid.
    /// </summary>
    public void SetPlacementGhostValid(bool valid)
    {
    }

    public bool TryPlacePiece(Piece piece)
    {
        UpdatePlacementGhost(false);
        if (piece == null || m_placementStatus != PlacementStatus.Valid)
        {
            return false;
        }
        if (!HaveRequirements(piece, RequirementMode.CanBuild))
        {
            Message(MessageHud.MessageType.Center, "$msg_missingrequirement", 0, null);
            return false;
        }
        Vector3 pos = m_placementGhost != null ? m_placementGhost.transform.position : transform.position + transform.forward * 2f;
        Quaternion rot = m_placementGhost != null ? m_placementGhost.transform.rotation : transform.rotation;
        PlacePiece(piece, pos, rot, true, true);
        return true;
    }

    /// <summary>Builds the piece at the spot: a copy of its prefab, owned by this player.</summary>
    public void PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack, bool doEffects)
    {
        if (piece == null)
        {
            return;
        }
        GameObject go = UnityEngine.Object.Instantiate(piece.gameObject, pos, rot);
        Piece placed = go.GetComponent<Piece>();
        if (placed != null)
        {
            placed.SetCreator(GetPlayerID(), default(Splatform.PlatformUserID));
        }
        // doEffects is ignored here. In the game the piece's place effects are played at the spot
        // when it is true.
        if (doAttack && m_zanim != null)
        {
            m_zanim.SetTrigger("swing_hammer");
        }
    }

    public float GetPlaceDurability(ItemDrop.ItemData tool)
    {
        return tool != null ? tool.m_shared.m_useDurabilityDrain : 0f;
    }

    public float GetBuildStamina()
    {
        return m_rightItem != null && m_rightItem.m_shared.m_attack != null ? m_rightItem.m_shared.m_attack.m_attackStamina : 0f;
    }

    // ---- equipment ----

    public override bool ToggleEquipped(ItemDrop.ItemData item)
    {
        return base.ToggleEquipped(item);
    }

    public void EquipInventoryItems()
    {
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(m_inventory.GetAllItems()))
        {
            if (item.m_equipped)
            {
                item.m_equipped = false;
                EquipItem(item, false);
            }
        }
    }

    public void UnequipDeathDropItems()
    {
        UnequipAllItems();
    }

    public void RemoveEquipAction(ItemDrop.ItemData item)
    {
        m_actionQueue.RemoveAll(a => a.m_item == item && a.m_type != MinorActionData.ActionType.Reload);
    }

    public void UseHotbarItem(int index)
    {
        ItemDrop.ItemData item = m_inventory.GetItemAt(index - 1, 0);
        if (item != null)
        {
            UseItem(m_inventory, item, false);
        }
    }

    public float GetBodyArmor()
    {
        float armor = 0f;
        foreach (ItemDrop.ItemData item in new[] { m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem })
        {
            if (item != null)
            {
                armor += item.GetArmor();
            }
        }
        return armor;
    }

    protected override void ApplyArmor(HitData hit)
    {
        float armor = GetBodyArmor();
        float total = hit.GetTotalDamage();
        if (armor <= 0f || total <= 0f)
        {
            return;
        }
        float left = armor < total / 2f ? total - armor : total * total / (4f * armor);
        hit.m_damage.Modify(left / total);
    }

    public float GetMaxCarryWeight()
    {
        float limit = m_maxCarryWeight;
        if (m_seman != null)
        {
            m_seman.ModifyMaxCarryWeight(m_maxCarryWeight, ref limit);
        }
        return limit;
    }

    public override bool IsEncumbered()
    {
        return m_inventory.GetTotalWeight() > GetMaxCarryWeight();
    }

    public bool IsTeleportable(bool teleportAll = false)
    {
        if (teleportAll)
        {
            return true;
        }
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
        {
            if (!item.m_shared.m_teleportable)
            {
                return false;
            }
        }
        return true;
    }

    // ---- reloading ----

    public void QueueReloadAction()
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || weapon.m_shared.m_attack == null || !weapon.m_shared.m_attack.m_requiresReload || m_weaponLoaded || IsReloadActionQueued())
        {
            return;
        }
        MinorActionData action = new MinorActionData();
        action.m_type = MinorActionData.ActionType.Reload;
        action.m_item = weapon;
        action.m_duration = weapon.m_shared.m_attack.m_reloadTime;
        action.m_doneAnimation = weapon.m_shared.m_attack.m_reloadAnimation + "_done";
        m_actionQueue.Add(action);
        if (m_zanim != null && !string.IsNullOrEmpty(weapon.m_shared.m_attack.m_reloadAnimation))
        {
            m_zanim.SetBool(weapon.m_shared.m_attack.m_reloadAnimation, true);
        }
    }

    public bool IsReloadActionQueued()
    {
        return m_actionQueue.Exists(a => a.m_type == MinorActionData.ActionType.Reload);
    }

    public bool IsWeaponLoaded()
    {
        return m_weaponLoaded;
    }

    internal void ResetLoadedWeapon()
    {
        m_weaponLoaded = false;
    }

    public bool InMinorAction()
    {
        return m_actionQueue.Count > 0;
    }

    // ---- guardian power ----

    public void SetGuardianPower(string name)
    {
        m_guardianPower = name ?? "";
        m_guardianSE = ObjectDB.instance != null && m_guardianPower.Length > 0 ? ObjectDB.instance.GetStatusEffect(m_guardianPower.GetStableHashCode()) : null;
    }

    public string GetGuardianPowerName()
    {
        return m_guardianPower;
    }

    public bool ActivateGuardianPower()
    {
        if (m_guardianPowerCooldown > 0f || m_guardianSE == null || m_seman == null)
        {
            return false;
        }
        m_seman.AddStatusEffect(m_guardianSE, true);
        m_guardianPowerCooldown = m_guardianSE.m_cooldown;
        return true;
    }

    // ---- looks ----

    public void SetPlayerModel(int index)
    {
        m_modelIndex = index;
        if (m_visEquipment != null)
        {
            m_visEquipment.SetModel(index);
        }
    }

    public int GetPlayerModel()
    {
        return m_modelIndex;
    }

    public void SetBeard(string name)
    {
        m_beardItem = name ?? "";
        if (m_visEquipment != null)
        {
            m_visEquipment.SetBeardItem(m_beardItem.Length > 0 ? m_beardItem.GetStableHashCode() : 0);
        }
    }

    public string GetBeard()
    {
        return m_beardItem;
    }

    public void SetHair(string hair)
    {
        m_hairItem = hair ?? "";
        if (m_visEquipment != null)
        {
            m_visEquipment.SetHairItem(m_hairItem.Length > 0 ? m_hairItem.GetStableHashCode() : 0);
        }
    }

    public string GetHair()
    {
        return m_hairItem;
    }

    public void SetSkinColor(Vector3 color)
    {
        m_skinColor = color;
        if (m_visEquipment != null)
        {
            m_visEquipment.SetSkinColor(color);
        }
    }

    public void SetHairColor(Vector3 color)
    {
        m_hairColor = color;
        if (m_visEquipment != null)
        {
            m_visEquipment.SetHairColor(color);
        }
    }

    // ---- states ----

    public void SetGodMode(bool godMode)
    {
        m_godMode = godMode;
    }

    public bool InGodMode()
    {
        return m_godMode;
    }

    protected override bool IsDamageImmune()
    {
        return m_godMode;
    }

    public void SetGhostMode(bool ghostmode)
    {
        m_ghostMode = ghostmode;
    }

    public bool InGhostMode()
    {
        return m_ghostMode;
    }

    public bool InDebugFlyMode()
    {
        return m_debugFly;
    }

    public bool IsPVPEnabled()
    {
        ZDO zdo = GetZDO();
        return zdo != null && zdo.GetBool("pvp", false);
    }

    public override bool InCutscene()
    {
        // Always false in this stub. In the game it is true during the intro and cutscene
        // animations, which makes TakeInput refuse input.
        return false;
    }

    public bool InIntro()
    {
        // Always false in this stub. In the game it is true while the intro flight of a newly
        // spawned player plays.
        return false;
    }

    public bool InShelter()
    {
        return InInterior();
    }

    public void SetSleeping(bool sleep)
    {
        m_sleeping = sleep;
    }

    public bool IsSleeping()
    {
        return m_sleeping;
    }

    public bool InBed()
    {
        return m_attached && m_attachedToBed;
    }

    public bool StartEmote(string emote, bool oneshot = true)
    {
        if (string.IsNullOrEmpty(emote) || InAttack() || IsDead() || IsAttached())
        {
            return false;
        }
        m_emoteState = oneshot ? "" : emote;
        if (m_zanim != null)
        {
            m_zanim.SetTrigger("emote_" + emote);
        }
        return true;
    }

    public void StopEmote()
    {
        if (m_emoteState.Length > 0 && m_zanim != null)
        {
            m_zanim.SetTrigger("emote_stop");
        }
        m_emoteState = "";
    }

    public bool InEmote()
    {
        return m_emoteState.Length > 0;
    }

    public override bool IsSitting()
    {
        return m_emoteState == "sit" || (m_attached && m_attachAnimation == "attach_chair");
    }

    public int GetComfortLevel()
    {
        return SE_Rested.CalculateComfortLevel(this);
    }

    public Heightmap.Biome GetCurrentBiome()
    {
        return WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(transform.position) : Heightmap.Biome.Meadows;
    }

    /// <summary>The nearest living character in front of the eyes, within five metres.</summary>
    public Character GetHoverCreature()
    {
        Character best = null;
        float bestDist = 5f;
        Vector3 eye = GetEyePoint();
        foreach (Character c in GetAllCharacters())
        {
            if (c == null || c == this || c.IsDead())
            {
                continue;
            }
            Vector3 to = c.GetCenterPoint() - eye;
            float d = to.magnitude;
            if (d < bestDist && Vector3.Angle(m_lookDir, to) < 30f)
            {
                best = c;
                bestDist = d;
            }
        }
        return best;
    }

    /// <summary>The active interactable ahead (within 45 degrees of the look direction, on the ground plane) and within five metres
    /// whose own collider the look ray from the eyes hits first, else the nearest such; never the placement ghost.</summary>
    public GameObject GetHoverInteractable()
    {
        GameObject best = null;
        float bestDist = 5f;
        bool bestSeen = false;
        Vector3 look = Vector3.ProjectOnPlane(m_lookDir, Vector3.up);
        Ray ray = new Ray(GetEyePoint(), m_lookDir);
        // The game finds the hovered object by a physics raycast from the view. This stub instead
        // scans every MonoBehaviour in the scene each call. It prefers one whose own collider the
        // look ray hits, and only then the nearest.
        foreach (MonoBehaviour b in FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None))
        {
            Vector3 to = b.transform.position - transform.position;
            if (b is Interactable && b.isActiveAndEnabled && b.gameObject != gameObject && (m_placementGhost == null || !b.transform.IsChildOf(m_placementGhost.transform)) && to.magnitude < 5f && Vector3.Angle(look, Vector3.ProjectOnPlane(to, Vector3.up)) < 45f)
            {
                Collider col = b.GetComponent<Collider>();
                RaycastHit hit = default(RaycastHit);
                bool seen = col != null && col.Raycast(ray, out hit, 5f);
                float dist = seen ? hit.distance : to.magnitude;
                if (seen && !bestSeen || seen == bestSeen && dist < bestDist)
                {
                    best = b.gameObject;
                    bestDist = dist;
                    bestSeen = seen;
                }
            }
        }
        return best;
    }

    public void Interact(GameObject go, bool hold, bool alt)
    {
        if (go == null || InAttack() || InDodge())
        {
            return;
        }
        Interactable interactable = go.GetComponentInParent<Interactable>();
        if (interactable != null)
        {
            interactable.Interact(this, hold, alt);
        }
    }

    // ---- attaching and riding ----

    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip, string attachAnimation, Vector3 detachOffset, Transform cameraPos = null)
    {
        if (m_attached)
        {
            return;
        }
        // colliderRoot, hideWeapons and cameraPos are ignored in this stub. In the game,
        // hideWeapons hides the held items while attached, and colliderRoot keeps the player from
        // colliding with the seat.
        m_attached = true;
        m_attachPoint = attachPoint;
        m_attachedToBed = isBed;
        m_attachedToShip = onShip;
        m_attachAnimation = attachAnimation ?? "";
        m_detachOffset = detachOffset;
        if (m_zanim != null && m_attachAnimation.Length > 0)
        {
            m_zanim.SetBool(m_attachAnimation, true);
        }
        UpdateAttach();
    }

    public void AttachStop()
    {
        if (!m_attached)
        {
            return;
        }
        if (m_attachPoint != null)
        {
            transform.position = m_attachPoint.position + m_detachOffset;
        }
        if (m_zanim != null && m_attachAnimation.Length > 0)
        {
            m_zanim.SetBool(m_attachAnimation, false);
        }
        m_attached = false;
        m_attachPoint = null;
        m_attachedToBed = false;
        m_attachedToShip = false;
        m_sleeping = false;
        if (m_doodadController != null)
        {
            StopDoodadControl();
        }
    }

    public override bool IsAttached()
    {
        return m_attached;
    }

    public bool IsAttachedToShip()
    {
        return m_attached && m_attachedToShip;
    }

    internal void StartDoodadControl(MonoBehaviour doodad)
    {
        m_doodadController = doodad;
    }

    public MonoBehaviour GetDoodadController()
    {
        return m_doodadController;
    }

    public void StopDoodadControl()
    {
        MonoBehaviour doodad = m_doodadController;
        m_doodadController = null;
        Sadle sadle = doodad as Sadle;
        if (sadle != null)
        {
            sadle.OnUseStop(this);
        }
        AttachStop();
    }

    public override bool IsRiding()
    {
        return m_doodadController is Sadle;
    }

    public override Ship GetStandingOnShip()
    {
        Ship ship = GetComponentInParent<Ship>();
        if (ship != null)
        {
            return ship;
        }
        return this == m_localPlayer ? Ship.GetLocalShip() : null;
    }

    public Ship GetControlledShip()
    {
        return m_doodadController != null && !(m_doodadController is Sadle) ? m_doodadController.GetComponentInParent<Ship>() : null;
    }

    // ---- teleporting and death ----

    public override bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsTeleporting() || m_teleportCooldown < 2f)
        {
            return false;
        }
        base.TeleportTo(pos, rot, distantTeleport);
        m_lookYaw = rot;
        m_teleporting = distantTeleport;
        m_teleportTimer = 0f;
        if (!distantTeleport)
        {
            m_teleportCooldown = 0f;
        }
        return true;
    }

    public bool IsTeleporting()
    {
        return m_teleporting;
    }

    /// <summary>The local player leaves what it carries in its tombstone and respawns 10 s later.</summary>
    public override void OnDeath()
    {
        UnequipDeathDropItems();
        if (this == m_localPlayer && m_inventory.NrOfItems() > 0)
        {
            GameObject grave = Instantiate(ZNetScene.instance.GetPrefab("Player_tombstone"), GetCenterPoint(), transform.rotation);
            grave.GetComponent<Container>().GetInventory().MoveInventoryToGrave(m_inventory);
            grave.GetComponent<TombStone>().Setup(GetPlayerName(), GetPlayerID());
        }
        base.OnDeath();
        if (m_skills != null)
        {
            m_skills.OnDeath();
        }
        m_foods.Clear();
        UpdateFood(0f, true);
        if (this == m_localPlayer)
        {
            Game.instance.RequestRespawn(10f, true);
        }
    }

    protected override void RemoveAfterDeath()
    {
    }

    /// <summary>The surface of the water (or tar) the player stands in; the deeper of them counts as the liquid.</summary>
    public void SetLiquidLevel(float level, LiquidType type, Component liquidObj)
    {
        if (type == LiquidType.Water || type == LiquidType.All)
        {
            m_waterLevel = level;
        }
        if (type == LiquidType.Tar || type == LiquidType.All)
        {
            m_tarLevel = level;
        }
        m_liquidLevel = Mathf.Max(m_waterLevel, m_tarLevel);
    }

    // ---- saving ----

    /// <summary>
    /// Writes what the player keeps between sessions in the game's player save layout, version 33:
    /// four floats, the guardian power, the inventory, the known recipes, stations (none kept
    /// here) and materials, four more lists and the texts (none kept here), the looks, the foods,
    /// the skills, the custom data, then three floats and a byte array this stand-in leaves empty.
    /// </summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(33);
        pkg.Write(GetMaxHealth());
        pkg.Write(GetHealth());
        pkg.Write(GetStamina());
        pkg.Write(m_eitr);
        pkg.Write(m_guardianPower);
        pkg.Write(m_guardianPowerCooldown);
        m_inventory.Save(pkg);
        pkg.Write(m_knownRecipes.Count);
        foreach (string name in m_knownRecipes)
        {
            pkg.Write(name);
        }
        pkg.Write(0);
        pkg.Write(m_knownMaterial.Count);
        foreach (string name in m_knownMaterial)
        {
            pkg.Write(name);
        }
        for (int i = 0; i < 5; i++)
        {
            pkg.Write(0);
        }
        pkg.Write(m_beardItem);
        pkg.Write(m_hairItem);
        pkg.Write(m_skinColor);
        pkg.Write(m_hairColor);
        pkg.Write(m_modelIndex);
        pkg.Write(m_foods.Count);
        foreach (Food food in m_foods)
        {
            pkg.Write(food.m_name);
            pkg.Write(food.m_time);
        }
        List<Skills.Skill> skills = m_skills != null ? m_skills.GetSkillList() : new List<Skills.Skill>();
        pkg.Write(2);
        pkg.Write(skills.Count);
        foreach (Skills.Skill skill in skills)
        {
            pkg.Write((int)skill.m_info.m_skill);
            pkg.Write(skill.m_level);
            pkg.Write(skill.m_accumulator);
        }
        pkg.Write(m_customData.Count);
        foreach (KeyValuePair<string, string> kv in m_customData)
        {
            pkg.Write(kv.Key);
            pkg.Write(kv.Value);
        }
        pkg.Write(0f);
        pkg.Write(0f);
        pkg.Write(0f);
        pkg.Write(new byte[0]);
    }

    /// <summary>Reads back what Save wrote; the lists and fields this stand-in does not keep are read past.</summary>
    public void Load(ZPackage pkg)
    {
        pkg.ReadInt();
        float maxHealth = pkg.ReadSingle();
        float health = pkg.ReadSingle();
        float stamina = pkg.ReadSingle();
        float eitr = pkg.ReadSingle();
        SetGuardianPower(pkg.ReadString());
        m_guardianPowerCooldown = pkg.ReadSingle();
        m_inventory.Load(pkg);
        m_knownRecipes.Clear();
        int n = pkg.ReadInt();
        for (int i = 0; i < n; i++)
        {
            m_knownRecipes.Add(pkg.ReadString());
        }
        n = pkg.ReadInt();
        for (int i = 0; i < n; i++)
        {
            pkg.ReadString();
            pkg.ReadInt();
        }
        m_knownMaterial.Clear();
        n = pkg.ReadInt();
        for (int i = 0; i < n; i++)
        {
            m_knownMaterial.Add(pkg.ReadString());
        }
        for (int list = 0; list < 4; list++)
        {
            n = pkg.ReadInt();
            for (int i = 0; i < n; i++)
            {
                pkg.ReadString();
            }
        }
        n = pkg.ReadInt();
        for (int i = 0; i < n; i++)
        {
            pkg.ReadString();
            pkg.ReadString();
        }
        m_beardItem = pkg.ReadString();
        m_hairItem = pkg.ReadString();
        m_skinColor = pkg.ReadVector3();
        m_hairColor = pkg.ReadVector3();
        m_modelIndex = pkg.ReadInt();
        m_foods.Clear();
        n = pkg.ReadInt();
        for (int i = 0; i < n; i++)
        {
            string name = pkg.ReadString();
            float time = pkg.ReadSingle();
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop != null && EatFood(drop.m_itemData))
            {
                m_foods[m_foods.Count - 1].m_time = time;
            }
        }
        int skillVersion = pkg.ReadInt();
        n = pkg.ReadInt();
        for (int i = 0; i < n; i++)
        {
            Skills.SkillType type = (Skills.SkillType)pkg.ReadInt();
            float level = pkg.ReadSingle();
            float accumulator = skillVersion >= 2 ? pkg.ReadSingle() : 0f;
            Skills.Skill skill = m_skills != null ? m_skills.GetSkill(type) : null;
            if (skill != null)
            {
                skill.m_level = level;
                skill.m_accumulator = accumulator;
            }
        }
        m_customData.Clear();
        n = pkg.ReadInt();
        for (int i = 0; i < n; i++)
        {
            string key = pkg.ReadString();
            m_customData[key] = pkg.ReadString();
        }
        pkg.ReadSingle();
        pkg.ReadSingle();
        pkg.ReadSingle();
        pkg.ReadByteArray();
        UpdateFood(0f, true);
        SetMaxHealth(maxHealth);
        SetHealth(health);
        m_stamina = Mathf.Min(stamina, m_maxStamina);
        m_eitr = Mathf.Min(eitr, m_maxEitr);
        EquipInventoryItems();
        DropInvalidItems();
    }
}
