using VALVOLIX.DVN;
using MessagePack;
using Torvovik.Models;
using UnityEngine;
using Newtonsoft.Json;
using Torvovik.DB.Models;

namespace Torvovik.Network
{
    [MessagePackObject]
    public class DBLoadWorldMessage : DVNMessageBase
    {
        [MessagePack.Key(1)] public string worldId;

        public override DVNMessageKind MessageId => DVNMessageKind.DBLoadWorldMessage;
        public DBLoadWorldMessage() {}
    }
}
