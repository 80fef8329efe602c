/*
 * Names the movement or attack behaviours a tile unit can have, including none.
 */
using UnityEngine;


namespace Data {
    public enum DVTileUnitBehaviour {
        none, flying, walking, always_attacking
    }
}
