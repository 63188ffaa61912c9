/*
 * Cheat console command "fefmonster" built on the FefBestiaryData definitions and FefBestiary
 * state. It lists creatures, reports which ones the local player has slain, prints one creature's
 * details, or spawns copies in front of the player. The first argument selects the subcommand and
 * defaults to list. Info and spawn first resolve an id with FefBestiary.ById. Every message goes
 * through FefLoc.L and is printed only when a console instance exists.
 */
using Jotunn.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

// QA console command - list / spawn / info / known.

namespace FairyRace
{
    public class FefMonsterCommand : ConsoleCommand
    {
        public override string Name => "fefmonster";
        public override bool IsCheat => true;
        public override string Help => "fefmonster list | spawn <id> [level] [count] | info <id> | known - SRD bestiary creatures.";

        /// <summary>
        /// Offers the bestiary ids as tab-completion options.
        /// </summary>
        public override List<string> CommandOptionList() =>
            FefBestiaryData.All.Select(d => d.Id).ToList();

        public override void Run(string[] args)
        {
            string sub = args.Length > 0 ? args[0].ToLowerInvariant() : "list";
            Console con = Console.instance;
            if (sub == "list")
            {
                var sb = new StringBuilder("Bestiary (" + FefBestiaryData.All.Count + "): ");
                sb.Append(string.Join(", ", FefBestiaryData.All.Select(d => d.Id + " [CR " + d.Cr + "]")));
                // Appends the creatures that FefBestiary recorded as failing to register.
                if (FefBestiary.Failed.Count > 0) sb.Append("\nNot registered: " + string.Join(", ", FefBestiary.Failed));
                con?.Print(FefLoc.L(sb.ToString()));
                return;
            }
            if (sub == "known")
            {
                Player p = Player.m_localPlayer;
                con?.Print(FefLoc.L("Bestiary: " + FefBestiary.KnownCount(p) + "/" + FefBestiaryData.All.Count + " slain: " +
                    string.Join(", ", FefBestiaryData.All.Where(d => FefBestiary.Known(p, d.Id)).Select(d => d.Name))));
                return;
            }
            // Every path below needs an id. Any other subcommand that is given a known id still
            // ends at the help text.
            if (args.Length < 2) { con?.Print(FefLoc.L(Help)); return; }
            var def = FefBestiary.ById(args[1]);
            if (def == null) { con?.Print(FefLoc.L("fefmonster: unknown creature '" + args[1] + "'. Try 'fefmonster list'.")); return; }
            if (sub == "info")
            {
                // Shows the base prefab recorded for the creature, or "(not registered)" when it
                // has none. Each ability is printed with its S value in parentheses when that
                // value is not null.
                con?.Print(FefLoc.L(def.Name + " (CR " + def.Cr + ", " + def.Kind + ") - base " + (FefBestiary.BaseUsed.TryGetValue(def.Id, out string baseUsed) ? baseUsed : "(not registered)") + ", " +
                    def.Health + " hp, biome " + def.Biome + (def.NightOnly ? " (night)" : "") + ". " + def.Lore +
                    " Abilities: " + string.Join(", ", def.Abilities.Select(a => a.Kind + (a.S != null ? "(" + a.S + ")" : "")))));
                return;
            }
            if (sub == "spawn")
            {
                Player p = Player.m_localPlayer;
                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(def.PrefabName) : null;
                if (p == null || prefab == null) { con?.Print(FefLoc.L("fefmonster: can't spawn " + def.Id + " (not registered?).")); return; }
                // A non-numeric level or count falls back to 1, and values outside the range are
                // clamped. For example, "spawn x 15 30" gives level 10 and 20 creatures.
                int level = args.Length > 2 && int.TryParse(args[2], out int l) ? Mathf.Clamp(l, 1, 10) : 1;
                int count = args.Length > 3 && int.TryParse(args[3], out int c) ? Mathf.Clamp(c, 1, 20) : 1;
                for (int i = 0; i < count; i++)
                {
                    // Spawns 5 + 2×Scale units ahead of the player, so Scale 1.5 gives 8. The
                    // first creature sits exactly there, and each later creature i is pushed up to
                    // i units sideways in a random horizontal direction.
                    Vector3 pos = p.transform.position + p.transform.forward * (5f + def.Scale * 2f) + UnityEngine.Random.insideUnitSphere.WithY(0f) * i;
                    pos.y += 1f;
                    // Rotates the creature to face back toward the player.
                    GameObject go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.LookRotation(-p.transform.forward));
                    // The level is applied only when the prefab has a Character component.
                    go.GetComponent<Character>()?.SetLevel(level);
                }
                con?.Print(FefLoc.L("fefmonster: spawned " + count + " x " + def.Name + " (level " + level + ")."));
                return;
            }
            con?.Print(FefLoc.L(Help));
        }
    }

    /// <summary>
    /// Returns a copy of the vector with its y component replaced, for example to flatten a
    /// direction onto the ground plane.
    /// </summary>
    internal static class FefVecExt
    {
        public static Vector3 WithY(this Vector3 v, float y) => new Vector3(v.x, y, v.z);
    }
}
