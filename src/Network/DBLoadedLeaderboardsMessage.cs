using VALVOLIX.DVN;
using MessagePack;
using Torvovik.Models;
using UnityEngine;
using Newtonsoft.Json;
using Torvovik.DB.Models;

namespace Torvovik.Network
{
    [MessagePackObject]
    public class DBLoadedLeaderboardsMessage : DVNMessageBase
    {
        [MessagePack.Key(1)] public int id;
        [MessagePack.Key(2)] public byte[] leaderboardDataJson;
        
        public override DVNMessageKind MessageId => DVNMessageKind.DBLoadedLeaderboardsMessage;
        public DBLoadedLeaderboardsMessage(){}
    }
}
