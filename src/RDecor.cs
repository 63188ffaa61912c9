using System.Collections.Generic;

namespace FairyRace
{
    /// <summary>A piece of dressing: T is its kind (fire, stone, square, mound, pier ...). S is its size, R its
    /// radius (or, for a yard, its turn); a pier runs along Poly.</summary>
    public class RDecor
    {
        public string T;
        public double X, Z, S, R;
        public bool Fallen;
        public List<double[]> Poly;
    }
}
