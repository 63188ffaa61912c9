/*
 * Plain data holders with no logic: a DNode pairs an id and text with a list of DOpt entries.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    public class DOpt
    {
        public string Label, Moral, Reply, FailReply, Next, FailNext;
        public Skill? Check;
        public int Dc, Adv, Pay, GiveCount;
        public string GivePrefab;
        public Action Do, Fail;
        public bool End, Disabled;
        public string Why;
    }

    public class DNode
    {
        public string Id, Text;
        /// <summary>
        /// Starts empty rather than null, so options can be added right away.
        /// </summary>
        public List<DOpt> Opts = new List<DOpt>();
    }
}
