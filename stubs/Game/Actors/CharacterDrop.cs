// Stand-in for the game, written for this plug-in: CharacterDrop.
using System;
using System.Collections.Generic;
using UnityEngine;

public class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_levelMultiplier = true;
    }

    public List<Drop> m_drops = new List<Drop>();
    public Vector3 m_spawnOffset = Vector3.zero;
    public Character m_character;

    private bool m_dropsEnabled = true;

    public void Start()
    {
        m_character = GetComponent<Character>();
        if (m_character != null)
        {
            m_character.m_onDeath += OnDeath;
        }
    }

    internal void SetDropsEnabled(bool enabled)
    {
        m_dropsEnabled = enabled;
    }

    /// <summary>Rolls each drop's chance and amount; levelled drops scale with the character's level.</summary>
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        List<KeyValuePair<GameObject, int>> list = new List<KeyValuePair<GameObject, int>>();
        int level = m_character != null ? Mathf.Max(1, m_character.GetLevel()) : 1;
        foreach (Drop drop in m_drops)
        {
            if (drop == null || drop.m_prefab == null || UnityEngine.Random.value > drop.m_chance)
            {
                continue;
            }
            int amount = UnityEngine.Random.Range(drop.m_amountMin, Mathf.Max(drop.m_amountMin, drop.m_amountMax) + 1);
            if (drop.m_levelMultiplier)
            {
                amount *= level;
            }
            if (amount > 0)
            {
                list.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, amount));
            }
        }
        return list;
    }

    public void OnDeath()
    {
        if (!m_dropsEnabled)
        {
            return;
        }
        Vector3 center = m_character != null ? m_character.GetCenterPoint() : transform.position;
        DropItems(GenerateDropList(), center + m_spawnOffset, 0.5f);
    }

    /// <summary>Puts the drops in the world around the point, in stacks no bigger than the item allows.</summary>
    internal static void DropItems(List<KeyValuePair<GameObject, int>> drops, Vector3 centerPos, float dropArea)
    {
        foreach (KeyValuePair<GameObject, int> kv in drops)
        {
            int left = kv.Value;
            while (left > 0)
            {
                Vector2 offset = UnityEngine.Random.insideUnitCircle * dropArea;
                GameObject go = UnityEngine.Object.Instantiate(kv.Key, centerPos + new Vector3(offset.x, 0f, offset.y), Quaternion.identity);
                ItemDrop item = go.GetComponent<ItemDrop>();
                if (item == null)
                {
                    left--;
                    continue;
                }
                int stack = Mathf.Min(left, Mathf.Max(1, item.m_itemData.m_shared.m_maxStackSize));
                item.SetStack(stack);
                left -= stack;
            }
        }
    }
}
