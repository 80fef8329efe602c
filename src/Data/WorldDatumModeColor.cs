/*
 * Pairs each world mode with a 24-bit hex display colour as uint.
 */
using UnityEngine;


namespace Data {
    public enum WorldDatumModeColor : uint {
        Adventure = 0xaaff16,
        Runner = 0x16aaff,
        Deathmatch = 0xffcc16
    }
}
