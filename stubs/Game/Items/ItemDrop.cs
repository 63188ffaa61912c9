// Stand-in for the game, written for this plug-in: ItemDrop.
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

/// <summary>An item lying in the world; its ItemData is what goes into an inventory.</summary>
public class ItemDrop : MonoBehaviour, Hoverable, Interactable
{
    public static List<ItemDrop> s_instances = new List<ItemDrop>();
    private static readonly int s_itemDataKey = "itemdata".GetStableHashCode();

    public ItemData m_itemData = new ItemData();
    public bool m_autoPickup = true;
    public ZNetView m_nview;
    private float m_spawnTime;
    private float m_nextSlowUpdate;

    public void Awake()
    {
        s_instances.Add(this);
        m_spawnTime = Time.time;
        m_nview = GetComponent<ZNetView>();
        // A copy made from the prefab points at itself (the reference followed the copy); its drop prefab is the prefab ObjectDB knows.
        bool copy = gameObject.name.Contains("(Clone)");
        if (ObjectDB.instance != null && (m_itemData.m_dropPrefab == null || (copy && m_itemData.m_dropPrefab == gameObject)))
        {
            m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(PrefabName(gameObject));
        }
        Load();
    }

    public void OnDestroy()
    {
        s_instances.Remove(this);
    }

    public void Update()
    {
        if (Time.time >= m_nextSlowUpdate)
        {
            m_nextSlowUpdate = Time.time + 1f;
            SlowUpdate();
        }
    }

