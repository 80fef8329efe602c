/*
 * One leaderboard row: username, integer experience and a float score, read from lowercase JSON
 * keys.
 */
using Newtonsoft.Json;
using System;

namespace Data
{
	[Serializable]
	public class LeaderboardDatum
	{
		[JsonProperty("username")]
		public string Username { get; set; }
		
		[JsonProperty("experience")]
		public int Experience { get; set; }

		[JsonProperty("score")]
		public float Score { get; set; }
	}
}
