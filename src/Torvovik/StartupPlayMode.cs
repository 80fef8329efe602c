/*
 * Selects the startup play mode, either Torvovik or TestMode, with Torvovik as the default.
 */
using UnityEngine;


namespace Torvovik {
    public enum StartupPlayMode {
        Torvovik, TestMode
    }
}
