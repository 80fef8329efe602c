/*
 * Identifiers for tile cache groups, numbered implicitly from zero in declaration order.
 */
using UnityEngine;

namespace Tiles {
    public enum DVTileCacheId {
        Spawn,
        Wire, Wirable, Spawner,
        Door33, Key, Pickable, Decaying,
        Finish, 
        Weapon,
		Semaphore
    }
}
