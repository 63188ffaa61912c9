using System;
using UnityEngine;
using Jotunn.Entities;
using Jotunn.Managers;

namespace FairyRace
{
    /// <summary>
    /// Acceptance smoke test console command:
    ///     selftest [all|races|classes|subclasses|spells|feats|v107]
    /// Fires every race ability, class ability, spell and feat in turn and logs a
    /// [SELFTEST] PASS/FAIL line per step to the BepInEx log.
    /// The race/class/feats/level you were using is restored afterwards.
    /// Use a throwaway character with god mode on.
    /// </summary>
    public class FairySelfTestCommand : ConsoleCommand
    {
        public override string Name => "selftest";
        /// <summary>
        /// Marked as a cheat, so the console only accepts it with cheats enabled.
        /// </summary>
        public override bool IsCheat => true;

        public override string Help =>
            "selftest [all|races|classes|subclasses|spells|feats|v107] - fires every race ability, class ability, spell and feat in turn and logs PASS/FAIL per step to the BepInEx log ([SELFTEST] lines). Restores your race/class/feats/level afterwards. Use a throwaway character with god mode on.";

        public override void Run(string[] args)
        {
            Player p = Player.m_localPlayer;
            if (p == null)
            {
                Console.instance?.Print("selftest: no local player.");
                return;
            }
            // Guards against a second run overlapping the first and its restore of race, class,
            // feats and level.
            if (FairySelfTest.Running)
            {
                Console.instance?.Print("selftest: already running.");
                return;
            }
            // With no argument the whole suite runs; the scope is lowercased so matching ignores
            // case.
            string scope = args.Length > 0 ? args[0].ToLowerInvariant() : "all";
            Console.instance?.Print("selftest: running scope '" + scope + "' - watch the BepInEx log.");
            // The test runs as a coroutine on the player object, so it spans frames and stops if
            // that player is destroyed.
            p.StartCoroutine(FairySelfTest.Run(p, scope));
        }
    }

    public static partial class FairySelfTest
    {
    }
}
