/*
 * Lists what can happen when a tile is killed: nothing, or a break.
 */
using UnityEngine;


namespace Data {
    public enum TileKilledEffect {
        NONE, BREAK
    }
}
