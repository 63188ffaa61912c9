// Stand-in for the game, written for this plug-in: EffectList.
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    public bool HasEffects()
    {
        if (m_effectPrefabs == null)
        {
            return false;
        }
        foreach (EffectData effect in m_effectPrefabs)
        {
            if (effect != null && effect.m_enabled && effect.m_prefab != null)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Spawns every enabled effect prefab at the spot, under baseParent when given, scaled by
    /// scale where the effect asks for it; variant -1 takes them all, otherwise only effects of
    /// that variant. Returns the objects made.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID spawner = default(ZDOID))
    {
        List<GameObject> made = new List<GameObject>();
        if (m_effectPrefabs == null)
        {
            return made.ToArray();
        }
        foreach (EffectData effect in m_effectPrefabs)
        {
            if (effect == null || !effect.m_enabled || effect.m_prefab == null)
            {
                continue;
            }
            if (variant >= 0 && effect.m_variant >= 0 && effect.m_variant != variant)
            {
                continue;
            }
            GameObject go = UnityEngine.Object.Instantiate(effect.m_prefab, basePos, baseRot);
            if (baseParent != null && effect.m_attach)
            {
                go.transform.SetParent(baseParent);
            }
            if (effect.m_scale)
            {
                Vector3 size = effect.m_inheritParentScale && baseParent != null ? baseParent.localScale * scale : Vector3.one * scale;
                go.transform.localScale = Vector3.Scale(go.transform.localScale, size);
            }
            made.Add(go);
        }
        return made.ToArray();
    }

    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public int m_variant = -1;
        public bool m_attach;
        public bool m_scale;
        public bool m_inheritParentScale;
    }
}
