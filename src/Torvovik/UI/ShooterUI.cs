/*
 * Holds references to a weapon image and a projectile count text for other code to fill in.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Torvovik.UI
{
    public class ShooterUI : MonoBehaviour
    {
        public Image weaponImage;
        public Text projectilesText;
    }
}
