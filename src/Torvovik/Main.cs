/*
 * Starts the process as a game client, game server or master server, chosen by the static IsClient
 * and IsServer flags, which must be set before this Awake runs. Awake sets up data, the console,
 * logging, localization and the DVN and DVDB addresses from command-line arguments, then calls
 * exactly one role-specific init. The master server is the fallback when neither flag is set. The
 * static MainClient fields hold connections that other code reaches through Main, such as the
 * Client used by console commands.
 */
using BeardedManStudios.Forge.Networking.Unity;
using VALVOLIX;
using VALVOLIX.Data;
using VALVOLIX.DVN;
using VALVOLIX.DVN.DB;
using VALVOLIX.IO;
using VALVOLIX.Utils;
using Torvovik.Client;
using Torvovik.UI;
using System.Collections.Generic;
using Torvovik.MasterServer;
using UnityEngine;
using Torvovik.Server;
using Units;

namespace Torvovik
{
    public sealed class Main : MonoBehaviour
    {
        public static Main Instance;
        private DVConsole DVConsole { get; set; }

        public static bool IsClient { get; set; }
        public static bool IsServer { get; set; }
        public static bool IsMasterServer { get; set; }
        /// <summary>
        /// Stays -1 unless the master server port argument is present and parses as an int;
        /// InitMasterServer refuses to start on -1.
        /// </summary>
        public static int MasterServerPort { get; set; } = -1;

        private const string DefaultDVNAddress = "127.0.0.1";
        public const string OutOfDateSceneName = "TorvovikOutOfDate"; 

        public static MainClientToMasterServer MainClientToMasterServer;
        public static MainClient ClientToMasterServer;
        public static MainClient Client;

        public static MainServerClientToMasterServer MainServerClientToMasterServer;
        public static MainClient ServerClientToMasterServer;

        public DVNManager DVN { get; private set; }

        private void Awake()
        {

            Instance = this;
            DVData.Init();
            DVConsole = new DVConsole();
            DVConsole.Init();
            MainThreadManager.Create();
            // Only the client instantiates the console UI, input and camera prefabs.
            if (IsClient)
            {
                VALVOLIX.DVConsole.HasUI = true;
                Instantiate(Resources.Load<GameObject>("Prefabs/Client/DVConsole")).GetComponent<DVConsoleUI>();
                Instantiate(Resources.Load<GameObject>("Prefabs/Client/Input"));
                Instantiate(Resources.Load<GameObject>("Prefabs/Client/MainCamera"));
            }

            if (IsServer)
            {
                // The server and the master server write info logs to separate files under the
                // persistent data path; the client leaves the path unchanged.
                VALVOLIX.DVConsole.Instance.InfoLogFilePath = DVData.PersistentDataPath + "logs/server_null" + VALVOLIX.DVConsole.Instance.FileNameAffix + ".log";
            }
            else if (IsMasterServer)
            {
                VALVOLIX.DVConsole.Instance.InfoLogFilePath = DVData.PersistentDataPath + "logs/master_server" + VALVOLIX.DVConsole.Instance.FileNameAffix + ".log";
            }

            DVConsole.Instance.AddCommands();

            // Echoes every command-line argument into the log at startup.
            foreach (KeyValuePair<string, string> entry in DVCL.AsDictionary)
            {
                DVConsole.Log("[Main] DVCLArg " + entry.Key + "=" + entry.Value);
            }

            Locale.Init("enUS");
            // The version string is registered as a locale entry, so UI can look it up like any
            // other key.
            Locale.Add(LocaleKey.GAME_VERSION, Application.version + " alpha");

            DVN = GetComponent<DVNManager>();
            // Falls back to the loopback address when no DVN address argument is given.
            if (!DVCL.AsDictionary.TryGetValue(DVCLArg.DVN_ADDRESS, out string dvnAddress))
            {
                dvnAddress = DefaultDVNAddress;
            }
            DVNManager.Init(DVN, dvnAddress);
            if (DVCL.AsDictionary.TryGetValue(DVCLArg.DVDB_ADDRESS, out string dvdbAddress))
            {
                DVDBManager.DB_ADDRESS = dvdbAddress;
                DVConsole.Log("[Main] DVDB Address changed to: " + dvdbAddress);
            }

            if (DVCL.TryGetValueAndIntParse(DVCLArg.MASTER_SERVER_PORT, out int masterServerPort))
            {
                MasterServerPort = masterServerPort;
            }

            // Anything not flagged as client or server starts as a master server.
            if (IsClient)
            {
                InitClient();
            }
            else if (IsServer)
            {
                InitServer();
            }
            else
            {
                InitMasterServer();
            }
        }

