// Stand-in for Unity's UnityEngine.Cursor and CursorMode: there is no cursor to draw.
namespace UnityEngine
{
    public enum CursorMode
    {
        Auto = 0
    }

    public class Cursor
    {
        /// <summary>
        /// Empty, so the cursor image never changes, unlike in Unity.
        /// </summary>
        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode)
        {
        }
    }
}
