namespace FairyRace
{
    /// <summary>One building or footprint of a layout. Its door is on its local -z face; Rot turns it (degrees,
    /// the other way from Unity's yaw).</summary>
    public class RStruct
    {
        public string Module;
        /// <summary>The key title of a keyed building, else null.</summary>
        public string Label;
        /// <summary>1, 2 ... for the keyed buildings (RKey.No), 0 for the rest.</summary>
        public int Key;
        public float X, Z, W, D, Rot;
        /// <summary>A footprint only: nothing stands or lives in it.</summary>
        public bool Ghost;
        /// <summary>A crop field: painted ground, no building.</summary>
        public bool Field;
        public bool Burnt, Round, Tent, Wagon;
    }
}
