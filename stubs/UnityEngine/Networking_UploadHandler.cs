// Stand-in for UnityEngine, written for this plug-in: UploadHandler.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine.Networking
{
    public class UploadHandler : IDisposable
    {
        public byte[] data { get; protected set; }
        public string contentType { get; set; }

        public virtual void Dispose()
        {
        }
    }
}
