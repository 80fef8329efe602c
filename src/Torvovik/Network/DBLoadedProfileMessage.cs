/*
 * MessagePack payload of kind DBLoadedProfileMessage pairing a userId string with profile data
 * held as a byte array, under keys 1 and 2.
 */
using VALVOLIX.DVN;
using MessagePack;
using UnityEngine;
using Newtonsoft.Json;

namespace Torvovik.Network
{
    [MessagePackObject]
    public class DBLoadedProfileMessage : DVNMessageBase
    {
        [MessagePack.Key(1)] public string userId;
        [MessagePack.Key(2)] public byte[] profileDataJson;
        
        public override DVNMessageKind MessageId => DVNMessageKind.DBLoadedProfileMessage;
        public DBLoadedProfileMessage(){}
    }
}
