/*
 * Startup info from game data; MatchDatum.IsLobby compares against LobbyWorldId, and the server_ip
 * key maps to ServerIPPort.
 */
using Newtonsoft.Json;
using System;

namespace Data
{
	[Serializable]
	public class StartupDatum
	{
		[JsonProperty("version")]
		public string Version { get; set; }
		[JsonProperty("server_ip")]
		public string ServerIPPort { get; set; }
		[JsonProperty("announcement")]
		public string Announcement { get; set; }
		[JsonProperty("lobby_world_id")]
		public string LobbyWorldId { get; set; }
	}
}
