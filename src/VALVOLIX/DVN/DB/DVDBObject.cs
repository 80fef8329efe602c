// Own code (VALVOLIX framework, missing from the first commit): the base of the database web API's records.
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
