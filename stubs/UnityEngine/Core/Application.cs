// Stand-in for Unity's UnityEngine.Application (version, persistentDataPath, platform, quit flag, log event).
using System;
using System.Collections.Concurrent;
using System.IO;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        LinuxPlayer = 13
    }

    public enum SystemLanguage
    {
        English = 10
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        private static string s_PersistentDataPath;
        private static readonly ConcurrentQueue<(string, string, LogType)> s_ThreadedLogs = new ConcurrentQueue<(string, string, LogType)>();
        [ThreadStatic] private static bool s_InLogHandler;
        internal static int MainThreadId;
        internal static bool QuitRequested;

        public static event LogCallback logMessageReceived;

        // Stand-in-only setter: the Player sets the product version (Unity's bundle version).
        public static string version { get; set; } = "1.0";

        // Stand-in-only setter for tests; the directory is created on first use.
        public static string persistentDataPath
        {
            get
            {
                if (s_PersistentDataPath == null)
                    s_PersistentDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "unity3d", "VALVOLIX", "Torvovik");
                Directory.CreateDirectory(s_PersistentDataPath);
                return s_PersistentDataPath;
            }
            set { s_PersistentDataPath = value; }
        }

        /// <summary>
        /// Always LinuxPlayer in this stub, whereas Unity reports the platform actually running.
        /// </summary>
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;

        public static SystemLanguage systemLanguage => SystemLanguage.English;

        public static int targetFrameRate { get; set; } = -1;

        /// <summary>
        /// Only sets a flag in this stub; in a Unity player, Quit shuts the application down.
        /// </summary>
        public static void Quit()
        {
            QuitRequested = true;
        }

        /// <summary>
        /// Only logs the URL in this stub, while Unity hands it to the system to open.
        /// </summary>
        public static void OpenURL(string url)
        {
            Debug.Log("[Application] OpenURL " + url);
        }

        // logMessageReceived only fires on the main thread: messages from other threads wait for the next frame.
        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            if (MainThreadId != 0 && Environment.CurrentManagedThreadId != MainThreadId)
            {
                s_ThreadedLogs.Enqueue((condition, stackTrace, type));
                return;
            }
            if (s_InLogHandler)
                return;
            s_InLogHandler = true;
            try
            {
                logMessageReceived?.Invoke(condition, stackTrace, type);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
            }
            finally
            {
                s_InLogHandler = false;
            }
        }

        internal static void FlushThreadedLogs()
        {
            while (s_ThreadedLogs.TryDequeue(out var log))
                RaiseLog(log.Item1, log.Item2, log.Item3);
        }
    }
}
