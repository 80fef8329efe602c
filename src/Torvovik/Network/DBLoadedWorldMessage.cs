/*
 * MessagePack payload of kind DBLoadedWorldMessage with one byte array, loadedWorldJson, under key
 * 1; the bytes are not parsed here.
 */
using VALVOLIX.DVN;
using MessagePack;
using UnityEngine;
using Newtonsoft.Json;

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
