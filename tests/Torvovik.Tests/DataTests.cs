using Data.Stats;
using VALVOLIX;
using Xunit;

namespace Torvovik.Tests
{
    public class DataTests : EngineTest
    {
        [Fact]
        public void EmptySessionStatsSerialiseAsEmpty()
        {
            // The game server only sends session stats that are not "{}" (deltas: zero counters are absent).
            Assert.Equal("{}", DVJson.ToJson(new UserStatsGameMode()));
            // The whole record must come out empty as well, not only its per-mode part.
            Assert.Equal("{}", DVJson.ToJson(new UserStats()));
        }
    }
}
