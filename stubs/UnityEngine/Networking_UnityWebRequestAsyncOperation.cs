// Stand-in for UnityEngine, written for this plug-in: UnityWebRequestAsyncOperation.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine.Networking
{
    /// <summary>What SendWebRequest returns: done when the request's transfer has finished.</summary>
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation(UnityWebRequest request)
        {
            webRequest = request;
        }

        public UnityWebRequest webRequest { get; private set; }

        internal override void Poll()
        {
            webRequest.WaitFrame();
            if (webRequest.TryFinish()) Complete();
        }
    }
}
