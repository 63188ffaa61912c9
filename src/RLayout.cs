using System;
using System.Collections.Generic;
using System.Linq;

namespace FairyRace
{
    /// <summary>The plan of a realm in metres, centred on its anchor: x east, z north.</summary>
    public class RLayout
    {
        /// <summary>The radius everything stands within.</summary>
        public float R;
        public List<RStruct> Structs = new List<RStruct>();
        public List<RWall> Walls = new List<RWall>();
        /// <summary>Each road is a run of [x, z] points.</summary>
        public List<List<double[]>> Roads = new List<List<double[]>>();
        public List<RDecor> Decor = new List<RDecor>();
        /// <summary>[x, z] where travellers arrive; the way home stands 3 m south of it.</summary>
        public double[] Entry = { 0, 0 };
        /// <summary>The roads are boardwalks over water.</summary>
        public bool Boardwalk;
        /// <summary>Each entry is [z, kind]: the ground rises north of the line z, by a step (kind 0) or a cliff (kind 1).</summary>
        public List<double[]> Cliffs = new List<double[]>();
        /// <summary>The water shapes: each tells whether a point lies in it.</summary>
        public List<Func<double, double, bool>> WaterFn = new List<Func<double, double, bool>>();

        public bool IsWater(double x, double z)
        {
            return WaterFn.Any(f => f(x, z));
        }
    }
}
