/*
 * Generic JSON list of item definitions of type T, with a last_update integer.
 */
using VALVOLIX.DVN.DB;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Data
{
	[Serializable]
	public class ItemData<T> where T : ItemDatum
	{
		[JsonProperty("last_update")]
		public int LastUpdate { get; set; }

		[JsonProperty("data")]
		public List<T> Data { get; set; }
	}
}