        private void Start()
        {
            // Settings are loaded in Start rather than Awake, so this runs after the Awake calls.
            if (IsClient)
            {
                Settings.Init();
            }
        }

        private void Update()
        {
            // Pumps the console every frame.
            DVConsole.Update();
        }

        private TorvovikDiscord TorvovikDiscord { get; set; }

        private void InitClient()
        {
            MainClientToMasterServer = new MainClientToMasterServer();
            MainClientToMasterServer.Init();
            // Keeps the MainClient created for the master-server connection so other code can
            // reach it statically.
            ClientToMasterServer = MainClientToMasterServer.MainClient;

            Instantiate(Resources.Load<GameObject>("Prefabs/Client/MainUI"));
            Instantiate(Resources.Load<GameObject>("Prefabs/Client/AudioManager"));

            AddConsoleCommands();

            TorvovikDiscord = new GameObject("TorvovikDiscord").AddComponent<TorvovikDiscord>();

            LoginMenuUI.Create();
            WorldMenuUI.Create();
        }

        private static void AddConsoleCommands()
        {
            VALVOLIX.DVConsole.AddBooleanCommand((id, boolean) =>
            {
                // net_stats is an on/off command whose current state is read back from
                // NetStats.Active.
                NetStats.Active = boolean;
            }, () => NetStats.Active, VALVOLIX.DVConsoleCommand.net_stats);

            VALVOLIX.DVConsole.AddCommand((id, values) =>
            {
                if(values.Length == 1)
                {
                    if (int.TryParse(values[0], out int duration))
                    {
                        // Updates both the saved settings and the live corpse duration, then
                        // saves, so the change applies now and on later runs.
                        Settings.SavedSettingsData.CorpseDuration = duration;
                        PlayerCorpse.CorpseDuration = duration;
                        Settings.Save();
                    }
                    else
                    {
                        VALVOLIX.DVConsole.Log("[Main] " + id + " [DURATION] should be an int");
                    }
                }
                else
                {
                    VALVOLIX.DVConsole.Log("[Main] " + id + " [DURATION]");
                }
            }, VALVOLIX.DVConsoleCommand.corpse_duration);
        }

        private void InitServer()
        {
            Application.targetFrameRate = 60;

            // Game data is loaded from the JSON file before the server connection is created.
            Data.GameData.FromJson(Data.GameData.GetJsonFromFile(), true);

            // The server port argument must exist and parse as an int; otherwise the process logs
            // an error and quits.
            if (DVCL.AsDictionary.TryGetValue(DVCLArg.SERVER_PORT, out string sqlxServerPort) == true && int.TryParse(sqlxServerPort, out int sqlxServerPortInt) == true)
            {
                MainServerClientToMasterServer = new MainServerClientToMasterServer();
                MainServerClientToMasterServer.Init(MasterServerPort, sqlxServerPortInt);
                ServerClientToMasterServer = MainServerClientToMasterServer.MainClient;
            }
            else
            {
                DVConsole.LogError("[Main] Server has no port in args (--sqlx-server-port), closing");
                QuitGame();
            }
        }

        private void InitMasterServer()
        {
            Application.targetFrameRate = 60;
            // Unlike the server path, a missing port only logs and returns, leaving the process
            // running with no master server created.
            if(MasterServerPort == -1)
            {
                DVConsole.LogError("[Main] Master Server port is not setup");
                return;
            }
            MainMasterServer mainMasterServer = new MainMasterServer();
            mainMasterServer.Init(MasterServerPort);
        }

        public static void QuitGame()
        {
            // Logs the real seconds since startup before quitting.
            DVConsole.Log(string.Format("[Main] Quit after: {0} seconds", Time.realtimeSinceStartup));
            Application.Quit();
        }

        private void OnApplicationQuit()
        {
            if (IsClient)
            {
                // On client exit, disconnects the game connection without raising events, if one
                // exists.
                Client?.Network.DisconnectWithoutEvents();
            }
        }
    }
}
