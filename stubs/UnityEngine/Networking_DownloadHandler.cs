// Stand-in for UnityEngine, written for this plug-in: DownloadHandler.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    /// <summary>Receives a response body; this base keeps it in memory (data, text).</summary>
    public class DownloadHandler : IDisposable
    {
        private byte[] m_Data;

        public string text { get { return m_Data != null ? Encoding.UTF8.GetString(m_Data) : null; } }

        /// <summary>Reads the body; called on a worker thread by the request.</summary>
        internal virtual async Task Receive(Stream body, UnityWebRequest request, CancellationToken ct)
        {
            MemoryStream ms = new MemoryStream();
            byte[] buffer = new byte[81920];
            int n;
            while ((n = await body.ReadAsync(buffer, 0, buffer.Length, ct)) > 0)
            {
                ms.Write(buffer, 0, n);
                request.AddReceived(n);
            }
            m_Data = ms.ToArray();
        }

        /// <summary>The transfer failed or was aborted.</summary>
        internal virtual void Abort()
        {
        }

        public virtual void Dispose()
        {
        }
    }
}
