/*
 * MessagePack payload of kind DBLoadWorldsMessage whose only field is a url string under key 1,
 * with no other parameters.
 */
using VALVOLIX.DVN;
using MessagePack;
using UnityEngine;
using Newtonsoft.Json;

namespace Torvovik.Network
{
    [MessagePackObject]
    public class DBLoadWorldsMessage : DVNMessageBase
    {
        [MessagePack.Key(1)] public string url;
        
        public override DVNMessageKind MessageId => DVNMessageKind.DBLoadWorldsMessage;
        public DBLoadWorldsMessage() {}
    }
}
