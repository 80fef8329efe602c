/*
 * Tints an image with a set color while a toggle is on, and restores the color captured in Awake
 * when it is off.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Torvovik.UI
{
    public class SetImageColorUI : MonoBehaviour
    {
        public Toggle toggle;
        public Image image;
        public Color color;

        private Color defaultColor;
        
        private void Awake()
        {
            // Read once, so toggling off overwrites any later change to the image's color.
            defaultColor = image.color;
            
            toggle.onValueChanged.AddListener((bool isOn) => { image.color = isOn ? color : defaultColor; });
        }
    }
}
