/*
 * MessagePack payload of kind ItemDropMessage pairing an itemId string with an integer playerId,
 * serialized under keys 1 and 2.
 */
using VALVOLIX.DVN;
using MessagePack;
using UnityEngine;
using Newtonsoft.Json;

namespace Torvovik.Network
{
    [MessagePackObject]
    public class ItemDropMessage : DVNMessageBase
    {
        [MessagePack.Key(1)] public string itemId;
        [MessagePack.Key(2)] public int playerId;
        public override DVNMessageKind MessageId => DVNMessageKind.ItemDropMessage;
        public ItemDropMessage() {}
    }
}
