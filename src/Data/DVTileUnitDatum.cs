/*
 * Holds the settings for a unit listed in a spawner tile's SpawnerUnits, read from JSON: health,
 * behaviour, movement speed and two weapon definitions.
 */
using System;
using Newtonsoft.Json;

namespace Data
{
    [Serializable]
    public class DVTileUnitDatum
    {
        [JsonProperty("health")] public int Health { get; set; }
        [JsonProperty("behaviour")] public DVTileUnitBehaviour Behaviour { get; set; }
        [JsonProperty("movement_speed")] public float MovementSpeed { get; set; }
        [JsonProperty("weapon")] public WeaponDatum Weapon { get; set; }
        [JsonProperty("behaviour_weapon")] public WeaponDatum BehaviourWeapon { get; set; }
    }
}
