/*
 * Drives the client through start, version check, login forms, reconnects, sign-out and world
 * play, each test acting as a user would and then pumping frames with Pump until a predicate on UI
 * text, auth data or the current match holds. JoinWorld, Click and OpenLoginForm act as the UI
 * does, by sending the master-server message or by invoking a button or toggle found by its path
 * in the hierarchy. Server-side data is read back through Dvdb. A Peer joins as a second player:
 * its sends must show up in this client, and its Wait calls see what this client sends. Log lines
 * are caught through Application.logMessageReceived, and each handler is removed once its Pump
 * returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using Data;
using Matches;
using Torvovik.Network;
using Torvovik.UI;
using Units;
using UnityEngine;
using UnityEngine.UI;
using VALVOLIX;
using VALVOLIX.IO;
using VALVOLIX.UI;
using Xunit;

namespace Torvovik.Tests
{
    // The client's first jobs: start, version check, the login forms, auto-join, joining and playing a world on the game server.
    public class ClientTests : ClientTest
    {
        // Joins a world as the world list's Join button does; returns the new match once the client plays it.
        private static Match JoinWorld(string worldId)
        {
            // The first Pump waits until the master's current match is the requested world, so
            // WaitForMatch is only reached after the master has left the lobby match.
            Main.MainClientToMasterServer.JoinWorld(new JoinWorldMessage { worldId = worldId });
            Pump(() => Main.MainClientToMasterServer.Match?.MatchDatum.WorldDatum.Id == worldId);
            return WaitForMatch();
        }

        /// <summary>
        /// Paths are relative to the world menu's transform; a wrong name makes Find return null
        /// and the GetComponent call throws instead of silently skipping the click.
        /// </summary>
        private static void Click(string worldMenuButton) => WorldMenuUI.Instance.transform.Find("Canvas/Sidebars/Buttons/" + worldMenuButton).GetComponent<Button>().onClick.Invoke();

        /// <summary>
        /// Setting isOn switches the sidebar toggle as a click would and raises its onValueChanged
        /// listeners, which is what opens the named form.
        /// </summary>
        private static void OpenLoginForm(string name) => Login.transform.Find("Sidebar/" + name).GetComponent<Toggle>().isOn = true;

        [Fact]
        public void StartsWithItsViewsAndTheSavedSettings()
        {
            // Settings are saved before Restart so the new client loads them as it starts; the
            // single RunFrame lets it apply them before the frame rate, net stats and corpse
            // duration are read.
            DVData.Save("settings", "{\"max_fps\":30,\"net_stats\":true,\"corpse_duration\":7}");
            Restart();
            PlayerLoopStandIn.RunFrame();

            Assert.Equal((30, true, 7), (Application.targetFrameRate, NetStats.Active, PlayerCorpse.CorpseDuration));
            Assert.NotNull(Settings.SettingsData);
            Assert.True(Login.gameObject.activeInHierarchy && !WorldMenuUI.Instance.enabled);
            Assert.False(UnityEngine.Object.FindObjectOfType<TorvovikDiscord>().enabled); // no Discord client runs: the game goes on without it
            Assert.Equal("YOUR_SENTRY_DSN", UnityEngine.Object.FindObjectOfType<SentrySdk>().Dsn);

            // Every view holds the widgets its scripts bind, as Unity leaves an unassigned field null: only fields that no code reads stay so.
            var unassigned = new List<string>();
            // Walks every prefab under Resources/Prefabs, including inactive children, and only
            // scripts from the game's own assembly, so Unity and library components are ignored.
            foreach (var view in Resources.LoadAll<GameObject>("Prefabs"))
                foreach (var script in view.GetComponentsInChildren<MonoBehaviour>(true).Where(s => s.GetType().Assembly == typeof(Main).Assembly))
                    foreach (var field in script.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                        if ((field.IsPublic || field.IsDefined(typeof(SerializeField))) && !field.IsNotSerialized && !field.IsDefined(typeof(HideInInspector))
                            && (field.FieldType == typeof(GameObject) || typeof(Component).IsAssignableFrom(field.FieldType))
                            && field.GetValue(script) as UnityEngine.Object == null)
                            unassigned.Add(view.name + "/" + script.name + "." + field.Name);
            // The expected list is exactly the fields that may stay empty; a new unassigned widget
            // field, or one of these three becoming assigned, changes the list and fails the test.
            Assert.Equal(new[] { "QuickTile/QuickTile.selected", "WorldMenu/Tile.button", "WorldMenu/Tile.selected" }, unassigned);
        }

        [Fact]
        public void PassesTheVersionCheckSavingTheGameDataOrSendsAnOutdatedClientAway()
        {
            WaitForLogin();
            Assert.Equal("Welcome to Torvovik!", Login.announcementText.text);
            // The client's saved game data must carry the same Tiles last_update that the server's
            // data route returns, which shows the check saved what it fetched.
            Assert.Equal((int)Dvdb.Call(HttpMethod.Get, "data")["Tiles"]["last_update"], GameData.Instance.Tiles.LastUpdate);

            var logs = new List<string>();
            Application.LogCallback log = (text, stackTrace, type) => logs.Add(text);
            Application.logMessageReceived += log;
            Restart();
            // The version is lowered after Restart, so the restarted client's check compares 0.9
            // and loads the out-of-date scene, which the test sees only as a log line.
            Application.version = "0.9";
            Pump(() => logs.Any(l => l.Contains("LoadScene(\"TorvovikOutOfDate\")")));
            Application.logMessageReceived -= log;
            // An outdated client never enables the sign-in button.
            Assert.False(Login.signInFormUI.submitButton.interactable);
        }

        [Fact]
        public void ReconnectsToTheMasterAfterLosingIt()
        {
            WaitForLogin();
            DVConsole.Command("disconnect");
            Pump(() => Login.statusText.text == "Disconnected from the server");
            // The 7000 ms limit leaves time for the client's own retry to begin before the status
            // turns to connecting.
            Pump(() => Login.statusText.text == "Connecting to server...", 7000);
            Pump(() => Login.statusText.text == "" && Login.signInFormUI.submitButton.interactable);
        }

        [Fact]
        public void SignsUpThroughTheFormOnceItsChecksPass()
        {
            WaitForLogin();
            OpenLoginForm("SignUp");
            // "n" plus 10 hex digits gives an 11-character name of letters and digits, inside the
            // 4 to 16 rule and unique among tests that share the store.
            string name = "n" + Guid.NewGuid().ToString("N").Substring(0, 10), email = name + "@mail.test";

            // Each tuple breaks one form rule; the error is asserted right after Submit with no
            // Pump, so these checks run in the client before any request.
            foreach (var (mail, username, error) in new[] { ("no-mail.test", name, "Email is invalid"), (email, "abc", "Username should be between 4 and 16 characters"), (email, "ab_cd", "Username should consist of letters and numbers only") })
            {
                Submit(Login.signUpFormUI, mail, username, "secret1");
                Assert.Equal(error, Login.statusText.text);
            }
            Submit(Login.signUpFormUI, email, name, "secret1");
            Pump(() => UserAuthDatumHolder.UserAuthDatum?.UserDatum?.Username == name);
            Assert.Equal(email, UserAuthDatumHolder.UserAuthDatum.UserDatum.Email);
        }

        [Fact]
        public void SignsInShowingTheDatabaseErrorAndJoinsTheLobbyOnTheGameServer()
        {
            WaitForLogin();
            // An unknown user does reach the server, so its error arrives later and Pump waits for
            // it; Contains allows text around the database message.
            Submit(Login.signInFormUI, "nobody", "secret1");
            Pump(() => Login.statusText.text.Contains("Invalid username, e-mail or password"));

            var auth = SignIn();
            Assert.Equal(auth.UserDatum.Username, UnityEngine.Object.FindObjectOfType<SentrySdk>().UserUsername);
            // After sign-in the client joins the lobby world on the game server by itself and
            // hides the login view.
            Assert.Equal(Dvdb.Lobby, WaitForMatch().MatchDatum.WorldDatum.Id);
            Assert.False(Login.gameObject.activeSelf);
        }

        [Fact]
        public void SignsInAsAGuestWithAShortName()
        {
            WaitForLogin();
            OpenLoginForm("Guest");
            // Remember me is switched on so that the final assert shows a guest is still not
            // stored.
            Login.rememberMeToggleUI.SetState(ToggleState.On, true);

            // Eleven characters, one over the guest limit of 10.
            Submit(Login.signInGuestFormUI, "abcdefghijk");
            Assert.Equal("Username should be between 0 and 10 characters", Login.statusText.text);
            Submit(Login.signInGuestFormUI, "guest1");
            Pump(() => UserAuthDatumHolder.UserAuthDatum?.UserDatum?.Role == UserRole.Guest);
            Assert.False(DVData.Exists("auth")); // a guest is never remembered
        }

        [Fact]
        public void RemembersTheTokenAndSignsInWithItOnTheNextStart()
        {
            WaitForLogin();
            Login.rememberMeToggleUI.SetState(ToggleState.On, true);
            var auth = SignIn();
            Assert.True(DVData.Exists("auth"));

            Restart();
            // The remembered token signs in without the form; 15000 ms allows for a full restart.
            Pump(() => UserAuthDatumHolder.UserAuthDatum?.UserDatum?.Id == auth.UserDatum.Id, 15000);
            Assert.Equal(Dvdb.Lobby, WaitForMatch().MatchDatum.WorldDatum.Id);
        }

        [Fact]
        public void SignsOutBackToTheLoginMenu()
        {
            SignIn();
            var match = WaitForMatch();

            Click("SignOut");
            Assert.True(match.IsClosed && Login.gameObject.activeSelf);
            // Signing out also drops the connection to the master.
            Assert.False(Main.ClientToMasterServer.Network.IsConnected);
        }

        [Fact]
        public void JoinsTheWorldGivenOnTheCommandLine()
        {
            string world = NewWorld(WorldDatumMode.Adventure).Id;
            // The world id on the command line sends the client to that world right after sign-in,
            // not to the lobby; a non-zero match id shows the master created a match for it.
            Restart("--sqlx-match-world=" + world);
            SignIn();
            var match = WaitForMatch();
            Assert.Equal((world, false), (match.MatchDatum.WorldDatum.Id, match.MatchDatum.Editor));
            Assert.NotEqual(0, match.MatchDatum.Id);

            // With the editor flag the match is marked as editor and no game-server client is
            // created, so Main.Client stays null.
            Restart("--sqlx-match-world=" + world, "-sqlx-match-editor");
            SignIn();
            Assert.True(WaitForMatch().MatchDatum.Editor && Main.Client == null);

            // A port one above the master's is given as the game-server port, so the client asks
            // there for match 0.
            int port = Servers.MasterPort + 1;
            Restart("--sqlx-match-world=" + world, "--sqlx-server-port=" + port);
            SignIn();
            Pump(() => Main.MainClientToMasterServer.Match?.IsClosed == true && Login.gameObject.activeSelf); // straight there: that game server hosts no match 0 and turns it away
            match = Main.MainClientToMasterServer.Match;
            Assert.Equal((world, port, 0), (match.MatchDatum.WorldDatum.Id, match.MatchDatum.Port, match.MatchDatum.Id));
            // No join is left pending once the match is turned away.
            Assert.Null(Main.MainClientToMasterServer.MatchJoinMessage);

            int closed = 0;
            // Counts log lines that start with "[Match] Closing"; exactly one after the new
            // sign-in shows the world was tried a single time.
            Application.LogCallback log = (text, stackTrace, type) => closed += text.StartsWith("[Match] Closing") ? 1 : 0;
            Application.logMessageReceived += log;
            SignIn(); // signed in again: the world is loaded and played once more, not once for each sign-in
            Pump(() => Main.MainClientToMasterServer.Match != match && Main.MainClientToMasterServer.Match.IsClosed && Login.gameObject.activeSelf);
            Application.logMessageReceived -= log;
            Assert.Equal(1, closed);
        }

        [Fact]
        public void JoinsAWorldThroughTheMasterAndLeavesItForTheLobby()
        {
            SignIn();
            var lobby = WaitForMatch();
            string world = NewWorld(WorldDatumMode.Adventure).Id;

            var match = JoinWorld(world);
            // Joining closes the lobby match and clears its world mode before the new match is
            // returned.
            Assert.True(lobby.IsClosed && lobby.WorldMode == null);
            Assert.Equal((world, match.MatchDatum), (match.WorldMode.World.WorldDatum.Id, match.WorldMode.MatchDatum));
            // The game-server client is connected on the port the master gave for this match.
            Assert.Equal(match.MatchDatum.Port, Main.Client.Network.Port);

            Click("JoinLobby");
            Pump(() => Main.MainClientToMasterServer.Match != match);
            Assert.True(match.IsClosed && match.WorldMode == null);
            Assert.Equal(Dvdb.Lobby, WaitForMatch().MatchDatum.WorldDatum.Id);
            // The world menu's player count is refreshed once the client is back in the lobby.
            Pump(() => WorldMenuUI.Instance.playersOnlineText.text.StartsWith("Playing: "));
        }

        [Fact]
        public void PlaysTheWorldWithOtherPlayers()
        {
            SignIn();
            var mode = JoinWorld(NewWorld(WorldDatumMode.Adventure).Id).WorldMode;
            // Get takes the row (y) before the column (x), so this reads the tile at x 494, y 497.
            Assert.Equal(28, mode.World.Get(497, 494, mode.World.MainLayer).Id); // the weapon tile

            // Time is set far off so only the game server's sync can bring it below 100.
            mode.World.Time = 1000;
            Pump(() => mode.World.Time < 100); // set right by the game server's world time

            var other = new Peer(mode.MatchDatum.WorldDatum.Id);
            Pump(() => mode.Players.ContainsKey(other.Id));
            // Positions travel in thousandths of a tile: 494000 moves the peer to x 494, which the
            // transform check accepts within 0.1.
            other.Server.Send(new PlayerMoveMessage { syncFrame = 1, x = 494000, y = 497000 });
            Pump(() => Mathf.Abs(mode.Players[other.Id].transform.position.x - 494) < 0.1f);
            Pump(() => mode.World.Get(497, 494, mode.World.MainLayer).PropertiesSession.Picked); // the game server's pickup, synced

            other.Server.Disconnect();
            // Disconnecting the peer removes its player from this client.
            Pump(() => !mode.Players.ContainsKey(other.Id));
        }

        [Fact]
        public void SendsItsMovementAndTileEffectsToTheGameServer()
        {
            SignIn();
            var match = JoinWorld(NewWorld(WorldDatumMode.Runner).Id);
            var player = match.WorldMode.PlayerController;
            var other = new Peer(match.MatchDatum.WorldDatum.Id);
            int id = player.PlayerNetwork.Id;
            Pump(() => match.WorldMode.Players.TryGetValue(id, out var self) && self.IsUserDatumLoaded); // its first user data may restore a place of its own

            player.SetPositionOnce = new Vector2(494, 497); // the weapon tile
            // The peer's snapshot must show this player's x as 494000, that is tile 494 in
            // thousandths.
            other.Wait<SyncMovementSnapshotMessage>(m => m.ids.Contains(id) && m.xPositions[Array.IndexOf(m.ids, id)] == 494000);
            Pump(() => player.Weapon.StatObject.Datum != null);

            player.SetPositionOnce = new Vector2(500, 497); // the checkpoint
            other.Wait<WorldSyncMessage>(m => m.syncKinds[0] == (int)WorldSyncKind.PickupCheckpoint && m.ids[0] == id);
            var world = match.WorldMode.World;
            // Set places the tile at x 505, y 497 and returns it for OnEffectCheckpoint, so the
            // next respawn puts the player there and not at the checkpoint at x 500.
            player.OnEffectCheckpoint(world.Set(497, 505, world.MainLayer, 36)); // a second checkpoint, touched for a single move
            DVConsole.CommandRaw("respawn");
            Pump(() => !match.WorldMode.PlayerUnit.IsKilled);
            Assert.Equal(new Vector3(505, 497), player.transform.position);
            player.SetPositionOnce = new Vector2(512, 497); // the finish
            other.Wait<WorldSyncMessage>(m => m.syncKinds[0] == (int)WorldSyncKind.PickupFinish && m.ids[0] == id);
        }
    }
}
