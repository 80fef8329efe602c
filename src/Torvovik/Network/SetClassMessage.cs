/*
 * MessagePack payload of kind SetClassMessage carrying one integer classId under key 1, with no
 * range check here.
 */
using VALVOLIX.DVN;
using MessagePack;
using UnityEngine;
using Newtonsoft.Json;

namespace Torvovik.Network
{
    [MessagePackObject]
    public class SetClassMessage : DVNMessageBase
    {
        [MessagePack.Key(1)] public int classId;
        public override DVNMessageKind MessageId => DVNMessageKind.SetClassMessage;
        public SetClassMessage() {}
    }
}
