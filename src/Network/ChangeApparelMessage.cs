using VALVOLIX.DVN;
using MessagePack;
using Torvovik.Models;
using UnityEngine;
using Newtonsoft.Json;
using Torvovik.DB.Models;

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
