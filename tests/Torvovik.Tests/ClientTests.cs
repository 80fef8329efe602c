using Torvovik.UI;
using VALVOLIX.IO;
using Xunit;

namespace Torvovik.Tests
{
    // The client as Main starts it, against the DVDB stand-in and the master (and its game server) running as their own processes.
    public class ClientTests : EngineTest
    {
        public ClientTests()
        {
            Modes.Boot("--master-server-port=" + Servers.MasterPort, "--dvdb-address=" + Dvdb.Address);
        }

        [Fact]
        public void StartsConnectsAndPassesTheVersionCheck()
        {
            Pump(() => DVData.Exists("game"), 15000);
            Assert.True(LoginMenuUI.Instance.signInFormUI.submitButton.interactable);
        }
    }
}
