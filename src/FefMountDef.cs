namespace FairyRace
{
    /// <summary>
    /// One row of the mount table: a beast that is fed, tamed, saddled and ridden (speeds and
    /// stamina as multiples of the lox's), or a small companion befriended by feeding it.
    /// </summary>
    public class FefMountDef
    {
        public string Id;
        /// <summary>What it eats (item prefab names).</summary>
        public string[] Foods;
        public float TamingMinutes = 20f;
        /// <summary>How long one meal keeps it fed.</summary>
        public float FedMinutes = 10f;
        /// <summary>A companion: befriended by feeding, never saddled.</summary>
        public bool Companion;
        /// <summary>The Animal Handling DC an evil character rolls to befriend a companion.</summary>
        public int BefriendDc = 12;

        public string SaddleName, SaddleDesc, SaddleRecipe, SaddleStation;
        public int SaddleLevel = 1;
        public float RunVsLox = 1f, WalkVsLox = 1f, StaminaVsLox = 1f, DrainVsLox = 1f;
        public bool Flies;
        /// <summary>Won't carry an evil rider.</summary>
        public bool RefusesEvil;
        /// <summary>The saddle carries a stash (panniers).</summary>
        public bool ExtraStash;
        public string Hover;
        /// <summary>The rider's seat behind the wing roots, in body units (0 = the stock seat).</summary>
        public float SeatBack, SeatUp;
        /// <summary>Seconds a flyer stays planted at take-off (its crouch before the leap).</summary>
        public float TakeoffHold;
        /// <summary>The rider's leg angles on this mount (null = the default).</summary>
        public float[] RiderLegs;
        /// <summary>Drops a wild beast leaves that a tame or summoned one doesn't.</summary>
        public string[] WildOnlyDrops;

        /// <summary>The creature's prefab: FEF_&lt;Id&gt;.</summary>
        public string PrefabName => "FEF_" + Id;
        public string SaddlePrefab => "FEF_" + Id + "Saddle";
        public string SaddleToken => "fef_item_" + Id.ToLowerInvariant() + "saddle";
    }
}
