/*
 * Marks a world as private or public in one byte, with Private as zero.
 */
using UnityEngine;


namespace Data {
    public enum WorldDatumStatus : byte {
        Private, Public
    }
}
