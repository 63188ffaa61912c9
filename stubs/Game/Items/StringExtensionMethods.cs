// Stand-in for the game, written for this plug-in: StringExtensionMethods.
using System;
using System.Collections.Generic;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A hash of the string's characters that is the same on every run and every machine.</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int h1 = 5381;
            int h2 = h1;
            for (int i = 0; i < str.Length; i += 2)
            {
                h1 = ((h1 << 5) + h1) ^ str[i];
                if (i + 1 < str.Length)
                {
                    h2 = ((h2 << 5) + h2) ^ str[i + 1];
                }
            }
            return h1 + h2 * 1566083941;
        }
    }
}
