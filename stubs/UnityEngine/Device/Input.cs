// Stand-in for Unity's UnityEngine.Input and KeyCode: there is no input device, so nothing is ever pressed.
namespace UnityEngine
{
    /// <summary>
    /// KeyCode holds only a few of Unity's keys, each with Unity's number.
    /// </summary>
    public enum KeyCode
    {
        Backspace = 8,
        Tab = 9,
        Escape = 27,
        Alpha1 = 49,
        BackQuote = 96,
        G = 103,
        S = 115,
        Y = 121,
        Z = 122,
        Delete = 127,
        RightShift = 303,
        LeftShift = 304,
        RightControl = 305,
        LeftControl = 306,
        RightAlt = 307,
        LeftAlt = 308,
        RightCommand = 309,
        LeftCommand = 310
    }

    /// <summary>
    /// Every query returns false and the mouse values are zero, whatever the argument, unlike
    /// Unity.
    /// </summary>
    public static class Input
    {
        public static bool anyKey => false;

        public static Vector3 mousePosition => new Vector3(0f, 0f, 0f);

        public static Vector2 mouseScrollDelta => new Vector2(0f, 0f);

        public static bool GetButton(string buttonName)
        {
            return false;
        }

        public static bool GetButtonDown(string buttonName)
        {
            return false;
        }

        public static bool GetKey(KeyCode key)
        {
            return false;
        }

        public static bool GetKeyDown(KeyCode key)
        {
            return false;
        }

        public static bool GetKeyUp(KeyCode key)
        {
            return false;
        }

        public static bool GetMouseButton(int button)
        {
            return false;
        }

        public static bool GetMouseButtonDown(int button)
        {
            return false;
        }

        public static bool GetMouseButtonUp(int button)
        {
            return false;
        }
    }
}
