/*
 * Adds Tab and Shift+Tab focus cycling to the EventSystem. When something is selected, Tab moves
 * to the Selectable found below it and Shift+Tab to the one above. When nothing is selected, the
 * first Selectable (or the last, with Shift) whose navigation mode is not None is taken. At the
 * end of the chain, selection wraps around by walking as far as possible in the opposite
 * direction. Input fields also get a synthetic click so that they activate for typing.
 */
using System.Linq;
using VALVOLIX.Localization;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Torvovik.UI
{
    public class InputNavigatorUI : MonoBehaviour
    {
        public EventSystem eventSystem;

        void Update()
        {
            if(TorvovikInput.Tab)
            {
                bool isShift = TorvovikInput.Shift;
                GameObject currentlySelected = eventSystem.currentSelectedGameObject;
                Selectable currentlySelectable = currentlySelected != null ? currentlySelected.GetComponent<Selectable>() : null;
                
                Selectable next = null;

                if (currentlySelectable != null)
                {
                    next = isShift ? currentlySelectable.FindSelectableOnUp() : currentlySelectable.FindSelectableOnDown();
                }
                else
                {
                    Selectable[] all = Selectable.allSelectablesArray;
                    if (all == null || all.Length == 0)
                    {
                        return;
                    }
                    // NOTE Using FindSelectableOnDown somehow causes Unity to crash and just terminate from inside the function, so implement it manually
                    int start = isShift ? all.Length - 1 : 0;
                    int end = isShift ? 0 : all.Length - 1;
                    int step = isShift ? -1 : 1;
                    for (int i = start; isShift ? i >= end : i <= end; i += step)
                    {
                        Selectable candidate = all[i];
                        // Selectables with navigation mode None are skipped, because they cannot
                        // take part in keyboard navigation.
                        if (candidate.navigation.mode != Navigation.Mode.None)
                        {
                            next = candidate;
                            break;
                        }
                    }
                }

                // This wraps around. For example, pressing Tab on the bottom-most item with
                // nothing below climbs with FindSelectableOnUp until nothing is above, which lands
                // on the top item.
                if (next == null)
                {
                    next = currentlySelectable;
                    // If nothing was selected and no navigable candidate was found, there is
                    // nothing to wrap from.
                    if (next == null)
                    {
                        return;
                    }
                    Selectable sel;
                    if(isShift)
                    {
                        while((sel = next.FindSelectableOnDown()) != null)
                        {
                            next = sel;
                        }
                    }
                    else
                    {
                        while((sel = next.FindSelectableOnUp()) != null)
                        {
                            next = sel;
                        }
                    }
                }

                if (next != null)
                {
                    InputField inputfield = next.GetComponent<InputField>();
                    if (inputfield != null)
                    {
                        inputfield.OnPointerClick(new PointerEventData(eventSystem));  //if it's an input field, also set the text caret
                    }

                    eventSystem.SetSelectedGameObject(next.gameObject, new BaseEventData(eventSystem));
                }
            }
        }
    }
}
