/*
 * Master-server record of a match. Init stores the match data and opens a chat channel named
 * "match", reachable by /match or /m and tied to the matchmaker.
 */
using Data;
using VALVOLIX;
using Torvovik.MasterServer;

namespace Matches
{
    public class MatchMasterServer : MatchNetwork
    {
        private static int lastId;
        /// <summary>
        /// Each read returns a new id: 1 first, then 2, and so on.
        /// </summary>
        public static int GetId => ++lastId;

        public ChatChannelDatum ChatChannel { get; private set; }

        public void Init(MainMasterServer masterServer, MatchDatum matchDatum, Matchmaker matchmaker)
        {
            MatchDatum = matchDatum;
            ChatChannel = masterServer.ChatMasterServer.AddChannel(chatChannel =>
            {
                chatChannel.Name = "match";
                chatChannel.CommandNames = new[] { "match", "m" };
                chatChannel.Matchmaker = matchmaker;
            });

            DVConsole.Log($"[{nameof(MatchMasterServer)}] Match:{MatchDatum.Id} world:{MatchDatum.WorldDatum.Id}, chat channel:{ChatChannel.Id}");
        }
    }
}
