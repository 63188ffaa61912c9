// Stand-in for the game, written for this plug-in: InstanceRenderer.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>Draws many copies of a mesh; the stand-in keeps the instances and draws nothing.</summary>
public class InstanceRenderer : MonoBehaviour
{
    public float m_lodMaxDistance = 30f;

    private readonly List<Matrix4x4> m_instances = new List<Matrix4x4>();

    private void Update()
    {
        CustomUpdate();
    }

    public void CustomUpdate()
    {
        if (m_instances.Count > 1023)
        {
            m_instances.RemoveRange(1023, m_instances.Count - 1023);
        }
    }

    public void AddInstance(Vector3 pos, Quaternion rot, float scale)
    {
        m_instances.Add(Matrix4x4.TRS(pos, rot, new Vector3(scale, scale, scale)));
    }

    public void Clear()
    {
        m_instances.Clear();
    }
}
