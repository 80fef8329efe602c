/*
 * MessagePack payload of kind DBLoadLeaderboardsMessage holding an integer id and two strings,
 * worldId and userId, under keys 1 to 3; wire order follows those keys.
 */
using VALVOLIX.DVN;
using MessagePack;
using UnityEngine;
using Newtonsoft.Json;

namespace Torvovik.Network
{
    [MessagePackObject]
    public class DBLoadLeaderboardsMessage : DVNMessageBase
    {
        [MessagePack.Key(1)] public int id;
        [MessagePack.Key(2)] public string worldId;
        [MessagePack.Key(3)] public string userId;
        
        public override DVNMessageKind MessageId => DVNMessageKind.DBLoadLeaderboardsMessage;
        public DBLoadLeaderboardsMessage() {}
    }
}
