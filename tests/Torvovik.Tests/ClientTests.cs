using Torvovik.UI;
using VALVOLIX.IO;
using Xunit;

namespace Torvovik.Tests
{
    public class ClientTests : ClientTest
    {
        [Fact]
        public void SignsInAndJoinsTheLobbyOnTheGameServer()
        {
            SignIn();
            var match = WaitForMatch();
            Assert.Equal("000000000000000000000001", match.MatchDatum.WorldDatum.Id);
            Assert.False(Login.gameObject.activeSelf);
        }
    }
}
