/*
 * Lists world game modes stored in one byte: Adventure, Runner and Deathmatch.
 */
using UnityEngine;


namespace Data {
    public enum WorldDatumMode : byte {
        Adventure, Runner, Deathmatch
    }
}
