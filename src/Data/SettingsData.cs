/*
 * Wraps the array of resolutions read from JSON.
 */
using Newtonsoft.Json;
using System;
using UnityEngine;

namespace Data
{
	[Serializable]
	public class SettingsData
	{
		[JsonProperty("resolutions")]
		public ResolutionDatum[] Resolutions { get; set; }
	}
}
