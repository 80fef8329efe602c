/*
 * MessagePack payload of kind DBLoadedInventoryMessage carrying a userId, inventory data as a byte
 * array and an integer inventoryKind; userId and inventoryKind match the fields of
 * DBLoadInventoryMessage.
 */
using VALVOLIX.DVN;
using MessagePack;
using UnityEngine;
using Newtonsoft.Json;

namespace Torvovik.Network
{
    [MessagePackObject]
    public class DBLoadedInventoryMessage : DVNMessageBase
    {
        [MessagePack.Key(1)] public string userId;
        [MessagePack.Key(2)] public byte[] inventoryDataJson;
        [MessagePack.Key(3)] public int inventoryKind;
        
        public override DVNMessageKind MessageId => DVNMessageKind.DBLoadedInventoryMessage;
        public DBLoadedInventoryMessage(){}
    }
}
