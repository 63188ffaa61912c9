// Stand-in for the game, written for this plug-in: VisEquipment.
using System;
using System.Collections.Generic;
using UnityEngine;

public class VisEquipment : MonoBehaviour
{
    public class PlayerModel
    {
        public Mesh m_mesh;
        public Material m_baseMaterial;
    }

    public SkinnedMeshRenderer m_bodyModel;
    public PlayerModel[] m_models = new PlayerModel[0];
    public bool m_isPlayer;
    public GameObject m_visual;
    public ZNetView m_nview;
    public Transform m_leftHand;
    public Transform m_rightHand;
    public Transform m_helmet;
    public Transform m_backShield;
    public Transform m_backMelee;
    public Transform m_backTwohandedMelee;
    public Transform m_backBow;
    public Transform m_backTool;
    public Transform m_backAtgeir;
    public Texture m_emptyBodyTexture;
    public Texture m_emptyLegsTexture;

    public int m_leftItem;
    public int m_rightItem;
    public int m_chestItem;
    public int m_legItem;
    public int m_helmetItem;
    public int m_shoulderItem;
    public int m_utilityItem;
    public int m_trinketItem;
    public int m_beardItem;
    public int m_hairItem;
    public int m_leftBackItem;
    public int m_modelIndex;
    public Vector3 m_skinColor = Vector3.one;
    public Vector3 m_hairColor = Vector3.one;
    public ItemDrop.ItemData.HelmetHairType m_helmetHideHair;
    public ItemDrop.ItemData.HelmetHairType m_helmetHideBeard;

    public int m_currentLeftItemHash;
    public int m_currentRightItemHash;
    public int m_currentChestItemHash;
    public int m_currentLegItemHash;
    public int m_currentHelmetItemHash;
    public int m_currentShoulderItemHash;
    public int m_currentShoulderItemVariant;
    public int m_currentUtilityItemHash;
    public int m_currentTrinketItemHash;
    public int m_currentBeardItemHash;
    public int m_currentHairItemHash;
    public int m_currentLeftBackItemHash;
    public int m_currentRightBackItemHash;
    public int m_currentModelIndex;

    public GameObject m_leftItemInstance;
    public GameObject m_rightItemInstance;
    public GameObject m_helmetItemInstance;
    public GameObject m_beardItemInstance;
    public GameObject m_hairItemInstance;
    public List<GameObject> m_chestItemInstances;
    public List<GameObject> m_legItemInstances;
    public List<GameObject> m_shoulderItemInstances;
    public List<GameObject> m_utilityItemInstances;
    public List<GameObject> m_trinketItemInstances;

