/*
 * Settings change callbacks: the world scale one passes an int scale, and the UI scale one passes
 * nothing.
 */
using UnityEngine;

namespace Torvovik {
    public delegate void SettingsWorldScaleChangedHandler(int scale);
    public delegate void SettingsUIScaleChangedHandler();
}
