/*
 * Declares a callback receiving the ChatChannelDatum of a channel that was left.
 */
using Data;

namespace Torvovik.Client
{
    public delegate void LeftChatChannelHandler(ChatChannelDatum chatChannel);
}
