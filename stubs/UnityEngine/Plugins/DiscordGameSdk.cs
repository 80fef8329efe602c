// Stand-in for the Discord Game SDK's C# binding (namespace Discord): no Discord client runs here, so creating the SDK throws ResultException as the real one does.
using System;

namespace Discord
{
    public enum Result
    {
        NotRunning = 27
    }

    public enum CreateFlags
    {
        NoRequireDiscord = 1
    }

    public class ResultException : Exception
    {
        public readonly Result Result;

        public ResultException(Result result) : base(result.ToString())
        {
            Result = result;
        }
    }

    public struct ActivityTimestamps
    {
        public long Start;
        public long End;
    }

    public struct ActivityAssets
    {
        public string LargeImage;
    }

    public struct Activity
    {
        public string State;
        public string Details;
        public ActivityTimestamps Timestamps;
        public ActivityAssets Assets;
    }

    public class ActivityManager
    {
        public delegate void UpdateActivityHandler(Result result);

        internal ActivityManager()
        {
        }

        public void UpdateActivity(Activity activity, UpdateActivityHandler callback)
        {
            // The callback runs at once here; the real manager reports through a later
            // RunCallbacks.
            callback(Result.NotRunning);
        }
    }

    public class Discord
    {
        public Discord(long clientId, ulong flags)
        {
            throw new ResultException(Result.NotRunning);
        }

        public void RunCallbacks()
        {
            throw new ResultException(Result.NotRunning);
        }

        public ActivityManager GetActivityManager()
        {
            return new ActivityManager();
        }
    }
}
