/*
 * Chat channel record: id, name and command names are serialized, while the connection list and
 * matchmaker are runtime-only and ignored by JSON.
 */
using VALVOLIX.DVN;
using Torvovik.MasterServer;
using System.Collections.Generic;

namespace Data
{
	[System.Serializable]
	public class ChatChannelDatum
	{
		public int Id { get; set; }
		public string Name { get; set; }
		public string[] CommandNames { get; set; }

		[Newtonsoft.Json.JsonIgnore]
		public List<DVNConnection> Connections { get; set; }
		[Newtonsoft.Json.JsonIgnore]
		public Matchmaker Matchmaker { get; set; }
	}
}
