/*
 * Framed message link over one TCP socket. Each frame is an 8-byte little-endian header, payload
 * length then kind, followed by the payload. Kinds -1 and -2 are ping and pong; any other kind is
 * read as a DVNMessageKind, and outgoing messages are MessagePack-serialized. Writes are chained
 * onto one task under sendLock, so frames go out whole and in order. A dedicated background thread
 * reads frames, answers pings, times pongs and posts messages to the node. Close is guarded by the
 * same lock, takes effect once, and disposes the socket either at once or after the queued writes.
 */
using System;
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using BeardedManStudios.Forge.Networking;
using MessagePack;

namespace VALVOLIX.DVN
{
    public class DVNConnection
    {
        private const int PingKind = -1;
        private const int PongKind = -2;
        /// <summary>
        /// A header announcing more than 16 MiB ends the read loop, which then closes the
        /// connection.
        /// </summary>
        private const int MaxFrameLength = 16 * 1024 * 1024;

        /// <summary>
        /// Shared by all connections; Interlocked.Increment gives each one a distinct Id starting
        /// at 1.
        /// </summary>
        private static int lastId;

        private readonly TcpClient tcp;
        private readonly NetworkStream stream;
        private readonly DVNNode node;
        private readonly string endPoint;
        private readonly object sendLock = new object();
        private Task sending = Task.CompletedTask;

        public int Id { get; }
        public int IdOnServer { get; set; }
        public NetworkingPlayer NetworkingPlayer { get; }

        internal bool Closed { get; private set; }
        internal double Ping { get; private set; }

        internal DVNConnection(TcpClient tcp, DVNNode node, NetWorker networker)
        {
            Id = Interlocked.Increment(ref lastId);
            this.tcp = tcp;
            this.node = node;
            tcp.NoDelay = true;
            stream = tcp.GetStream();
            IPEndPoint remote = (IPEndPoint)tcp.Client.RemoteEndPoint;
            endPoint = remote.ToString();
            NetworkingPlayer = new NetworkingPlayer(remote.Address.ToString(), networker);

            node.Post(() => node.OnConnected(this));
            new Thread(Read) { IsBackground = true, Name = $"DVN {this}" }.Start();
        }

        public void Send<T>(T message, bool reliable = true) where T : DVNMessageBase
        {
            Write((int)message.MessageId, Serialize(message));
        }

        internal static byte[] Serialize(DVNMessageBase message)
        {
            return MessagePackSerializer.NonGeneric.Serialize(message.GetType(), message);
        }

        internal void Write(int kind, byte[] payload)
        {
            // Example: a 5-byte payload gives a 13-byte frame. Bytes 0 to 3 hold 5, bytes 4 to 7
            // hold the kind, and bytes 8 to 12 hold the payload.
            byte[] frame = new byte[8 + payload.Length];
            BinaryPrimitives.WriteInt32LittleEndian(frame, payload.Length);
            BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(4), kind);
            payload.CopyTo(frame, 8);

            lock (sendLock)
            {
                if (Closed)
                {
                    return;
                }

                sending = sending.ContinueWith(_ =>
                {
                    try
                    {
                        stream.Write(frame, 0, frame.Length);
                    }
                    catch (Exception)
                    {
                        // Any write failure force-closes the connection with events. Because Close
                        // returns early once Closed is set, later failing writes in the chain add
                        // nothing.
                        Close(true, true);
                    }
                }, TaskScheduler.Default);
            }
        }

        internal void SendPing()
        {
            byte[] payload = new byte[8];
            // The payload is this side's Stopwatch timestamp. The peer echoes it unchanged as a
            // pong, so the round trip is measured on this side's clock alone.
            BinaryPrimitives.WriteInt64LittleEndian(payload, Stopwatch.GetTimestamp());
            Write(PingKind, payload);
        }

        internal void Close(bool raiseEvents, bool forced)
        {
            lock (sendLock)
            {
                if (Closed)
                {
                    return;
                }

                Closed = true;
                if (forced)
                {
                    tcp.Dispose();
                }
                else
                {
                    sending.ContinueWith(_ => tcp.Dispose(), TaskScheduler.Default);
                }

                if (raiseEvents)
                {
                    // This is posted inside the lock after Closed is set, so OnDisconnected is
                    // raised at most once per connection.
                    node.Post(() => node.OnDisconnected(this));
                }
            }
        }

        private void Read()
        {
            byte[] header = new byte[8];
            try
            {
                while (true)
                {
                    // ReadExactly throws at end of stream, so a peer closing the socket leaves the
                    // loop through the catch.
                    stream.ReadExactly(header, 0, 8);
                    int length = BinaryPrimitives.ReadInt32LittleEndian(header);
                    int kind = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4));
                    if (length > MaxFrameLength)
                    {
                        break;
                    }
                    byte[] payload = new byte[length];
                    stream.ReadExactly(payload, 0, length);
                    if (kind == PingKind)
                    {
                        Write(PongKind, payload);
                    }
                    else if (kind == PongKind)
                    {
                        Ping = Stopwatch.GetElapsedTime(BinaryPrimitives.ReadInt64LittleEndian(payload)).TotalMilliseconds;
                    }
                    else
                    {
                        DVNMessage message = new DVNMessage((DVNMessageKind)kind, payload);
                        // Checked under sendLock, so no message is posted after Close has set
                        // Closed and posted OnDisconnected.
                        lock (sendLock)
                        {
                            if (Closed)
                            {
                                return;
                            }

                            node.Post(() => node.OnMessage(this, message));
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            // Reached after a read error, end of stream or an oversize frame. This is a graceful
            // close with events, and it does nothing if the connection is already closed.
            Close(true, false);
        }

        public override string ToString()
        {
            return $"DVNConnection-{Id} ({endPoint})";
        }
    }
}
