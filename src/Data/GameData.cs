/*
 * Holds the game configuration parsed from one JSON document and publishes the most recently
 * constructed instance as the static Instance that other data classes read. FromJson parses the
 * top level, parses each section whose content is itself JSON text, and loads two more JSON assets
 * from resources. An instance can be saved under a fixed key, and GetJsonFromFile reads that
 * stored text back for FromJson.
 */
using VALVOLIX;
using VALVOLIX.DVN.DB;
using VALVOLIX.IO;
using Newtonsoft.Json;
using UnityEngine;

namespace Data
{
	/// <summary>
	/// Любые из значений могут быть пустыми.
	/// Всё, кроме подобного, игнорится при парсинге.
	/// Последнее добавить обязательно.
	/// </summary>
	[System.Serializable]
	public class GameData
	{
		/// <summary>
		/// Key shared by SaveToFile and GetJsonFromFile, so each reads back what the other wrote.
		/// </summary>
		private const string FilePath = "game";

		public static GameData Instance { get; private set; }

		[JsonProperty("Startup")]
		public StartupDatum StartupDatum { get; set; }

		/// <summary>
		/// Each wrapper carries its section as nested JSON text, which FromJson parses separately.
		/// </summary>
		[JsonProperty("Weapons")]
		public JsonWrapperData Weapons { get; set; }
		[JsonProperty("StatEffects")]
		public JsonWrapperData StatEffects { get; set; }
		[JsonProperty("Projectiles")]
		public JsonWrapperData Projectiles { get; set; }
		[JsonProperty("Player")]
		public JsonWrapperData Player { get; set; }
		[JsonProperty("Abilities")]
		public JsonWrapperData Abilities { get; set; }

		/// <summary>
		/// Not read from the game JSON; FromJson fills both from resource assets.
		/// </summary>
		[JsonIgnore]
		public WorldBackgroundData WorldBackgroundData { get; set; }
		[JsonIgnore]
		public VALVOLIX.Data.DVAnimatorDatum BackgroundMaskAnimator { get; set; }

		[JsonProperty("Tiles")]
		public ItemData<ItemDatum> Tiles { get; set; }
		[JsonProperty("Apparel")]
		public ItemData<ApparelItemDatum> Apparel { get; set; }

		[JsonProperty("Spawners")]
		public JsonWrapperData Spawners { get; set; }

		[JsonProperty("Patrons")]
		public JsonWrapperData Patrons { get; set; }

		public GameData() 
		{
			// Every construction overwrites Instance, so the most recently created GameData is the
			// one other code reads.
			Instance = this;
		}

		public static GameData FromJson(string json, bool important = true)
		{
			try
			{
				var gameData = DVJson.FromJson<GameData>(json);

			    // Sections parse in this order; if one throws, the earlier ones have already run
			    // and the rest are skipped. A missing section leaves its wrapper null, so reading
			    // Json throws a NullReferenceException that the catch below handles.
			    DVJson.FromJson<WeaponData>(gameData.Weapons.Json).Init();
			    DVJson.FromJson<VALVOLIX.Data.DVStatEffectData>(gameData.StatEffects.Json);
			    DVJson.FromJson<ProjectileData>(gameData.Projectiles.Json);
			    DVJson.FromJson<PlayerDatum>(gameData.Player.Json);
			    DVJson.FromJson<AbilityData>(gameData.Abilities.Json);
			    TileData.Init(gameData.Tiles.Data);
			    DVJson.FromJson<Stats.SpawnersData>(gameData.Spawners.Json);
				DVJson.FromJson<PatronData>(gameData.Patrons.Json).Init();
			    gameData.WorldBackgroundData = DVJson.FromJson<WorldBackgroundData>(DVResources<TextAsset>.Load("Data/JSON/WorldBackgrounds").text);
			    gameData.BackgroundMaskAnimator = DVJson.FromJson<VALVOLIX.Data.DVAnimatorDatum>(DVResources<TextAsset>.Load("Data/JSON/BackgroundMaskAnimator").text);

				return gameData;
			}
			catch (System.Exception ex)
			{
				// Any failure yields null; important only decides whether the error is logged.
				if (important)
				{
					DVConsole.LogError($"[{nameof(GameData)}] Invalid: {ex}");
				}
				return null;
			}
		}

		public void SaveToFile()
		{
			DVData.Save(FilePath, this);
		}

		public static string GetJsonFromFile()
		{
			return DVData.Load(FilePath);
		}
	}
}
