// Stand-in for the game, written for this plug-in: Vector2s.
using System;
using System.Collections.Generic;
using UnityEngine;

public struct Vector2s : IEquatable<Vector2s>
{
    public short x;
    public short y;

    public Vector2s(int _x, int _y)
    {
        x = (short)_x;
        y = (short)_y;
    }

    public bool Equals(Vector2s other)
    {
        return x == other.x && y == other.y;
    }

    public override bool Equals(object obj)
    {
        return obj is Vector2s other && Equals(other);
    }

    public override int GetHashCode()
    {
        return x.GetHashCode() ^ (y.GetHashCode() << 16) ^ (y.GetHashCode() >> 16);
    }

    public override string ToString()
    {
        return "(" + x + ", " + y + ")";
    }

    public static bool operator ==(Vector2s a, Vector2s b)
    {
        return a.Equals(b);
    }

    public static bool operator !=(Vector2s a, Vector2s b)
    {
        return !a.Equals(b);
    }
}
