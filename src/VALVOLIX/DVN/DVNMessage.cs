/*
 * A received message: its kind plus raw MessagePack bytes, which ReadMessage decodes into the
 * requested DVNMessageBase subtype; each call decodes again.
 */
using MessagePack;

namespace VALVOLIX.DVN
{
    public class DVNMessage
    {
        private readonly byte[] data;

        public DVNMessageKind Id { get; }

        internal DVNMessage(DVNMessageKind id, byte[] data)
        {
            Id = id;
            this.data = data;
        }

        public T ReadMessage<T>() where T : DVNMessageBase
        {
            return MessagePackSerializer.Deserialize<T>(data);
        }
    }
}
