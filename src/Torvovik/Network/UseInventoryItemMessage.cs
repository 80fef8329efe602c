/*
 * MessagePack payload of kind UseInventoryItemMessage carrying three strings, authToken, id and
 * itemId, under keys 1 to 3, with no further checks in the type.
 */
using VALVOLIX.DVN;
using MessagePack;
using UnityEngine;
using Newtonsoft.Json;

namespace Torvovik.Network
{
    [MessagePackObject]
    public class UseInventoryItemMessage : DVNMessageBase
    {
        [MessagePack.Key(1)] public string authToken;
        [MessagePack.Key(2)] public string id;
        [MessagePack.Key(3)] public string itemId;
        public override DVNMessageKind MessageId => DVNMessageKind.UseInventoryItemMessage;
        public UseInventoryItemMessage() {}
    }
}
