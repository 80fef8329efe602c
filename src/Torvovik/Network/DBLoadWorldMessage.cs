/*
 * MessagePack payload of kind DBLoadWorldMessage that names a single world by its worldId string,
 * serialized under key 1.
 */
using VALVOLIX.DVN;
using MessagePack;
using UnityEngine;
using Newtonsoft.Json;

namespace Torvovik.Network
{
    [MessagePackObject]
    public class DBLoadWorldMessage : DVNMessageBase
    {
        [MessagePack.Key(1)] public string worldId;

        public override DVNMessageKind MessageId => DVNMessageKind.DBLoadWorldMessage;
        public DBLoadWorldMessage() {}
    }
}
