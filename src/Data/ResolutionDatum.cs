/*
 * Stored screen size; AsResolution builds a Unity Resolution from it and takes the refresh rate
 * from the current screen on each read.
 */
using Newtonsoft.Json;
using System;
using UnityEngine;

namespace Data
{
	[Serializable]
	public class ResolutionDatum
	{
		[JsonProperty("width")]
		public int Width { get; set; }
		[JsonProperty("height")]
		public int Height { get; set; }

		[JsonIgnore]
		public Resolution AsResolution
		{
			get
			{
				return new Resolution{width = Width, height = Height, 
					refreshRate = Screen.currentResolution.refreshRate};
			} 
		}
	}
}
