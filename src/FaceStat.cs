/*
 * Holds one set of face measurements as plain fields and prints them on one line with three
 * decimals and culture-independent formatting, or "no face" when Ok is false.
 */
using System.Globalization;

namespace FairyRace
{
    public struct FaceStat
    {
        public bool Ok;
        public float Xm;
        public float Yc;
        public float Yb;
        public float Yt;
        public float Wf;
        public float Zb;
        public int N;
        /// <summary>
        /// ToString does not print Prof.
        /// </summary>
        public string Prof;

        public override string ToString()
        {
            if (!Ok)
                return "no face";
            return "chin y " + F3(Yc) + " brow y " + F3(Yb) + " top y " + F3(Yt) + " width(half) " + F3(Wf) + " brow z " + F3(Zb) + " mid x " + F3(Xm) + " n" + N;
        }

        private static string F3(float f)
        {
            return f.ToString("0.000", CultureInfo.InvariantCulture);
        }
    }
}
