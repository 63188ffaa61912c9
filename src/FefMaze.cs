namespace FairyRace
{
    /// <summary>The Maze spell's tally: creatures sent into the labyrinth, and those that found their way back.</summary>
    public static class FefMaze
    {
        public static int Lost;
        public static int Returned;
    }
}
