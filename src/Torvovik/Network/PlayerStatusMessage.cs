/*
 * MessagePack payload that reports whether the entry with the given id is away from keyboard,
 * under its own kind.
 */
using VALVOLIX.DVN;
using MessagePack;
namespace Torvovik.Network
{
    [MessagePackObject]
    public class PlayerStatusMessage : DVNMessageBase
    {
        [Key(1)]
        public int id;
        [Key(2)]
        public bool isAFK;

        public override DVNMessageKind MessageId => DVNMessageKind.PlayerStatusMessage;
    }
}
