/*
 * Sets the hardware cursor every frame: the centred world cursor while UseWorldCursor is on and
 * the pointer is not over UI, otherwise the system default. The doubled texture is used when the
 * saved UI scale is exactly 2.
 */
using UnityEngine;

namespace Torvovik.UI
{
    public class CursorUI : MonoBehaviour
    {
        public static CursorUI Instance { get; private set; }

        public Texture2D worldCursor;
        public Texture2D worldCursor2X;
        public bool UseWorldCursor { get; set; }

        private void Awake()
        {
            Instance = this;
        }

        private void Update()
        {
            // Update always passes true, so each frame's result depends only on UseWorldCursor and
            // the pointer position.
            UpdateCursor(true);
        }

        public void UpdateCursor(bool useWorldCursor)
        {
            if (UseWorldCursor && !MainUI.Instance.EventSystem.IsPointerOverGameObject() && useWorldCursor)
            {
                var cursor = Settings.SavedSettingsData.UIScale == 2 ? worldCursor2X : worldCursor;
                // The hotspot is the texture centre, e.g. (16, 16) for a 32×32 cursor.
                Cursor.SetCursor(cursor, new Vector2(cursor.width / 2f, cursor.height / 2f), CursorMode.Auto);
            }
            else
            {
                Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
            }
        }
    }
}
