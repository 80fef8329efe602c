/*
 * MatchDBDatum mirrors a stored match record, while MatchDatum describes a match to run and
 * derives whether it needs a server and whether it is the lobby.
 */
using VALVOLIX.DVN.DB;
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using UnityEngine;

namespace Data
{
	/// <summary>
	/// Любые из значений могут быть пустыми.
	/// Всё, кроме подобного, игнорится при парсинге.
	/// Последнее добавить обязательно.
	/// </summary>
	public class MatchDBDatum : DVDBObject
	{
		[JsonProperty("archived")]
		public bool Archived { get; set; }

		[JsonProperty("port")]
		public int Port { get; set; }

		[JsonProperty("world_id")]
		public string WorldId { get; set; }

		[JsonProperty("world_mode")]
		public WorldDatumMode WorldMode { get; set; }

		[JsonProperty("editor")]
		public bool Editor { get; set; }

		[JsonProperty("currently_playing")]
		public int CurrentlyPlaying { get; set; }

		[JsonProperty("user_ids")]
		public string[] UserIds { get; set; }
	}

	[Serializable]
	public class MatchDatum
	{
		public int Id { get; set; }

		public int Port { get; set; }

		public WorldDatum WorldDatum { get; set; }

		public int Duration { get; set; }

		public bool Editor { get; set; }

		/// <summary>
		/// True for every non-editor match; editor matches need no server.
		/// </summary>
		[JsonIgnore]
		public bool RequireServer { get { return !Editor; } }

		/// <summary>
		/// Compares the world id with the lobby id from startup data; WorldDatum and
		/// GameData.Instance must both be set, or this throws.
		/// </summary>
		[JsonIgnore]
		public bool IsLobby { get { return WorldDatum.Id == GameData.Instance.StartupDatum.LobbyWorldId; } }
	}
}
