using System.IO;
using Data;
using Data.Stats;
using Torvovik.Network;
using VALVOLIX;
using VALVOLIX.IO;
using Xunit;

namespace Torvovik.Tests
{
    public class DataTests : EngineTest
    {
        [Fact]
        public void RememberedTokenIsSavedCompressedAndLoadedBack()
        {
            Assert.True(DVData.Save("auth", new AuthTokenDatum { AuthToken = "abc" }));

            var bytes = File.ReadAllBytes(DVData.GetFullFilePath("auth"));
            Assert.Equal(new byte[] { 0x1f, 0x8b }, new[] { bytes[0], bytes[1] });
            Assert.Equal("abc", DVData.Load<AuthTokenDatum>("auth").AuthToken);
            Assert.Null(DVData.Load<AuthTokenDatum>("missing"));
        }

        [Fact]
        public void UserAuthDatumTravelsInAuthenticatedMessage()
        {
            // The master parses the database's answers, then sends the datum compressed (AuthManager.OnSignInResponse).
            var auth = "{\"auth_token\":\"t1\",\"user\":{\"id\":\"5\"}}".FromJson<UserAuthDatum>();
            auth.UserDatum = ("{\"id\":\"5\",\"username\":\"ana\",\"role\":10,\"class_id\":2," +
                "\"apparel\":{\"skin\":\"1\",\"head\":\"4\",\"feet\":\"9\"}," +
                "\"stats\":{\"experience\":300,\"coins\":12,\"lobby\":{\"kills\":3}}}").FromJson<UserDatum>();
            var sent = MessagePack.MessagePackSerializer.Serialize(new AuthenticatedMessage { userAuthDatumJson = DVJson.ToJson(auth).Compress() });

            // The client reads it back (MainClientToMasterServer.OnAuthenticatedMessage).
            var message = MessagePack.MessagePackSerializer.Deserialize<AuthenticatedMessage>(sent);
            var received = DVJson.FromJson<UserAuthDatum>(DVDataCompressor.Decompress(message.userAuthDatumJson));

            Assert.Equal(("t1", "5", "ana", UserRole.Basic, 2), (received.AuthToken, received.UserDatum.Id, received.UserDatum.Username, received.UserDatum.Role, received.UserDatum.ClassId));
            Assert.Equal(("1", "4", "9"), (received.UserDatum.Apparel.Skin, received.UserDatum.Apparel.Head, received.UserDatum.Apparel.Feet));
            Assert.Equal((300, 12, 3), (received.UserDatum.Stats.Experience, received.UserDatum.Stats.Coins, received.UserDatum.Stats.Lobby.Kills));
            Assert.Equal(DVJson.ToJson(auth), DVJson.ToJson(received));
        }

        [Fact]
        public void EmptySessionStatsSerialiseAsEmpty()
        {
            // The game server only sends session stats that are not "{}" (deltas: zero counters are absent).
            Assert.Equal("{}", DVJson.ToJson(new UserStatsGameMode()));
            Assert.Equal("{}", DVJson.ToJson(new UserStats()));
        }
    }
}
