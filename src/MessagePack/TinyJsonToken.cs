/*
 * Lists JSON token kinds, with None as the zero default value.
 */
namespace MessagePack
{
    internal enum TinyJsonToken
    {
        None,

        StartObject,
        EndObject,

        StartArray,
        EndArray,

        Number,
        String,
        True,
        False,
        Null
    }
}
