/*
 * MessagePack payload that carries match data as a raw byte array under key 1, with its own
 * message kind.
 */
using VALVOLIX.DVN;
using MessagePack;
namespace Torvovik.Network
{
    [MessagePackObject]
    public class ServerMatchMessage : DVNMessageBase
    {
        [Key(1)]
        public byte[] matchDatumJson;

        public override DVNMessageKind MessageId => DVNMessageKind.ServerMatchMessage;
    }
}
