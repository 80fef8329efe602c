/*
 * MessagePack payload of kind DBLoadedLeaderboardsMessage carrying an integer id and leaderboard
 * data held as a byte array, under keys 1 and 2.
 */
using VALVOLIX.DVN;
using MessagePack;
using UnityEngine;
using Newtonsoft.Json;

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
