/*
 * Holds the client's chat state and relays chat traffic to and from the master server. The
 * constructor subscribes to the client's incoming chat messages and channel messages. Channel
 * messages add entries to or remove entries from ChatChannels and raise the join or leave events.
 * Outgoing text goes through SendRaw, where text starting with a slash is first parsed by
 * CommandRaw and Command, which may raise ChatCommand. Command returns false in every path, so
 * SendRaw then sends the text to the server in all cases. Authenticated resets the channel list
 * and asks to join the global channel.
 */
using System;
using System.Collections.Generic;
using VALVOLIX;
using VALVOLIX.DVN;
using Data;
using Torvovik.Network;

namespace Torvovik.Client
{
	public class Chat
	{
		public event ChatMessageHandler ChatMessage;
		public event ChatCommandHandler ChatCommand;
		public event JoinedChatChannelHandler JoinedChatChannel;
		public event LeftChatChannelHandler LeftChatChannel;

		public int SelectedChannel { get; set; }
		public int GlobalChatId { get; set; }
		public int MatchChatId { get; set; }

		/// <summary>
		/// Keyed by the channel id from the server; joining the same id again replaces its entry.
		/// </summary>
		public readonly Dictionary<int, ChatChannelDatum> ChatChannels = new Dictionary<int, ChatChannelDatum>();

		private MainClientToMasterServer MainClientToMasterServer { get; }

		public Chat(MainClientToMasterServer mainClientToMaster)
		{
			MainClientToMasterServer = mainClientToMaster;
			MainClientToMasterServer.MainClient.ChatMessage += OnChatMessage;
			MainClientToMasterServer.MainClient.ChatChannelMessage += OnChatChannelMessage;
		}

		public void Authenticated()
		{
			ChatChannels.Clear();
			// Sends "/Join g" on channel 0 through SendCommand; the server answers with channel
			// messages that refill ChatChannels.
			SendCommand(ChatCommandKind.Join, "g");
		}

		private void OnChatMessage(DVNConnection connection, DVNMessage message)
		{
			ChatMessage chatMessage = message.ReadMessage<ChatMessage>();
			ChatMessage?.Invoke(chatMessage.channel, chatMessage.message, chatMessage.messageBy);
			DVConsole.Log($"[Chat] ({chatMessage.channel}){chatMessage.messageBy}: {chatMessage.message}");
		}

		private void OnChatChannelMessage(DVNConnection connection, DVNMessage message)
		{
			ChatChannelMessage chatChannelMessage = message.ReadMessage<ChatChannelMessage>();

			DVConsole.Log($"[Chat] {nameof(ChatChannelMessage)}: ({chatChannelMessage.id}) {chatChannelMessage.name} " +
				$"(Joined:{chatChannelMessage.joined})");

			if (chatChannelMessage.joined)
			{
				JoinChatChannel(chatChannelMessage.id, chatChannelMessage.name, chatChannelMessage.commandNames);
			}
			else
			{
				LeaveChatChannel(chatChannelMessage.id);
			}
		}

		private void JoinChatChannel(int id, string name, string[] commandNames)
		{
			// The first command name marks the special channels; any other name leaves
			// GlobalChatId and MatchChatId as they were.
			ChatChannelDatum datum = ChatChannels[id] = new ChatChannelDatum
			{
				Id = id,
				Name = name,
				CommandNames = commandNames
			};

			if (commandNames.Length != 0)
			{
				switch (commandNames[0])
				{
					case "global":
						GlobalChatId = id;
						break;
					case "match":
						MatchChatId = id;
						break;
				}
			}

			JoinedChatChannel?.Invoke(datum);
		}

		private void LeaveChatChannel(int id)
		{
			// Leaving a channel that is not in ChatChannels does nothing and raises no event.
			if (!ChatChannels.TryGetValue(id, out ChatChannelDatum datum))
			{
				return;
			}

			ChatChannels.Remove(id);
			LeftChatChannel?.Invoke(datum);
		}

		public bool CommandRaw(string input)
		{
			// Splits at the first space: "/join g" gives the id "/join" and the values ["g"].
			// Consecutive spaces produce empty values, so "/a  b" gives ["", "b"].
			if (input.Contains(" "))
			{
				int index = input.IndexOf(" ", StringComparison.Ordinal);
				string[] values = input.Substring(index + 1).Split(' ');
				return Command(input.Substring(0, index), values);
			}

			return Command(input);
		}

		public bool Command(string commandId, params string[] values)
		{
			if (commandId.StartsWith("/"))
			{
				commandId = commandId.Substring(1);
			}

			// After the slash is removed and the text is lowercased, the id is accepted if it
			// parses as an integer or matches a ChatCommandKind name, ignoring case; otherwise no
			// event is raised.
			commandId = commandId.ToLower();
			bool isNumberAsCommand = int.TryParse(commandId, out int _);
			ChatCommandKind chatCommandKind = ChatCommandKind.Number;

			if (!(isNumberAsCommand || Enum.TryParse(commandId, true, out chatCommandKind)))
			{
				return false;
			}

			ChatCommand?.Invoke(commandId, values);

			return false;
		}

		public void SendRaw(int channel, string message)
		{
			if (message.StartsWith("/"))
			{
				if (CommandRaw(message))
				{
					return;
				}
			}

			Send(channel, message);
		}

		private void Send(int channel, string message)
		{
			ChatMessage chatMessage = new ChatMessage
			{
				channel = channel,
				message = message
			};
			MainClientToMasterServer.MainClient.Network.Send(chatMessage);
		}

		public void SendCommand(ChatCommandKind chatCommandKind, string message)
		{
			// The enum name gives the command text, so ChatCommandKind.Join with "g" becomes
			// "/Join g".
			SendRaw(0, $"/{chatCommandKind} {message}");
		}
	}
}
