/*
 * Declares a callback receiving a chat message with its channel number and its sender.
 */
using UnityEngine;
using Data;

namespace Torvovik.Client
{
    public delegate void ChatMessageHandler(int channel, string message, string messageBy);
}
