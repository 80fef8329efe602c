/*
 * Replaces a Toggle's built-in transition with a sticky one. Awake records the configured
 * transition and switches the Toggle to none. From then on, an on toggle keeps its pressed sprite
 * or color, while pointer hover and press only change the look of an off, interactable toggle.
 * Sprite swap is used when the Toggle was set to it; any other transition drives the target
 * graphic's color instead.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Torvovik.UI
{
    [RequireComponent(typeof(Toggle))]
    public class SidebarMenuSelectableToggleUI : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler

    {
        public Toggle toggle;

        private Sprite defaultSprite;
        private Color defaultColor;
        /// <summary>
        /// The transition configured in the editor; the Toggle's own is set to none, so this field
        /// is the only record of it.
        /// </summary>
        private Selectable.Transition transition;

        private void Reset()
        {
            toggle = GetComponent<Toggle>();
        }

        private void Awake()
        {
            transition = toggle.transition;
            toggle.transition = Selectable.Transition.None;

            if (transition == Selectable.Transition.SpriteSwap)
            {
                defaultSprite = toggle.image.sprite;
            }
            else
            {
                defaultColor = toggle.colors.normalColor;
            }

            // Paints the current state once before listening, so a toggle that starts on already
            // shows as pressed.
            OnValueChanged(toggle.isOn);
            toggle.onValueChanged.AddListener(OnValueChanged);
        }

        private void OnValueChanged(bool value)
        {
            if (transition == Selectable.Transition.SpriteSwap)
            {
                toggle.image.sprite = value ? toggle.spriteState.pressedSprite : defaultSprite;
            }
            else
            {
                toggle.targetGraphic.color = value ? toggle.colors.pressedColor : defaultColor;
            }
        }

        // On Disable this component.
        private void OnDisable()
        {
            // With offOnDisable set, hiding the toggle turns it off, and its change event resets
            // the look through OnValueChanged.
            if (offOnDisable)
                toggle.isOn = false;
        }

        public bool offOnDisable = true;

        public void OnPointerEnter(PointerEventData pointerEventData)
        {
            // An on toggle is skipped, so hover never replaces its pressed look.
            if (!toggle.isOn && toggle.interactable)
            {
                if (transition == Selectable.Transition.SpriteSwap)
                {
                    toggle.image.sprite = toggle.spriteState.highlightedSprite;
                }
                else
                {
                    toggle.targetGraphic.color = toggle.colors.highlightedColor;
                }
            }
        }

        public void OnPointerExit(PointerEventData pointerEventData)
        {
            if (!toggle.isOn && toggle.interactable)
            {
                TransitionSetDefault();
            }
        }

        public void OnPointerDown(PointerEventData pointerEventData)
        {
            if (!toggle.isOn && toggle.interactable)
            {
                if (transition == Selectable.Transition.SpriteSwap)
                {
                    toggle.image.sprite = toggle.spriteState.pressedSprite;
                }
                else
                {
                    toggle.targetGraphic.color = toggle.colors.pressedColor;
                }
            }
        }

        public void OnPointerUp(PointerEventData pointerEventData)
        {
            // If the toggle is still off when the pointer is released, it goes back to default;
            // turning on is painted by OnValueChanged.
            if (!toggle.isOn && toggle.interactable)
            {
                TransitionSetDefault();
            }
        }

        private void TransitionSetDefault()
        {
            if (transition == Selectable.Transition.SpriteSwap)
            {
                toggle.image.sprite = defaultSprite;
            }
            else
            {
                toggle.targetGraphic.color = defaultColor;
            }
        }
    }
}
