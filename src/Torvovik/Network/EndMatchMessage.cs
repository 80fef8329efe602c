/*
 * MessagePack payload of kind EndMatchMessage with no fields, so its kind alone is the signal.
 */
using VALVOLIX.DVN;
using UnityEngine;
using MessagePack;

namespace Torvovik.Network
{
    [MessagePackObject]
    public class EndMatchMessage : DVNMessageBase
    {
        public override DVNMessageKind MessageId => DVNMessageKind.EndMatchMessage;
        public EndMatchMessage() {}
    }
}
