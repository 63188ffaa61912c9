// Stand-in for the game, written for this plug-in: ZNetView.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>Ties a GameObject to its ZDO and holds the object's own RPC handlers.</summary>
public class ZNetView : MonoBehaviour
{
    public static long Everybody = 0L;
    public static bool m_forceDisableInit;
    internal static ZDO m_initZDO;

    public bool m_persistent;

    private ZDO m_zdo;
    private readonly Dictionary<int, ZRpc.RpcMethodBase> m_functions = new Dictionary<int, ZRpc.RpcMethodBase>();

    private void Awake()
    {
        if (m_forceDisableInit || ZDOMan.instance == null)
        {
            return;
        }
        if (m_initZDO != null)
        {
            m_zdo = m_initZDO;
            m_initZDO = null;
        }
        else
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, GetPrefabName().GetStableHashCode());
            m_zdo.Persistent = m_persistent;
            m_zdo.SetRotation(transform.rotation);
        }
        if (ZNetScene.instance != null)
        {
            ZNetScene.instance.AddInstance(m_zdo, this);
        }
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null)
        {
            ZNetScene.instance.RemoveInstance(m_zdo);
        }
    }

    public ZDO GetZDO()
    {
        return m_zdo;
    }

    public bool IsValid()
    {
        return m_zdo != null && m_zdo.IsValid();
    }

    public bool IsOwner()
    {
        return IsValid() && m_zdo.IsOwner();
    }

    public bool HasOwner()
    {
        return IsValid() && m_zdo.HasOwner();
    }

    public void ClaimOwnership()
    {
        if (IsValid() && !IsOwner())
        {
            m_zdo.SetOwner(ZDOMan.GetSessionID());
        }
    }

    public string GetPrefabName()
    {
        return Utils.GetPrefabName(gameObject);
    }

    public void Destroy()
    {
        ZNetScene.instance.Destroy(gameObject);
    }

    public void Register(string name, Action<long> f)
    {
        m_functions[name.GetStableHashCode()] = new ZRpc.RpcMethod(f);
    }

    public void Register<T>(string name, Action<long, T> f)
    {
        m_functions[name.GetStableHashCode()] = new ZRpc.RpcMethod<T>(f);
    }

    public void Register<T, U>(string name, Action<long, T, U> f)
    {
        m_functions[name.GetStableHashCode()] = new ZRpc.RpcMethod<T, U>(f);
    }

    public void InvokeRPC(string method, params object[] parameters)
    {
        InvokeRPC(IsValid() ? m_zdo.GetOwner() : ZNet.GetUID(), method, parameters);
    }

    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (!IsValid())
        {
            return;
        }
        ZRoutedRpc.instance.InvokeRoutedRPC(targetID, m_zdo.m_uid, method, parameters);
    }

    internal void HandleRoutedRPC(long sender, int methodHash, ZPackage pkg)
    {
        if (m_functions.TryGetValue(methodHash, out ZRpc.RpcMethodBase method))
        {
            method.Invoke(sender, pkg);
        }
    }
}
