using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// A Folk Hero's own plants are left out of the build menu of anyone who is
    /// not a Folk Hero.
    /// </summary>
    [HarmonyPatch(typeof(PieceTable), "UpdateAvailable")]
    public static class FefFolkHero_PieceTable_Patch
    {
        private static void Postfix(PieceTable __instance, Player player)
        {
            // Folk Heroes keep the full list.
            if (player == null || FairyBackgrounds.Is(player, "FolkHero"))
                return;

            // Nothing to remove, so neither collection is walked.
            if (!__instance.m_availablePieces.Any(FefFolkHeroPlants.IsOurs))
                return;

            // Both the flat set and every category list must lose the pieces, or the menu would
            // still offer them.
            __instance.m_availablePieces.RemoveWhere(FefFolkHeroPlants.IsOurs);
            foreach (List<Piece> category in __instance.m_availablePiecesByCategory)
                category.RemoveAll(FefFolkHeroPlants.IsOurs);
        }
    }

    /// <summary>
    /// And cannot be put down by anyone who is not a Folk Hero.
    /// </summary>
    [HarmonyPatch(typeof(Player), "TryPlacePiece")]
    public static class FefFolkHero_TryPlace_Patch
    {
        private static bool Prefix(Player __instance, Piece piece, ref bool __result)
        {
            // Every other piece, and every Folk Hero, falls through to normal placement.
            if (!FefFolkHeroPlants.IsOurs(piece) || FairyBackgrounds.Is(__instance, "FolkHero"))
                return true;

            __instance.Message(MessageHud.MessageType.Center,
                FefLoc.L("Only a Folk Hero knows how to raise that."), 0, (Sprite)null, false);
            __result = false;
            // Skips the original method so the piece is never placed, and reports failure through
            // __result.
            return false;
        }
    }
}
