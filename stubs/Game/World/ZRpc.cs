// Stand-in for the game, written for this plug-in: ZRpc.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>Writes RPC parameters into a package and reads them back by the handler's parameter types.</summary>
public class ZRpc
{
    public static void Serialize(object[] parameters, ZPackage pkg)
    {
        foreach (object p in parameters)
        {
            switch (p)
            {
                case int v: pkg.Write(v); break;
                case uint v: pkg.Write(v); break;
                case long v: pkg.Write(v); break;
                case ulong v: pkg.Write(v); break;
                case float v: pkg.Write(v); break;
                case double v: pkg.Write(v); break;
                case bool v: pkg.Write(v); break;
                case string v: pkg.Write(v); break;
                case byte v: pkg.Write(v); break;
                case sbyte v: pkg.Write(v); break;
                case short v: pkg.Write(v); break;
                case ushort v: pkg.Write(v); break;
                case char v: pkg.Write(v); break;
                case byte[] v: pkg.Write(v); break;
                case ZPackage v: pkg.Write(v); break;
                case Vector3 v: pkg.Write(v); break;
                case Quaternion v: pkg.Write(v); break;
                case ZDOID v: pkg.Write(v); break;
                case Vector2i v: pkg.Write(v); break;
                case Vector2s v: pkg.Write(v); break;
                case List<string> v:
                    pkg.Write(v.Count);
                    foreach (string s in v)
                    {
                        pkg.Write(s);
                    }
                    break;
                case Enum v: pkg.Write(Convert.ToInt32(v)); break;
                case null: throw new ArgumentNullException(nameof(parameters), "an RPC parameter is null");
                default: throw new ArgumentException("an RPC cannot send a " + p.GetType().Name);
            }
        }
    }

    public static object Deserialize(Type type, ZPackage pkg)
    {
        if (type == typeof(int)) return pkg.ReadInt();
        if (type == typeof(uint)) return pkg.ReadUInt();
        if (type == typeof(long)) return pkg.ReadLong();
        if (type == typeof(ulong)) return pkg.ReadULong();
        if (type == typeof(float)) return pkg.ReadSingle();
        if (type == typeof(double)) return pkg.ReadDouble();
        if (type == typeof(bool)) return pkg.ReadBool();
        if (type == typeof(string)) return pkg.ReadString();
        if (type == typeof(byte)) return pkg.ReadByte();
        if (type == typeof(sbyte)) return pkg.ReadSByte();
        if (type == typeof(short)) return pkg.ReadShort();
        if (type == typeof(ushort)) return pkg.ReadUShort();
        if (type == typeof(char)) return pkg.ReadChar();
        if (type == typeof(byte[])) return pkg.ReadByteArray();
        if (type == typeof(ZPackage)) return pkg.ReadPackage();
        if (type == typeof(Vector3)) return pkg.ReadVector3();
        if (type == typeof(Quaternion)) return pkg.ReadQuaternion();
        if (type == typeof(ZDOID)) return pkg.ReadZDOID();
        if (type == typeof(Vector2i)) return pkg.ReadVector2i();
        if (type == typeof(Vector2s)) return pkg.ReadVector2s();
        if (type == typeof(List<string>))
        {
            int n = pkg.ReadInt();
            var list = new List<string>(n);
            for (int i = 0; i < n; i++)
            {
                list.Add(pkg.ReadString());
            }
            return list;
        }
        if (type.IsEnum) return Enum.ToObject(type, pkg.ReadInt());
        throw new ArgumentException("an RPC cannot receive a " + type.Name);
    }

    public static T Read<T>(ZPackage pkg)
    {
        return (T)Deserialize(typeof(T), pkg);
    }

    /// <summary>A registered handler: reads its arguments from the package and calls the action.</summary>
    public abstract class RpcMethodBase
    {
        public abstract void Invoke(long sender, ZPackage pkg);
    }

    public class RpcMethod : RpcMethodBase
    {
        private readonly Action<long> m_action;

        public RpcMethod(Action<long> action)
        {
            m_action = action;
        }

        public override void Invoke(long sender, ZPackage pkg)
        {
            m_action(sender);
        }
    }

    public class RpcMethod<T> : RpcMethodBase
    {
        private readonly Action<long, T> m_action;

        public RpcMethod(Action<long, T> action)
        {
            m_action = action;
        }

        public override void Invoke(long sender, ZPackage pkg)
        {
            T a = Read<T>(pkg);
            m_action(sender, a);
        }
    }

    public class RpcMethod<T, U> : RpcMethodBase
    {
        private readonly Action<long, T, U> m_action;

        public RpcMethod(Action<long, T, U> action)
        {
            m_action = action;
        }

        public override void Invoke(long sender, ZPackage pkg)
        {
            T a = Read<T>(pkg);
            U b = Read<U>(pkg);
            m_action(sender, a, b);
        }
    }

    public class RpcMethod<T, U, V> : RpcMethodBase
    {
        private readonly Action<long, T, U, V> m_action;

        public RpcMethod(Action<long, T, U, V> action)
        {
            m_action = action;
        }

        public override void Invoke(long sender, ZPackage pkg)
        {
            T a = Read<T>(pkg);
            U b = Read<U>(pkg);
            V c = Read<V>(pkg);
            m_action(sender, a, b, c);
        }
    }
}
