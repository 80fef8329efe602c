/*
 * MessagePack payload of kind DBLoadedWorldsMessage with one byte array, loadedWorldsJson, under
 * key 1; the bytes are not parsed here.
 */
using VALVOLIX.DVN;
using MessagePack;
using UnityEngine;
using Newtonsoft.Json;

namespace Torvovik.Network
{
    [MessagePackObject]
    public class DBLoadedWorldsMessage : DVNMessageBase
    {
        [MessagePack.Key(1)] public byte[] loadedWorldsJson;
        
        public override DVNMessageKind MessageId => DVNMessageKind.DBLoadedWorldsMessage;
        public DBLoadedWorldsMessage(){}
    }
}
