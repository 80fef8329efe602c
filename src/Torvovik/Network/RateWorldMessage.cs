/*
 * MessagePack payload of kind RateWorldMessage pairing a worldId string with an integer value;
 * this type applies no range check.
 */
using VALVOLIX.DVN;
using MessagePack;
using UnityEngine;
using Newtonsoft.Json;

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
