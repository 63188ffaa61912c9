// The start: plays the loader's part for FairyRacePlugin (not there yet, see README).
using System;

namespace Start
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Console.WriteLine("The start is not there yet: the plug-in does not build whole.");
            return 0;
        }
    }
}
