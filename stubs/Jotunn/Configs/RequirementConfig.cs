// Stand-in for Jotunn, written for this plug-in: RequirementConfig.
using System;
using System.Collections.Generic;
using UnityEngine;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;

namespace Jotunn.Configs
{
    public class RequirementConfig
    {
    }
}
