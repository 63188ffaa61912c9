/*
 * Stores a per-character level as a clamped, invariant-culture string under one key, both locally
 * and mirrored for other clients. Level seeds it from the boss level on first local read, and
 * Grant raises it by one when milestone mode is on.
 */
using System.Globalization;
using UnityEngine;

namespace FairyRace
{
    /// <summary>Milestone progression keeps an absolute level per character.</summary>
    public static class FefMilestone
    {
        public const string Key = "fef_milestone";

        public static bool On => FefXp.Progression != null
                                 && string.Equals(FefXp.Progression.Value, "Milestone",
                                     System.StringComparison.OrdinalIgnoreCase);

        public static int Level(Player p)
        {
            if (p == null) return 1;
            // A player whose view is valid but owned elsewhere is remote, so it reads the mirrored
            // copy and never writes.
            bool remote = p.m_nview != null && p.m_nview.IsValid() && !p.m_nview.IsOwner();
            string raw = remote ? CD.ReadMirror(p, Key) : CD.Get(p, Key);
            if (string.IsNullOrEmpty(raw))
            {
                // With no value yet, a remote player falls back to the boss level, unclamped and
                // without storing anything.
                if (remote) return PlayerLevel.BossLevel(p);
                int seeded = Mathf.Clamp(PlayerLevel.BossLevel(p), 1, PlayerLevel.MaxLevel);
                Set(p, seeded);
                return seeded;
            }
            // Unparseable text gives 1, and parsed values are clamped to 1..MaxLevel.
            return int.TryParse(raw, out int v) ? Mathf.Clamp(v, 1, PlayerLevel.MaxLevel) : 1;
        }

        public static void Set(Player p, int level)
        {
            string s = Mathf.Clamp(level, 1, PlayerLevel.MaxLevel)
                            .ToString(CultureInfo.InvariantCulture);
            CD.Set(p, Key, s);
            CD.Mirror(p, Key, s);
        }

        public static void Grant(Player p, string why)
        {
            if (!On || p == null || p != Player.m_localPlayer) return;
            // before and after come from PlayerLevel.Level rather than Level, so messages fire
            // only if the displayed level actually rose, and never during self-tests.
            int before = PlayerLevel.Level(p);
            if (Level(p) >= PlayerLevel.MaxLevel) return;
            Set(p, Level(p) + 1);
            int after = PlayerLevel.Level(p);
            if (FairySelfTest.Running || after <= before) return;
            p.Message(MessageHud.MessageType.Center,
                FefLoc.L("Milestone (" + why + "): you are now level " + after));
            FairyJournal.Log(p, "Reached level " + after + " (milestone: " + why + ")");
            FefLevelUp.Notify(p, before, after);
        }
    }
}
