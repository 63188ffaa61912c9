/*
 * Keeps one item reference per thread, which is null until that thread sets it.
 */
using HarmonyLib;

namespace FairyRace
{
    public static class FefAlchemyStacking
    {
        [System.ThreadStatic]
        internal static ItemDrop.ItemData s_adding;
    }
}
