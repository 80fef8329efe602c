using VALVOLIX.DVN;
using MessagePack;
using Torvovik.Models;
using UnityEngine;
using Newtonsoft.Json;
using Torvovik.DB.Models;

namespace Torvovik.Network
{
    [MessagePackObject]
    public class RateWorldMessage : DVNMessageBase
    {
        [MessagePack.Key(1)] public string worldId;
        [MessagePack.Key(2)] public int value;
        public override DVNMessageKind MessageId => DVNMessageKind.RateWorldMessage;
        public RateWorldMessage() {}
    }
}
