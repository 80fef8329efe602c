/*
 * Client end of a DVN link over TCP. Connect picks the address and connects asynchronously. On
 * success it builds a DVNConnection, whose constructor posts OnConnected back through the node. On
 * failure it posts a warning and OnDisconnected(null). OnConnected keeps the connection, sends a
 * first ping and starts the clock that Update uses to ping once per PingIntervalMs. The volatile
 * abandoned flag, set by DisconnectWithoutEvents and OnDestroy, lets a connect that is still in
 * flight be dropped, either when the TCP connect completes or when OnConnected runs.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Threading.Tasks;
using BeardedManStudios.Forge.Networking;

namespace VALVOLIX.DVN
{
    public class DVNClient : DVNNode
    {
        private const long PingIntervalMs = 1000;

        private readonly Stopwatch pingStopwatch = new Stopwatch();
        /// <summary>
        /// Volatile because it is written by Connect, DisconnectWithoutEvents and OnDestroy but
        /// read on the connect continuation. It is checked twice, after the socket connects and
        /// again in OnConnected, since the connection can already be under construction when the
        /// flag is set.
        /// </summary>
        private volatile bool abandoned;

        public DVNConnection connection { get; private set; }
        public int Port { get; private set; }
        public bool IsConnected => connection != null && !connection.Closed;
        public double Ping => connection?.Ping ?? 0;
        public UDPClient UDPClient => (UDPClient)connection?.NetworkingPlayer.Networker;

        public void Connect(int port, string address = null)
        {
            Port = port;
            abandoned = false;
            address = address ?? DVNManager.Instance.Address;
            TcpClient tcp = new TcpClient();
            tcp.ConnectAsync(address, port).ContinueWith(task =>
            {
                try
                {
                    task.GetAwaiter().GetResult();
                    if (abandoned)
                    {
                        tcp.Dispose();
                        return;
                    }
                    new DVNConnection(tcp, this, new UDPClient());
                }
                catch (System.Exception e)
                {
                    tcp.Dispose();
                    // This continuation runs on the default task scheduler, so reporting goes
                    // through Post. OnDisconnected receives null because no connection was ever
                    // made.
                    Post(() =>
                    {
                        DVConsole.LogWarning($"[DVNClient] Could not connect to {address}:{port}: {e.Message}");
                        OnDisconnected(null);
                    });
                }
            }, TaskScheduler.Default);
        }

        internal override void OnConnected(DVNConnection connection)
        {
            if (abandoned)
            {
                connection.Close(false, true);
                return;
            }
            this.connection = connection;
            pingStopwatch.Restart();
            connection.SendPing();
            base.OnConnected(connection);
        }

        public void Send<T>(T message, bool autoFlush = true) where T : DVNMessageBase
        {
            if (!IsConnected)
            {
                DVConsole.LogWarning($"[DVNClient] Not connected, {message.MessageId} not sent");
                return;
            }

            connection.Send(message);
        }

        public void Disconnect()
        {
            connection?.Close(true, false);
        }

        // Also abandons a connection still being made.
        public void DisconnectWithoutEvents()
        {
            abandoned = true;
            connection?.Close(false, false);
        }

        protected override void Update()
        {
            base.Update();
            if (IsConnected && pingStopwatch.ElapsedMilliseconds >= PingIntervalMs)
            {
                pingStopwatch.Restart();
                connection.SendPing();
            }
        }

        private void OnDestroy()
        {
            abandoned = true;
            connection?.Close(false, true);
        }
    }
}
