using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    public static class FefCreatureRaceBody
    {
        // Rigs a creature prefab as a Fef race variant: the race body name is the race, an underscore and a gender
        // letter (m or f). Adds the race model body with those overrides plus the tint and looks components.
        // Returns false for anything else (no underscore or an unknown gender letter).
        public static bool Rig(GameObject prefab, string raceBody)
        {
            if (string.IsNullOrEmpty(raceBody)) { return false; }
            int u = raceBody.LastIndexOf('_');
            // Exactly one letter must follow the last underscore, and it cannot be the first
            // character: "elf_F" gives race "elf", female, while "elf_fm" and "_f" are rejected.
            if (u <= 0 || raceBody.Length != u + 2) { return false; }
            char g = char.ToLowerInvariant(raceBody[u + 1]);
            if (g != 'm' && g != 'f') { return false; }
            // An existing body is reused, so rigging again only overwrites the overrides.
            FefRaceModelBody rm = prefab.GetComponent<FefRaceModelBody>() ?? prefab.AddComponent<FefRaceModelBody>();
            rm.RaceOverride = raceBody.Substring(0, u);
            rm.ModelOverride = g == 'f' ? 1 : 0;
            if (prefab.GetComponent<FefCreatureRaceTint>() == null) { prefab.AddComponent<FefCreatureRaceTint>(); }
            if (prefab.GetComponent<FefCreatureRaceLooks>() == null) { prefab.AddComponent<FefCreatureRaceLooks>(); }
            return true;
        }
    }
}
