using VALVOLIX.DVN;
using MessagePack;
using Torvovik.Models;
using UnityEngine;
using Newtonsoft.Json;
using Torvovik.DB.Models;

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
