using VALVOLIX.DVN.DB;
using Newtonsoft.Json;
using System;
using UnityEngine;

namespace Data
{
	/// <summary>
	/// Любые из значений могут быть пустыми.
	/// Всё, кроме подобного, игнорится при парсинге.
	/// Последнее добавить обязательно.
	/// </summary>
	[Serializable]
	public class WorldLeaderboardsDatum
	{
		[JsonProperty("user_id")]
		public string UserId { get; set; }
		[JsonProperty("world_id")]
		public string WorldId { get; set; }
		/// <summary>
		/// Same WorldDatumMode type and "world_mode" key as MatchDBDatum, so both read it alike.
		/// </summary>
		[JsonProperty("world_mode")]
		public WorldDatumMode WorldMode { get; set; }
		[JsonProperty("value")]
		public float Value { get; set; }
	}
}
