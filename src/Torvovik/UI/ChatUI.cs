/*
 * Shows chat from the master-server Chat service as pooled text rows and handles the input line.
 * Awake subscribes to message, command and channel join and leave events, and every visible line
 * goes through Add, which caps the list and stamps the last-activity time. Update opens and closes
 * the input on Enter, sends the typed text to the selected channel, and shows the window only
 * while input is open or for five seconds after activity. Typing a slash command followed by a
 * space switches the selected channel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VALVOLIX;
using VALVOLIX.UI;
using VALVOLIX.Utils;
using Torvovik.Audio;
using Torvovik.Client;
using Data;
using Matches;
using UnityEngine;
using UnityEngine.UI;

namespace Torvovik.UI
{
	public class ChatUI : MonoBehaviour
	{
		public static ChatUI Instance { get; private set; }

		public GameObject chatMessage;
		public Transform chatMessageHolder;
		
		public GameObject inputGroup;
		public InputField inputField;
		
		public Text selectedChannelText;

		public Image window;
		private Graphic[] windowGraphics;
		/// <summary>
		/// Pooled rows are re-parented under the holder on creation, keeping their local layout.
		/// </summary>
		private DVGameObjectPool textPool;

		private Chat chat;
		/// <summary>
		/// Time.time of the last added line or sent message; 0 hides the window at once once the
		/// game has run five seconds.
		/// </summary>
		private float lastActivity;
		private readonly List<Text> chatMessageTexts = new List<Text>();
		
		private const float ShowTimeByActivity = 5f;
		
		/// <summary>
		/// RGB hex values passed to RichTextColorWrap; the darker shades highlight the channel name
		/// inside join and leave lines.
		/// </summary>
		private const uint MatchColor = 0x799300;
		public const uint MatchColorDark = 0x3D4A00;
		private const uint GlobalColor = 0x936B00;
		private const uint GlobalColorDark = 0x543E00;
		private const uint UserColor = 0x005093;

		/// <summary>
		/// Captured in Awake so SetOffset always moves relative to the starting position instead of
		/// accumulating.
		/// </summary>
		private Vector2 defaultPosition;
		
		public void Awake()
		{
			Instance = this;
			textPool = new DVGameObjectPool(chatMessage)
			{
				InitHandler = go => go.transform.SetParent(chatMessageHolder, false)
			};

			// Awake needs the master-server client and its Chat to already exist.
			chat = Main.MainClientToMasterServer.Chat;
			chat.ChatMessage += OnChatMessage;
			chat.ChatCommand += OnChatCommand;
			chat.JoinedChatChannel += OnJoinedChatChannel;
			chat.LeftChatChannel += OnLeftChatChannel;

			inputField.onValueChanged.AddListener(OnInputChanged);
			inputField.gameObject.AddComponent<DVInputField>();
			
			defaultPosition = transform.position;
			windowGraphics = window.GetComponentsInChildren<Graphic>(true);
		}

		public void SetOffset(Vector2 vec)
		{
			transform.position = defaultPosition + vec;
		}

		private void OnChatMessage(int channel, string message, string messageBy)
		{
			// A message with no sender is a system line in the global colour with no channel
			// prefix.
			if (messageBy == null)
			{
				AddGlobalSystemMessage(message);
			}
			else
			{
				// Produces lines such as "[G] name: text", with the tag from the channel's first
				// command name and the sender in the user colour.
				Add(GetFirstUpperChannelCommandName(channel) + " " + VALVOLIX.Utils.ColorUtils.RichTextColorWrap(messageBy, UserColor) + ": " + message);
			}

			// The sound plays only while the game window is not focused.
			if (!MainUI.GameFocused)
			{
				AudioManager.AddUI("chat_message");
			}
		}

		private void OnChatCommand(string commandId, string[] values)
		{
			// Command ids are matched case-insensitively; unknown ids are ignored and only Clear
			// has an effect.
			if (!Enum.TryParse(commandId, true, out ChatCommandKind chatCommandKind))
			{
				return;
			}

			switch (chatCommandKind)
			{
				case ChatCommandKind.Clear:
					Clear();
					break;
			}
		}

		private void OnJoinedChatChannel(ChatChannelDatum chatChannel)
		{
			var isMatchChannel = IsMatchChannel(chatChannel);
			Add(GetFirstUpperChannelCommandName(chatChannel) + " " + VALVOLIX.Utils.ColorUtils.RichTextColorWrap("Joined " + VALVOLIX.Utils.ColorUtils.RichTextColorWrap(chatChannel.Name, isMatchChannel ? MatchColorDark : GlobalColorDark) + " (/" + GetShortChannelCommandName(chatChannel) + ")", isMatchChannel ? MatchColor : GlobalColor));
			// Joining a match channel selects it straight away so typed text goes to the match.
			if (isMatchChannel)
			{
				chat.SelectedChannel = chatChannel.Id;
			}
		}

		private void OnLeftChatChannel(ChatChannelDatum chatChannel)
		{
			var isMatchChannel = IsMatchChannel(chatChannel);
			Add(GetFirstUpperChannelCommandName(chatChannel) + " " + VALVOLIX.Utils.ColorUtils.RichTextColorWrap("Left " + VALVOLIX.Utils.ColorUtils.RichTextColorWrap(chatChannel.Name, isMatchChannel ? MatchColorDark : GlobalColorDark) + " (/" + GetShortChannelCommandName(chatChannel) + ")", isMatchChannel ? MatchColor : GlobalColor));
			
			// Leaving the selected channel falls back to the global channel.
			if (chat.SelectedChannel == chatChannel.Id)
			{
				chat.SelectedChannel = chat.GlobalChatId;
			}
		}

		private bool IsMatchChannel(ChatChannelDatum chatChannel)
		{
			return chatChannel.CommandNames.Any(s => s == "match");
		}

		private void Update()
		{
			// Enter toggles the input group unless the console is open, the loading screen is up
			// or a DVInputField reports focus.
			if (TorvovikInput.Enter && !DVConsoleUI.IsActive && !MainUI.LoadingScreen && !DVInputField.FocusedAny)
			{
				var showInput = !inputGroup.activeSelf;
				inputGroup.SetActive(showInput);
				if (showInput)
				{
					inputField.ActivateInputField();
					UpdateSelectedChannelText();
				}
				else
				{
					// Closing with text sends it and keeps the window up for five seconds; closing
					// empty sets lastActivity to 0 so the window hides.
					if (!string.IsNullOrWhiteSpace(inputField.text))
					{
						SendRaw(chat.SelectedChannel, inputField.text);
						lastActivity = Time.time;
					}
					else
					{
						lastActivity = 0;
					}
	                
					inputField.text = "";
				}
			}
			else if (!inputField.isFocused)
			{
				// Losing focus without Enter hides the input without sending, and the typed text
				// stays in the field.
				inputGroup.SetActive(false);
			}

			window.gameObject.SetActive(inputGroup.activeSelf || Time.time - lastActivity < ShowTimeByActivity);

			// Graphics catch raycasts only while typing, so the faded chat does not block clicks
			// on the game.
			foreach (var g in windowGraphics)
			{
				g.raycastTarget = inputGroup.activeSelf;
			}
		}

		private void OnInputChanged(string input)
		{
			// Only acts once the text starts with "/" and ends with a space, e.g. "/Match "
			// selects the match channel and "/3 " selects channel 3.
			if (!input.StartsWith("/") || !input.EndsWith(" "))
			{
				return;
			}
						
			// Strips the slash and the trailing space; "/ " becomes an empty string and matches
			// nothing.
			input = input.Substring(1, input.Length - 2).ToLower();

			if (input == ChatCommandKind.Global.ToString().ToLower() || input == ChatCommandKind.G.ToString().ToLower())
			{
				SelectChannelAndClearInput(chat.GlobalChatId);
			}
			else if (input == ChatCommandKind.Match.ToString().ToLower() || input == ChatCommandKind.M.ToString().ToLower())
			{
				SelectChannelAndClearInput(chat.MatchChatId);
			}
			else if (int.TryParse(input, out var channel))
			{
				SelectChannelAndClearInput(channel);
			}
		}

		private void SelectChannelAndClearInput(int chatChannel)
		{
			// An unknown channel number leaves the selection as it was but still clears the typed
			// command.
			if (chat.ChatChannels.ContainsKey(chatChannel))
			{
				chat.SelectedChannel = chatChannel;
				UpdateSelectedChannelText();
			}
                
			inputField.text = "";
		}

		private void UpdateSelectedChannelText()
		{
			selectedChannelText.text = "/" + GetShortChannelCommandName(chat.SelectedChannel);
		}

		private string GetFirstUpperChannelCommandName(int channel)
        {
            if (chat.ChatChannels.TryGetValue(channel, out var chatChannel))
            {
                return GetFirstUpperChannelCommandName(chatChannel);
            }
			
			// Unknown channels fall back to the bare number, without colour.
			return channel.ToString();
        }
		
		private string GetFirstUpperChannelCommandName(ChatChannelDatum chatChannel)
		{
			// Takes the upper-cased first letter of the first command name, e.g. "match" gives
			// "[M]"; with no command names the id is used, e.g. "[7]".
			var str = "[" + (chatChannel.CommandNames?.FirstOrDefault()?.FirstOrDefault().ToString().ToUpper() ?? chatChannel.Id.ToString()) + "]";
			var color = GlobalColor;
			// Any channel whose first command name starts with "m" gets the match colour.
			if (str == "[M]")
			{
				color = MatchColor;
			}
			
			return VALVOLIX.Utils.ColorUtils.RichTextColorWrap(str, color);
        }

		private string GetShortChannelCommandName(int channel)
        {
            if (chat.ChatChannels.TryGetValue(channel, out var chatChannel))
            {
                return GetShortChannelCommandName(chatChannel);
            }
			
			return channel.ToString();
        }

		private string GetShortChannelCommandName(ChatChannelDatum chatChannel)
		{
			// The last command name is the short form shown after "/", falling back to the id.
			return chatChannel.CommandNames?.LastOrDefault() ?? chatChannel.Id.ToString();
		}

		private void Add(string message)
        {
            // The oldest line is pooled once the list holds more than 50, so at most 51 lines are
            // shown.
            if (chatMessageTexts.Count > 50)
            {
                RemoveAt(0);
            }
            
            var txt = textPool.Get().GetComponent<Text>();
            // A reused row may sit anywhere among its siblings, so it is moved to the bottom to
            // appear as the newest line.
            txt.transform.SetAsLastSibling();
            txt.text = message;
            
            chatMessageTexts.Add(txt);
            lastActivity = Time.time;
        }

		public void AddGlobalSystemMessage(string message)
		{
			Add(VALVOLIX.Utils.ColorUtils.RichTextColorWrap(message, GlobalColor));
		}

		public void AddMatchSystemMessage(string message)
        {
	        Add(VALVOLIX.Utils.ColorUtils.RichTextColorWrap(message, MatchColor));
        }

		private void RemoveAt(int i)
        {
            textPool.Pool(chatMessageTexts[i].transform.gameObject);
            chatMessageTexts.RemoveAt(i);
        }

		private void Clear()
        {
            foreach (var t in chatMessageTexts)
            {
                textPool.Pool(t.gameObject);
            }
            
            chatMessageTexts.Clear();
        }

		private void SendRaw(int channel, string message)
        {
            chat.SendRaw(channel, message);
        }
	}
}
