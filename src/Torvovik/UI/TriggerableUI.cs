/*
 * Shows or hides its GameObject and forwards the same state and optional argument string to every
 * TriggerActionUI listed in triggerActions.
 */
using UnityEngine;

namespace Torvovik.UI
{
    public class TriggerableUI : MonoBehaviour
    {
        public TriggerActionUI[] triggerActions;

        /// <summary>
        /// Unity calls Reset when the component is added or reset in the editor, which fills the
        /// list from the TriggerActionUI components on the same GameObject.
        /// </summary>
        private void Reset()
        {
            triggerActions = GetComponents<TriggerActionUI>();
        }

        public void Trigger(bool triggered, string triggerArguments)
        {
            gameObject.SetActive(triggered);
            foreach (TriggerActionUI triggerActionUI in triggerActions)
            {
                triggerActionUI.Trigger(triggered, triggerArguments);
            }
        }

        /// <summary>
        /// Forwards a null argument string to every action.
        /// </summary>
        public void Trigger(bool triggered)
        {
            Trigger(triggered, null);
        }
    }
}
