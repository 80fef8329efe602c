/*
 * Holds projectile and projectile-effect definitions read from JSON, plus the small records they
 * use: events that pair a trigger with an effect name, and unit triggers listed by abilities.
 * Constructing ProjectileData sets the static Instance, and the static lookups search that
 * instance.
 */
using System;
using System.Linq;
using VALVOLIX.Data;
using Newtonsoft.Json;

namespace Data
{
    [Serializable]
    public class ProjectileData
    {
        public static ProjectileData Instance = null;

        [JsonProperty("Projectiles")] public ProjectileDatum[] Projectiles { get; set; }
        [JsonProperty("ProjectileEffects")] public ProjectileEffectDatum[] ProjectileEffects { get; set; }

        public ProjectileData() { Instance = this; }
        /// <summary>
        /// Both lookups return the first match or null, and they throw when Instance or the
        /// searched array is still null.
        /// </summary>
        public static ProjectileDatum Get(Func<ProjectileDatum, bool> condition) { return Instance.Projectiles.FirstOrDefault(condition); }
        public static ProjectileEffectDatum GetEffect(Func<ProjectileEffectDatum, bool> condition) { return Instance.ProjectileEffects.FirstOrDefault(condition); }
    }

    [Serializable]
    public class ProjectileDatum
    {
        [JsonProperty("id")] public int Id { get; set; }
        [JsonProperty("art")] public string Art { get; set; }
        [JsonProperty("audio")] public string Audio { get; set; }
        [JsonProperty("size")] public int Size { get; set; }
        [JsonProperty("length")] public int Length { get; set; }
        [JsonProperty("rotation")] public bool Rotation { get; set; }
        [JsonProperty("events")] public ProjectileEventDatum[] Events { get; set; }
        [JsonProperty("animator")] public DVAnimatorDatum Animator { get; set; }
    }

    [Serializable]
    public class ProjectileEffectDatum
    {
        [JsonProperty("id")] public int Id { get; set; }
        [JsonProperty("art")] public string Art { get; set; }
        [JsonProperty("kind")] public ProjectileEffectKind Kind { get; set; }
        [JsonProperty("radius")] public float Radius { get; set; }
        [JsonProperty("damage")] public float Damage { get; set; }
        [JsonProperty("damage_element")] public DVStatModifierElement DamageElement { get; set; }
        [JsonProperty("animator")] public DVAnimatorDatum Animator { get; set; }
    }

    [Serializable]
    public class ProjectileEventDatum
    {
        /// <summary>
        /// Refers to an effect by a string, unlike the int Id on ProjectileEffectDatum.
        /// </summary>
        [JsonProperty("projectile_effect")] public string ProjectileEffect { get; set; }
        [JsonProperty("trigger")] public ProjectileEventTrigger Trigger { get; set; }
    }

    [Serializable]
    public class UnitTriggerDatum
    {
        /// <summary>
        /// Listed in AbilityDatum.Triggers, each entry pairing a kind with an integer value.
        /// </summary>
        [JsonProperty("kind")] public UnitTriggerKind Kind { get; set; }
        [JsonProperty("value")] public int Value { get; set; }
    }
}
