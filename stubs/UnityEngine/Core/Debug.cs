// Stand-in for Unity's UnityEngine.Debug and LogType (prints to the console and raises Application.logMessageReceived).
using System;
using System.Diagnostics;

namespace UnityEngine
{
    public enum LogType
    {
        Error = 0,
        Assert = 1,
        Warning = 2,
        Log = 3,
        Exception = 4
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Write(LogType.Log, message, null);
        }

        public static void LogWarning(object message)
        {
            Write(LogType.Warning, message, null);
        }

        public static void LogError(object message)
        {
            Write(LogType.Error, message, null);
        }

        public static void LogException(Exception exception)
        {
            Write(LogType.Exception, exception.GetType().FullName + ": " + exception.Message, exception.StackTrace ?? "");
        }

        /// <summary>
        /// This draws nothing, unlike Unity's Debug.DrawLine, which draws the line in the Scene
        /// view for the given duration.
        /// </summary>
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration)
        {
        }

        private static void Write(LogType type, object message, string stackTrace)
        {
            string condition = message?.ToString() ?? "Null";
            stackTrace ??= new StackTrace(2, false).ToString();
            if (type == LogType.Log)
                Console.Out.WriteLine(condition);
            else
                Console.Error.WriteLine(type == LogType.Exception ? condition + "\n" + stackTrace : condition);
            Application.RaiseLog(condition, stackTrace, type);
        }
    }
}
