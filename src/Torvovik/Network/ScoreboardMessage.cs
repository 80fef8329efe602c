/*
 * MessagePack payload of kind ScoreboardMessage holding four arrays: playerIds, kills, deaths and
 * float scores. No length check ties them together, so a reader pairing entries by index must
 * check the lengths itself.
 */
using VALVOLIX.DVN;
using MessagePack;
using UnityEngine;
using Newtonsoft.Json;

namespace Torvovik.Network
{
    [MessagePackObject]
    public class ScoreboardMessage : DVNMessageBase
    {
        [MessagePack.Key(1)] public int[] playerIds;
        [MessagePack.Key(2)] public int[] kills;
        [MessagePack.Key(3)] public int[] deaths;
        [MessagePack.Key(4)] public float[] scores;

        public override DVNMessageKind MessageId => DVNMessageKind.ScoreboardMessage;

        public ScoreboardMessage() { }
    }
}
