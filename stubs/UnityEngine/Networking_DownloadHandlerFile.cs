// Stand-in for UnityEngine, written for this plug-in: DownloadHandlerFile.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    /// <summary>Writes the body straight to a file; with removeFileOnAbort a failed transfer deletes it.</summary>
    public class DownloadHandlerFile : DownloadHandler
    {
        private readonly string m_Path;

        public DownloadHandlerFile(string path)
        {
            m_Path = path;
        }

        public bool removeFileOnAbort { get; set; }

        /// <summary>
        /// The base class's buffer is never filled here, so text gives null, while Unity's
        /// DownloadHandlerFile throws NotSupportedException when text is read.
        /// </summary>
        internal override async Task Receive(Stream body, UnityWebRequest request, CancellationToken ct)
        {
            string dir = Path.GetDirectoryName(Path.GetFullPath(m_Path));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            using (FileStream fs = File.Create(m_Path))
            {
                byte[] buffer = new byte[81920];
                int n;
                while ((n = await body.ReadAsync(buffer, 0, buffer.Length, ct)) > 0)
                {
                    await fs.WriteAsync(buffer, 0, n, ct);
                    request.AddReceived(n);
                }
            }
        }

        internal override void Abort()
        {
            if (removeFileOnAbort && File.Exists(m_Path))
            {
                try
                {
                    File.Delete(m_Path);
                }
                catch (IOException)
                {
                }
            }
        }
    }
}
