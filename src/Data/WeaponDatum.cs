/*
 * One weapon's stats as JSON: art, element, damage, timing, and the projectile count, speed,
 * spread, pierce, inaccuracy and id.
 */
using System;
using System.ComponentModel;
using Newtonsoft.Json;
using VALVOLIX.Data;

namespace Data
{
    [Serializable]
    public class WeaponDatum
    {
        [JsonProperty("id")] public int Id { get; set; }
        [JsonProperty("art")] public string Art { get; set; }
        [JsonProperty("element")] public DVStatModifierElement Element { get; set; }
        [JsonProperty("damage")] public float Damage { get; set; }
        /// <summary>
        /// The initializer keeps the multiplier at 1 when the JSON omits it, so damage is left
        /// unscaled.
        /// </summary>
        [JsonProperty("damage_multiplier")][DefaultValue(1)] public float DamageMultiplier { get; set; } = 1f;
        [JsonProperty("attack_speed")] public float AttackSpeed { get; set; }
        [JsonProperty("reload_speed")] public float ReloadSpeed { get; set; }
        [JsonProperty("projectiles")] public int Projectiles { get; set; }
        [JsonProperty("projectile_speed")] public float ProjectileSpeed { get; set; }
        [JsonProperty("projectiles_per_attack")] public int ProjectilesPerAttack { get; set; }
        [JsonProperty("projectiles_per_attack_spread")] public int ProjectilesPerAttackSpread { get; set; }
        [JsonProperty("projectile_pierce")] public int ProjectilePierce { get; set; }
        [JsonProperty("projectile_inaccuracy")] public float ProjectileInaccuracy { get; set; }
        [JsonProperty("projectile_id")] public int ProjectileId { get; set; }
    }
}
