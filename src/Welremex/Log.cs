using System;

namespace Welremex
{
    /// <summary>
    /// Writes through UnityEngine.Debug, so every line also reaches Application.logMessageReceivedThreaded
    /// (the log file thread in GameManager).
    /// </summary>
    public static class Log
    {
        public static void Write(string format, params object[] args)
        {
            UnityEngine.Debug.Log(Format(format, args));
        }

        public static void Write<T1>(string format, T1 arg1)
        {
            UnityEngine.Debug.Log(string.Format(format, arg1));
        }

        public static void Write<T1, T2>(string format, T1 arg1, T2 arg2)
        {
            UnityEngine.Debug.Log(string.Format(format, arg1, arg2));
        }

        public static void Write<T1, T2, T3>(string format, T1 arg1, T2 arg2, T3 arg3)
        {
            UnityEngine.Debug.Log(string.Format(format, arg1, arg2, arg3));
        }

        public static void WriteWarning(string format, params object[] args)
        {
            UnityEngine.Debug.LogWarning(Format(format, args));
        }

        public static void WriteError(string format, params object[] args)
        {
            UnityEngine.Debug.LogError(Format(format, args));
        }

        public static void WriteError<T1>(string format, T1 arg1)
        {
            UnityEngine.Debug.LogError(string.Format(format, arg1));
        }

        public static void WriteError<T1, T2>(string format, T1 arg1, T2 arg2)
        {
            UnityEngine.Debug.LogError(string.Format(format, arg1, arg2));
        }

        public static void WriteException(Exception exception)
        {
            UnityEngine.Debug.LogException(exception);
        }

        /// <summary>
        /// Logs the formatted message as an error, then the exception with its stack trace.
        /// </summary>
        public static void WriteException(string format, Exception exception, params object[] args)
        {
            UnityEngine.Debug.LogError(Format(format, args));
            UnityEngine.Debug.LogException(exception);
        }

        /// <summary>
        /// Without arguments the text is taken as is, so braces in it need no escaping.
        /// </summary>
        static string Format(string format, object[] args)
        {
            return args == null || args.Length == 0 ? format : string.Format(format, args);
        }
    }
}
