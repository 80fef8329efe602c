/*
 * Section whose payload is itself JSON text, kept as a string.
 */
using Newtonsoft.Json;
using System;

namespace Data
{
	[Serializable]
	public class JsonWrapperData
	{
		[JsonProperty("last_update")]
		public int LastUpdate { get; set; }
		[JsonProperty("json")]
		public string Json { get; set; }
	}
}
