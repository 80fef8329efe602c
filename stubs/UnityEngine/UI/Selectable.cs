// Stand-in for Unity's UnityEngine.UI.Selectable (+ ColorBlock, Navigation, SpriteState): interactable state, the list of enabled selectables, up/down navigation by position.
using System.Collections.Generic;

namespace UnityEngine.UI
{
    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }

        /// <summary>
        /// Unity's ColorBlock also has selected and disabled colors, a multiplier and a fade
        /// duration.
        /// </summary>
        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = new Color32(255, 255, 255, 255),
            highlightedColor = new Color32(245, 245, 245, 255),
            pressedColor = new Color32(200, 200, 200, 255)
        };
    }

    public struct SpriteState
    {
        public Sprite highlightedSprite { get; set; }
        public Sprite pressedSprite { get; set; }
    }

    public struct Navigation
    {
        /// <summary>
        /// Unity's enum also has Horizontal = 1 and Explicit = 4, which this stub lacks.
        /// </summary>
        public enum Mode
        {
            None = 0,
            Vertical = 2,
            Automatic = 3
        }

        public Mode mode { get; set; }

        public static Navigation defaultNavigation => new Navigation { mode = Mode.Automatic };
    }

    public class Selectable : MonoBehaviour
    {
        public enum Transition
        {
            None = 0,
            ColorTint = 1,
            SpriteSwap = 2
        }

        private static readonly List<Selectable> s_Selectables = new List<Selectable>();

        public static Selectable[] allSelectablesArray
        {
            get
            {
                s_Selectables.RemoveAll(s => s == null);
                return s_Selectables.ToArray();
            }
        }

        public Navigation navigation { get; set; } = Navigation.defaultNavigation;

        public Transition transition { get; set; } = Transition.ColorTint;

        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;

        public SpriteState spriteState { get; set; }

        public Graphic targetGraphic { get; set; }

        public Image image
        {
            get => targetGraphic as Image;
            set => targetGraphic = value;
        }

        public bool interactable { get; set; } = true;

        public Selectable FindSelectableOnUp()
        {
            return FindVertical(1f);
        }

        public Selectable FindSelectableOnDown()
        {
            return FindVertical(-1f);
        }

        // Unity's automatic navigation: the interactable selectable in that direction with the best distance-weighted score.
        private Selectable FindVertical(float direction)
        {
            if (navigation.mode != Navigation.Mode.Vertical && navigation.mode != Navigation.Mode.Automatic)
            {
                return null;
            }
            // Distances run from transform positions here; Unity measures from this rect's edge
            // toward the other rects' centers.
            Vector3 origin = transform.position;
            Selectable best = null;
            float bestScore = float.NegativeInfinity;
            foreach (Selectable selectable in allSelectablesArray)
            {
                // Interactable here is the flag alone, while Unity's check also honours parent
                // CanvasGroups.
                if (selectable == this || !selectable.interactable || selectable.navigation.mode == Navigation.Mode.None)
                {
                    continue;
                }
                Vector3 position = selectable.transform.position;
                float dx = position.x - origin.x, dy = position.y - origin.y;
                float dot = dy * direction;
                if (dot <= 0f)
                {
                    continue;
                }
                float score = dot / (dx * dx + dy * dy);
                if (score > bestScore)
                {
                    bestScore = score;
                    best = selectable;
                }
            }
            return best;
        }

        protected virtual void OnEnable()
        {
            s_Selectables.Add(this);
        }

        protected virtual void OnDisable()
        {
            s_Selectables.Remove(this);
        }
    }
}
