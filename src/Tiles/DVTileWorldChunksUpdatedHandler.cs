/*
 * Declares a parameterless callback for world chunk updates that carries no chunk data.
 */
using UnityEngine;

namespace Tiles {
    public delegate void DVTileWorldChunksUpdatedHandler();
}
