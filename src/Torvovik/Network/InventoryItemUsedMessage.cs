/*
 * MessagePack payload of kind InventoryItemUsedMessage carrying one string, id, under key 1, with
 * nothing else to identify the item.
 */
using VALVOLIX.DVN;
using MessagePack;
using UnityEngine;
using Newtonsoft.Json;

namespace Torvovik.Network
{
    [MessagePackObject]
    public class InventoryItemUsedMessage : DVNMessageBase
    {
        [MessagePack.Key(1)] public string id;
        public override DVNMessageKind MessageId => DVNMessageKind.InventoryItemUsedMessage;
        public InventoryItemUsedMessage() {}
    }
}
