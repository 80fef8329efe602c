/*
 * MessagePack payload of kind WorldSavedMessage pairing a saved flag with a worldId string,
 * serialized under keys 1 and 2.
 */
using VALVOLIX.DVN;
using MessagePack;
using UnityEngine;
using Newtonsoft.Json;

namespace Torvovik.Network
{
    [MessagePackObject]
    public class WorldSavedMessage : DVNMessageBase
    {
        [MessagePack.Key(1)] public bool saved;
        [MessagePack.Key(2)] public string worldId;

        public override DVNMessageKind MessageId => DVNMessageKind.WorldSavedMessage;
        public WorldSavedMessage() {}
    }
}
