// Stand-in for UnityEngine, written for this plug-in: Debug.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Writes to standard output (warnings and errors with a prefix) and raises Application.logMessageReceived.</summary>
    public class Debug
    {
        public static void Log(object message) { Write(LogType.Log, message, null); }
        public static void LogWarning(object message) { Write(LogType.Warning, message, null); }
        public static void LogError(object message) { Write(LogType.Error, message, null); }
        public static void LogException(Exception exception) { LogException(exception, null); }

        /// <summary>
        /// The context object is ignored here, while Unity uses it to tie the logged exception to
        /// that object.
        /// </summary>
        public static void LogException(Exception exception, Object context)
        {
            Write(LogType.Exception, exception.GetType().FullName + ": " + exception.Message, exception.StackTrace ?? "");
        }

        private static void Write(LogType type, object message, string stackTrace)
        {
            string text = message == null ? "Null" : message.ToString();
            string prefix = type == LogType.Warning ? "[Warning] " : type == LogType.Error || type == LogType.Assert ? "[Error] " : type == LogType.Exception ? "[Exception] " : "";
            lock (Console.Out)
            {
                Console.Out.WriteLine(prefix + text);
                if (type == LogType.Exception && !string.IsNullOrEmpty(stackTrace)) Console.Out.WriteLine(stackTrace);
            }
            Application.RaiseLog(text, stackTrace ?? "", type);
        }
    }
}
