/*
 * Lists world editor tools and declares an interface exposing a tile property's GameObject.
 */
using UnityEngine;

namespace GameModes.Tools {
    public enum EditTool {
        Tile, Eraser, Move,
		Wire, Picker, Fill, None
    }
    public interface IWorldEditorTileProperty {
        GameObject GameObject { get; }
    }
}
