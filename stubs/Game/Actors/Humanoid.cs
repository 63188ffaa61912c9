// Stand-in for the game, written for this plug-in: Humanoid.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Humanoid : Character
{
    public class ItemSet
    {
        public string m_name = "";
        public GameObject[] m_items = new GameObject[0];
    }

    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public GameObject[] m_randomArmor = new GameObject[0];
    public GameObject[] m_randomShield = new GameObject[0];
    public ItemSet[] m_randomSets = new ItemSet[0];
    public ItemDrop m_unarmedWeapon;
    public bool m_aiSkipTarget;
    public bool m_aiCannotTargetOthers;

    public ItemDrop.ItemData m_rightItem;
    public ItemDrop.ItemData m_leftItem;
    public ItemDrop.ItemData m_chestItem;
    public ItemDrop.ItemData m_legItem;
    public ItemDrop.ItemData m_helmetItem;
    public ItemDrop.ItemData m_shoulderItem;
    public ItemDrop.ItemData m_utilityItem;
    public ItemDrop.ItemData m_trinketItem;
    public ItemDrop.ItemData m_ammoItem;
    public HashSet<StatusEffect> m_equipmentStatusEffects = new HashSet<StatusEffect>();
    public bool m_blocking;
    public float m_attackDrawTime = -1f;

    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    protected ItemDrop.ItemData m_hiddenRightItem;
    public ItemDrop.ItemData m_hiddenLeftItem;
    protected Attack m_currentAttack;
    protected Attack m_previousAttack;

    public ItemDrop.ItemData RightItem
    {
        get { return m_rightItem; }
    }

    public ItemDrop.ItemData LeftItem
    {
        get { return m_leftItem; }
    }

    public virtual void Start()
    {
        if (!IsPlayer() && IsOwner())
        {
            ZDO zdo = GetZDO();
            if (zdo == null || !zdo.GetBool("addedDefaultItems", false))
            {
                GiveDefaultItems();
                if (zdo != null)
                {
                    zdo.Set("addedDefaultItems", true);
                }
            }
        }
    }

    /// <summary>Puts the default and one of each random item list into the inventory and wears them.</summary>
    protected void GiveDefaultItems()
    {
        foreach (GameObject prefab in m_defaultItems ?? new GameObject[0])
        {
            GiveDefaultItem(prefab);
        }
        GiveDefaultItem(PickOne(m_randomWeapon));
        GiveDefaultItem(PickOne(m_randomArmor));
        GiveDefaultItem(PickOne(m_randomShield));
        if (m_randomSets != null && m_randomSets.Length > 0)
        {
            ItemSet set = m_randomSets[UnityEngine.Random.Range(0, m_randomSets.Length)];
            if (set != null && set.m_items != null)
            {
                foreach (GameObject prefab in set.m_items)
                {
                    GiveDefaultItem(prefab);
                }
            }
        }
    }

    private static GameObject PickOne(GameObject[] list)
    {
        return list != null && list.Length > 0 ? list[UnityEngine.Random.Range(0, list.Length)] : null;
    }

    private void GiveDefaultItem(GameObject prefab)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || drop.m_itemData == null)
        {
            return;
        }
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        if (m_inventory.AddItem(item))
        {
            EquipItem(item, false);
        }
    }

    public override void CustomFixedUpdate(float dt)
    {
        base.CustomFixedUpdate(dt);
        if (m_currentAttack != null)
        {
            m_currentAttack.Update(dt);
            if (m_currentAttack.IsDone())
            {
                m_previousAttack = m_currentAttack;
                m_currentAttack = null;
            }
        }
    }

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    public GameObject GetVisual()
    {
        return m_visual;
    }

    public ItemDrop.ItemData GetRightItem()
    {
        return m_rightItem;
    }

    public ItemDrop.ItemData GetLeftItem()
    {
        return m_leftItem;
    }

    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null && m_rightItem.IsWeapon())
        {
            return m_rightItem;
        }
        if (m_leftItem != null && m_leftItem.IsWeapon() && m_leftItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Torch)
        {
            return m_leftItem;
        }
        return m_unarmedWeapon != null ? m_unarmedWeapon.m_itemData : null;
    }

    public ItemDrop.ItemData GetCurrentBlocker()
    {
        if (m_leftItem != null)
        {
            return m_leftItem;
        }
        return GetCurrentWeapon();
    }

    // ---- equipment ----

    public bool IsItemEquiped(ItemDrop.ItemData item)
    {
        if (item == null)
        {
            return false;
        }
        return m_rightItem == item || m_leftItem == item || m_chestItem == item || m_legItem == item || m_helmetItem == item
            || m_shoulderItem == item || m_utilityItem == item || m_trinketItem == item || m_ammoItem == item;
    }

    private static bool IsTwoHanded(ItemDrop.ItemData item)
    {
        if (item == null)
        {
            return false;
        }
        ItemDrop.ItemData.ItemType t = item.m_shared.m_itemType;
        return t == ItemDrop.ItemData.ItemType.TwoHandedWeapon || t == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft || t == ItemDrop.ItemData.ItemType.Bow;
    }

    /// <summary>Wears the item in the slot its type asks for, taking off what is in the way.</summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null)
        {
            return false;
        }
        if (IsItemEquiped(item))
        {
            return true;
        }
        // This stub checks only the inventory, attack and dodge; the game's equip also refuses an
        // item that uses durability and is broken.
        if (!m_inventory.ContainsItem(item) || InAttack() || InDodge())
        {
            return false;
        }
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Tool:
            case ItemDrop.ItemData.ItemType.Torch:
                UnequipItem(m_rightItem, triggerEquipEffects);
                if (IsTwoHanded(m_leftItem))
                {
                    UnequipItem(m_leftItem, triggerEquipEffects);
                }
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shield:
                UnequipItem(m_leftItem, triggerEquipEffects);
                if (IsTwoHanded(m_rightItem))
                {
                    UnequipItem(m_rightItem, triggerEquipEffects);
                }
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                UnequipItem(m_rightItem, triggerEquipEffects);
                UnequipItem(m_leftItem, triggerEquipEffects);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                UnequipItem(m_rightItem, triggerEquipEffects);
                UnequipItem(m_leftItem, triggerEquipEffects);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Chest:
                UnequipItem(m_chestItem, triggerEquipEffects);
                m_chestItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Legs:
                UnequipItem(m_legItem, triggerEquipEffects);
                m_legItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Helmet:
                UnequipItem(m_helmetItem, triggerEquipEffects);
                m_helmetItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shoulder:
                UnequipItem(m_shoulderItem, triggerEquipEffects);
                m_shoulderItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Utility:
                UnequipItem(m_utilityItem, triggerEquipEffects);
                m_utilityItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Trinket:
                UnequipItem(m_trinketItem, triggerEquipEffects);
                m_trinketItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Ammo:
                UnequipItem(m_ammoItem, triggerEquipEffects);
                m_ammoItem = item;
                break;
            default:
                return false;
        }
        // Here triggerEquipEffects is only handed down to the unequips; when it is set, the game
        // also plays the item's equip effect.
        item.m_equipped = true;
        SetupEquipment();
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null)
        {
            return;
        }
        if (m_hiddenLeftItem == item)
        {
            m_hiddenLeftItem = null;
        }
        if (m_hiddenRightItem == item)
        {
            m_hiddenRightItem = null;
        }
        if (!IsItemEquiped(item))
        {
            return;
        }
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        if (m_trinketItem == item) m_trinketItem = null;
        if (m_ammoItem == item) m_ammoItem = null;
        item.m_equipped = false;
        SetupEquipment();
    }

    public void UnequipAllItems()
    {
        UnequipItem(m_rightItem, false);
        UnequipItem(m_leftItem, false);
        UnequipItem(m_chestItem, false);
        UnequipItem(m_legItem, false);
        UnequipItem(m_helmetItem, false);
        UnequipItem(m_shoulderItem, false);
        UnequipItem(m_utilityItem, false);
        UnequipItem(m_trinketItem, false);
        UnequipItem(m_ammoItem, false);
    }

    public virtual bool ToggleEquipped(ItemDrop.ItemData item)
    {
        if (item == null || !item.IsEquipable())
        {
            return false;
        }
        if (IsItemEquiped(item))
        {
            UnequipItem(item, true);
        }
        else
        {
            EquipItem(item, true);
        }
        return true;
    }

    public void ShowHandItems(bool onlyRightHand, bool animation)
    {
        ItemDrop.ItemData right = m_hiddenRightItem;
        ItemDrop.ItemData left = m_hiddenLeftItem;
        m_hiddenRightItem = null;
        m_hiddenLeftItem = null;
        if (right != null)
        {
            EquipItem(right, animation);
        }
        if (left != null && !onlyRightHand)
        {
            EquipItem(left, animation);
        }
    }

    public void SetupEquipment()
    {
        if (m_visEquipment != null)
        {
            SetupVisEquipment(m_visEquipment, false);
        }
        UpdateEquipmentStatusEffects();
    }

    private static int ItemHash(ItemDrop.ItemData item)
    {
        return item != null && item.m_dropPrefab != null ? item.m_dropPrefab.name.GetStableHashCode() : 0;
    }

    /// <summary>Tells the visual equipment which item hash to show in each slot.</summary>
    public void SetupVisEquipment(VisEquipment visEq, bool isRagdoll)
    {
        if (visEq == null)
        {
            return;
        }
        if (!isRagdoll)
        {
            visEq.SetLeftItem(ItemHash(m_leftItem), m_leftItem != null ? m_leftItem.m_variant : 0, m_leftItem != null ? m_leftItem.m_quality : 0);
            visEq.SetRightItem(ItemHash(m_rightItem), m_rightItem != null ? m_rightItem.m_quality : 0);
        }
        visEq.SetChestItem(ItemHash(m_chestItem));
        visEq.SetLegItem(ItemHash(m_legItem));
        visEq.SetHelmetItem(ItemHash(m_helmetItem));
        visEq.SetShoulderItem(ItemHash(m_shoulderItem), m_shoulderItem != null ? m_shoulderItem.m_variant : 0, m_shoulderItem != null ? m_shoulderItem.m_quality : 0);
        visEq.SetUtilityItem(ItemHash(m_utilityItem));
        visEq.SetTrinketItem(m_trinketItem != null && m_trinketItem.m_dropPrefab != null ? m_trinketItem.m_dropPrefab.name : "");
        Player player = this as Player;
        if (player != null)
        {
            visEq.SetBeardItem(string.IsNullOrEmpty(player.m_beardItem) ? 0 : player.m_beardItem.GetStableHashCode());
            visEq.SetHairItem(string.IsNullOrEmpty(player.m_hairItem) ? 0 : player.m_hairItem.GetStableHashCode());
            visEq.SetSkinColor(player.m_skinColor);
            visEq.SetHairColor(player.m_hairColor);
        }
    }

    /// <summary>Adds the status effects of the worn items (and of full sets) and removes the ones no longer worn.</summary>
    public void UpdateEquipmentStatusEffects()
    {
        HashSet<StatusEffect> wanted = new HashSet<StatusEffect>();
        Dictionary<string, int> sets = new Dictionary<string, int>();
        foreach (ItemDrop.ItemData item in new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem })
        {
            if (item == null)
            {
                continue;
            }
            if (item.m_shared.m_equipStatusEffect != null)
            {
                wanted.Add(item.m_shared.m_equipStatusEffect);
            }
            if (!string.IsNullOrEmpty(item.m_shared.m_setName))
            {
                int n;
                sets.TryGetValue(item.m_shared.m_setName, out n);
                sets[item.m_shared.m_setName] = n + 1;
                if (n + 1 >= item.m_shared.m_setSize && item.m_shared.m_setStatusEffect != null)
                {
                    wanted.Add(item.m_shared.m_setStatusEffect);
                }
            }
        }
        if (m_seman == null)
        {
            return;
        }
        foreach (StatusEffect se in new List<StatusEffect>(m_equipmentStatusEffects))
        {
            if (!wanted.Contains(se))
            {
                m_seman.RemoveStatusEffect(se.NameHash(), true);
                m_equipmentStatusEffects.Remove(se);
            }
        }
        foreach (StatusEffect se in wanted)
        {
            if (!m_equipmentStatusEffects.Contains(se))
            {
                m_seman.AddStatusEffect(se, false);
                m_equipmentStatusEffects.Add(se);
            }
        }
    }

    /// <summary>Equips the weapon whose reach suits the distance to the target (one its AI may swing now).</summary>
    public void EquipBestWeapon(Character targetCreature, StaticTarget targetStatic, Character hurtBy, Character friend)
    {
        MonsterAI ai = m_baseAI as MonsterAI;
        float dist = targetCreature != null ? Vector3.Distance(targetCreature.transform.position, transform.position) - targetCreature.GetRadius() : 0f;
        ItemDrop.ItemData best = null;
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
        {
            if (!item.IsWeapon() || (ai != null && !ai.CanUseAttack(item)) || dist < item.m_shared.m_aiAttackRangeMin)
            {
                continue;
            }
            if (best == null)
            {
                best = item;
                continue;
            }
            bool inRange = dist <= item.m_shared.m_aiAttackRange;
            bool bestInRange = dist <= best.m_shared.m_aiAttackRange;
            if (inRange != bestInRange)
            {
                if (inRange)
                {
                    best = item;
                }
            }
            else if (inRange ? item.m_shared.m_aiAttackRange < best.m_shared.m_aiAttackRange : item.m_shared.m_aiAttackRange > best.m_shared.m_aiAttackRange)
            {
                best = item;
            }
        }
        if (best != null && !IsItemEquiped(best))
        {
            EquipItem(best, true);
        }
    }

    /// <summary>Removes the items whose grid place lies outside the inventory and drops them.</summary>
    public void DropInvalidItems()
    {
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(m_inventory.GetAllItems()))
        {
            if (item.m_gridPos.x < 0 || item.m_gridPos.y < 0 || item.m_gridPos.x >= m_inventory.m_width || item.m_gridPos.y >= m_inventory.m_height)
            {
                DropItem(m_inventory, item, item.m_stack);
            }
        }
    }

    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        // This stub lets any item be dropped, while the game refuses a quest item with a message.
        if (inventory == null || item == null || amount <= 0)
        {
            return false;
        }
        if (IsItemEquiped(item))
        {
            UnequipItem(item, false);
        }
        amount = Mathf.Min(amount, item.m_stack);
        ItemDrop.DropItem(item, amount, transform.position + transform.forward + Vector3.up, transform.rotation);
        inventory.RemoveItem(item, amount);
        return true;
    }

    /// <summary>Picks up a dropped item into the inventory.</summary>
    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
        if (drop == null || IsDead() || !drop.CanPickup(autoPickupDelay))
        {
            return false;
        }
        ItemDrop.ItemData item = drop.m_itemData;
        if (!m_inventory.CanAddItem(item, -1) || !m_inventory.AddItem(item))
        {
            return false;
        }
        Character.RemoveFromWorld(go);
        if (autoequip && item.IsWeapon() && GetCurrentWeapon() == (m_unarmedWeapon != null ? m_unarmedWeapon.m_itemData : null))
        {
            EquipItem(item, true);
        }
        Message(MessageHud.MessageType.TopLeft, "$msg_added " + item.m_shared.m_name, item.m_stack, null);
        return true;
    }

    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (inventory == null)
        {
            inventory = m_inventory;
        }
        if (item == null || !inventory.ContainsItem(item))
        {
            return;
        }
        // From the hotbar the item is offered first to the thing ahead (a saddle to a tamed beast, food to a pet).
        GameObject hover = !fromInventoryGui && this is Player ? ((Player)this).GetHoverInteractable() : null;
        Interactable interactable = hover != null ? hover.GetComponentInParent<Interactable>() : null;
        if (interactable != null && interactable.UseItem(this, item))
        {
            return;
        }
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
        {
            Player player = this as Player;
            if (player != null)
            {
                player.ConsumeItem(inventory, item, false);
            }
            return;
        }
        if (inventory == m_inventory)
        {
            ToggleEquipped(item);
        }
    }

    // ---- combat ----

    public override bool InAttack()
    {
        return m_currentAttack != null;
    }

    public virtual bool InDodge()
    {
        return false;
    }

    public override bool IsBlocking()
    {
        return m_blocking && !InAttack();
    }

    /// <summary>Starts an attack with the current weapon; the attack lands on a later frame.</summary>
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (IsDead() || InAttack() || IsStaggering())
        {
            return false;
        }
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null)
        {
            return false;
        }
        Attack source = secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        if (source == null)
        {
            return false;
        }
        Attack attack = source.Clone();
        if (target != null)
        {
            SetLookDir(target.GetCenterPoint() - GetEyePoint(), 0f);
        }
        // This stub hands the attack null for the animation-event component, where the game passes
        // the character's own.
        if (!attack.Start(this, m_body, m_zanim, null, m_visEquipment, weapon, m_previousAttack, m_timeSinceLastAttack, GetAttackDrawPercentage()))
        {
            return false;
        }
        m_currentAttack = attack;
        m_timeSinceLastAttack = 0f;
        return true;
    }

    public float GetAttackDrawPercentage()
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || weapon.m_shared.m_attack == null || !weapon.m_shared.m_attack.m_bowDraw || m_attackDrawTime <= 0f)
        {
            return 0f;
        }
        float duration = weapon.m_shared.m_attack.m_drawDurationMin;
        return duration > 0f ? Mathf.Clamp01(m_attackDrawTime / duration) : 1f;
    }

    /// <summary>A hit on the raised blocker: true when its block power holds the whole hit.</summary>
    public bool BlockAttack(HitData hit, Character attacker)
    {
        // This stub ignores where the hit comes from and when the block was raised; the game's
        // block also needs the hit to come from ahead, and it gives a parry bonus to a block
        // raised just in time.
        ItemDrop.ItemData blocker = GetCurrentBlocker();
        if (hit == null || blocker == null || !hit.m_blockable)
        {
            return false;
        }
        float power = blocker.GetBlockPower(GetSkillFactor(Skills.SkillType.Blocking));
        float total = hit.GetTotalDamage();
        UseStamina(Mathf.Min(total, power) * 0.5f);
        if (power >= total)
        {
            return true;
        }
        if (total > 0f)
        {
            hit.m_damage.Modify((total - power) / total);
        }
        return false;
    }

    /// <summary>The player's roll grows with skill; a creature's factor is the one stored with it.</summary>
    public float GetRandomSkillFactor(Skills.SkillType skill)
    {
        if (!IsPlayer())
        {
            ZDO zdo = GetZDO();
            return zdo != null ? zdo.GetFloat("RandomSkillFactor", 1f) : 1f;
        }
        float f = GetSkillFactor(skill);
        return UnityEngine.Random.Range(Mathf.Lerp(0.4f, 1f, f), Mathf.Lerp(0.6f, 1f, f));
    }
}
