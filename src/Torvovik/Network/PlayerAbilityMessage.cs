/*
 * MessagePack payload of kind PlayerAbilityMessage pairing an integer id with an integer
 * abilityId, serialized under keys 1 and 2.
 */
using VALVOLIX.DVN;
using MessagePack;
using UnityEngine;
using Newtonsoft.Json;

namespace Torvovik.Network
{
    [MessagePackObject]
    public class PlayerAbilityMessage : DVNMessageBase
    {
        [MessagePack.Key(1)] public int id;
        [MessagePack.Key(2)] public int abilityId;

        public override DVNMessageKind MessageId => DVNMessageKind.PlayerAbilityMessage;

        public PlayerAbilityMessage() { }
    }
}
