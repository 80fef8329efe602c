/*
 * Shows one notification line whose text is pulled from a getText callback on every frame, with
 * the current text passed in. It asks its owning NotificationsUI to remove it once duration
 * seconds have passed or the callback returns null. Init must run before the first Update.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Torvovik.UI
{
    public class NotificationUI : MonoBehaviour
    {
        public HackyTextOutline text;
        public NotificationGetTextHandler getText;
        NotificationsUI notificationsUI;
        float duration;
        float time;

        void Reset()
        {
            text = GetComponent<HackyTextOutline>();
        }

        public void Init(NotificationsUI notificationsUI, NotificationGetTextHandler getText, float duration)
        {
            this.notificationsUI = notificationsUI;
            this.getText = getText;
            this.duration = duration;
        }

        void Update()
        {
            time += Time.deltaTime;
            // The callback receives the current text so it can build on it, and returning null
            // ends the notification early.
            string newText = getText(text.text.text);
            if (time >= duration || newText == null)
            {
                notificationsUI.Remove(this);
            }
            else
            {
                text.text.text = newText;
            }
        }
    }
}
