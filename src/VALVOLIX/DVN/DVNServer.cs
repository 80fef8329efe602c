/*
 * Accepts TCP connections on a background thread and keeps a list of live ones for broadcasting.
 * Each accepted socket is wrapped in a DVNConnection, and the OnConnected and OnDisconnected
 * overrides add it to and remove it from that list. SendToAll serializes once and writes the same
 * bytes to each matching connection. OnDestroy stops the listener, which ends the accept loop, and
 * closes the listed connections.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BeardedManStudios.Forge.Networking;

namespace VALVOLIX.DVN
{
    public class DVNServer : DVNNode
    {
        private readonly List<DVNConnection> connections = new List<DVNConnection>();
        private TcpListener listener;

        public void Init(int port)
        {
            // A loopback address from the manager binds only locally; any other address, or one
            // that does not parse, binds every interface.
            IPAddress address = IPAddress.TryParse(DVNManager.Instance.Address, out IPAddress ip) && IPAddress.IsLoopback(ip) ? ip : IPAddress.Any;
            listener = new TcpListener(address, port);
            listener.Start();
            // A background thread, so it does not keep the process alive.
            new Thread(Accept) { IsBackground = true, Name = $"DVNServer {port}" }.Start();
            DVConsole.Log($"[DVNServer] Listening on {address}:{port}");
        }

        private void Accept()
        {
            while (true)
            {
                TcpClient tcp;
                try
                {
                    // Blocks until a client arrives; once the listener is stopped this throws, and
                    // the loop ends.
                    tcp = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }

                try
                {
                    // If wrapping fails, the socket is disposed and the loop keeps accepting.
                    new DVNConnection(tcp, this, new NetWorker());
                }
                catch (Exception)
                {
                    tcp.Dispose();
                }
            }
        }

        internal override void OnConnected(DVNConnection connection)
        {
            connections.Add(connection);
            base.OnConnected(connection);
        }

        internal override void OnDisconnected(DVNConnection connection)
        {
            connections.Remove(connection);
            base.OnDisconnected(connection);
        }

        public void Disconnect(DVNConnection connection, bool forced = false)
        {
            connection.Close(true, forced);
        }

        public void SendToAll<T>(T message, bool reliable = true, Func<DVNConnection, bool> condition = null) where T : DVNMessageBase
        {
            byte[] payload = DVNConnection.Serialize(message);
            foreach (DVNConnection connection in connections)
            {
                // A null condition sends to every connection.
                if (condition == null || condition(connection))
                {
                    connection.Write((int)message.MessageId, payload);
                }
            }
        }

        private void OnDestroy()
        {
            listener?.Stop();
            foreach (DVNConnection connection in connections)
            {
                connection.Close(false, true);
            }
        }
    }
}
