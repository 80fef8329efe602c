/*
 * MessagePack payload that carries an auth token with a console command id and its argument
 * strings, sent under its own message kind.
 */
using VALVOLIX.DVN;
using MessagePack;
namespace Torvovik.Network
{
    [MessagePackObject]
    public class DevConsoleCommandMessage : DVNMessageBase
    {
        [Key(1)]
        public string authToken;
        [Key(2)]
        public string commandId;
        [Key(3)]
        public string[] commandValues;

        public override DVNMessageKind MessageId => DVNMessageKind.DevConsoleCommandMessage;
    }
}
