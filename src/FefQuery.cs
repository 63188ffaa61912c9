/*
 * Two plain data holders: a fist shape of twelve finger values and three thumb values that prints
 * itself as text, and a result record of per-vertex arrays, move statistics, timing and per-gear
 * bind arrays keyed by name.
 */
namespace FairyRace
{
    public sealed class FistSpec
    {
        public float[] Finger = new float[12];
        public float ThumbClose = 1f, ThumbPhi = 30f, ThumbBeta = 70f;
        /// <summary>
        /// The passed array replaces the default twelve-slot one, and ToString reads indices 0 to
        /// 11, so the array needs at least twelve entries.
        /// </summary>
        public FistSpec(float[] finger, float thumbClose, float thumbPhi, float thumbBeta)
        {
            Finger = finger; ThumbClose = thumbClose; ThumbPhi = thumbPhi; ThumbBeta = thumbBeta;
        }
        public override string ToString()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder("fingers");
            // Values are printed in four groups of three, with a bar before indices 0, 3, 6 and 9.
            for (int i = 0; i < 12; i++) { sb.Append((i % 3 == 0 ? " | " : " ") + Finger[i].ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)); }
            return sb + " | thumb close " + ThumbClose.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " phi " + ThumbPhi + " beta " + ThumbBeta;
        }
    }
    public sealed class FefSqueezeResult
    {
        public UnityEngine.Vector3[] X, X3, DBind;
        public bool[] Far, Tail;
        public int[] F;
        public float CheckDevCm, MaxMoveCm, MeanMoveCm;
        public int Moved;
        public long Ms;
        public System.Collections.Generic.Dictionary<string, UnityEngine.Vector3[]> GearLiftBind = new System.Collections.Generic.Dictionary<string, UnityEngine.Vector3[]>();
        /// <summary>
        /// LiftInfo starts empty, while Info stays null until it is assigned.
        /// </summary>
        public string LiftInfo = "", Info;
    }
}
