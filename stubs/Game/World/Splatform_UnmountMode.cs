// Stand-in for the game, written for this plug-in: UnmountMode.
using System;
using System.Collections.Generic;

namespace Splatform
{
    public enum UnmountMode
    {
        Normal,
    }
}
