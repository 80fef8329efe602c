/*
 * Enumerates the slots apparel can occupy: seven base slots plus two suffixed variants.
 */
using UnityEngine;

namespace Data {
    public enum ApparelSlot {
        skin,
        head_accessory,
        face_accessory,
        head,
        torso,
        legs,
        feet,

        head_f,
        face_accessory_f
    }
}
