/*
 * Enumeration with a single member, Server.
 */
namespace Matches
{
    public enum SQType
    {
        Server
    }
}
