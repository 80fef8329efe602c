using System;
using Data;
using VALVOLIX;
using VALVOLIX.DVN.DB;
using Xunit;

namespace Torvovik.Tests
{
    public class DatabaseTests : EngineTest
    {
        public DatabaseTests()
        {
            DVDBManager.DB_ADDRESS = Dvdb.Address;
        }

        private static string Call(Action<Action<string>, Action<DVNWebError>> call, out DVNWebError error)
        {
            string answer = null;
            DVNWebError failure = null;
            call(a => answer = a, e => failure = e);
            Pump(() => answer != null || failure != null);
            error = failure;
            return answer;
        }

        [Fact]
        public void SignUpThenSignIn()
        {
            string name = "user" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Call((ok, fail) => DVDBManager.POSTJson("users", new UserSignUpPostDatum { Email = name + "@mail.test", Username = name, Password = "secret1", PasswordConfirmation = "secret1" }.ToJsonWrapped("user"), ok, fail), out var signUpError);
            Assert.Null(signUpError);

            var auth = Call((ok, fail) => DVDBManager.POSTJson("auth", new UserAuthPostDatum { Login = name, Password = "secret1" }.ToJson(), ok, fail), out _).FromJson<UserAuthDatum>();
            var user = Call((ok, fail) => DVDBManager.GETJson("users/" + auth.UserDatum.Id, ok, fail), out _).FromJson<UserDatum>();

            Assert.False(string.IsNullOrEmpty(auth.AuthToken));
            Assert.Equal(name, user.Username);
        }

        [Fact]
        public void RefusedCallsReachOnErrorWithTheirErrors()
        {
            Call((ok, fail) => DVDBManager.POSTJson("auth", new UserAuthPostDatum { Login = "nobody", Password = "wrong" }.ToJson(), ok, fail), out var error);

            Assert.NotNull(error);
            Assert.NotEmpty(error.GetErrors());
            Assert.Contains("auth", error.ToString());
        }

        [Fact]
        public void WorldIsSavedAndReadBack()
        {
            var world = new WorldDatum { Name = "Saved", CreatorId = "1", Top = 10, Right = 20, Bottom = 0, Left = 0, Tiles = new byte[] { 1, 2, 3 } };
            var saved = Call((ok, fail) => DVDBManager.POSTJson("worlds", DVJson.ToJson(world), ok, fail), out _).FromJson<WorldDatum>();
            saved.Name = "Renamed";
            Call((ok, fail) => DVDBManager.PUTJson("worlds/" + saved.Id, DVJson.ToJson(saved, DVJson.SerializerSettingsInclude), ok, fail), out var putError);
            var read = Call((ok, fail) => DVDBManager.GETJson("worlds/" + saved.Id, ok, fail), out _).FromJson<WorldDatum>();

            Assert.Null(putError);
            Assert.Equal(("Renamed", 10, 20), (read.Name, read.Top, read.Right));
            Assert.Equal(world.Tiles, read.Tiles);
        }
    }
}
