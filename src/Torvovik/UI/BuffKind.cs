/*
 * Classifies buffs as good, bad or neutral, with Good as zero.
 */
using UnityEngine;


namespace Torvovik.UI {
    public enum BuffKind {
        Good, Bad, Neutral
    }
}
