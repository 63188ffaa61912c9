/*
 * Holds a subclass's id, the id of its parent class, and its display name and description, all set
 * once at construction and read-only afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    /// <summary>A class subtype, picked once the class's unlock level is reached.</summary>
    public class SubclassDef
    {
        public readonly string Id;
        public readonly string ClassId;
        public readonly string Name;
        public readonly string Description;

        public SubclassDef(string id, string classId, string name, string description)
        {
            Id = id;
            ClassId = classId;
            Name = name;
            Description = description;
        }
    }

}
