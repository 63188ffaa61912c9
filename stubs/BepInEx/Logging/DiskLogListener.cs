// Stand-in for BepInEx, written for this plug-in: DiskLogListener.
using System;
using System.IO;
using System.Text;

namespace BepInEx.Logging
{
    /// <summary>Writes each event at or above the shown levels to a log file (LogOutput.log).</summary>
    public class DiskLogListener : ILogListener
    {
        public LogLevel DisplayedLogLevel { get; set; }
        public TextWriter LogWriter { get; protected set; }
        public string FilePath { get; }

        public DiskLogListener(string localPath, LogLevel displayedLogLevel = LogLevel.All, bool appendLog = false)
        {
            DisplayedLogLevel = displayedLogLevel;
            // The path is resolved against the working directory here; BepInEx puts the file in
            // its root folder and tries a numbered name when it is locked.
            FilePath = Path.GetFullPath(localPath);
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            var stream = new FileStream(FilePath, appendLog ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
            LogWriter = TextWriter.Synchronized(new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true });
        }

        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            if ((eventArgs.Level & DisplayedLogLevel) == 0) return;
            LogWriter?.WriteLine(eventArgs.ToString());
        }

        public void Dispose()
        {
            LogWriter?.Dispose();
            LogWriter = null;
        }
    }
}
