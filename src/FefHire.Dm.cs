/*
 * Gives the DM (the host or a server admin) two chat commands over every companion loaded on this
 * machine: one lists them and one dismisses them. Both commands read each companion's owner name
 * from its ZDO. They decide whether that owner is online by player ID among loaded players, or
 * failing that by name on the server's player list. DmCommands registers the commands, checks
 * admin rights each time one runs, and hands the joined arguments to AllText or Purge.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    public static partial class FefHire
    {
        /// <summary>Whose a companion is, by the name its owner had when hiring.</summary>
        private static string OwnerName(FefHireling h)
        {
            // An invalid or missing view yields no ZDO, so the owner name falls back to the empty
            // string.
            ZDO z = h.View != null && h.View.IsValid() ? h.View.GetZDO() : null;
            return z != null ? z.GetString(ZOwnerName, "") : "";
        }

        /// <summary>True while the owner is in the game: loaded here or on the server's player list.</summary>
        private static bool OwnerOnline(FefHireling h)
        {
            // Loaded players are matched by ID first. The name lookup below only covers owners who
            // are in the game but not loaded here. An empty owner name never matches, so that
            // companion counts as offline unless its owner is loaded.
            if (Player.GetAllPlayers().Any(p => p != null && p.GetPlayerID() == h.OwnerId))
            {
                return true;
            }
            string owner = OwnerName(h);
            return owner.Length > 0 && ZNet.instance != null
                && ZNet.instance.GetPlayerList().Any(pi => owner.Equals(pi.m_name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Every companion loaded here, with its owner and where it is (the DM's overview).</summary>
        public static string AllText(Player me)
        {
            List<FefHireling> all = Loaded().Where(h => h.Id != ZDOID.None).ToList();
            if (all.Count == 0)
            {
                return "No companions are loaded here.";
            }
            var lines = new List<string> { "Every companion loaded here (" + all.Count + "):" };
            // Sorting by owner groups each owner's companions together; ownerless ones (empty
            // name) sort first.
            foreach (FefHireling h in all.OrderBy(x => OwnerName(x), StringComparer.OrdinalIgnoreCase))
            {
                string owner = OwnerName(h);
                // Downed takes precedence over waiting, and the distance part appears only when a
                // player is passed in.
                lines.Add("  " + h.Name + " - " + h.Title + " - " + (owner.Length > 0 ? owner + "'s" : "nobody's")
                    + (OwnerOnline(h) ? "" : " (offline)")
                    + (h.Downed ? ", down" : h.Waiting ? ", waiting at their trader" : "")
                    + (me != null ? ", " + Mathf.RoundToInt(Vector3.Distance(me.transform.position, h.transform.position)) + " m away" : ""));
            }
            return string.Join("\n", lines);
        }

        /// <summary>Dismisses the companions of an owner, of a name, or of every owner who is offline.</summary>
        public static string Purge(string what)
        {
            // The keyword "offline" switches to dismissing by owner status. Any other text must
            // equal a companion's name or an owner's name, ignoring case, so empty text matches
            // nothing.
            what = (what ?? "").Trim();
            bool offline = what.Equals("offline", StringComparison.OrdinalIgnoreCase);
            List<FefHireling> hit = Loaded().Where(h => h.Id != ZDOID.None && (offline ? !OwnerOnline(h)
                : what.Length > 0 && (h.Name.Equals(what, StringComparison.OrdinalIgnoreCase) || OwnerName(h).Equals(what, StringComparison.OrdinalIgnoreCase)))).ToList();
            if (hit.Count == 0)
            {
                return "No companions match \"" + what + "\".";
            }
            foreach (FefHireling h in hit)
            {
                h.Quit("dismissed by the DM");
            }
            return "Dismissed " + hit.Count + " companion(s): " + string.Join(", ", hit.Select(h => h.Name)) + ".";
        }

        private static void DmCommands()
        {
            FefAdmin.Add("companion all", "(DM) Every companion loaded here: whose, where, and whether the owner is online.", true).Local = a =>
                FefAdmin.Out(FefAdmin.IsAdmin() ? AllText(Player.m_localPlayer) : "fef: only the host or a server admin (the DM) can do that.");
            // The arguments are joined with spaces so a name of several words reaches Purge whole.
            FefAdmin.With(FefAdmin.Add("companion purge", "(DM) Dismiss companions: every one of an owner (name), one companion (name), or all whose owner is offline.", true),
                FefArg.Text, "owner|name|offline", true).Local = a =>
                FefAdmin.Out(FefAdmin.IsAdmin() ? Purge(string.Join(" ", a)) : "fef: only the host or a server admin (the DM) can do that.");
        }
    }
}
