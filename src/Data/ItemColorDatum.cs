using VALVOLIX.DVN.DB;
using Newtonsoft.Json;
using System;

namespace Data
{
	/// <summary>
	/// Любые из значений могут быть пустыми.
	/// Всё, кроме подобного, игнорится при парсинге.
	/// Последнее добавить обязательно.
	/// </summary>
	[Serializable]
	public class ItemColorDatum
	{
		/// <summary>
		/// Named entry in a tile's colors list, with the value as an unsigned integer.
		/// </summary>
		[JsonProperty("name")]
		public string Name { get; set; }
		[JsonProperty("value")]
		public uint Value { get; set; }
	}
}
