// Stand-in for the game, written for this plug-in: Utils.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class Utils
{
    /// <summary>Where saves go; the host may point it elsewhere.</summary>
    public static string SaveDataRoot = Path.Combine(Path.GetTempPath(), "FairyRaceSaveData");

    private static readonly System.Random s_random = new System.Random();

    /// <summary>
    /// In this stub the file source is ignored: every source maps to the one folder under
    /// SaveDataRoot, which is created on each call. The game's version picks its folder by source.
    /// </summary>
    public static string GetSaveDataPath(FileHelpers.FileSource fileSource)
    {
        Directory.CreateDirectory(SaveDataRoot);
        return SaveDataRoot;
    }

    public static long GenerateUID()
    {
        lock (s_random)
        {
            return 1L + (long)(s_random.NextDouble() * long.MaxValue / 2);
        }
    }

    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float dx = v1.x - v0.x;
        float dz = v1.z - v0.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }

    /// <summary>The prefab name of an instance: its name without "(Clone)".</summary>
    public static string GetPrefabName(GameObject gameObject)
    {
        return GetPrefabName(gameObject.name);
    }

    public static string GetPrefabName(string name)
    {
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        if (clone > 0)
        {
            name = name.Substring(0, clone);
        }
        return name.TrimEnd();
    }

    public static string GetPath(Transform t)
    {
        string path = t.name;
        for (Transform parent = t.parent; parent != null; parent = parent.parent)
        {
            path = parent.name + "/" + path;
        }
        return path;
    }

    public static Camera GetMainCamera()
    {
        return Camera.main;
    }

    /// <summary>The first child (at any depth) with the name, searched depth-first or breadth-first.</summary>
    public static Transform FindChild(Transform aParent, string aName, IterativeSearchType searchType = IterativeSearchType.BreadthFirst)
    {
        if (searchType == IterativeSearchType.DepthFirst)
        {
            var stack = new Stack<Transform>();
            stack.Push(aParent);
            while (stack.Count > 0)
            {
                Transform t = stack.Pop();
                if (t != aParent && t.name == aName)
                {
                    return t;
                }
                for (int i = t.childCount - 1; i >= 0; i--)
                {
                    stack.Push(t.GetChild(i));
                }
            }
            return null;
        }
        var queue = new Queue<Transform>();
        queue.Enqueue(aParent);
        while (queue.Count > 0)
        {
            Transform t = queue.Dequeue();
            if (t != aParent && t.name == aName)
            {
                return t;
            }
            for (int i = 0; i < t.childCount; i++)
            {
                queue.Enqueue(t.GetChild(i));
            }
        }
        return null;
    }

    /// <summary>Fractal noise: octaves of Perlin noise, each at lacunarity times the frequency and gain times the
    /// amplitude of the one before.</summary>
    public static float Fbm(Vector3 p, int octaves, float lacunarity, float gain)
    {
        return Fbm(new Vector2(p.x, p.z), octaves, lacunarity, gain);
    }

    public static float Fbm(Vector2 p, int octaves, float lacunarity, float gain)
    {
        float sum = 0f;
        float frequency = 1f;
        float amplitude = 1f;
        for (int i = 0; i < octaves; i++)
        {
            sum += amplitude * Mathf.PerlinNoise(p.x * frequency, p.y * frequency);
            frequency *= lacunarity;
            amplitude *= gain;
        }
        return sum;
    }

    public enum IterativeSearchType
    {
        DepthFirst,
        BreadthFirst,
    }
}
