/*
 * Creates a GUIHolder object in Awake that other code can parent GUI under, and shows or hides it
 * from input. ToggleGUIOn forces the GUI on, and otherwise ToggleGUI flips it. GUIHolder is
 * static, so the holder from the most recent Awake is the one exposed.
 */
using UnityEngine;

namespace Torvovik.UI
{
    public class GUIToggler : MonoBehaviour
    {
        public static GameObject GUIHolder { get; private set; }
        bool GUIEnabled = true;

        void Awake()
        {
            GUIHolder = new GameObject("GUIHolder");
            GUIHolder.transform.SetParent(transform, false);
        }

        void Update()
        {
            if (TorvovikInput.ToggleGUIOn)
            {
                ToggleGUI(true);
            }
            else if (TorvovikInput.ToggleGUI)
            {
                ToggleGUI(!GUIEnabled);
            }
        }

        void ToggleGUI(bool value)
        {
            // An unchanged value returns early, so SetActive runs only on a real change.
            if (GUIEnabled == value)
            {
                return;
            }
            GUIHolder.SetActive(GUIEnabled = value);
        }
    }
}
