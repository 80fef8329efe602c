/*
 * Passes a true or false trigger, together with its own configured argument string, on to the
 * assigned triggerable.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace Torvovik.UI
{
    public class TriggerUI : MonoBehaviour
    {
        public TriggerableUI triggerable;
        public string triggerArguments;

        public void Trigger(bool triggered)
        {
            triggerable.Trigger(triggered, triggerArguments);
        }
    }
}
