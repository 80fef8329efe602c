/*
 * MessagePack payload of kind PlayerDamagedMessage carrying three integers, damagedBy,
 * currentHealth and currentShield, under keys 1 to 3 in that order.
 */
using VALVOLIX.DVN;
using MessagePack;
using UnityEngine;
using Newtonsoft.Json;

namespace Torvovik.Network
{
    [MessagePackObject]
    public class PlayerDamagedMessage : DVNMessageBase
    {
        [MessagePack.Key(1)] public int damagedBy;
        [MessagePack.Key(2)] public int currentHealth;
        [MessagePack.Key(3)] public int currentShield;

        public override DVNMessageKind MessageId => DVNMessageKind.PlayerDamagedMessage;

        public PlayerDamagedMessage() { }
    }
}
