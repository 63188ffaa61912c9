using System.Collections.Generic;

namespace FairyRace
{
    /// <summary>
    /// Numbers that constrain what an input can cost on the work path:
    /// the old grid layout, the total saved characters and the number of
    /// unique records.
    /// </summary>
    public static class BagLimits
    {
        public const int LegacyColumns = 10;
        public const int LegacyRows = 256;
        /// <summary>
        /// This is 10 columns x 256 rows = 2560 slots.
        /// </summary>
        public const int LegacySlots = 2560;
        public const long MaxSavedChars = 200000000L;

        /// <summary>
        /// A null value counts as zero characters.
        /// </summary>
        public static long SavedChars(Dictionary<string, string> kv)
        {
            long total = 0;
            foreach (var p in kv)
                total += p.Value == null ? 0 : p.Value.Length;
            return total;
        }

        /// <summary>
        /// Unlike the constants above, this can be changed at runtime.
        /// </summary>
        public static int MaxUniqueRecords = 1000000;
    }
}
