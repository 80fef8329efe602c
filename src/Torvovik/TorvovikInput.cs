/*
 * Static front over Unity's legacy Input class that gives game actions fixed keys, mouse buttons
 * or named buttons from the input settings. Properties built on GetKeyDown, GetButtonDown or
 * GetKeyUp are true only in the frame of the press or release, while GetKey and GetButton report a
 * held state. Several actions read the same key, so one Tab or Escape press is seen by every
 * property built on it. The scroll flags are the only stored state; they change only in the Update
 * of a TorvovikInput instance, so one must be active in the scene for them to work.
 */
using UnityEngine;

namespace Torvovik
{
    public class TorvovikInput : MonoBehaviour
    {
        public static Vector2 MousePosition => Input.mousePosition;
        public static bool AnyKey => Input.anyKey;
        /// <summary>
        /// Either Shift key counts; Sprint and the Shift form of Redo both read this.
        /// </summary>
        public static bool Shift => Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        public static bool Alt => Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);

        public static bool BackQuote => Input.GetKeyDown(KeyCode.BackQuote);
        public static bool Enter => Input.GetButtonDown("Submit");
        public static bool Tab => Input.GetKeyDown(KeyCode.Tab);
        public static bool Escape => Input.GetKeyDown(KeyCode.Escape);
        /// <summary>
        /// Movement and Jump report the held state every frame, not just the press.
        /// </summary>
        public static bool Right => Input.GetButton("Right");
        public static bool Left => Input.GetButton("Left");
        public static bool Up => Input.GetButton("Up");
        public static bool Down => Input.GetButton("Down");
        public static bool Jump => Input.GetButton("Jump");
        public static bool Sprint => Shift;
        public static bool Interact => Input.GetButtonDown("Interact");
        public static bool Attack => Input.GetMouseButton(0);
        public static bool Reload => Input.GetButtonDown("Reload");
        public static bool Ability => Input.GetButtonDown("Ability");

        public static bool Tile => Input.GetButtonDown("Tile");
        public static bool Eraser => Input.GetButtonDown("Eraser");
        public static bool Move => Input.GetButtonDown("Move");
        public static bool Wire => Input.GetButtonDown("Wire");
        public static bool Picker => Input.GetButtonDown("Picker");
        public static bool Fill => Input.GetButtonDown("Fill");
        public static bool Palette => Input.GetButtonDown("Palette");

        /// <summary>
        /// Same check as Tab; pairing it with the key-up check gives a scoreboard shown only while
        /// Tab is held.
        /// </summary>
        public static bool ScoreboardOn => Input.GetKeyDown(KeyCode.Tab);
        public static bool ScoreboardOff => Input.GetKeyUp(KeyCode.Tab);

        /// <summary>
        /// Aliases: Console follows BackQuote, and ConsoleClose and ToggleGUIOn both follow Escape.
        /// </summary>
        public static bool Console => BackQuote;
        public static bool ConsoleClose => Escape;

        public static bool GodMode => Input.GetButtonDown("GodMode");

        public static bool MouseHeldDown => Input.GetMouseButton(0);
        public static bool MouseDown => Input.GetMouseButtonDown(0);
        public static bool MouseUp => Input.GetMouseButtonUp(0);
        public static bool RightMouseDown => Input.GetMouseButtonDown(1);
        public static bool ScrollUp { get; private set; }
        public static bool ScrollDown { get; private set; }

        /// <summary>
        /// Needs Control or Command held plus S pressed this frame.
        /// </summary>
        public static bool Save => CommandOrControl && Input.GetKeyDown(KeyCode.S);
        public static bool Undo => CommandOrControl && Input.GetKeyDown(KeyCode.Z);
        /// <summary>
        /// Redo accepts either Y or Shift+Z while Control or Command is held.
        /// </summary>
        public static bool Redo => CommandOrControl && (Input.GetKeyDown(KeyCode.Y) || (Shift && Input.GetKeyDown(KeyCode.Z)));
        public static bool Delete => Input.GetKeyDown(KeyCode.Delete) || Input.GetKeyDown(KeyCode.Backspace);

        public static bool ToggleGUI => CommandOrControl && Alt && Input.GetKeyDown(KeyCode.G);
        public static bool ToggleGUIOn => Escape;

        /// <summary>
        /// The Command keys let macOS shortcuts work alongside Control.
        /// </summary>
        public static bool CommandOrControl => Input.GetKey(KeyCode.LeftCommand) || Input.GetKey(KeyCode.RightCommand) || Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);

        const float ScrollCooldown = .1f;
        /// <summary>
        /// Per-instance time of the last accepted scroll, used for the cooldown.
        /// </summary>
        float lastScrollTime = 0;

        void Update()
        {
            // Cleared every frame, so each flag is true for at most one frame.
            ScrollUp = ScrollDown = false;

            // Scrolls within 0.1 s of the last accepted one are dropped; for example, a wheel tick
            // 0.05 s later sets no flag. Negative y counts as down.
            if (Time.time - lastScrollTime > ScrollCooldown)
            {
                if (Input.mouseScrollDelta.y < 0)
                {
                    lastScrollTime = Time.time;
                    ScrollDown = true;
                }
                else if (Input.mouseScrollDelta.y > 0)
                {
                    lastScrollTime = Time.time;
                    ScrollUp = true;
                }
            }
        }
    }
}
