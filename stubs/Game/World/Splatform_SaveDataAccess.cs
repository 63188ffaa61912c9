// Stand-in for the game, written for this plug-in: SaveDataAccess.
using System;
using System.Collections.Generic;

namespace Splatform
{
    public enum SaveDataAccess
    {
        Local,
    }
}
