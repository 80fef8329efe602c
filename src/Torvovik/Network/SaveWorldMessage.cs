/*
 * MessagePack payload of kind SaveWorldMessage carrying a whole world record: authToken, id,
 * byte-sized status and mode, name, tiles as raw bytes, four integer bounds (top, right, bottom,
 * left), a backgroundId and a scoresResetAt timestamp, keyed 1 to 12. System is imported for the
 * DateTime field, and all key numbers must match between sender and receiver.
 */
using System;
using VALVOLIX.DVN;
using MessagePack;
using UnityEngine;
using Newtonsoft.Json;

namespace Torvovik.Network
{
    [MessagePackObject]
    public class SaveWorldMessage : DVNMessageBase
    {
        [MessagePack.Key(1)] public string authToken;
        [MessagePack.Key(2)] public string id;
        [MessagePack.Key(3)] public byte status;
        [MessagePack.Key(4)] public byte mode;
        [MessagePack.Key(5)] public string name;
        [MessagePack.Key(6)] public byte[] tiles;
        [MessagePack.Key(7)] public int top;
        [MessagePack.Key(8)] public int right;
        [MessagePack.Key(9)] public int bottom;
        [MessagePack.Key(10)] public int left;
        [MessagePack.Key(11)] public int backgroundId;
        [MessagePack.Key(12)] public DateTime scoresResetAt;

        public override DVNMessageKind MessageId => DVNMessageKind.SaveWorldMessage;
        public SaveWorldMessage() {}
    }
}
