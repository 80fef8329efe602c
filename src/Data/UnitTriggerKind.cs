/*
 * Names kinds of unit triggers, either adding an effect or a jump.
 */
using UnityEngine;


namespace Data {
    public enum UnitTriggerKind {
        add_effect, jump
    }
}
