/*
 * Owns the list of live notifications and instantiates each from a prefab under this transform. It
 * keeps this panel active only while at least one notification exists. The string overload wraps
 * fixed text in a callback that ignores the current text, with a default of 5 seconds.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Torvovik.UI
{
    public class NotificationsUI : MonoBehaviour
    {
        public GameObject notificationUIResource;
        readonly List<NotificationUI> notificationUIs = new List<NotificationUI>();

        public NotificationUI Add(NotificationGetTextHandler getText, float duration)
        {
            NotificationUI notificationUI = Instantiate(notificationUIResource, transform).GetComponent<NotificationUI>();
            notificationUI.Init(this, getText, duration);
            notificationUIs.Add(notificationUI);
            // This reactivates the panel in case RemoveAll or the last Remove hid it.
            gameObject.SetActive(true);
            return notificationUI;
        }

        public void Add(string text, float duration = 5)
        {
            Add((currentText) => text, duration);
        }

        public void Remove(NotificationUI notificationUI)
        {
            notificationUIs.Remove(notificationUI);
            Destroy(notificationUI.gameObject);

            // Hiding the empty panel keeps its background from showing with no lines in it.
            if (notificationUIs.Count == 0)
            {
                gameObject.SetActive(false);
            }
        }

        public void RemoveAll()
        {
            foreach (NotificationUI notificationUI in notificationUIs)
            {
                Destroy(notificationUI.gameObject);
            }
            // The list is cleared after the loop so it is not changed while being iterated.
            notificationUIs.Clear();
            gameObject.SetActive(false);
        }
    }
}
