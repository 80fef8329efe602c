/*
 * Declares the callback signature that receives the DVTileUnit that was killed.
 */
using JetBrains.Annotations;
using UnityEngine;

namespace Tiles {
    public delegate void DVTileUnitKilled(DVTileUnit tileUnit);
}
