/*
 * User settings persisted as JSON under snake_case keys: scales, four volume levels, vsync, frame
 * cap, a network stats toggle and corpse duration.
 */
using Newtonsoft.Json;
using System;

namespace Data
{
	[Serializable]
	public class SavedSettingsData
	{
		[JsonProperty("world_scale")]
		public int WorldScale { get; set; }
		[JsonProperty("ui_scale")]
		public int UIScale { get; set; }
		/// <summary>
		/// Volumes are plain integers; no range is enforced here.
		/// </summary>
		[JsonProperty("master_volume")]
		public int MasterVolume { get; set; }
		[JsonProperty("music_volume")]
		public int MusicVolume { get; set; }
		[JsonProperty("sfx_volume")]
		public int SFXVolume { get; set; }
		[JsonProperty("ui_volume")]
		public int UIVolume { get; set; }
		[JsonProperty("v_sync")]
		public bool VSync { get; set; }
		[JsonProperty("max_fps")]
		public int MaxFPS { get; set; }
		[JsonProperty("net_stats")]
		public bool NetStats { get; set; }
		
		[JsonProperty("corpse_duration")]
		public int CorpseDuration { get; set; }
	}
}
