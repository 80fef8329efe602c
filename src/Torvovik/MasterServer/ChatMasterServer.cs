/*
 * Routes chat between connections grouped into channels, which are kept in a dictionary keyed by
 * channel id. Construction subscribes to chat messages, creates a "global" channel that can be
 * reached by the names "global" and "g", and registers a dev console command that broadcasts to
 * the global channel's members. Incoming text that starts with "/" is parsed as a join or leave
 * command. Other text is relayed to a channel's members only if the sender is a member, and it is
 * tagged with the sender's username, found by scanning AuthManager's token table, or with
 * "Player-" plus the connection id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VALVOLIX;
using VALVOLIX.DVN;
using Data;
using Torvovik.Network;

namespace Torvovik.MasterServer 
{
    public class ChatMasterServer 
    {
        MainMasterServer MainMasterServer { get; }

        /// <summary>
        /// This counter is static, so channel ids stay unique across every instance in the process,
        /// and the first id handed out is 1.
        /// </summary>
        private static int lastId;
        private static int GetId 
        { 
            get 
            { 
                lastId++; 
                return lastId; 
            } 
        }

        readonly Dictionary<int, ChatChannelDatum> chatChannels = new Dictionary<int, ChatChannelDatum>();

        public ChatMasterServer(MainMasterServer masterServer)
        {
            MainMasterServer = masterServer;
            MainMasterServer.ChatMessage += OnChatMessage;

            // When the counter is fresh, the global channel is the first one created and gets id
            // 1.
            ChatChannelDatum globalChatChannel = AddChannel((ChatChannelDatum chatChannel) =>
            {
                chatChannel.Name = "global";
                chatChannel.CommandNames = new string[] { "global", "g" };
            });

            DVConsole.AddCommand((string id, string[] values) =>
            {
                // Console broadcasts carry no messageBy value and go only to current members of
                // the global channel.
                if (chatChannels.TryGetValue(globalChatChannel.Id, out ChatChannelDatum chatChannel))
                {
                    MainMasterServer.Network.SendToAll(new ChatMessage
                    {
                        channel = globalChatChannel.Id,
                        message = string.Join(" ", values)
                    }, true, (DVNConnection c) => { return chatChannel.Connections.Contains(c); });
                }
            }, DVConsoleCommand.dev_chat);
        }

        void OnChatMessage(DVNConnection connection, DVNMessage message)
        {
            ChatMessage chatMessage = message.ReadMessage<ChatMessage>();
            string messageBy = $"Player-{connection.Id}";

            // This is a linear scan, and the first datum bound to this connection wins. An
            // AuthManager must already be constructed, because Instance is dereferenced here.
            foreach (UserAuthDatum userAuthDatum in AuthManager.Instance.UserAuthDatumHolder.Auths.Values)
            {
                if (userAuthDatum.Connection == connection)
                {
                    messageBy = userAuthDatum.UserDatum.Username;
                    break;
                }
            }

            // The name lookup runs first, but command text is never relayed to the channel.
            if (chatMessage.message.StartsWith("/"))
            {
                CommandRaw(connection, chatMessage.message);
                return;
            }

            // Messages for an unknown channel id, or for a channel the sender has not joined, are
            // dropped without any reply.
            if (chatChannels.TryGetValue(chatMessage.channel, out ChatChannelDatum channelDatum) && channelDatum.Connections.Contains(connection))
            {
                MainMasterServer.Network.SendToAll(new ChatMessage
                {
                    channel = chatMessage.channel,
                    message = chatMessage.message,
                    messageBy = messageBy
                }, true, (DVNConnection c) => { return channelDatum.Connections.Contains(c); });
            }
        }

        public ChatChannelDatum AddChannel(Action<ChatChannelDatum> onNew)
        {
            // The id is assigned before onNew runs, so the callback sees the final Id while it
            // sets the name, command names or matchmaker.
            int newId = GetId;
            ChatChannelDatum result = new ChatChannelDatum
            {
                Id = newId,
                Connections = new List<DVNConnection>()
            };
            onNew.Invoke(result);
            chatChannels.Add(newId, result);

            return result;
        }

        public void CommandRaw(DVNConnection connection, string input)
        {
            // Splits at the first space. For example, "/join global" gives commandId "/join" and
            // values ["global"]. A double space, as in "/join  g", gives ["", "g"], which rejoins
            // as " g" and matches no name.
            if (input.Contains(" "))
            {
                int spaceIndex = input.IndexOf(" ", StringComparison.Ordinal);
                string[] values = input.Substring(spaceIndex + 1).Split(' ');
                Command(connection, input.Substring(0, spaceIndex), values);
            }
            else
            {
                Command(connection, input);
            }
        }

        public void Command(DVNConnection connection, string commandId, params string[] values)
        {
            if (commandId.StartsWith("/"))
                commandId = commandId.Substring(1);

            // Lower-casing plus the ignoreCase parse let "/JOIN" resolve to Join. Unknown words
            // are ignored silently.
            commandId = commandId.ToLower();

            if (!Enum.TryParse(commandId, true, out ChatCommandKind chatCommandKind))
            {
                return;
            }

            switch (chatCommandKind)
            {
                case ChatCommandKind.Join:
                    // A bare "/join" gets an empty params array, fails this check and does
                    // nothing.
                    if (values?.Length >= 1)
                    {
                        // Leaving first means that repeating "/join global" sends a leave notice
                        // and then a join notice for the same channel.
                        LeaveChannel(connection, values);

                        // Scans from the end of the dictionary's enumeration, so if several
                        // channels share a name, the last qualifying one is joined.
                        for (int i = chatChannels.Values.Count - 1; i >= 0; i--)
                        {
                            ChatChannelDatum chatChannel = chatChannels.ElementAt(i).Value;
                            // A channel bound to a matchmaker can be joined only by connections in
                            // that matchmaker's last connection list.
                            if (chatChannel.Matchmaker != null && !chatChannel.Matchmaker.LastMatchmakerOfConnections.Contains(connection))
                            {
                                continue;
                            }
                            // The values are rejoined with single spaces and compared exactly,
                            // case-sensitively, with each command name. For example, ["g"] gives
                            // "g", which matches the global channel.
                            if (chatChannel.CommandNames.All((string s) => { return s != string.Join(" ", values); }))
                            {
                                continue;
                            }
                            // If the connection is already a member, the loop stops without
                            // sending a notice.
                            if (chatChannel.Connections.Contains(connection))
                            {
                                break;
                            }
                            chatChannel.Connections.Add(connection);
                            connection.Send(new ChatChannelMessage()
                            {
                                id = chatChannel.Id,
                                name = chatChannel.Name,
                                commandNames = chatChannel.CommandNames,
                                joined = true
                            });
                            break;
                        }
                    }
                    break;
                case ChatCommandKind.Leave:
                    if (values?.Length >= 1)
                    {
                        LeaveChannel(connection, values);
                    }
                    break;
                // Reached by command kinds that parse but are neither Join nor Leave.
                default:
                    DVConsole.LogWarning($"[ChatMasterServer] Chat command: {chatCommandKind} is not implemented!");
                    break;
            }
        }

        /// <summary>
        /// Leaves every channel whose command names match, not just the first one, and ignores
        /// matchmaker binding. A leave notice is sent only where the connection was actually
        /// removed.
        /// </summary>
        void LeaveChannel(DVNConnection connection, string[] values)
        {
            for (int i = chatChannels.Values.Count - 1; i >= 0; i--)
            {
                ChatChannelDatum chatChannel = chatChannels.ElementAt(i).Value;
                if (chatChannel.CommandNames.All((string s) => { return s != string.Join(" ", values); }))
                {
                    continue;
                }
                if (chatChannel.Connections.Remove(connection))
                {
                    connection.Send(new ChatChannelMessage()
                    {
                        id = chatChannel.Id,
                        joined = false
                    });
                }
            }
        }
    }
}
