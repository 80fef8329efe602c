/*
 * Describes per-tile settings parsed from JSON: flags, sizes, layers, collider values, art and
 * combat data, plus computed flags that other code reads. Computed members are marked JsonIgnore,
 * so they are never written back out. Decoration reads the tile's category through TileData, so
 * TileData should be filled before it is asked.
 */
using System;
using System.ComponentModel;
using System.Linq;
using VALVOLIX.Data;
using Newtonsoft.Json;
using Tiles;

namespace Data
{
    [Serializable]
    public class BaseDVTileParameters : ItemDatumParameters
    {
        [JsonProperty("platform")] public bool Platform { get; set; }
        [JsonProperty("mergeable")] public bool Mergeable { get; set; }
        [JsonProperty("force_merge")] public bool ForceMerge { get; set; }
        [JsonProperty("merge_ignore_same")] public bool MergeIgnoreSame { get; set; }
        [JsonProperty("smart")] public bool Smart { get; set; }
        [JsonProperty("pickable")] public bool Pickable { get; set; }
        /// <summary>
        /// The initializer supplies 1 when the JSON omits the key, and the DefaultValue attribute
        /// gives Json.NET the same default for its default-value handling; Width works the same
        /// way.
        /// </summary>
        [JsonProperty("height")][DefaultValue(1)] public int Height { get; set; } = 1;
        [JsonProperty("width")][DefaultValue(1)] public int Width { get; set; } = 1;

        [JsonProperty("effect")] public TileEffect Effect { get; set; }
        [JsonProperty("interact_channel_duration")] public int InteractChannelDurationMS { get; set; }
        [JsonProperty("can_hold_insertable")] public bool CanHoldInsertable { get; set; }

        /// <summary>
        /// Defaults to true, so a tile is solid unless its JSON says otherwise or one of the flags
        /// checked in IsCollidable turns it off.
        /// </summary>
        [JsonProperty("collidable")][DefaultValue(true)] public bool Collidable { get; set; } = true;

        /// <summary>
        /// Swimmable, climbable and pickable tiles are never solid even with Collidable true; for
        /// example, Collidable true with Swimmable true gives false.
        /// </summary>
        [JsonIgnore] public bool IsCollidable => Collidable && !Swimmable && !Climbable && !ClimbableH && !Pickable;

        /// <summary>
        /// A collidable gate or platform still counts for IsCollidable but is excluded here.
        /// </summary>
        [JsonIgnore] public bool IsAlwaysCollidable => IsCollidable && !Gate && !Platform;
        /// <summary>
        /// Width 2 by Height 1 gives true, and the default 1 by 1 gives false.
        /// </summary>
        [JsonIgnore] public bool HasManyParts => Width > 1 || Height > 1;

        public string GetFullArtPath(string art) { return fullArtPath ?? (fullArtPath = $"{DVTileObjectAnimator.ArtPath}{art}"); }

        [JsonProperty("tile_id")] public int TileId { get; set; }
        [JsonProperty("art_display_index")] public int ArtDisplayIndex { get; set; }
        [JsonProperty("editable_properties")] public string[] EditableProperties { get; set; }
        [JsonProperty("properties")] public DVTileProperties Properties { get; set; }
        [JsonProperty("layers")] public int[] Layers { get; set; }
        [JsonProperty("animator_size")] public int[] AnimatorSize { get; set; }
        [JsonProperty("swimmable")] public bool Swimmable { get; set; }
        [JsonProperty("climbable")] public bool Climbable { get; set; }
        [JsonProperty("climbable_h")] public bool ClimbableH { get; set; }
        [JsonProperty("wire")] public bool Wire { get; set; }
        [JsonProperty("wirable")] public bool Wirable { get; set; }
        [JsonProperty("gate")] public bool Gate { get; set; }
        [JsonProperty("ignore_projectiles")] public bool IgnoreProjectiles { get; set; }

        /// <summary>
        /// Layers are matched by number, with 1 for Insertable and 2 for Background; a null Layers
        /// makes all three of these flags false.
        /// </summary>
        [JsonIgnore] public bool Insertable => Layers != null && Layers.Contains(1);
        [JsonIgnore] public bool Background => Layers != null && Layers.Contains(2);
        /// <summary>
        /// Stricter than Background: [2] gives true, but [1, 2] gives false even though Background
        /// is true there.
        /// </summary>
        [JsonIgnore] public bool BackgroundOnly => Layers != null && Layers.Length == 1 && Layers[0] == 2;
        [JsonIgnore] public bool Decoration => TileData.Get(TileId).Category == "decoration";

        [JsonIgnore] public bool HasSecondSpriteRenderer => Swimmable;

        [JsonProperty("palette_animation_frame_index")][DefaultValue(-1)]
        public int PaletteAnimationFrameIndex { get; set; } = -1;
        [JsonProperty("surface")] public bool Surface { get; set; }
        [JsonProperty("surface_offset")] public int[] SurfaceOffset { get; set; }
        [JsonProperty("animator")] public DVAnimatorDatum Animator { get; set; }
        [JsonProperty("sorting_order")] public int SortingOrder { get; set; }
        [JsonProperty("health")] public int Health { get; set; }
        [JsonProperty("killed_effect")] public TileKilledEffect KilledEffect { get; set; }
        [JsonProperty("rotations")] public int[] Rotations { get; set; }
        [JsonProperty("colors")] public ItemColorDatum[] Colors { get; set; }
        [JsonProperty("collider_size")] public float[] ColliderSize { get; set; }
        [JsonProperty("collider_offset")] public float[] ColliderOffset { get; set; }
        [JsonProperty("weapon")] public WeaponDatum Weapon { get; set; }
        [JsonProperty("spawner")] public bool Spawner { get; set; }
        [JsonProperty("spawner_units")] public DVTileUnitDatum[] SpawnerUnits { get; set; }
        [JsonProperty("decaying")] public bool Decaying { get; set; }
        [JsonProperty("semaphore")] public bool Semaphore { get; set; }

        /// <summary>
        /// Cache filled by the first GetFullArtPath call; JsonIgnore keeps it out of serialized
        /// output.
        /// </summary>
        [JsonIgnore] private string fullArtPath;
    }
}
