/*
 * Shows one child of menus at a time, chosen by the sidebar toggle whose name matches that child's
 * name. It turns the default toggle back on at Awake and when disabled, so the panel reopens on
 * its default menu.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Torvovik.UI
{
    public class SidebarMenuSelectUI : MonoBehaviour
    {
        public Transform sidebar;
        public Transform menus;
        public Toggle[] sidebarToggles;
        public Toggle defaultOn;

        private void Reset()
        {
            sidebar = transform.Find("Sidebar");
            menus = transform.Find("Menus");

            GetSidebarToggles();
        }

        private void Awake()
        {
            foreach (Toggle toggle in sidebarToggles)
            {
                // Each listener captures its own toggle, so OnToggleMenu knows which one changed.
                toggle.onValueChanged.AddListener(value => { OnToggleMenu(toggle, value); });
            }

            if (defaultOn != null)
                defaultOn.isOn = true;
        }

        // On Disable this component.
        private void OnDisable()
        {
            if (defaultOn != null)
                defaultOn.isOn = true;
        }

        public void ToggleMenu(Toggle toggle, bool value = true)
        {
            toggle.isOn = value;
        }

        private void OnToggleMenu(Toggle toggle, bool value)
        {
            foreach (Transform t in menus)
            {
                // A child stays active only when its name equals the toggle's name and the toggle
                // turned on; a toggle turning off hides every menu.
                t.gameObject.SetActive(toggle.name == t.name & value);
            }
        }

        public void GetSidebarToggles()
        {
            sidebarToggles = sidebar.GetComponentsInChildren<Toggle>(true);
        }
    }
}
