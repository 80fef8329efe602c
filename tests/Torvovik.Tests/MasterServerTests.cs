using System.Collections.Generic;
using Torvovik.Network;
using UnityEngine;
using VALVOLIX.DVN;
using VALVOLIX.IO;
using Xunit;

namespace Torvovik.Tests
{
    // The master server as Main starts it, against the DVDB stand-in, with DVNClients as its peers.
    public class MasterServerTests : EngineTest
    {
        private readonly int port = FreePort.Get();
        private readonly List<DVNMessage> received = new List<DVNMessage>();

        public MasterServerTests()
        {
            Modes.Boot("-sqlx-master-server", "--master-server-port=" + port, "--dvdb-address=" + Dvdb.Address);
        }

        private DVNClient Peer()
        {
            Pump(() => Object.FindObjectOfType<DVNServer>() != null);
            var peer = DVNManager.AddClient();
            peer.Message += (connection, message) => received.Add(message);
            peer.Connect(port, "127.0.0.1");
            Pump(() => peer.IsConnected);
            return peer;
        }

        private T Receive<T>(DVNMessageKind kind) where T : DVNMessageBase
        {
            Pump(() => received.Exists(m => m.Id == kind));
            return received.Find(m => m.Id == kind).ReadMessage<T>();
        }

        [Fact]
        public void BootsFromTheDatabaseAndAnswersTheVersionCheck()
        {
            var peer = Peer();
            Assert.True(DVData.Exists("game"));

            peer.Send(new VersionMessage { version = Application.version, playerVersion = -1 });
            var response = Receive<VersionResponseMessage>(DVNMessageKind.VersionResponseMessage);

            Assert.False(response.isOutOfDate);
            Assert.True(response.isOutOfDateGameData);
            Assert.NotEmpty(response.gameDataJson);
        }
    }
}
