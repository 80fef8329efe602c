/*
 * Extends tile parameters with sub-part settings and applies the derived collider size, offset and
 * physics layer to a Unity BoxCollider2D. It also builds variants by overlaying one parameter set
 * on a copy of another.
 */
using System;
using VALVOLIX;
using Newtonsoft.Json;
using UnityEngine;

namespace Data
{
    [Serializable]
    public class DVTileParameters : BaseDVTileParameters
    {
        [JsonProperty("parts")] public BaseDVTileParameters[] Parts { get; set; }

        private bool initializedBefore;
        private Vector2 colliderSize;
        private Vector2 colliderOffset;
        private int layer;

        /// <summary>
        /// Works out the size, offset and layer once per instance and reuses them; each later call
        /// writes only the collider values that differ.
        /// </summary>
        public void InitCollider(BoxCollider2D collider)
        {
            if (!initializedBefore)
            {
                initializedBefore = true;
                colliderSize = GetColliderSize();
                colliderOffset = GetColliderOffset();
                layer = LayerMask.NameToLayer(Platform ? "PlatformTile" : "Tile");
            }

            if (collider.size != colliderSize) { collider.size = colliderSize; }
            if (collider.offset != colliderOffset) { collider.offset = colliderOffset; }
            var colliderGo = collider.gameObject; if (colliderGo.layer != layer) { colliderGo.layer = layer; }
        }

        /// <summary>
        /// Missing values fall back per axis: a platform defaults to 1 by 0.01 and other tiles to 1
        /// by 1. A non-null ColliderSize needs at least two entries.
        /// </summary>
        public Vector2 GetColliderSize() { return Platform ? new Vector2(ColliderSize?[0] ?? 1f, ColliderSize?[1] ?? 0.01f) : new Vector2(ColliderSize?[0] ?? 1f, ColliderSize?[1] ?? 1f); }
        /// <summary>
        /// The platform default offset of 0.495 plus half of the 0.01 height puts the thin
        /// collider's top edge at 0.5.
        /// </summary>
        public Vector2 GetColliderOffset() { return Platform ? new Vector2(ColliderOffset?[0] ?? 0f, ColliderOffset?[1] ?? 0.495f) : new Vector2(ColliderOffset?[0] ?? 0f, ColliderOffset?[1] ?? 0f); }

        private static DVTileParameters Clone(DVTileParameters from)
        {
            // MemberwiseClone is shallow, so arrays and nested objects such as Parts stay shared
            // with the source.
            return (DVTileParameters) from.MemberwiseClone();
        }

        /// <summary>
        /// Copies tileParameters, then serializes combineWith and reads that JSON into the copy
        /// through DVJson, so the combined values land on the copy and not on tileParameters.
        /// </summary>
        public static DVTileParameters Combine(DVTileParameters tileParameters, BaseDVTileParameters combineWith)
        {
            var result = Clone(tileParameters);
            DVJson.FromJsonTo(DVJson.ToJson(combineWith), result);
            return result;
        }
    }
}
