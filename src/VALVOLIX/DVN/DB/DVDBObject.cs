/*
 * Base for database records: Id maps to JSON "id", and any non-empty Id counts as existing in the
 * database.
 */
using System;
using Newtonsoft.Json;

namespace VALVOLIX.DVN.DB
{
    [Serializable]
    public class DVDBObject
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonIgnore]
        public virtual bool ExistsInDB => !string.IsNullOrEmpty(Id);
    }
}
