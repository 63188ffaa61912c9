using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// The seas scale with you. On land a point has its biome's own tier (1..7). Out at sea it
    /// takes the highest tier of the land found at the nearest ring around it; where no land is
    /// within reach, the tier rises with the distance from the world's centre, up to 6.
    /// </summary>
    public static class FefSea
    {
        // The eight compass directions probed around a point.
        private static readonly Vector2[] s_dirs = {
            new Vector2(1,0), new Vector2(0.7071f,0.7071f), new Vector2(0,1), new Vector2(-0.7071f,0.7071f),
            new Vector2(-1,0), new Vector2(-0.7071f,-0.7071f), new Vector2(0,-1), new Vector2(0.7071f,-0.7071f)
        };

        // How far out, in metres, open water looks for land.
        private static readonly float[] s_rings = { 400f, 800f, 1400f, 2200f, 3200f, 4500f };

        /// <summary>
        /// The tier at a point. On land, that land's own tier; in the sea, <see cref="OceanTier"/>.
        /// </summary>
        public static int TierAt(Vector3 pos)
        {
            WorldGenerator wg = WorldGenerator.instance;
            // Before the world generator exists there is no biome to read, so every point counts
            // as tier 1.
            if (wg == null) return 1;

            var land = wg.GetBiome(pos);
            // The clamp keeps a land tier within 1..7 whatever BiomeTier returns for the biome.
            if (land != Heightmap.Biome.Ocean) return Mathf.Clamp(FefSrdItems.BiomeTier(land), 1, 7);

            return OceanTier(pos);
        }

        /// <summary>
        /// Open-water tier: the highest tier of the land on the nearest ring that reaches any,
        /// else the deep tier by distance (<see cref="FarTier"/>).
        /// </summary>
        public static int OceanTier(Vector3 pos)
        {
            WorldGenerator wg = WorldGenerator.instance;
            if (wg == null) return 1;

            foreach (var radius in s_rings)
            {
                // Zero means this ring met no land. Only the nearest ring that meets any land
                // decides, so farther rings never raise the tier.
                int tier = 0;
                foreach (var d in s_dirs)
                {
                    var b = wg.GetBiome(new Vector3(pos.x + d.x * radius, 0f, pos.z + d.y * radius));
                    // None is skipped like Ocean, so probes that return no biome never count as
                    // land.
                    if (b != Heightmap.Biome.Ocean && b != Heightmap.Biome.None) tier = Mathf.Max(tier, FefSrdItems.BiomeTier(b));
                }
                if (tier > 0) return Mathf.Clamp(tier, 1, 7);
            }
            // Distance is measured on the x/z plane from the world origin.
            return FarTier(new Vector2(pos.x, pos.z).magnitude);
        }

        /// <summary>
        /// Deep-sea tier by how far out: one more tier every 1700 metres, capped at 6.
        /// </summary>
        public static int FarTier(float distance)
        {
            // For example, 0 to 1699 m gives 1, 3400 m gives 3, and 8500 m or more stays at 6.
            return Mathf.Clamp(1 + Mathf.FloorToInt(distance / 1700f), 1, 6);
        }

        /// <summary>The nearest patch of land around you, or Meadows in the open sea.</summary>
        public static Heightmap.Biome NearestLand(Vector3 pos)
        {
            WorldGenerator wg = WorldGenerator.instance;
            if (wg == null) return Heightmap.Biome.Meadows;

            // Radius 0 probes the point itself first, so standing on land returns that biome.
            // Within a ring the first direction in s_dirs order wins, not the closest land.
            foreach (var radius in new float[] { 0f, 60f, 150f, 400f, 800f, 1400f, 2200f })
            {
                foreach (var d in s_dirs)
                {
                    var b = wg.GetBiome(new Vector3(pos.x + d.x * radius, 0f, pos.z + d.y * radius));
                    if (b != Heightmap.Biome.Ocean && b != Heightmap.Biome.None) return b;
                }
            }
            return Heightmap.Biome.Meadows;
        }
    }
}
