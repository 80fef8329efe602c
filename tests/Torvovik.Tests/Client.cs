using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json.Nodes;
using Data;
using Torvovik.UI;
using VALVOLIX.IO;

namespace Torvovik.Tests
{
    // A client as Main starts it, against the DVDB stand-in and the master with its game server (Servers); the test acts as the player.
    public abstract class ClientTest : EngineTest
    {
        protected ClientTest(params string[] args)
        {
            var commandLine = new List<string> { "--master-server-port=" + Servers.MasterPort, "--dvdb-address=" + Dvdb.Address };
            commandLine.AddRange(args);
            Modes.Boot(commandLine.ToArray());
        }

        protected static LoginMenuUI Login => LoginMenuUI.Instance;

        // The login menu once the version check has passed.
        protected static void WaitForLogin()
        {
            Pump(() => DVData.Exists("game") && Login.signInFormUI.submitButton.interactable, 15000);
        }

        // A new user in the database, signed in through the sign-in form as a player would.
        protected static UserAuthDatum SignIn(UserRole role = UserRole.Basic)
        {
            string name = "u" + Guid.NewGuid().ToString("N").Substring(0, 10);
            JsonNode user = Dvdb.Call(HttpMethod.Post, "users", $"{{\"user\":{{\"username\":\"{name}\",\"email\":\"{name}@mail.test\",\"password\":\"secret1\",\"password_confirmation\":\"secret1\"}}}}");
            Dvdb.Call(HttpMethod.Put, $"users/{user["id"]}", $"{{\"user\":{{\"role\":{(int)role}}}}}");
            WaitForLogin();
            Login.signInFormUI.inputFields[0].text = name;
            Login.signInFormUI.inputFields[1].text = "secret1";
            Login.signInFormUI.submitButton.onClick.Invoke();
            Pump(() => UserAuthDatumHolder.UserAuthDatum?.UserDatum?.Username == name, 15000);
            return UserAuthDatumHolder.UserAuthDatum;
        }

        // Waits until the client plays a match: world loaded and, with a game server, admitted.
        protected static Matches.Match WaitForMatch()
        {
            Pump(() => Main.MainClientToMasterServer.Match?.WorldMode?.PlayerController != null, 20000);
            return Main.MainClientToMasterServer.Match;
        }

        public override void Dispose()
        {
            UserAuthDatumHolder.UserAuthDatum = null;
            base.Dispose();
        }
    }
}
