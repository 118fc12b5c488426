// Stand-in for Unity's UnityEngine.Debug: messages go to standard output and to Application's log callbacks.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message) => Application.Log(message?.ToString() ?? "Null", "", LogType.Log);
        public static void LogFormat(string format, params object[] args) => Log(string.Format(format, args));
        public static void LogWarning(object message) => Application.Log(message?.ToString() ?? "Null", "", LogType.Warning);
        public static void LogError(object message) => Application.Log(message?.ToString() ?? "Null", Environment.StackTrace, LogType.Error);
        public static void LogException(Exception exception) => Application.Log(exception.GetType().Name + ": " + exception.Message, exception.StackTrace ?? "", LogType.Exception);
        public static void LogException(Exception exception, Object context) => LogException(exception);

        /// <summary>
        /// Draws nothing here, while Unity shows the line in the editor's Scene view.
        /// </summary>
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration = 0f, bool depthTest = true)
        {
        }
    }
}
