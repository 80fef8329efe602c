/*
 * MessagePack payload that pairs an auth token and a user id with user stats bytes under keys 1 to
 * 3.
 */
using VALVOLIX.DVN;
using MessagePack;
namespace Torvovik.Network
{
    [MessagePackObject]
    public class ServerSaveUserStatsSessionMessage : DVNMessageBase
    {
        [Key(1)]
        public string authToken;
        [Key(2)]
        public string userId;
        [Key(3)]
        public byte[] userStatsJson;

        public override DVNMessageKind MessageId => DVNMessageKind.ServerSaveUserStatsSessionMessage;
    }
}
