/*
 * Lists the two kinds an ability can be, active or passive.
 */
using UnityEngine;


namespace Data {
    public enum AbilityKind {
        active,
        passive,
    }
}
