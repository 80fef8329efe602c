/*
 * Captures one frame of the local player's input. Get copies the button flags from TorvovikInput
 * and turns the mouse's screen position into a world point with the camera to derive the aim
 * angle.
 */
using VALVOLIX;
using Torvovik;
using UnityEngine;

namespace Units
{
    public class UnitInput
    {
        public bool Right { get; private set; }
        public bool Left { get; private set; }
        public bool Up { get; private set; }
        public bool Down { get; private set; }
        public bool Jump { get; private set; }
        public bool Sprint { get; private set; }
        public bool Interact { get; private set; }
        public bool Attack { get; private set; }
        public int AimAngle { get; private set; }
        public bool Reload { get; private set; }
        public bool Ability { get; private set; }

        public static UnitInput Get(Vector2 playerPosition, float aimAngleOffset)
        {
            var mouse = (Vector2) DVCamera2D.Instance.cam.ScreenToWorldPoint(TorvovikInput.MousePosition);

            return new UnitInput
            {
                Up = TorvovikInput.Up,
                Down = TorvovikInput.Down,
                Right = TorvovikInput.Right,
                Left = TorvovikInput.Left,
                Jump = TorvovikInput.Jump,
                Sprint = TorvovikInput.Sprint,
                Interact = TorvovikInput.Interact,
                Attack = TorvovikInput.Attack,
                AimAngle = Mathf.RoundToInt(Mathf.Atan2(mouse.y - playerPosition.y, mouse.x - playerPosition.x) *
                                            Mathf.Rad2Deg + aimAngleOffset),
                Reload = TorvovikInput.Reload,
                Ability = TorvovikInput.Ability
            };
        }
    }
}
