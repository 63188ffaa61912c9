// Stand-in for UnityEngine, written for this plug-in: UploadHandlerRaw.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine.Networking
{
    public class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data)
        {
            this.data = data;
        }
    }
}
