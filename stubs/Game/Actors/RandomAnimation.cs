// Stand-in for the game, written for this plug-in: RandomAnimation.
using System;
using System.Collections.Generic;
using UnityEngine;

public class RandomAnimation : MonoBehaviour
{
    public class RandomValue
    {
        public string m_name = "";
        public int m_values;
    }

    public List<RandomValue> m_values = new List<RandomValue>();
}
