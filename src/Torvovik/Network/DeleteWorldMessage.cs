/*
 * MessagePack payload of kind DeleteWorldMessage pairing an authToken string with a worldId
 * string, serialized under keys 1 and 2.
 */
using VALVOLIX.DVN;
using MessagePack;
using UnityEngine;
using Newtonsoft.Json;

namespace Torvovik.Network
{
    [MessagePackObject]
    public class DeleteWorldMessage : DVNMessageBase
    {
        [MessagePack.Key(1)] public string authToken;
        [MessagePack.Key(2)] public string worldId;

        public override DVNMessageKind MessageId => DVNMessageKind.DeleteWorldMessage;
        public DeleteWorldMessage() {}
    }
}
