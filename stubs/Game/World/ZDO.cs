// Stand-in for the game, written for this plug-in: ZDO.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>A networked object's data: typed values by name hash, position, rotation, prefab and owner.</summary>
public class ZDO
{
    public ZDOID m_uid;

    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private int m_prefab;
    private long m_owner;
    private bool m_valid = true;
    internal Vector2s m_sector;
    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    private readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    private readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    private readonly Dictionary<int, Vector3> m_vec3 = new Dictionary<int, Vector3>();
    private readonly Dictionary<int, byte[]> m_byteArrays = new Dictionary<int, byte[]>();

    public ZDO(ZDOID id, Vector3 position)
    {
        m_uid = id;
        m_position = position;
        m_sector = ZoneSystem.GetZone(position);
    }

    public uint DataRevision { get; set; }

    public uint OwnerRevision { get; set; }

    public bool Persistent { get; set; }

    public bool IsValid()
    {
        return m_valid;
    }

    internal void Invalidate()
    {
        m_valid = false;
    }

    private void Changed()
    {
        DataRevision++;
    }

    public void Set(string name, float value)
    {
        Set(name.GetStableHashCode(), value);
    }

    public void Set(int hash, float value)
    {
        m_floats[hash] = value;
        Changed();
    }

    public void Set(string name, int value, bool okForNotOwner = false)
    {
        Set(name.GetStableHashCode(), value, okForNotOwner);
    }

    public void Set(int hash, int value, bool okForNotOwner = false)
    {
        m_ints[hash] = value;
        Changed();
    }

    public void Set(string name, bool value)
    {
        Set(name.GetStableHashCode(), value ? 1 : 0);
    }

    public void Set(int hash, bool value)
    {
        Set(hash, value ? 1 : 0);
    }

    public void Set(string name, long value)
    {
        Set(name.GetStableHashCode(), value);
    }

    public void Set(int hash, long value)
    {
        m_longs[hash] = value;
        Changed();
    }

    public void Set(string name, string value)
    {
        Set(name.GetStableHashCode(), value);
    }

    public void Set(int hash, string value)
    {
        m_strings[hash] = value ?? "";
        Changed();
    }

    public void Set(string name, Vector3 value)
    {
        Set(name.GetStableHashCode(), value);
    }

    public void Set(int hash, Vector3 value)
    {
        m_vec3[hash] = value;
        Changed();
    }

    public void Set(int hash, byte[] bytes)
    {
        m_byteArrays[hash] = bytes;
        Changed();
    }

    public float GetFloat(string name, float defaultValue = 0f)
    {
        return GetFloat(name.GetStableHashCode(), defaultValue);
    }

    public float GetFloat(int hash, float defaultValue = 0f)
    {
        return m_floats.TryGetValue(hash, out float value) ? value : defaultValue;
    }

    public int GetInt(string name, int defaultValue = 0)
    {
        return GetInt(name.GetStableHashCode(), defaultValue);
    }

    public int GetInt(int hash, int defaultValue = 0)
    {
        return m_ints.TryGetValue(hash, out int value) ? value : defaultValue;
    }

    public bool GetBool(string name, bool defaultValue = false)
    {
        return GetBool(name.GetStableHashCode(), defaultValue);
    }

    public bool GetBool(int hash, bool defaultValue = false)
    {
        return m_ints.TryGetValue(hash, out int value) ? value != 0 : defaultValue;
    }

    public long GetLong(string name, long defaultValue = 0L)
    {
        return GetLong(name.GetStableHashCode(), defaultValue);
    }

    public long GetLong(int hash, long defaultValue = 0L)
    {
        return m_longs.TryGetValue(hash, out long value) ? value : defaultValue;
    }

    public string GetString(string name, string defaultValue = "")
    {
        return GetString(name.GetStableHashCode(), defaultValue);
    }

    public string GetString(int hash, string defaultValue = "")
    {
        return m_strings.TryGetValue(hash, out string value) ? value : defaultValue;
    }

    public Vector3 GetVec3(string name, Vector3 defaultValue)
    {
        return GetVec3(name.GetStableHashCode(), defaultValue);
    }

    public Vector3 GetVec3(int hash, Vector3 defaultValue)
    {
        return m_vec3.TryGetValue(hash, out Vector3 value) ? value : defaultValue;
    }

    public byte[] GetByteArray(int hash, byte[] defaultValue = null)
    {
        return m_byteArrays.TryGetValue(hash, out byte[] value) ? value : defaultValue;
    }

    public Vector3 GetPosition()
    {
        return m_position;
    }

    public void SetPosition(Vector3 pos)
    {
        m_position = pos;
        if (ZDOMan.instance != null)
        {
            ZDOMan.instance.UpdateSector(this);
        }
        else
        {
            m_sector = ZoneSystem.GetZone(pos);
        }
    }

    public Quaternion GetRotation()
    {
        return m_rotation;
    }

    public void SetRotation(Quaternion rot)
    {
        m_rotation = rot;
    }

    public int GetPrefab()
    {
        return m_prefab;
    }

    public void SetPrefab(int prefab)
    {
        m_prefab = prefab;
    }

    public long GetOwner()
    {
        return m_owner;
    }

    public void SetOwner(long uid)
    {
        if (m_owner != uid)
        {
            m_owner = uid;
            OwnerRevision++;
        }
    }

    public bool HasOwner()
    {
        return m_owner != 0L;
    }

    public bool IsOwner()
    {
        return m_owner == ZDOMan.GetSessionID();
    }

    public override string ToString()
    {
        return "ZDO " + m_uid;
    }
}