    /// <summary>Once a second: an emptied stack leaves the world, otherwise the owner keeps the network object in step with the item.</summary>
    public void SlowUpdate()
    {
        if (m_itemData.m_stack <= 0)
        {
            UnityEngine.Object.Destroy(gameObject);
        }
        else if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner())
        {
            Save();
        }
    }

    /// <summary>Writes the item into the drop's network object, so it outlives this object.</summary>
    public void Save()
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        ZPackage pkg = new ZPackage();
        m_itemData.Save(pkg);
        // The whole item goes into the network object as one byte array under one key; the game's
        // class stores stack, durability, quality and the other fields each under a key of its
        // own.
        m_nview.GetZDO().Set(s_itemDataKey, pkg.GetArray());
    }

    /// <summary>Takes the item saved in the network object, if there is one; the kind stays the prefab's.</summary>
    private void Load()
    {
        byte[] data = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetByteArray(s_itemDataKey) : null;
        if (data == null)
        {
            return;
        }
        ItemData item = ItemData.Load(new ZPackage(data), Version.Item.Current).Item2;
        item.m_shared = m_itemData.m_shared;
        item.m_dropPrefab = m_itemData.m_dropPrefab;
        m_itemData = item;
    }

    private static string PrefabName(GameObject go)
    {
        string name = go.name;
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return (clone >= 0 ? name.Substring(0, clone) : name).Trim();
    }

    /// <summary>
    /// This hover text is plain English with a fixed key hint; the game's class localizes the name
    /// and shows the bound key.
    /// </summary>
    public string GetHoverText()
    {
        string text = m_itemData.m_shared.m_name;
        if (m_itemData.m_quality > 1)
        {
            text += "[" + m_itemData.m_quality + "] ";
        }
        if (m_itemData.m_stack > 1)
        {
            text += " x" + m_itemData.m_stack;
        }
        return text + "\n[E] Pick up";
    }

    public string GetHoverName()
    {
        return m_itemData.m_shared.m_name;
    }

    /// <summary>Picks the item up into the character's inventory.</summary>
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || character == null)
        {
            return false;
        }
        return character.Pickup(gameObject, true, false);
    }

    /// <summary>Nothing happens when an item is used on a drop.</summary>
    public bool UseItem(Humanoid user, ItemData item)
    {
        return false;
    }

    /// <summary>Whether the item may be picked up now; with autoPickupDelay a fresh drop waits half a second.</summary>
    public bool CanPickup(bool autoPickupDelay = true)
    {
        return !autoPickupDelay || Time.time - m_spawnTime > 0.5f;
    }

    public void RequestOwn()
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner())
        {
            m_nview.ClaimOwnership();
        }
    }

    public void SetStack(int stack)
    {
        m_itemData.m_stack = Mathf.Clamp(stack, 1, Mathf.Max(1, m_itemData.m_shared.m_maxStackSize));
        Save();
    }

    /// <summary>Throws the item into the world at the spot as a new drop of that many.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        GameObject prefab = item.m_dropPrefab;
        if (prefab == null)
        {
            return null;
        }
        ItemDrop drop = UnityEngine.Object.Instantiate(prefab, position, rotation).GetComponent<ItemDrop>();
        if (drop == null)
        {
            return null;
        }
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_dropPrefab = prefab;
        drop.m_itemData.m_equipped = false;
        if (amount > 0)
        {
            drop.m_itemData.m_stack = amount;
        }
        drop.Save();
        return drop;
    }

    /// <summary>Readies a freshly spawned item: full durability, and the current world level when worldLevelBased.</summary>
    public static void OnCreateNew(GameObject go, bool worldLevelBased)
    {
        ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
        if (drop != null)
        {
            OnCreateNew(drop, worldLevelBased);
        }
    }

    public static void OnCreateNew(ItemDrop item, bool worldLevelBased)
    {
        item.m_itemData.m_durability = item.m_itemData.GetMaxDurability();
        if (worldLevelBased)
        {
            item.m_itemData.m_worldLevel = Game.m_worldLevel;
        }
        item.Save();
    }

    [Serializable]
    public class ItemData
    {
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public Vector2i m_gridPos;
        public bool m_equipped;
        public float m_lastAttackTime;
        public GameObject m_dropPrefab;
        public SharedData m_shared = new SharedData();

        /// <summary>A copy of this item; the kind (m_shared) stays the same object, the custom data is copied.</summary>
        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        /// <summary>One item record: prefab name hash, stack, durability, slot, equipped, quality, variant, crafter, custom data, world level.</summary>
        public void Save(ZPackage pkg)
        {
            pkg.Write(m_dropPrefab != null ? m_dropPrefab.name.GetStableHashCode() : 0);
            pkg.Write(m_stack);
            pkg.Write(m_durability);
            pkg.Write(m_gridPos);
            pkg.Write(m_equipped);
            pkg.Write(m_quality);
            pkg.Write(m_variant);
            pkg.Write(m_crafterID);
            pkg.Write(m_crafterName);
            pkg.Write(m_customData.Count);
            foreach (KeyValuePair<string, string> kv in m_customData)
            {
                pkg.Write(kv.Key);
                pkg.Write(kv.Value);
            }
            pkg.Write(m_worldLevel);
        }

        /// <summary>Reads one item record; returns the prefab name hash (to find its kind in ObjectDB) and the item without its kind.</summary>
        public static (int, ItemData) Load(ZPackage pkg, Version.Item version)
        {
            int prefabHash = pkg.ReadInt();
            ItemData item = new ItemData();
            item.m_stack = pkg.ReadInt();
            item.m_durability = pkg.ReadSingle();
            item.m_gridPos = pkg.ReadVector2i();
            item.m_equipped = pkg.ReadBool();
            item.m_quality = pkg.ReadInt();
            item.m_variant = pkg.ReadInt();
            item.m_crafterID = pkg.ReadLong();
            item.m_crafterName = pkg.ReadString();
            int count = pkg.ReadInt();
            for (int i = 0; i < count; i++)
            {
                string key = pkg.ReadString();
                item.m_customData[key] = pkg.ReadString();
            }
            item.m_worldLevel = pkg.ReadInt();
            return (prefabHash, item);
        }

        public bool IsEquipable()
        {
            switch (m_shared.m_itemType)
            {
                case ItemType.Tool:
                case ItemType.OneHandedWeapon:
                case ItemType.TwoHandedWeapon:
                case ItemType.TwoHandedWeaponLeft:
                case ItemType.Bow:
                case ItemType.Shield:
                case ItemType.Helmet:
                case ItemType.Chest:
                case ItemType.Legs:
                case ItemType.Shoulder:
                case ItemType.Ammo:
                case ItemType.Torch:
                case ItemType.Utility:
                case ItemType.Trinket:
                    return true;
                default:
                    return false;
            }
        }

        public bool IsWeapon()
        {
            switch (m_shared.m_itemType)
            {
                case ItemType.OneHandedWeapon:
                case ItemType.TwoHandedWeapon:
                case ItemType.TwoHandedWeaponLeft:
                case ItemType.Bow:
                case ItemType.Torch:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>Same kind, quality and world level: such items stack together.</summary>
        public bool IsSameType(ItemData other)
        {
            return other != null && m_shared.m_name == other.m_shared.m_name && m_quality == other.m_quality && m_worldLevel == other.m_worldLevel;
        }

        public bool HaveSecondaryAttack()
        {
            return m_shared.m_secondaryAttack != null && !string.IsNullOrEmpty(m_shared.m_secondaryAttack.m_attackAnimation);
        }

        public Sprite GetIcon()
        {
            Sprite[] icons = m_shared.m_icons;
            return icons == null || icons.Length == 0 ? null : icons[Mathf.Clamp(m_variant, 0, icons.Length - 1)];
        }

        public float GetMaxDurability()
        {
            return GetMaxDurability(m_quality);
        }

        public float GetMaxDurability(int quality)
        {
            return m_shared.m_maxDurability + Mathf.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;
        }

        public float GetDurabilityPercentage()
        {
            float max = GetMaxDurability();
            return max > 0f ? Mathf.Clamp01(m_durability / max) : 1f;
        }

        public HitData.DamageTypes GetDamage()
        {
            return GetDamage(m_quality, m_worldLevel);
        }

        /// <summary>The kind's damage plus the per-level damage for each quality above 1.</summary>
        public HitData.DamageTypes GetDamage(int quality, float worldLevel)
        {
            // worldLevel is ignored in this stub; in the game's class a world level above zero
            // raises the item's damage.
            HitData.DamageTypes damage = m_shared.m_damages.Clone();
            damage.Add(m_shared.m_damagesPerLevel, Mathf.Max(0, quality - 1));
            return damage;
        }

        public float GetArmor()
        {
            return GetArmor(m_quality, m_worldLevel);
        }

        public float GetArmor(int quality, float worldLevel)
        {
            // worldLevel is ignored here too; the game's class adds armor for each world level
            // above zero.
            return m_shared.m_armor + Mathf.Max(0, quality - 1) * m_shared.m_armorPerLevel;
        }

        /// <summary>Block power grows by half again at full skill.</summary>
        public float GetBlockPower(float skillFactor)
        {
            return GetBlockPower(m_quality, m_worldLevel) * (1f + Mathf.Clamp01(skillFactor) * 0.5f);
        }

        public float GetBlockPower(int quality, float worldLevel)
        {
            return m_shared.m_blockPower + Mathf.Max(0, quality - 1) * m_shared.m_blockPowerPerLevel;
        }

        public float GetWeight()
        {
            return m_shared.m_weight * m_stack;
        }

        public string GetTooltip(int stackOverride = -1)
        {
            return GetTooltip(this, m_quality, false, m_worldLevel, stackOverride, false);
        }

        /// <summary>The item's description and its numbers, one per line; shortForm leaves the description out.</summary>
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride, bool shortForm)
        {
            // The tooltip here is plain English built from these few lines; the game's class
            // localizes its text.
            SharedData shared = item.m_shared;
            StringBuilder text = new StringBuilder();
            if (!shortForm && !string.IsNullOrEmpty(shared.m_description))
            {
                text.Append(shared.m_description).Append('\n');
            }
            if (!crafting && !string.IsNullOrEmpty(item.m_crafterName))
            {
                text.Append("\nCrafted by: ").Append(item.m_crafterName);
            }
            if (shared.m_maxQuality > 1)
            {
                text.Append("\nQuality: ").Append(qualityLevel);
            }
            if (shared.m_useDurability)
            {
                float max = item.GetMaxDurability(qualityLevel);
                float durability = crafting ? max : item.m_durability;
                text.Append("\nDurability: ").Append(Mathf.CeilToInt(durability)).Append('/').Append(Mathf.CeilToInt(max));
            }
            int stack = stackOverride >= 0 ? stackOverride : item.m_stack;
            text.Append("\nWeight: ").Append((shared.m_weight * Mathf.Max(1, stack)).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture));
            if (item.IsWeapon() || shared.m_itemType == ItemType.Tool || shared.m_itemType == ItemType.Ammo)
            {
                HitData.DamageTypes damage = item.GetDamage(qualityLevel, worldLevel);
                AppendDamage(text, "Damage", damage.m_damage);
                AppendDamage(text, "Blunt", damage.m_blunt);
                AppendDamage(text, "Slash", damage.m_slash);
                AppendDamage(text, "Pierce", damage.m_pierce);
                AppendDamage(text, "Chop", damage.m_chop);
                AppendDamage(text, "Pickaxe", damage.m_pickaxe);
                AppendDamage(text, "Fire", damage.m_fire);
                AppendDamage(text, "Frost", damage.m_frost);
                AppendDamage(text, "Lightning", damage.m_lightning);
                AppendDamage(text, "Poison", damage.m_poison);
                AppendDamage(text, "Spirit", damage.m_spirit);
            }
            float armor = item.GetArmor(qualityLevel, worldLevel);
            if (armor > 0f)
            {
                text.Append("\nArmor: ").Append(armor);
            }
            float block = item.GetBlockPower(qualityLevel, worldLevel);
            if (block > 0f)
            {
                text.Append("\nBlock: ").Append(block);
            }
            if (shared.m_movementModifier != 0f)
            {
                text.Append("\nMovement: ").Append(Mathf.RoundToInt(shared.m_movementModifier * 100f)).Append('%');
            }
            return text.ToString();
        }

        private static void AppendDamage(StringBuilder text, string label, float value)
        {
            if (value > 0f)
            {
                text.Append('\n').Append(label).Append(": ").Append(Mathf.RoundToInt(value));
            }
        }

        public enum ItemType
        {
            None = 0,
            Material = 1,
            Consumable = 2,
            OneHandedWeapon = 3,
            Bow = 4,
            Shield = 5,
            Helmet = 6,
            Chest = 7,
            Ammo = 9,
            Customization = 10,
            Legs = 11,
            Hands = 12,
            Trophy = 13,
            TwoHandedWeapon = 14,
            Torch = 15,
            Misc = 16,
            Shoulder = 17,
            Utility = 18,
            Tool = 19,
            Attach_Atgeir = 20,
            Fish = 21,
            TwoHandedWeaponLeft = 22,
            AmmoNonEquipable = 23,
            Trinket = 24,
        }

        public enum AnimationState
        {
            Unarmed,
            OneHanded,
            Bow,
            Crossbow,
        }

        public enum HelmetHairType
        {
            Default,
            Hidden,
            HiddenHat,
            Hat,
            Full,
        }

        /// <summary>What every item of one kind has in common; a prefab's items share one.</summary>
        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_dlc = "";
            public ItemType m_itemType = ItemType.Misc;
            public ItemType m_attachOverride;
            public Sprite[] m_icons = new Sprite[0];
            public int m_variants;
            public string m_description = "";
            public string m_subtitle = "";
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public int m_value;
            public bool m_teleportable = true;
            public bool m_questItem;
            public float m_equipDuration = 1f;
            public PieceTable m_buildPieces;
            public Material m_armorMaterial;
            public HelmetHairType m_helmetHideHair;
            public HelmetHairType m_helmetHideBeard;
            public float m_armor;
            public float m_armorPerLevel;
            public List<HitData.DamageModPair> m_damageModifiers = new List<HitData.DamageModPair>();
            public float m_blockPower;
            public float m_blockPowerPerLevel;
            public bool m_canBeReparied = true;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public bool m_useDurability;
            public float m_useDurabilityDrain = 1f;
            public float m_movementModifier;
            public int m_toolTier;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodBurnTime;
            public float m_foodRegen;
            public StatusEffect m_equipStatusEffect;
            public StatusEffect m_setStatusEffect;
            public StatusEffect m_consumeStatusEffect;
            public StatusEffect m_fullAdrenalineSE;
            public string m_setName = "";
            public int m_setSize;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public AnimationState m_animationState = AnimationState.OneHanded;
            public string m_ammoType = "";
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public float m_attackForce = 30f;
            public float m_backstabBonus = 4f;
            public bool m_dodgeable;
            public bool m_blockable;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public float m_aiAttackRange = 2f;
            public float m_aiAttackRangeMin;
            public float m_aiAttackInterval = 2f;
            public float m_aiAttackMaxAngle = 5f;
            public bool m_aiInvertAngleCheck;
            public bool m_aiWhenFlying = true;
            public bool m_aiWhenWalking = true;
            public bool m_aiWhenSwiming = true;
            public List<ItemStand.OrientationSettings> m_itemStandOffsets = new List<ItemStand.OrientationSettings>();
            public EffectList m_hitEffect = new EffectList();
            public EffectList m_hitTerrainEffect = new EffectList();
            public EffectList m_startEffect = new EffectList();
            public EffectList m_holdStartEffect = new EffectList();
            public EffectList m_equipEffect = new EffectList();
            public EffectList m_unequipEffect = new EffectList();
            public EffectList m_triggerEffect = new EffectList();
            public EffectList m_trailStartEffect = new EffectList();
        }
    }
}
