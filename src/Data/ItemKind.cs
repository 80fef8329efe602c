/*
 * Classifies items as none, apparel or tile, with none as the zero default.
 */
using UnityEngine;


namespace Data {
    public enum ItemKind {
        none, apparel, tile
    }
}
