using VALVOLIX.Data;
using VALVOLIX.DVN;
using VALVOLIX.DVN.DB;
using VALVOLIX.IO;
using Newtonsoft.Json;
using Torvovik;
using Torvovik.UI;
using System;
using UnityEngine;

namespace Data
{
	/// <summary>
	/// Любые из значений могут быть пустыми.
	/// Всё, кроме подобного, игнорится при парсинге.
	/// Последнее добавить обязательно.
	/// </summary>
	[System.Serializable]
	public class ApparelItemDatum : ItemDatum
	{
		// Определяет, нужно ли подгружать какую-либо часть тела из apparel сервера, если у игрока нет одетого apparel.
		public const string DEFAULT_SKIN = "584dd63fec6c86000af25ae9"; // Любой скин по умолчанию для торса и ног.
		public const string DEFAULT_TORSO = "584f10c818494d00096f8fd7"; // Только для торса.
		public const string DEFAULT_LEGS = "584fe200bca0550009f3e581"; // Только для ног.

		private static string GetSkinArtPath(string slot)
		{
			return "null_" + slot;
		}

		/// <summary>
		/// A known itemId wins. Otherwise the skin category gets DEFAULT_SKIN in any slot, torso
		/// and legs get their own defaults, and other slots return null.
		/// </summary>
		public static ApparelItemDatum GetOrDefault(ApparelSlot slot, string itemId = null, string itemCategory = null)
		{
			ApparelItemDatum result = itemId == null ? null : Find(
				(item) => item.Id == itemId
			, slot);
			if (result != null) { return result; }

			if (itemCategory == ApparelSlot.skin.ToString())
			{
				result = Find(
					(item) => item.Id == DEFAULT_SKIN
				, slot);
			}
			else if (slot == ApparelSlot.torso)
			{
				result = Find(
					(item) => item.Id == DEFAULT_TORSO
				, slot);
			}
			else if (slot == ApparelSlot.legs)
			{
				result = Find(
					(item) => item.Id == DEFAULT_LEGS
				, slot);
			}

			return result;
		}

		private static ApparelItemDatum Find(Predicate<ApparelItemDatum> match, ApparelSlot slot)
		{
			ApparelItemDatum result = GameData.Instance.Apparel.Data.Find(match);

			// A skin entry without art gets a per-slot placeholder path, for example "null_legs"
			// in the legs slot.
			if (result != null && string.IsNullOrEmpty(result.Art))
			{
				if (result.Category == ApparelSlot.skin.ToString())
				{
					// The entry is cloned first so the shared entry in GameData keeps its empty
					// Art.
					result = Clone(result);
					result.Art = GetSkinArtPath(slot.ToString());
				}
			}

			return result;
		}

		public static ApparelItemDatum Clone(ApparelItemDatum from)
		{
			// MemberwiseClone is shallow: reference-typed fields stay shared with the source.
			return (ApparelItemDatum)from.MemberwiseClone();
		}
	}

	[System.Serializable]
	public class ApparelItemDatumParameters : ItemDatumParameters
	{
		[JsonProperty("restrict_categories")]
		public string[] RestrictCategories { get; set; }
		[JsonProperty("head_mask")]
		public string HeadMask { get; set; }
		[JsonProperty("ignore_mask")]
		public bool IgnoreMask { get; set; }
		[JsonProperty("animator")]
		public VALVOLIX.Data.DVAnimatorDatum Animator { get; set; }
	}
}
