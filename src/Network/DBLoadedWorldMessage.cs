using VALVOLIX.DVN;
using MessagePack;
using Torvovik.Models;
using UnityEngine;
using Newtonsoft.Json;
using Torvovik.DB.Models;

namespace Torvovik.Network
{
    [MessagePackObject]
    public class DBLoadedWorldMessage : DVNMessageBase
    {
        [MessagePack.Key(1)] public byte[] loadedWorldJson;
        
        public override DVNMessageKind MessageId => DVNMessageKind.DBLoadedWorldMessage;
        public DBLoadedWorldMessage() {}
    }
}
