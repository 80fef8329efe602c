/*
 * Assigns tiles explicit numeric ids that are sparse, so casting an arbitrary int can produce an
 * unnamed TileId.
 */
using UnityEngine;


namespace Data {
    public enum TileId {
        Box = 20,
        Barrel = 21,
        Finish = 22,
        Weapon = 28,
        Door = 33,
        Flag = 35,
        Experience = 42,
        Coin = 43,
        Ghost = 31,

        TestTile = 999999999
    }
}
