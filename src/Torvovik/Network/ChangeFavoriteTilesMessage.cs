/*
 * MessagePack payload of kind ChangeFavoriteTilesMessage carrying a single byte array,
 * favoriteTiles, under key 1, with no length or content check here.
 */
using VALVOLIX.DVN;
using MessagePack;
using UnityEngine;
using Newtonsoft.Json;

namespace Torvovik.Network
{
    [MessagePackObject]
    public class ChangeFavoriteTilesMessage : DVNMessageBase
    {
        [MessagePack.Key(1)] public byte[] favoriteTiles;
        public override DVNMessageKind MessageId => DVNMessageKind.ChangeFavoriteTilesMessage;
        public ChangeFavoriteTilesMessage() {}
    }
}
