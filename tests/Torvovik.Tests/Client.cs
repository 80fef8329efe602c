using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using Data;
using Torvovik.Network;
using Torvovik.UI;
using VALVOLIX;
using VALVOLIX.DVN;
using VALVOLIX.IO;

namespace Torvovik.Tests
{
    // A client as Main starts it, against the DVDB stand-in and the master with its game server (Servers); the test acts as the player.
    public abstract class ClientTest : EngineTest
    {
        /// <summary>
        /// Booting in the constructor means every test starts with a client already running.
        /// </summary>
        protected ClientTest(params string[] args)
        {
            Boot(args);
        }

        private static void Boot(string[] args)
        {
            // The two fixed flags come first and the test's own arguments follow them.
            var commandLine = new List<string> { "--master-server-port=" + Servers.MasterPort, "--dvdb-address=" + Dvdb.Address };
            commandLine.AddRange(args);
            Modes.Boot(commandLine.ToArray());
        }

        // The client quit and started again (same persistentDataPath) with this command line.
        protected static void Restart(params string[] args)
        {
            // The player loop and the signed-in user are cleared so that the new boot does not
            // start from the previous run's objects or sign-in.
            UnityEngine.PlayerLoopStandIn.Reset();
            UserAuthDatumHolder.UserAuthDatum = null;
            Boot(args);
        }

        protected static LoginMenuUI Login => LoginMenuUI.Instance;

        // The login menu once the version check has passed.
        protected static void WaitForLogin()
        {
            // A submit button that is not interactable means the version check has not passed yet.
            Pump(() => DVData.Exists("game") && Login.signInFormUI.submitButton.interactable, 15000);
        }

        // A new user in the database (password secret1).
        protected static JsonNode NewUser(UserRole role = UserRole.Basic)
        {
            // The name is "u" plus the first 10 hex digits of a GUID, 11 characters in all, so
            // users made by different tests do not collide in the shared database.
            string name = "u" + Guid.NewGuid().ToString("N").Substring(0, 10);
            JsonNode user = Dvdb.Call(HttpMethod.Post, "users", $"{{\"user\":{{\"username\":\"{name}\",\"email\":\"{name}@mail.test\",\"password\":\"secret1\",\"password_confirmation\":\"secret1\"}}}}");
            // The role is set by a second call, and the node returned is that call's answer, the
            // user as updated.
            return Dvdb.Call(HttpMethod.Put, $"users/{user["id"]}", $"{{\"user\":{{\"role\":{(int)role}}}}}");
        }

        // A new user in the database, signed in through the sign-in form as a player would.
        protected static UserAuthDatum SignIn(UserRole role = UserRole.Basic) => SignIn(NewUser(role));

        protected static UserAuthDatum SignIn(JsonNode user)
        {
            string name = (string)user["username"];
            WaitForLogin();
            Submit(Login.signInFormUI, name, "secret1");
            // Waits for the holder to name this user, not merely to be non-null, so an older
            // sign-in is not taken for this one.
            Pump(() => UserAuthDatumHolder.UserAuthDatum?.UserDatum?.Username == name, 15000);
            return UserAuthDatumHolder.UserAuthDatum;
        }

        // Fills a login form's fields and clicks its submit button.
        protected static void Submit(MenuFormUI form, params string[] inputs)
        {
            // Inputs fill the fields in order: the first input goes into the first field.
            for (int i = 0; i < inputs.Length; i++)
            {
                form.inputFields[i].text = inputs[i];
            }
            form.submitButton.onClick.Invoke();
        }


        // Another player: a DVNClient signed in to the master, then admitted to the game server in that world.
        protected sealed class Peer
        {
            public readonly DVNClient Master = DVNManager.AddClient(), Server = DVNManager.AddClient();
            private readonly List<DVNMessage> got = new List<DVNMessage>();
            public readonly UserAuthDatum Auth;
            public readonly int Id;

            public Peer(string worldId)
            {
                // Every message from either connection is kept, so Wait also finds a message that
                // arrived before it was called.
                Master.Message += (connection, message) => got.Add(message);
                Server.Message += (connection, message) => got.Add(message);
                Master.Connect(Servers.MasterPort, "127.0.0.1");
                Pump(() => Master.IsConnected);
                Master.Send(new SignInMessage { usernameOrEmail = (string)NewUser()["username"], password = "secret1" });
                Auth = Read<UserAuthDatum>(Wait<AuthenticatedMessage>().userAuthDatumJson);
                Master.Send(new JoinWorldMessage { authToken = Auth.AuthToken, worldId = worldId });
                var match = Read<MatchDatum>(Wait<MatchReadyMessage>().matchDatumJson);
                Server.Connect(match.Port, "127.0.0.1");
                Pump(() => Server.IsConnected);
                Server.Send(new ConnectedAuthMessage { matchId = match.Id, authToken = Auth.AuthToken });
                // The AddPlayerMessage flagged owner is about this peer's own player, and its
                // first id is that player's id.
                Id = Wait<AddPlayerMessage>(m => m.owner).ids[0];
            }

            /// <summary>
            /// Messages are never removed from got. Find therefore returns the earliest match every
            /// time, and a second Wait for the same kind needs a where that tells the messages
            /// apart.
            /// </summary>
            public T Find<T>(Func<T, bool> where = null) where T : DVNMessageBase, new() =>
                got.Where(m => m.Id == new T().MessageId).Select(m => m.ReadMessage<T>()).FirstOrDefault(m => where == null || where(m));

            public T Wait<T>(Func<T, bool> where = null) where T : DVNMessageBase, new()
            {
                Pump(() => Find(where) != null, 20000);
                return Find(where);
            }
        }

        protected static T Read<T>(byte[] compressed) => DVDataCompressor.Decompress(compressed).FromJson<T>();

        // A copy of the seed's lobby in the database, in that mode, by that creator.
        protected static WorldDatum NewWorld(WorldDatumMode mode, string name = "World", UserDatum creator = null)
        {
            // The seed's lobby serves as the template. Its Id is cleared so that the POST stores a
            // new world, and a null creator leaves Creator and CreatorId null.
            var world = Dvdb.Call(HttpMethod.Get, "worlds/" + Dvdb.Lobby).ToJsonString().FromJson<WorldDatum>();
            (world.Id, world.Mode, world.Name, world.Creator, world.CreatorId) = (null, mode, name, creator?.Username, creator?.Id);
            return Dvdb.Call(HttpMethod.Post, "worlds", DVJson.ToJson(world)).ToJsonString().FromJson<WorldDatum>();
        }

        // Waits until the client plays a match: world loaded and, with a game server, admitted.
        protected static Matches.Match WaitForMatch()
        {
            // A PlayerController is the sign that the world is loaded and the player admitted.
            Pump(() => Main.MainClientToMasterServer.Match?.WorldMode?.PlayerController != null, 20000);
            return Main.MainClientToMasterServer.Match;
        }

        public override void Dispose()
        {
            // Static sign-in and client state is cleared so that the next test does not inherit
            // it.
            UserAuthDatumHolder.UserAuthDatum = null;
            Main.IsClient = false;
            base.Dispose();
        }
    }
}
