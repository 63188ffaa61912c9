// Stand-in for the game, written for this plug-in: ZPackage.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>A byte package: what is written is read back in the same order.</summary>
public class ZPackage
{
    private MemoryStream m_stream = new MemoryStream();
    private BinaryWriter m_writer;
    private BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream, Encoding.UTF8);
        m_reader = new BinaryReader(m_stream, Encoding.UTF8);
    }

    public ZPackage(byte[] data) : this()
    {
        Load(data);
    }

    public ZPackage(string base64) : this()
    {
        if (!string.IsNullOrEmpty(base64))
        {
            Load(Convert.FromBase64String(base64));
        }
    }

    public void Load(byte[] data)
    {
        Clear();
        if (data != null)
        {
            m_stream.Write(data, 0, data.Length);
        }
        m_stream.Position = 0L;
    }

    public void Clear()
    {
        m_stream.SetLength(0L);
        m_stream.Position = 0L;
    }

    public void Write(ZPackage pkg)
    {
        Write(pkg.GetArray());
    }

    public void Write(byte[] array)
    {
        m_writer.Write(array.Length);
        m_writer.Write(array);
    }

    public void Write(byte data)
    {
        m_writer.Write(data);
    }

    public void Write(sbyte data)
    {
        m_writer.Write(data);
    }

    public void Write(char data)
    {
        m_writer.Write(data);
    }

    public void Write(bool data)
    {
        m_writer.Write(data);
    }

    public void Write(short data)
    {
        m_writer.Write(data);
    }

    public void Write(ushort data)
    {
        m_writer.Write(data);
    }

    public void Write(int data)
    {
        m_writer.Write(data);
    }

    public void Write(uint data)
    {
        m_writer.Write(data);
    }

    public void Write(long data)
    {
        m_writer.Write(data);
    }

    public void Write(ulong data)
    {
        m_writer.Write(data);
    }

    public void Write(float data)
    {
        m_writer.Write(data);
    }

    public void Write(double data)
    {
        m_writer.Write(data);
    }

    public void Write(string data)
    {
        // In this stub a null string is written as an empty one, so the reader gets back ""
        // instead of null; the game's own class hands the string to BinaryWriter.Write, which
        // throws ArgumentNullException on null.
        m_writer.Write(data ?? "");
    }

    public void Write(ZDOID id)
    {
        m_writer.Write(id.UserID);
        m_writer.Write(id.ID);
    }

    public void Write(Vector3 v3)
    {
        m_writer.Write(v3.x);
        m_writer.Write(v3.y);
        m_writer.Write(v3.z);
    }

    public void Write(Vector2i v2)
    {
        m_writer.Write(v2.x);
        m_writer.Write(v2.y);
    }

    public void Write(Vector2s v2)
    {
        m_writer.Write(v2.x);
        m_writer.Write(v2.y);
    }

    public void Write(Quaternion q)
    {
        m_writer.Write(q.x);
        m_writer.Write(q.y);
        m_writer.Write(q.z);
        m_writer.Write(q.w);
    }

    public ZPackage ReadPackage()
    {
        return new ZPackage(ReadByteArray());
    }

    public byte[] ReadByteArray()
    {
        int count = m_reader.ReadInt32();
        return m_reader.ReadBytes(count);
    }

    public byte ReadByte()
    {
        return m_reader.ReadByte();
    }

    public sbyte ReadSByte()
    {
        return m_reader.ReadSByte();
    }

    public char ReadChar()
    {
        return m_reader.ReadChar();
    }

    public bool ReadBool()
    {
        return m_reader.ReadBoolean();
    }

    public short ReadShort()
    {
        return m_reader.ReadInt16();
    }

    public ushort ReadUShort()
    {
        return m_reader.ReadUInt16();
    }

    public int ReadInt()
    {
        return m_reader.ReadInt32();
    }

    public uint ReadUInt()
    {
        return m_reader.ReadUInt32();
    }

    public long ReadLong()
    {
        return m_reader.ReadInt64();
    }

    public ulong ReadULong()
    {
        return m_reader.ReadUInt64();
    }

    public float ReadSingle()
    {
        return m_reader.ReadSingle();
    }

    public double ReadDouble()
    {
        return m_reader.ReadDouble();
    }

    public string ReadString()
    {
        return m_reader.ReadString();
    }

    public ZDOID ReadZDOID()
    {
        long user = m_reader.ReadInt64();
        uint id = m_reader.ReadUInt32();
        return new ZDOID(user, id);
    }

    public Vector3 ReadVector3()
    {
        float x = m_reader.ReadSingle();
        float y = m_reader.ReadSingle();
        float z = m_reader.ReadSingle();
        return new Vector3(x, y, z);
    }

    public Vector2i ReadVector2i()
    {
        int x = m_reader.ReadInt32();
        int y = m_reader.ReadInt32();
        return new Vector2i(x, y);
    }

    public Vector2s ReadVector2s()
    {
        short x = m_reader.ReadInt16();
        short y = m_reader.ReadInt16();
        return new Vector2s(x, y);
    }

    public Quaternion ReadQuaternion()
    {
        float x = m_reader.ReadSingle();
        float y = m_reader.ReadSingle();
        float z = m_reader.ReadSingle();
        float w = m_reader.ReadSingle();
        return new Quaternion(x, y, z, w);
    }

    public string GetBase64()
    {
        return Convert.ToBase64String(GetArray());
    }

    public byte[] GetArray()
    {
        return m_stream.ToArray();
    }

    public void SetPos(int pos)
    {
        Flush();
        m_stream.Position = pos;
    }

    public int GetPos()
    {
        Flush();
        return (int)m_stream.Position;
    }

    public int Size()
    {
        Flush();
        return (int)m_stream.Length;
    }

    private void Flush()
    {
        m_writer.Flush();
    }
}
