// Stand-in for the game, written for this plug-in: PlatformUserID.
using System;
using System.Collections.Generic;

namespace Splatform
{
    public struct PlatformUserID
    {
        public string m_userID;

        public PlatformUserID(string userID)
        {
            m_userID = userID;
        }

        public override string ToString()
        {
            return m_userID ?? "";
        }
    }
}
