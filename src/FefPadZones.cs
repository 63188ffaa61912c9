namespace FairyRace
{
    /// <summary>
    /// The zones a window sorts its controller stops into (FefPadGui.Zone): the home list a
    /// window opens on, the page beside it, and the window's own frame (title bar, close X).
    /// Back (B) from any zone but the home list returns to the home list's marked control.
    /// </summary>
    public static class FefPadZones
    {
        /// The home list: the window's tabs or sections. Zone 0, where focus starts.
        public const int List = 0;
    }
}
