// Stand-in for UnityEngine, written for this plug-in: DownloadHandlerBuffer.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine.Networking
{
    public class DownloadHandlerBuffer : DownloadHandler
    {
    }
}
