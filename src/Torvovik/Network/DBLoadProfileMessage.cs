/*
 * MessagePack payload of kind DBLoadProfileMessage with one string field, id, under key 1, built
 * through its parameterless constructor.
 */
using VALVOLIX.DVN;
using MessagePack;
using UnityEngine;
using Newtonsoft.Json;

namespace Torvovik.Network
{
    [MessagePackObject]
    public class DBLoadProfileMessage : DVNMessageBase
    {
        [MessagePack.Key(1)] public string id;
        
        public override DVNMessageKind MessageId => DVNMessageKind.DBLoadProfileMessage;
        public DBLoadProfileMessage() {}
    }
}
