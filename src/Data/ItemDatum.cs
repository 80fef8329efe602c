using VALVOLIX;
using VALVOLIX.DVN;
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
	[Serializable]
    public class ItemDatum : VALVOLIX.DVN.DB.DVDBObject
    {
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("kind")]
        public ItemKind Kind { get; set; }
        [JsonProperty("category")]
        public string Category { get; set; }
        [JsonProperty("art")]
        public string Art { get; set; }
        [JsonProperty("description")]
        public string Description { get; set; }
        [JsonProperty("drop_chance")]
        public float DropChance { get; set; }
        [JsonProperty("rarity")]
        public string Rarity { get; set; }
        [JsonProperty("base")]
        public bool Base { get; set; }
        /// <summary>
        /// Kept as a raw JSON string and parsed on demand into the matching type, for example
        /// ApparelItemDatumParameters in UserApparelDatum.
        /// </summary>
        [JsonProperty("parameters")]
        public string Parameters { get; set; } // ItemDatumParameters
    }

    /// <summary>
    /// Любые из значений могут быть пустыми.
    /// Всё, кроме подобного, игнорится при парсинге.
    /// Последнее добавить обязательно.
    /// </summary>
    [Serializable]
    public class ItemDatumParameters : VALVOLIX.DVN.DB.DVDBObject
	{
        /// <summary>
        /// A public field rather than a property. A missing color reads as 0xFFFFFF through both
        /// the initializer and DefaultValue.
        /// </summary>
        [DefaultValue(0xFFFFFF)]
        [JsonProperty("color")]
        public uint Color = 0xFFFFFF;
	}
}