    private CapsuleCollider[] m_clothColliders = new CapsuleCollider[0];
    private int m_leftItemVariant;
    private int m_shoulderItemVariant;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null)
        {
            m_nview = GetComponentInParent<ZNetView>();
        }
        m_isPlayer = GetComponent<Player>() != null;
    }

    public void Update()
    {
        UpdateVisuals();
    }

    private ZDO GetZDO()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;
    }

    /// <summary>
    /// The slot values are written to the network object here, but nothing in this stub reads them
    /// back, so a copy this client does not own shows only what was set on it locally; the game's
    /// class reads the slots from the network object.
    /// </summary>
    private void SetZdoInt(string key, int value)
    {
        ZDO zdo = GetZDO();
        if (zdo != null)
        {
            zdo.Set(key, value);
        }
    }

    public void SetLeftItem(int itemHash, int variant, int quality)
    {
        m_leftItem = itemHash;
        m_leftItemVariant = variant;
        SetZdoInt("LeftItem", itemHash);
        SetZdoInt("LeftItemVariant", variant);
    }

    public void SetRightItem(int itemHash, int quality)
    {
        m_rightItem = itemHash;
        SetZdoInt("RightItem", itemHash);
    }

    public void SetChestItem(int itemHash)
    {
        m_chestItem = itemHash;
        SetZdoInt("ChestItem", itemHash);
    }

    public void SetLegItem(int itemHash)
    {
        m_legItem = itemHash;
        SetZdoInt("LegItem", itemHash);
    }

    public void SetHelmetItem(int itemHash)
    {
        m_helmetItem = itemHash;
        SetZdoInt("HelmetItem", itemHash);
    }

    public void SetShoulderItem(int itemHash, int variant, int quality)
    {
        m_shoulderItem = itemHash;
        m_shoulderItemVariant = variant;
        SetZdoInt("ShoulderItem", itemHash);
        SetZdoInt("ShoulderItemVariant", variant);
    }

    public void SetUtilityItem(int itemHash)
    {
        m_utilityItem = itemHash;
        SetZdoInt("UtilityItem", itemHash);
    }

    public void SetTrinketItem(string name)
    {
        m_trinketItem = string.IsNullOrEmpty(name) ? 0 : name.GetStableHashCode();
        SetZdoInt("TrinketItem", m_trinketItem);
    }

    public void SetBeardItem(int itemHash)
    {
        m_beardItem = itemHash;
        SetZdoInt("BeardItem", itemHash);
    }

    public void SetHairItem(int itemHash)
    {
        m_hairItem = itemHash;
        SetZdoInt("HairItem", itemHash);
    }

    /// <summary>
    /// Skin and hair colors are only stored and shared here and never reach a material, while the
    /// game's class tints the body and hair with them.
    /// </summary>
    public void SetSkinColor(Vector3 color)
    {
        m_skinColor = color;
        ZDO zdo = GetZDO();
        if (zdo != null)
        {
            zdo.Set("SkinColor", color);
        }
    }

    public void SetHairColor(Vector3 color)
    {
        m_hairColor = color;
        ZDO zdo = GetZDO();
        if (zdo != null)
        {
            zdo.Set("HairColor", color);
        }
    }

    public void SetModel(int index)
    {
        m_modelIndex = index;
        SetZdoInt("ModelIndex", index);
    }

    /// <summary>Brings the shown model and attached items in line with the slots.</summary>
    public void UpdateVisuals()
    {
        // Only the model, hand, head and armor slots are handled here: the back joints,
        // m_leftBackItem and the helmet hair fields are never used, whereas the game's class hangs
        // sheathed items on the back and hides hair or beard under a helmet.
        if (m_currentModelIndex != m_modelIndex)
        {
            m_currentModelIndex = m_modelIndex;
            if (m_bodyModel != null && m_models != null && m_modelIndex >= 0 && m_modelIndex < m_models.Length && m_models[m_modelIndex] != null)
            {
                m_bodyModel.sharedMesh = m_models[m_modelIndex].m_mesh;
            }
        }
        if (m_currentRightItemHash != m_rightItem)
        {
            Remove(ref m_rightItemInstance);
            m_currentRightItemHash = m_rightItem;
            m_rightItemInstance = m_rightItem != 0 ? AttachItem(m_rightItem, 0, m_rightHand, true, false) : null;
        }
        if (m_currentLeftItemHash != m_leftItem)
        {
            Remove(ref m_leftItemInstance);
            m_currentLeftItemHash = m_leftItem;
            m_leftItemInstance = m_leftItem != 0 ? AttachItem(m_leftItem, m_leftItemVariant, m_leftHand, true, false) : null;
        }
        if (m_currentHelmetItemHash != m_helmetItem)
        {
            Remove(ref m_helmetItemInstance);
            m_currentHelmetItemHash = m_helmetItem;
            m_helmetItemInstance = m_helmetItem != 0 ? AttachItem(m_helmetItem, 0, m_helmet, true, false) : null;
        }
        if (m_currentBeardItemHash != m_beardItem)
        {
            Remove(ref m_beardItemInstance);
            m_currentBeardItemHash = m_beardItem;
            m_beardItemInstance = m_beardItem != 0 ? AttachItem(m_beardItem, 0, m_helmet, true, false) : null;
        }
        if (m_currentHairItemHash != m_hairItem)
        {
            Remove(ref m_hairItemInstance);
            m_currentHairItemHash = m_hairItem;
            m_hairItemInstance = m_hairItem != 0 ? AttachItem(m_hairItem, 0, m_helmet, true, false) : null;
        }
        if (m_currentChestItemHash != m_chestItem)
        {
            Remove(ref m_chestItemInstances);
            m_currentChestItemHash = m_chestItem;
            m_chestItemInstances = m_chestItem != 0 ? AttachArmor(m_chestItem, -1) : null;
        }
        if (m_currentLegItemHash != m_legItem)
        {
            Remove(ref m_legItemInstances);
            m_currentLegItemHash = m_legItem;
            m_legItemInstances = m_legItem != 0 ? AttachArmor(m_legItem, -1) : null;
        }
        if (m_currentShoulderItemHash != m_shoulderItem || m_currentShoulderItemVariant != m_shoulderItemVariant)
        {
            Remove(ref m_shoulderItemInstances);
            m_currentShoulderItemHash = m_shoulderItem;
            m_currentShoulderItemVariant = m_shoulderItemVariant;
            m_shoulderItemInstances = m_shoulderItem != 0 ? AttachArmor(m_shoulderItem, m_shoulderItemVariant) : null;
        }
        if (m_currentUtilityItemHash != m_utilityItem)
        {
            Remove(ref m_utilityItemInstances);
            m_currentUtilityItemHash = m_utilityItem;
            m_utilityItemInstances = m_utilityItem != 0 ? AttachArmor(m_utilityItem, -1) : null;
        }
        if (m_currentTrinketItemHash != m_trinketItem)
        {
            Remove(ref m_trinketItemInstances);
            m_currentTrinketItemHash = m_trinketItem;
            m_trinketItemInstances = m_trinketItem != 0 ? AttachArmor(m_trinketItem, -1) : null;
        }
    }

    private static void Remove(ref GameObject instance)
    {
        if (instance != null)
        {
            UnityEngine.Object.Destroy(instance);
        }
        instance = null;
    }

    private static void Remove(ref List<GameObject> instances)
    {
        if (instances != null)
        {
            foreach (GameObject go in instances)
            {
                if (go != null)
                {
                    UnityEngine.Object.Destroy(go);
                }
            }
        }
        instances = null;
    }

    private static GameObject GetItemPrefab(int itemHash)
    {
        return ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(itemHash) : null;
    }

    /// <summary>Puts a copy of the item's "attach" child on the joint.</summary>
    public GameObject AttachItem(int itemHash, int variant, Transform joint, bool enableEquipEffects = true, bool backAttach = false)
    {
        GameObject prefab = GetItemPrefab(itemHash);
        if (prefab == null)
        {
            return null;
        }
        Transform attach = FindChild(prefab.transform, backAttach ? "attach_back" : "attach");
        if (attach == null)
        {
            attach = FindChild(prefab.transform, "attach");
        }
        if (attach == null)
        {
            return null;
        }
        Transform parent = joint != null ? joint : transform;
        GameObject go = UnityEngine.Object.Instantiate(attach.gameObject, parent);
        go.SetActive(true);
        go.transform.localPosition = Vector3.zero;
        go.transform.localRotation = Quaternion.identity;
        if (variant >= 0)
        {
            foreach (IEquipmentVisual visual in go.GetComponentsInChildren<IEquipmentVisual>())
            {
                visual.Setup(variant);
            }
        }
        SetupCloth(go);
        return go;
    }

    /// <summary>Puts a copy of each "attach_<bone>" child of the item on the body bone of that name.</summary>
    public List<GameObject> AttachArmor(int itemHash, int variant = -1)
    {
        List<GameObject> made = new List<GameObject>();
        GameObject prefab = GetItemPrefab(itemHash);
        if (prefab == null)
        {
            return made;
        }
        foreach (Transform child in prefab.transform)
        {
            if (!child.name.StartsWith("attach_", StringComparison.Ordinal))
            {
                continue;
            }
            string boneName = child.name.Substring(7);
            Transform bone = boneName == "skin" ? transform : FindChild(transform, boneName);
            GameObject go = UnityEngine.Object.Instantiate(child.gameObject, bone != null ? bone : transform);
            go.SetActive(true);
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;
            if (variant >= 0)
            {
                foreach (IEquipmentVisual visual in go.GetComponentsInChildren<IEquipmentVisual>())
                {
                    visual.Setup(variant);
                }
            }
            SetupCloth(go);
            made.Add(go);
        }
        return made;
    }

    /// <summary>Switches on the cloth of an attached item.</summary>
    public void SetupCloth(GameObject item)
    {
        if (item == null)
        {
            return;
        }
        // Here cloth is only switched on; the game's class also gives it the body's capsule
        // colliders, and m_clothColliders stays empty in this stub.
        foreach (Cloth cloth in item.GetComponentsInChildren<Cloth>())
        {
            cloth.enabled = true;
        }
    }

    private static Transform FindChild(Transform parent, string name)
    {
        foreach (Transform child in parent)
        {
            if (child.name == name)
            {
                return child;
            }
            Transform found = FindChild(child, name);
            if (found != null)
            {
                return found;
            }
        }
        return null;
    }
}
