namespace FairyRace
{
    /// <summary>One straight run of an enclosing wall, from A to B ([x, z]).</summary>
    public class RWall
    {
        public double[] A, B;
        public double H;
        public bool Broken;
    }
}
