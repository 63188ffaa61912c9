// Stand-in for the game, written for this plug-in: PlatformManager.
using System;
using System.Collections.Generic;

namespace Splatform
{
    public class PlatformManager
    {
    }
}
