// Stand-in for Forge Networking Remastered's BeardedManStudios.Threading.Task: runs an action on a ThreadPool thread after an optional delay.
using System;
using System.Threading;

namespace BeardedManStudios.Threading
{
    public class Task
    {
        public static void Queue(Action expression, int delayOrSleep = 0)
        {
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    if (delayOrSleep > 0)
                    {
                        Thread.Sleep(delayOrSleep);
                    }
                    expression();
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogException(e);
                }
            });
        }
    }
}
