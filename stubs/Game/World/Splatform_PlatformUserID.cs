// Stand-in for the game, written for this plug-in: PlatformUserID.
using System;
using System.Collections.Generic;

namespace Splatform
{
    public struct PlatformUserID
    {
    }
}
