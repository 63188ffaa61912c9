// Stand-in for the game, written for this plug-in: PlatformManager.
using System;
using System.Collections.Generic;

namespace Splatform
{
    /// <summary>The platform the game runs on, with its local user.</summary>
    public class PlatformManager
    {
        public static DistributionPlatformInfo DistributionPlatform = new DistributionPlatformInfo();

        public class DistributionPlatformInfo
        {
            public LocalUserInfo LocalUser = new LocalUserInfo();
        }

        public class LocalUserInfo
        {
            public PlatformUserID PlatformUserID = new PlatformUserID("Steam_0");
        }
    }
}
