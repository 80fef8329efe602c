/*
 * MessagePack payload of kind DBLoadInventoryMessage carrying a url, a userId and an integer
 * inventoryKind; keys 1 to 3 fix each field's position in the serialized array.
 */
using VALVOLIX.DVN;
using MessagePack;
using UnityEngine;
using Newtonsoft.Json;

namespace Torvovik.Network
{
    [MessagePackObject]
    public class DBLoadInventoryMessage : DVNMessageBase
    {
        [MessagePack.Key(1)] public string url;
        [MessagePack.Key(2)] public string userId;
        [MessagePack.Key(3)] public int inventoryKind;
        
        public override DVNMessageKind MessageId => DVNMessageKind.DBLoadInventoryMessage;
        public DBLoadInventoryMessage() {}
    }
}
