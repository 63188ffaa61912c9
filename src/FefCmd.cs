/*
 * Describes one console command: the words that name it, its arguments and how many are required,
 * help text, an admin flag and integer bounds, plus delegates for running it against a player,
 * locally or on the server.
 */
using System;
using System.Text;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    public class FefCmd
    {
        public string[] Words;
        public FefArg[] Args = new FefArg[0];
        public string[] ArgNames = new string[0];
        public int Required;
        public int Target = -1;
        public string Help;
        public bool Admin;
        public int IntMin;
        public int IntMax;

        /// <summary>
        /// Full usage line: the words then each argument, required in <> and optional in [].
        /// </summary>
        public string Usage
        {
            get
            {
                // Words {"give","item"} with ArgNames {"name","count"} and Required 1 give "fef
                // give item <name> [count]". ArgNames must be at least as long as Args.
                StringBuilder b = new StringBuilder("fef " + string.Join(" ", Words));
                for (int i = 0; i < Args.Length; i++)
                {
                    b.Append(i < Required ? " <" + ArgNames[i] + ">" : " [" + ArgNames[i] + "]");
                }
                return b.ToString();
            }
        }

        public Func<Player, string[], string> Apply;

        public Func<string[], bool> UseLocal;

        public Action<string[]> Local;

        public Func<string[], string> Server;
    }
}
