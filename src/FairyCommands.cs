/*
 * Defines two console commands: "abilities" opens the Session Zero builder for the local player,
 * and "levelup" shows the level-up panel.
 */
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    /// <summary>Reopen the Session Zero builder (it also opens itself for a new character).</summary>
    public class FefAbilitiesCommand : ConsoleCommand
    {
        public override string Name { get { return "abilities"; } }
        public override string Help { get { return "Fifth Edition Fantasy: open Session Zero to choose your ability scores."; } }
        public override void Run(string[] args) { FefSessionZero.Open(Player.m_localPlayer); }
    }

    /// <summary>Shows the level-up summary on demand.</summary>
    public class FefLevelUpCommand : ConsoleCommand
    {
        public override string Name { get { return "levelup"; } }
        public override string Help { get { return "Fifth Edition Fantasy: show your level summary (and take an Ability Score Improvement if you have a pick)."; } }
        /// <summary>
        /// Show(Player) starts the range at a pending start level if one is stored below the
        /// current level. Otherwise it reopens the current level on its own.
        /// </summary>
        public override void Run(string[] args) { Player p = Player.m_localPlayer; if (p != null) FefLevelUp.Show(p); }
    }
}
