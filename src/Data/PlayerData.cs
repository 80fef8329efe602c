/*
 * Defines player settings read from JSON: base movement values, animator data for each body part,
 * and a set of classes, each with stats and ability ids. Constructing a PlayerDatum stores it in
 * the static Instance, which GetClass searches, so a PlayerDatum must exist before GetClass is
 * called.
 */
using System;
using System.ComponentModel;
using System.Linq;
using VALVOLIX.Data;
using Newtonsoft.Json;

namespace Data
{
    [Serializable]
    public class PlayerAnimatorsData
    {
        [JsonProperty("head")] public DVAnimatorDatum Head { get; set; }
        [JsonProperty("torso")] public DVAnimatorDatum Torso { get; set; }
        [JsonProperty("torso_b")] public DVAnimatorDatum TorsoB { get; set; }
        [JsonProperty("legs")] public DVAnimatorDatum Legs { get; set; }
        [JsonProperty("legs_b")] public DVAnimatorDatum LegsB { get; set; }
    }

    [Serializable]
    public class PlayerClassDatum
    {
        [JsonProperty("id")] public int Id { get; set; }
        [JsonProperty("art")] public string Art { get; set; }
        [JsonProperty("health")] public float Health { get; set; }
        [JsonProperty("shield")] public float Shield { get; set; }
        [JsonProperty("abilities")] public int[] Abilities { get; set; }
        /// <summary>
        /// Both multipliers start at 1 when their keys are absent from the JSON.
        /// </summary>
        [JsonProperty("speed_multiplier")][DefaultValue(1)] public float SpeedMultiplier { get; set; } = 1f;
        [JsonProperty("sprint_speed_multiplier")][DefaultValue(1)] public float SprintSpeedMultiplier { get; set; } = 1f;
    }

    [Serializable]
    public class PlayerDatum
    {
        public static PlayerDatum Instance;

        [JsonProperty("classes")] public PlayerClassDatum[] Classes { get; set; }
        [JsonProperty("movement_speed")] public float MovementSpeed { get; set; }
        [JsonProperty("swim_speed")] public float SwimSpeed { get; set; }
        [JsonProperty("climb_speed")] public float ClimbSpeed { get; set; }
        [JsonProperty("climb_h_speed")] public float ClimbHSpeed { get; set; }
        [JsonProperty("jump_force")] public float JumpForce { get; set; }
        [JsonProperty("god_speed")] public float GodSpeed { get; set; }
        [JsonProperty("animators")] public PlayerAnimatorsData Animators { get; set; }

        public PlayerDatum() { Instance = this; }
        /// <summary>
        /// Returns the first class matching condition, or null. A match with null Abilities gets an
        /// empty array written back into the stored datum, so callers can iterate Abilities without
        /// a null check.
        /// </summary>
        public static PlayerClassDatum GetClass(Func<PlayerClassDatum, bool> condition)
        {
            var result = Instance.Classes.FirstOrDefault(condition);
            if (result != null) { result.Abilities = result.Abilities ?? new int[0]; }
            return result;
        }
    }
}
