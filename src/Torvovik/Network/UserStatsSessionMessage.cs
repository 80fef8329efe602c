/*
 * MessagePack payload of kind UserStatsSessionMessage pairing an integer playerId with the byte
 * array userStatsSessionJson, under keys 1 and 2.
 */
using VALVOLIX.DVN;
using MessagePack;
using UnityEngine;
using Newtonsoft.Json;

namespace Torvovik.Network
{
    [MessagePackObject]
    public class UserStatsSessionMessage : DVNMessageBase
    {
        [MessagePack.Key(1)] public int playerId;
        [MessagePack.Key(2)] public byte[] userStatsSessionJson;
        
        public override DVNMessageKind MessageId => DVNMessageKind.UserStatsSessionMessage;
        public UserStatsSessionMessage() {}
    }
}
