/*
 * MessagePack payload of kind ChangeApparelMessage whose only field is the byte array
 * apparelDatumJson under key 1, left undecoded by the type itself.
 */
using VALVOLIX.DVN;
using MessagePack;
using UnityEngine;
using Newtonsoft.Json;

namespace Torvovik.Network
{
    [MessagePackObject]
    public class ChangeApparelMessage : DVNMessageBase
    {
        [MessagePack.Key(1)] public byte[] apparelDatumJson;
        public override DVNMessageKind MessageId => DVNMessageKind.ChangeApparelMessage;
        public ChangeApparelMessage() {}
    }
}
