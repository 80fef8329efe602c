/*
 * Runs the sign-in screen. It takes the master server address from local game data and from a
 * startup request, connects, and lets the user sign in, sign up or enter as a guest once the
 * server's version response arrives. Sign-in stays disabled while a request is pending and is
 * re-enabled on auth errors and disconnects, with a reconnect attempt 5 seconds after each
 * disconnect. A saved auth token signs in automatically unless Alt is held, and it is deleted on
 * auth errors and after a dropped connection. A successful authentication hides the menu.
 */
using System.Text.RegularExpressions;
using VALVOLIX;
using VALVOLIX.DVN;
using VALVOLIX.DVN.DB;
using VALVOLIX.IO;
using VALVOLIX.UI;
using VALVOLIX.Utils;
using Data;
using Torvovik.Network;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Torvovik.UI {
	public class LoginMenuUI : MonoBehaviour {
		public static LoginMenuUI Instance;

		public Text statusText, announcementText, versionText;
		public MenuFormUI signInFormUI, signUpFormUI, signInGuestFormUI;
		public StateToggleUI rememberMeToggleUI;
		public Button recoverPasswordBtn;

		bool canSignIn;
		/// <summary>
		/// Reads true only while the flag is set and the network is connected. Setting it enables
		/// or disables all three submit buttons, whatever the connection state.
		/// </summary>
		bool CanSignIn {
			get => canSignIn && Main.ClientToMasterServer.Network.IsConnected;
			set {
				canSignIn = value;

				signInFormUI.submitButton.interactable = canSignIn;
				signUpFormUI.submitButton.interactable = canSignIn;
				signInGuestFormUI.submitButton.interactable = canSignIn;
			}
		}

		public static void Create() {
			Instance = Instantiate(MainUI.Instance.loginMenuUIResource, GUIToggler.GUIHolder.transform).GetComponent<LoginMenuUI>();
		}
		
		void Awake() {
			Instance = this;

			versionText.text = Locale.Get(LocaleKey.GAME_VERSION);

			Main.ClientToMasterServer.Connected += OnConnected;
			Main.ClientToMasterServer.Disconnected += OnDisconnected;
			Main.ClientToMasterServer.AuthenticatedMessage += OnAuthenticatedMessage;
			Main.ClientToMasterServer.AuthErrorMessage += OnAuthErrorMessage;
			Main.ClientToMasterServer.PlayersOnlineMessage += OnPlayersOnlineMessage;
			
			// Assigned rather than added, so this replaces any earlier version-response callback.
			Main.MainClientToMasterServer.VersionResponse = OnVersionResponse;

			signInFormUI.Submit += OnSignInFormSubmit;
			signUpFormUI.Submit += OnSignUpFormSubmit;
			signInGuestFormUI.Submit += OnSignInGuestFormSubmit;
			recoverPasswordBtn.onClick.AddListener(OnRecoverPasswordBtn);

			// Local game data may already hold a server address, which lets a connection start
			// before the startup request returns.
			string gameDataJson = GameData.GetJsonFromFile();

			if (gameDataJson != null) {
				StartupDatum startupDatum = GameData.FromJson(gameDataJson)?.StartupDatum;

				if (startupDatum != null) {
					if (ApplyServerIPPortFromStartup(startupDatum)) TryConnectToMasterServer();
				}
			}

			Startup();

			// A fallback that hides the loading screen after 2 seconds; OnConnected cancels it and
			// hides the screen at once.
			Invoke(nameof(DisableLoadingScreen), 2);

			SetDiscordActivity();
		}

		void DisableLoadingScreen() {
			MainUI.LoadingScreen = false;
		}

		void Startup() {
			statusText.text = Locale.Get(LocaleKey.REQUEST_STARTUP);

			DVDBManager.GETJson("startup", json => {
				StartupDatum startupDatum = DVJson.FromJson<StartupDatum>(json);

				// A version mismatch with the startup data switches to the out-of-date scene and
				// stops here.
				if (Application.version != startupDatum.Version) {
					DVConsole.LogError("[Main] Game client is out of date!");
					
					SceneManager.LoadScene(Main.OutOfDateSceneName);
					
					return;
				}
				
				if (GameData.Instance != null) GameData.Instance.StartupDatum = startupDatum;

				// Connects when the startup data changed the address or port, or when no network
				// exists yet.
				if (ApplyServerIPPortFromStartup(startupDatum) || Main.MainClientToMasterServer.MainClient.Network == null) TryConnectToMasterServer();

				announcementText.text = GetAnnouncement(startupDatum);
			}, error => {
				DVConsole.LogError(error);

				// A failed request is retried every second until one succeeds.
				Invoke(nameof(Startup), 1);
			});
		}

		bool ApplyServerIPPortFromStartup(StartupDatum startupDatum) {
			if (string.IsNullOrEmpty(startupDatum.ServerIPPort)) {
				DVConsole.Log("[Main] Startup data doesn't have server ip and port");
				
				return false;
			}

			// Expects "host:port"; for example, "host:7777" gives the address host and the port
			// 7777.
			string[] serverIPPortSplit = startupDatum.ServerIPPort.Split(':');
			string address = serverIPPortSplit[0];
			int masterServerPort = int.Parse(serverIPPortSplit[1]);
			bool changed = false;

			// The address is replaced when it differs and no command-line address was given, or
			// when none is set yet. The port works the same way, with -1 meaning unset. The method
			// returns whether either value changed.
			if ((DVNManager.Instance.Address != address && !DVCL.AsDictionary.TryGetValue(DVCLArg.DVN_ADDRESS, out string _)) || string.IsNullOrEmpty(DVNManager.Instance.Address)) {
				DVNManager.Instance.Address = address;

				changed = true;
			}

			if ((Main.MasterServerPort != masterServerPort && !DVCL.TryGetValueAndIntParse(DVCLArg.MASTER_SERVER_PORT, out int _)) || Main.MasterServerPort == -1) {
				Main.MasterServerPort = masterServerPort;

				changed = true;
			}

			if (changed) DVConsole.Log($"[Main] Setting server address to: {DVNManager.Instance.Address}:{Main.MasterServerPort} from startup data");

			return changed;
		}

		void Start() {
			// The remember-me toggle starts on only if saved auth data exists.
			rememberMeToggleUI.SetState(DVData.Exists("auth") ? ToggleState.On : ToggleState.Off, false);
		}

		void Update() {
			// on enter key
			if (!DVConsoleUI.IsActive && TorvovikInput.Enter) {
				// Enter submits the first active form, checked in the order sign-in, sign-up,
				// guest, unless the console is open.
				if (signInFormUI.gameObject.activeInHierarchy) signInFormUI.submitButton.onClick.Invoke();
				else if (signUpFormUI.gameObject.activeInHierarchy) signUpFormUI.submitButton.onClick.Invoke();
				else if (signInGuestFormUI.gameObject.activeInHierarchy) signInGuestFormUI.submitButton.onClick.Invoke();
			}
		}

		public void TryConnectToMasterServer() {
			Main.MainClientToMasterServer.Connect();

			statusText.text = Locale.Get(LocaleKey.CONNECTING_MASTER_SERVER);
		}

		/// <summary>
		/// Closes any open match, shows the menu with the given status, hides the loading screen
		/// and re-enables sign-in.
		/// </summary>
		public static void Show(string statusText) {
			Main.MainClientToMasterServer.Match?.Close();

			Instance.statusText.text = statusText;

			Show(true);

			MainUI.LoadingScreen = false;

			Instance.CanSignIn = true;
		}

		static void Show(bool active) {
			Instance.gameObject.SetActive(active);

			if (active) SetDiscordActivity();
		}

		static void SetDiscordActivity() {
			TorvovikDiscord.SetActivity(TorvovikDiscord.GetActivity());
		}

		void SignInToken(string authToken) {
			Main.ClientToMasterServer.Network.Send(new SignInTokenMessage { authToken = authToken });
		}

		/// <summary>
		/// Length is checked first, then letters and digits only. The regex is skipped for an empty
		/// name, so the guest call with min 0 accepts an empty username. Example: "ab" fails
		/// sign-up's 4 to 16 range.
		/// </summary>
		bool IsValidUsername(string username, int min = 4, int max = 16) {
			if (username.Length < min || username.Length > max) {
				statusText.text = $"Username should be between {min} and {max} characters";

				return false;
			}

			if (username.Length > 0 && !Regex.IsMatch(username, @"^[a-zA-Z0-9]+$")) {
				statusText.text = "Username should consist of letters and numbers only";
				return false;
			}

			return true;
		}

		/// <summary>
		/// Inputs follow the form's field order: here, username or email, then password.
		/// </summary>
		void OnSignInFormSubmit(string[] inputs) {
			if (!CanSignIn) return;

			string usernameOrEmail = inputs[0];
			string password = inputs[1];

			CanSignIn = false;

			Main.ClientToMasterServer.Network.Send(new SignInMessage {
				usernameOrEmail = usernameOrEmail,
				password = password,
				currentGameAuthOS = Application.platform.ToString(),
				currentGameAuthOSLanguage = Application.systemLanguage.ToString()
			});

			statusText.text = Locale.Get(LocaleKey.SIGNING_IN);
		}

		void OnSignUpFormSubmit(string[] inputs) {
			if (!CanSignIn) return;

			string email = inputs[0];
			string username = inputs[1];
			string password = inputs[2];

			// Only checks that "@" and "." both appear somewhere in the text.
			if (!email.Contains("@") || !email.Contains(".")) {
				statusText.text = "Email is invalid";

				return;
			}

			if (!IsValidUsername(username)) return;

			CanSignIn = false;

			Main.ClientToMasterServer.Network.Send(new SignUpMessage {
				email = email,
				username = username,
				password = password,
				currentGameAuthOS = Application.platform.ToString(),
				currentGameAuthOSLanguage = Application.systemLanguage.ToString()
			});

			statusText.text = Locale.Get(LocaleKey.SIGNING_IN);
		}

		void OnSignInGuestFormSubmit(string[] inputs) {
			if (!CanSignIn) return;

			string username = inputs[0];

			if(!IsValidUsername(username, 0, 10)) return;

			CanSignIn = false;

			Main.ClientToMasterServer.Network.Send(new SignInGuestMessage {
				username = username,
				currentGameAuthOS = Application.platform.ToString(),
				currentGameAuthOSLanguage = Application.systemLanguage.ToString()
			});

			statusText.text = Locale.Get(LocaleKey.SIGNING_IN);
		}

		void OnRecoverPasswordBtn() {
			Application.OpenURL("https://game.example/accounts/password/new");
		}

		void OnConnected(DVNConnection connection) {
			if (!gameObject.activeSelf) return;

			statusText.text = Locale.Get(LocaleKey.CONNECTED);
			
			CancelInvoke(nameof(DisableLoadingScreen));
			
			DisableLoadingScreen();
		}

		void OnDisconnected(DVNConnection connection) {
			// A non-null connection means an established link dropped, so the saved auth is
			// deleted; null means the connection attempt failed.
			if (connection != null) DeleteAuthFiles();

			string status = connection != null ? Locale.Get(LocaleKey.DISCONNECTED) : Locale.Get(LocaleKey.FAILED_CONNECT_MASTER_SERVER);

			// While the loading screen is still up, the full Show path reveals the menu; otherwise
			// only the status text and sign-in state change.
			if (MainUI.LoadingScreen) Show(status);
			else {
				statusText.text = status;

				CanSignIn = true;
			}

			Invoke(nameof(TryConnectToMasterServer), 5);
			
			DVConsole.Log("[LoginMenu] " + statusText.text);
		}

		void OnVersionResponse() {
			statusText.text = "";

			announcementText.text = GetAnnouncement(GameData.Instance?.StartupDatum);

			CanSignIn = true;

			// Holding Alt skips the automatic sign-in with the saved token.
			if (!TorvovikInput.Alt) {
				AuthTokenDatum authTokenDatum = DVData.Load<AuthTokenDatum>("auth");

				if (authTokenDatum != null) SignInToken(authTokenDatum.AuthToken);
			}
			else DVConsole.Log("[LoginMenu] Alt held, ignoring auto auth");
		}

		void OnAuthenticatedMessage(DVNConnection connection, DVNMessage message) {
			Show(false);
		}

		void OnAuthErrorMessage(DVNConnection connection, DVNMessage message) {
			DeleteAuthFiles();

			DVNError error = new DVNError(message.ReadMessage<AuthErrorMessage>().errors);

			if (error.Errors != null) {
				// A lone "Invalid token" error leaves the status text unchanged, while other
				// errors are shown in red. In every case the saved auth is deleted, remember-me is
				// turned off and sign-in is re-enabled.
				if (error.Errors.Length != 1 || error.Errors[0] != "Invalid token") {
					statusText.text = ColorUtils.RichTextColorWrap(error.ToReadable(), 0xFF0000) ?? "";
					DVConsole.Log("[LoginMenu] " + statusText.text);
				}
			}
			else {
				statusText.text = ColorUtils.RichTextColorWrap(error.ToString(), 0xFF0000) ?? "";
				DVConsole.Log("[LoginMenu] " + statusText.text);
			}

			rememberMeToggleUI.SetState(ToggleState.Off, true);

			CanSignIn = true;
		}

		int lastPlayersOnlineTime;

		void OnPlayersOnlineMessage(DVNConnection connection, DVNMessage message) {
			PlayersOnlineMessage playersOnlineMessage = message.ReadMessage<PlayersOnlineMessage>();

			// A reply older than the last one shown is ignored; an equal time still updates the
			// text.
			if (lastPlayersOnlineTime > playersOnlineMessage.time) return;

			lastPlayersOnlineTime = playersOnlineMessage.time;

			WorldMenuUI.Instance.playersOnlineText.text = $"Playing: {playersOnlineMessage.playersPlayingCount} • Editing: {playersOnlineMessage.playersEditingCount}";
		}

		public static void DeleteAuthFiles() {
			DVData.Delete("auth");
		}

		string GetAnnouncement(StartupDatum startupDatum) {
			// Announcements mark line breaks with "[br]"; a null startup datum yields a red notice
			// instead.
			return startupDatum?.Announcement.Replace("[br]", "\n") ?? ColorUtils.RichTextColorWrap("GameData is null", 0xFF0000);
		}

		public void SidebarToggle(Toggle toggle) {
			GetComponent<SidebarMenuSelectUI>().ToggleMenu(toggle);
		}

		public void QuitGame() {
			Main.QuitGame();
		}
	}
}
