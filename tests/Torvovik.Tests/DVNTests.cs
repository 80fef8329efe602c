/*
 * Runs the DVN networking layer end to end on loopback: DVNManager adds a server and two clients,
 * they connect on a free port, and the test pumps frames until the lists that the event handlers
 * fill reach the expected counts. Connected handlers are checked to run on the main thread. Two
 * message kinds go to the server and are read back field by field, a broadcast is limited by a
 * predicate, and then each way a connection can end is seen on both sides: a clean disconnect, an
 * abrupt socket close, and a raw frame the server turns away.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Torvovik.Network;
using UnityEngine;
using VALVOLIX.DVN;
using Xunit;

namespace Torvovik.Tests
{
    public class DVNTests : EngineTest
    {
        [Fact]
        public void ServerAndTwoClientsExchangeMessagesAndSeeDisconnects()
        {
            // The manager needs a host GameObject and Init with the loopback address before any
            // server or client is added.
            var dvn = new GameObject("Main").AddComponent<DVNManager>();
            DVNManager.Init(dvn, "127.0.0.1");
            int mainThread = System.Threading.Thread.CurrentThread.ManagedThreadId;
            var serverConnected = new List<DVNConnection>();
            var serverDisconnected = new List<DVNConnection>();
            var serverMessages = new List<(DVNConnection, DVNMessage)>();
            var server = DVNManager.AddServer();
            server.Connected += c => { Assert.Equal(mainThread, System.Threading.Thread.CurrentThread.ManagedThreadId); serverConnected.Add(c); };
            server.Disconnected += c => serverDisconnected.Add(c);
            server.Message += (c, m) => serverMessages.Add((c, m));
            int port = FreePort.Get();
            server.Init(port);

            var clients = new[] { DVNManager.AddClient(), DVNManager.AddClient() };
            var clientMessages = new List<DVNMessage>[] { new List<DVNMessage>(), new List<DVNMessage>() };
            var clientDisconnects = new int[2];
            for (int i = 0; i < 2; i++)
            {
                // A copy of i, because the lambdas would otherwise all capture the one loop
                // variable and see 2.
                int index = i;
                clients[i].Message += (c, m) => clientMessages[index].Add(m);
                clients[i].Disconnected += c => clientDisconnects[index]++;
            }
            clients[0].Connect(port);
            // The two clients connect through both overloads, with and without an explicit host.
            clients[1].Connect(port, "127.0.0.1");
            Pump(() => serverConnected.Count == 2 && clients[0].IsConnected && clients[1].IsConnected);

            var tiles = new byte[] { 1, 2, 3, 250 };
            clients[0].Send(new SaveWorldMessage { authToken = "token", name = "World", tiles = tiles, top = 4 });
            clients[1].Send(new WorldSyncMessage { rows = new[] { 1, 2 }, columns = new[] { 3, 4 }, ids = new[] { 33, 3 } });
            Pump(() => serverMessages.Count == 2);
            // The two messages can arrive in either order, so each is found by its kind rather
            // than its position.
            var save = serverMessages.Find(m => m.Item2.Id == DVNMessageKind.SaveWorldMessage);
            var saved = save.Item2.ReadMessage<SaveWorldMessage>();
            Assert.Equal(("token", "World", 4), (saved.authToken, saved.name, saved.top));
            Assert.Equal(tiles, saved.tiles);
            var sync = serverMessages.Find(m => m.Item2.Id == DVNMessageKind.WorldSyncMessage).Item2.ReadMessage<WorldSyncMessage>();
            Assert.Equal(new[] { 33, 3 }, sync.ids);
            // A field the sender left unset arrives as null, not as an empty array.
            Assert.Null(sync.times);

            // The predicate keeps only the connection that sent SaveWorldMessage, client 0's, so
            // exactly one message arrives and it lands in client 0's list.
            server.SendToAll(new ScoreboardMessage { playerIds = new[] { 7 }, scores = new[] { 1.5f } }, true, c => c == save.Item1);
            Pump(() => clientMessages[0].Count + clientMessages[1].Count == 1);
            var scoreboard = Assert.Single(clientMessages[0]).ReadMessage<ScoreboardMessage>();
            Assert.Equal(new[] { 1.5f }, scoreboard.scores);
            Assert.NotEqual(serverConnected[0].ToString(), serverConnected[1].ToString());

            clients[0].Disconnect();
            Pump(() => serverDisconnected.Count == 1 && clientDisconnects[0] == 1);
            // The server reports the same connection object it passed to the message handler.
            Assert.Same(save.Item1, serverDisconnected[0]);

            // The second client's socket goes away without a goodbye.
            var tcp = (TcpClient)typeof(DVNConnection).GetField("tcp", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(clients[1].connection);
            // Closing with a zero timeout drops the socket at once, and both the server and client
            // 1 must still raise exactly one Disconnected.
            tcp.Client.Close(0);
            Pump(() => serverDisconnected.Count == 2 && clientDisconnects[1] == 1);

            // Leaving without events keeps clientDisconnects[0] at 1, and reconnecting shows the
            // same client can be used again.
            clients[0].DisconnectWithoutEvents();
            clients[0].Connect(port);
            Pump(() => clients[0].IsConnected && serverConnected.Count == 3);
            // A frame that declares a very large payload closes the connection.
            using var raw = new TcpClient("127.0.0.1", port);
            raw.GetStream().Write(new byte[] { 0, 0, 0, 0x10, 0, 0, 0, 0 });
            Pump(() => serverDisconnected.Count == 3);
        }
    }
}
