namespace FairyRace
{
    internal static partial class FefGearSqueezeMath
    {
        /// <summary>A length already in centimetres, one decimal.</summary>
        static string FormatCm(float cm) => F1(cm);
    }
}
