// Stand-in for UnityEngine, written for this plug-in: UnityWebRequest.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    /// <summary>
    /// A real HTTP request through HttpClient. SendWebRequest starts it on a worker thread; the result fields
    /// (responseCode, result, error, response headers) are filled in on the frame loop's thread once it is done,
    /// when the returned operation is polled (a coroutine yielding it, or isDone).
    /// </summary>
    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress = 0,
            Success = 1,
            ConnectionError = 2,
            ProtocolError = 3,
            DataProcessingError = 4,
        }

        public const string kHttpVerbGET = "GET";

        /// <summary>
        /// Redirects are always followed, up to the handler's own limit. Unity caps them with its
        /// settable redirectLimit property, which this stub lacks.
        /// </summary>
        private static readonly HttpClient s_Client = new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = true }) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };

        private readonly Dictionary<string, string> m_RequestHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, string> m_ResponseHeaders;
        private Task<Outcome> m_Task;
        private CancellationTokenSource m_Cancel;
        private UnityWebRequestAsyncOperation m_Operation;
        private long m_Received;
        private long m_Length = -1;
        private int m_WaitedFrame = -1;

        private sealed class Outcome
        {
            public long Code;
            public Result Result;
            public string Error;
            public Dictionary<string, string> Headers;
        }

        public UnityWebRequest() : this(null, kHttpVerbGET)
        {
        }

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
            result = Result.InProgress;
        }

        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler) : this(url, method)
        {
            this.downloadHandler = downloadHandler;
            this.uploadHandler = uploadHandler;
        }

        public static UnityWebRequest Get(string uri)
        {
            return new UnityWebRequest(uri, kHttpVerbGET, new DownloadHandlerBuffer(), null);
        }

        public string url { get; set; }
        public string method { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public int timeout { get; set; }
        public long responseCode { get; private set; }
        public Result result { get; private set; }
        public string error { get; private set; }
        public bool isDone { get { return m_Operation != null && m_Operation.isDone; } }

        public float downloadProgress
        {
            get
            {
                if (isDone) return 1f;
                long len = Interlocked.Read(ref m_Length);
                return len > 0 ? Mathf.Clamp01((float)Interlocked.Read(ref m_Received) / len) : 0f;
            }
        }

        internal void AddReceived(long n)
        {
            Interlocked.Add(ref m_Received, n);
        }

        public void SetRequestHeader(string name, string value)
        {
            m_RequestHeaders[name] = value;
        }

        public string GetRequestHeader(string name)
        {
            string v;
            return m_RequestHeaders.TryGetValue(name, out v) ? v : null;
        }

        public string GetResponseHeader(string name)
        {
            string v;
            return m_ResponseHeaders != null && m_ResponseHeaders.TryGetValue(name, out v) ? v : null;
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (m_Operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent; its request cannot be sent again.");
            m_Cancel = timeout > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeout)) : new CancellationTokenSource();
            m_Task = Task.Run(() => Transfer(m_Cancel.Token));
            m_Operation = new UnityWebRequestAsyncOperation(this);
            return m_Operation;
        }

        public void Abort()
        {
            if (m_Cancel != null) m_Cancel.Cancel();
        }

        /// <summary>
        /// A stand-in frame passes in far less wall time than its clock step: once a frame, the transfer
        /// gets up to that step of wall time, as it would between two of the engine's frames.
        /// </summary>
        internal void WaitFrame()
        {
            if (m_Task == null || m_Task.IsCompleted || m_WaitedFrame == Time.frameCount) return;
            m_WaitedFrame = Time.frameCount;
            ((IAsyncResult)m_Task).AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(Time.unscaledDeltaTime));
        }

        /// <summary>Copies the outcome over once the transfer has ended; true when it has.</summary>
        internal bool TryFinish()
        {
            if (m_Task == null || !m_Task.IsCompleted) return false;
            if (result != Result.InProgress) return true;
            Outcome o = m_Task.Result;
            responseCode = o.Code;
            result = o.Result;
            error = o.Error;
            m_ResponseHeaders = o.Headers;
            return true;
        }

        private async Task<Outcome> Transfer(CancellationToken ct)
        {
            Outcome o = new Outcome();
            try
            {
                using (HttpRequestMessage msg = new HttpRequestMessage(new HttpMethod(method ?? kHttpVerbGET), url))
                {
                    if (uploadHandler != null && uploadHandler.data != null)
                    {
                        msg.Content = new ByteArrayContent(uploadHandler.data);
                        string ct0 = GetRequestHeader("Content-Type") ?? uploadHandler.contentType ?? "application/octet-stream";
                        msg.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(ct0);
                    }
                    foreach (KeyValuePair<string, string> kv in m_RequestHeaders)
                    {
                        if (kv.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) continue;
                        if (!msg.Headers.TryAddWithoutValidation(kv.Key, kv.Value) && msg.Content != null) msg.Content.Headers.TryAddWithoutValidation(kv.Key, kv.Value);
                    }
                    using (HttpResponseMessage resp = await s_Client.SendAsync(msg, HttpCompletionOption.ResponseHeadersRead, ct))
                    {
                        o.Code = (long)resp.StatusCode;
                        o.Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        foreach (KeyValuePair<string, IEnumerable<string>> h in resp.Headers.Concat(resp.Content.Headers)) o.Headers[h.Key] = string.Join(", ", h.Value);
                        if (resp.Content.Headers.ContentLength.HasValue) Interlocked.Exchange(ref m_Length, resp.Content.Headers.ContentLength.Value);
                        if (downloadHandler != null)
                        {
                            using (Stream body = await resp.Content.ReadAsStreamAsync(ct)) await downloadHandler.Receive(body, this, ct);
                        }
                        if (o.Code >= 400)
                        {
                            o.Result = Result.ProtocolError;
                            o.Error = "HTTP/1.1 " + o.Code + " " + resp.ReasonPhrase;
                        }
                        else o.Result = Result.Success;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                o.Result = Result.ConnectionError;
                o.Error = m_Cancel.IsCancellationRequested && timeout > 0 ? "Request timeout" : "Request aborted";
            }
            catch (HttpRequestException e)
            {
                o.Result = Result.ConnectionError;
                o.Error = "Cannot connect to destination host (" + e.Message + ")";
            }
            catch (Exception e)
            {
                o.Result = o.Code != 0 ? Result.DataProcessingError : Result.ConnectionError;
                o.Error = e.Message;
            }
            if (o.Result != Result.Success && o.Result != Result.ProtocolError && downloadHandler != null) downloadHandler.Abort();
            return o;
        }

        public void Dispose()
        {
            if (m_Task != null && !m_Task.IsCompleted) Abort();
            // Both handlers are always disposed here. Unity skips this when
            // disposeDownloadHandlerOnDispose or disposeUploadHandlerOnDispose is set to false.
            if (downloadHandler != null) downloadHandler.Dispose();
            if (uploadHandler != null) uploadHandler.Dispose();
        }
    }
}
