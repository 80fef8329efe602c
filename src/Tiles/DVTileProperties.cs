/*
 * Holds the saved per-tile settings (animation, look, tile-group membership, wire power, decay and
 * spawning) that Newtonsoft reads through the JsonProperty attributes, and writes them back by
 * hand in ToJson. ToJson leaves out every value equal to its default, so a plain tile becomes a
 * small object. The default of -1 on AnimationIndex, AnimationFrameIndex and RespawnTimeMS matches
 * both the initializer and the value ToJson skips, so omitted keys read back as -1. Clone gives an
 * editable copy with its own Wires list. CompareJson uses the same writer to test two instances
 * for equality.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;

namespace Tiles
{
    [Serializable]
    public class DVTileProperties
    {
        /// <summary>
        /// Starts at -1, and ToJson leaves it out at -1; 0 is written because it differs from the
        /// default.
        /// </summary>
        [DefaultValue(-1)]
        [JsonProperty("animation_index")]
        public int AnimationIndex { get; set; } = -1;

        /// <summary>
        /// At -1, DVTileRendererUI falls back to the parameters' ArtDisplayIndex; any other value
        /// picks that sprite frame instead.
        /// </summary>
        [DefaultValue(-1)]
        [JsonProperty("animation_frame_index")]
        public int AnimationFrameIndex { get; set; } = -1;

        [JsonProperty("animator_offset_x")]
        public int AnimatorOffsetX { get; set; }

        [JsonProperty("animator_offset_y")]
        public int AnimatorOffsetY { get; set; }

        [JsonProperty("invisible")]
        public bool Invisible { get; set; }

        /// <summary>
        /// A null colour is left out of the JSON, and DVTileRendererUI passes the value to
        /// DVTile.GetColor.
        /// </summary>
        [JsonProperty("color")]
        public uint? Color { get; set; }

        [JsonProperty("triggered")]
        public bool Triggered { get; set; }

        /// <summary>
        /// DVTileRendererUI turns this into a Z rotation in degrees on the part's mask transform.
        /// </summary>
        [JsonProperty("rotation")]
        public int Rotation { get; set; }

        /// <summary>
        /// When true, DVTileRendererUI sets the part's x scale to -1.
        /// </summary>
        [JsonProperty("flip_x")]
        public bool FlipX { get; set; }

        [JsonProperty("tooltip")]
        public string Tooltip { get; set; }

        // Tile Groups

        [JsonProperty("part_index")]
        public int PartIndex { get; set; }

        /// <summary>
        /// MainPart, PartIndex and PartOf are cleared together by ResetParts.
        /// </summary>
        [JsonProperty("main_part")]
        public bool MainPart { get; set; }

        /// <summary>
        /// Written only when it differs from default(DVTilePosition), and then through its own
        /// ToJson.
        /// </summary>
        [JsonProperty("part_of")]
        public DVTilePosition PartOf { get; set; }

        // Wire Power

        [JsonProperty("wires")]
        public List<DVTilePosition> Wires { get; set; }

        /// <summary>
        /// Wire power and timing fields are stored here and written by ToJson only when non-zero or
        /// true.
        /// </summary>
        [JsonProperty("wire_on_power")]
        public int WireOnPower { get; set; }

        [JsonProperty("wire_off_power")]
        public int WireOffPower { get; set; }

        [JsonProperty("required_wire_power")]
        public int RequiredWirePower { get; set; }

        [JsonProperty("reversed_wire_power")]
        public bool ReversedWirePower { get; set; }

        [JsonProperty("wire_buffer_on_power")]
        public bool WireBufferOnPower { get; set; }

        [JsonProperty("wire_buffer_on_power_multiplier")]
        public int WireBufferOnPowerMultiplier { get; set; }

        /// <summary>
        /// Stored in milliseconds; GetWireOnDuration gives seconds.
        /// </summary>
        [JsonProperty("wire_on_duration")]
        public int WireOnDurationMS { get; set; }

        [JsonProperty("wire_off_duration")]
        public int WireOffDurationMS { get; set; }

        [JsonProperty("wire_duration_offset")]
        public int WireDurationOffsetMS { get; set; }

        [JsonProperty("decay_delay")]
        public int DecayDelayMS { get; set; }

        [JsonProperty("decay")]
        public bool Decay { get; set; }

        [JsonProperty("decay_on_delay")]
        public int DecayOnDelayMS { get; set; }

        [JsonProperty("decay_on")]
        public bool DecayOn { get; set; }

        // Spawner

        [DefaultValue(-1)]
        [JsonProperty("respawn_time")]
        public int RespawnTimeMS { get; set; } = -1;

        /// <summary>
        /// SpawnDelayMS, SpawnIntervalMS and the other MS fields use milliseconds, and the Get…
        /// properties below turn them into seconds.
        /// </summary>
        [JsonProperty("spawn_delay")]
        public int SpawnDelayMS { get; set; }

        [JsonProperty("spawn_interval")]
        public int SpawnIntervalMS { get; set; }

        [JsonProperty("max_spawned")]
        public int MaxSpawned { get; set; }

        /// <summary>
        /// Each Get… property divides by 1000f, so 1500 ms gives 1.5 seconds; the JsonIgnore keeps
        /// these out of Newtonsoft output.
        /// </summary>
        [JsonIgnore]
        public float GetDecayDelay => DecayDelayMS / 1000f;

        [JsonIgnore]
        public float GetDecayOnDelay => DecayOnDelayMS / 1000f;

        /// <summary>
        /// With the default RespawnTimeMS of -1 this gives -0.001.
        /// </summary>
        [JsonIgnore]
        public float GetRespawnTime => RespawnTimeMS / 1000f;

        [JsonIgnore]
        public float GetSpawnInterval => SpawnIntervalMS / 1000f;

        [JsonIgnore]
        public float GetSpawnDelay => SpawnDelayMS / 1000f;

        [JsonIgnore]
        public float GetWireOnDuration => WireOnDurationMS / 1000f;

        [JsonIgnore]
        public float GetWireOffDuration => WireOffDurationMS / 1000f;

        /// <summary>
        /// True only when both durations are non-zero; one zero duration, for example 500 on and 0
        /// off, gives false.
        /// </summary>
        [JsonIgnore]
        public bool HasWireOnOffDuration => WireOnDurationMS != 0 && WireOffDurationMS != 0;

        // editor params

        [JsonIgnore]
        public int EditorLayer { get; set; }

        /// <summary>
        /// Clears tile-group membership by putting all three part fields back to the values ToJson
        /// omits.
        /// </summary>
        public void ResetParts()
        {
            MainPart = false;
            PartIndex = 0;
            PartOf = default;
        }

        /// <summary>
        /// MemberwiseClone copies every field shallowly, so the Wires list is then replaced with a
        /// new list; adding to or removing from the clone's wires leaves the source list unchanged.
        /// A null from throws a NullReferenceException.
        /// </summary>
        public static DVTileProperties Clone(DVTileProperties from)
        {
            DVTileProperties properties = (DVTileProperties)from.MemberwiseClone();
            if (properties.Wires != null)
            {
                properties.Wires = new List<DVTilePosition>(properties.Wires);
            }

            return properties;
        }

        /// <summary>
        /// Two instances count as equal when their ToJson output matches as text; fields that
        /// ToJson skips, such as EditorLayer, do not affect the result.
        /// </summary>
        public static bool CompareJson(DVTileProperties a, DVTileProperties b)
        {
            return Clone(a).AsJson() == Clone(b).AsJson();
        }

        /// <summary>
        /// Serializes into an in-memory string through ToJson.
        /// </summary>
        public string AsJson()
        {
            StringWriter stringWriter = new StringWriter();
            JsonTextWriter writer = new JsonTextWriter(stringWriter);
            ToJson(writer);
            return stringWriter.ToString();
        }

        /// <summary>
        /// Writes properties in a fixed order, and CompareJson depends on that order being the same
        /// every time. Each value goes through a ToJsonProperty overload that drops defaults, so a
        /// property missing from the output means it held its default.
        /// </summary>
        public void ToJson(JsonTextWriter writer)
        {
            writer.WriteStartObject();

            ToJsonProperty(writer, "animator_offset_x", AnimatorOffsetX);
            ToJsonProperty(writer, "animator_offset_y", AnimatorOffsetY);

            ToJsonProperty(writer, "animation_index", AnimationIndex, -1);
            ToJsonProperty(writer, "animation_frame_index", AnimationFrameIndex, -1);
            ToJsonProperty(writer, "invisible", Invisible);
            ToJsonProperty(writer, "color", Color);
            ToJsonProperty(writer, "triggered", Triggered);
            ToJsonProperty(writer, "rotation", Rotation);
            ToJsonProperty(writer, "flip_x", FlipX);
            ToJsonProperty(writer, "tooltip", Tooltip);

            ToJsonProperty(writer, "part_index", PartIndex);
            ToJsonProperty(writer, "main_part", MainPart);
            if (PartOf != default)
            {
                writer.WritePropertyName("part_of");
                PartOf.ToJson(writer);
            }

            // A null list and an empty list both leave out the "wires" key.
            if (Wires != null && Wires.Count > 0)
            {
                writer.WritePropertyName("wires");
                writer.WriteStartArray();

                for (int i = 0, iMax = Wires.Count; i < iMax; i++)
                {
                    Wires[i].ToJson(writer);
                }

                writer.WriteEndArray();
            }

            ToJsonProperty(writer, "wire_on_power", WireOnPower);
            ToJsonProperty(writer, "wire_off_power", WireOffPower);
            ToJsonProperty(writer, "required_wire_power", RequiredWirePower);
            ToJsonProperty(writer, "reversed_wire_power", ReversedWirePower);
            ToJsonProperty(writer, "wire_buffer_on_power", WireBufferOnPower);
            ToJsonProperty(writer, "wire_buffer_on_power_multiplier", WireBufferOnPowerMultiplier);
            ToJsonProperty(writer, "wire_on_duration", WireOnDurationMS);
            ToJsonProperty(writer, "wire_off_duration", WireOffDurationMS);
            ToJsonProperty(writer, "wire_duration_offset", WireDurationOffsetMS);

            ToJsonProperty(writer, "decay_delay", DecayDelayMS);
            ToJsonProperty(writer, "decay", Decay);
            ToJsonProperty(writer, "decay_on_delay", DecayOnDelayMS);
            ToJsonProperty(writer, "decay_on", DecayOn);

            ToJsonProperty(writer, "respawn_time", RespawnTimeMS, -1);
            ToJsonProperty(writer, "spawn_delay", SpawnDelayMS);
            ToJsonProperty(writer, "spawn_interval", SpawnIntervalMS);
            ToJsonProperty(writer, "max_spawned", MaxSpawned);

            writer.WriteEndObject();
        }

        /// <summary>
        /// Writes name and value only when the value differs from defaultValue; for example, 0 with
        /// default 0 writes nothing, and 0 with default -1 writes 0.
        /// </summary>
        private void ToJsonProperty(JsonTextWriter writer, string name, int value, int defaultValue = 0)
        {
            if (value != defaultValue)
            {
                writer.WritePropertyName(name);
                writer.WriteValue(value);
            }
        }

        /// <summary>
        /// A null colour matches the null default and is skipped.
        /// </summary>
        private void ToJsonProperty(JsonTextWriter writer, string name, uint? value, uint? defaultValue = default)
        {
            if (value != defaultValue)
            {
                writer.WritePropertyName(name);
                writer.WriteValue(value);
            }
        }

        private void ToJsonProperty(JsonTextWriter writer, string name, bool value, bool defaultValue = false)
        {
            if (value != defaultValue)
            {
                writer.WritePropertyName(name);
                writer.WriteValue(value);
            }
        }

        /// <summary>
        /// Uses string value equality, so a null tooltip is skipped.
        /// </summary>
        private void ToJsonProperty(JsonTextWriter writer, string name, string value, string defaultValue = default)
        {
            if (value != defaultValue)
            {
                writer.WritePropertyName(name);
                writer.WriteValue(value);
            }
        }
    }
}
