/*
 * Declares a callback receiving the ChatChannelDatum of a channel that was joined.
 */
using Data;

namespace Torvovik.Client
{
    public delegate void JoinedChatChannelHandler(ChatChannelDatum chatChannel);
}
