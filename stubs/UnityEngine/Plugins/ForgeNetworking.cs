// Stand-in for Forge Networking Remastered's NetworkingPlayer, NetWorker, UDPClient and TimeManager, as plain holders that VALVOLIX.DVN fills (peer address; milliseconds since the connection began).
using System.Diagnostics;

namespace BeardedManStudios.Forge.Networking
{
    public class TimeManager
    {
        private readonly Stopwatch stopwatch = Stopwatch.StartNew();

        public ulong Timestep => (ulong)stopwatch.ElapsedMilliseconds;
    }

    public class NetWorker
    {
        public TimeManager Time { get; } = new TimeManager();
    }

    public class UDPClient : NetWorker
    {
    }

    public class NetworkingPlayer
    {
        public NetworkingPlayer(string ip, NetWorker networker)
        {
            Ip = ip;
            Networker = networker;
        }

        public string Ip { get; }
        public NetWorker Networker { get; }
    }
}
