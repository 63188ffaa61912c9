// Stand-in for the game, written for this plug-in: ZRoutedRpc.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>Routed calls by name. This machine is the server: a call to everybody, to this peer or to
/// the server is handled here at once; a call with a target ZDO goes to that object's view.</summary>
public class ZRoutedRpc
{
    public static long Everybody = 0L;
    public static ZRoutedRpc instance;

    private readonly Dictionary<int, ZRpc.RpcMethodBase> m_functions = new Dictionary<int, ZRpc.RpcMethodBase>();

    public ZRoutedRpc()
    {
        instance = this;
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

    public void Register<T, U, V>(string name, Action<long, T, U, V> f)
    {
        m_functions[name.GetStableHashCode()] = new ZRpc.RpcMethod<T, U, V>(f);
    }

    public long GetServerPeerID()
    {
        return ZNet.GetUID();
    }

    public void InvokeRoutedRPC(string methodName, params object[] parameters)
    {
        InvokeRoutedRPC(GetServerPeerID(), methodName, parameters);
    }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);
    }

    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        var pkg = new ZPackage();
        ZRpc.Serialize(parameters ?? new object[0], pkg);
        long self = ZNet.GetUID();
        // One game here, the local player's: a call to another peer (a player the host brought online) has none to run on.
        if (targetPeerID != Everybody && targetPeerID != self)
        {
            return;
        }
        pkg.SetPos(0);
        HandleRoutedRPC(self, targetZDO, methodName.GetStableHashCode(), pkg);
    }

    private void HandleRoutedRPC(long sender, ZDOID targetZDO, int methodHash, ZPackage pkg)
    {
        if (targetZDO.IsNone())
        {
            if (m_functions.TryGetValue(methodHash, out ZRpc.RpcMethodBase method))
            {
                method.Invoke(sender, pkg);
            }
            return;
        }
        ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(targetZDO) : null;
        ZNetView view = zdo != null && ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
        if (view != null)
        {
            view.HandleRoutedRPC(sender, methodHash, pkg);
        }
    }
}
