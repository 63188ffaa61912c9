namespace FairyRace
{
    /// <summary>
    /// The square of mail rings found in an armour texture (see FindMailWindow): the texture's
    /// size, the square's side and lower-left corner in pixels, and the ring pattern's period
    /// across (Px) and up (Py). Ok is false when none was found.
    /// </summary>
    public struct MailWin
    {
        public bool Ok;
        public int W, H, S, X0, Y0, Px, Py;
    }
}
