/*
 * Sorts audio into SFX, Music and UI kinds, with SFX as the zero default.
 */
using UnityEngine;

namespace Torvovik.Audio
{
    public enum AudioKind
    {
        SFX, Music, UI
    }
}
