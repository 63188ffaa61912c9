// Stand-in for the game, written for this plug-in: FootStep.
using System;
using System.Collections.Generic;
using UnityEngine;

public class FootStep : MonoBehaviour
{
    public class StepEffect
    {
        public string m_name = "";
    }

    public List<StepEffect> m_effects = new List<StepEffect>();
    public bool m_footlessFootsteps;
    public float m_footlessTriggerDistance = 1f;
}
