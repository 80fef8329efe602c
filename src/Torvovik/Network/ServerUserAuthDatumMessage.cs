/*
 * MessagePack payload that holds a user's auth datum as a byte array under key 1, sent under its
 * own kind.
 */
using VALVOLIX.DVN;
using MessagePack;
using Data;

namespace Torvovik.Network
{
    [MessagePackObject]
    public class ServerUserAuthDatumMessage : DVNMessageBase
    {
        [Key(1)]
        public byte[] userAuthDatumJson;

        public override DVNMessageKind MessageId => DVNMessageKind.ServerUserAuthDatumMessage;
    }
}
