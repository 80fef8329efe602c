/*
 * Actions a TriggerUI can run. Each subclass does its load or show step only when triggered is
 * true, and each one closes the profile view whether triggered or not.
 */
using UnityEngine;

namespace Torvovik.UI
{
    public abstract class TriggerActionUI : MonoBehaviour
    {
        public abstract void Trigger(bool triggered, string triggerArguments);
    }

    public class ApparelTriggerActionUI : TriggerActionUI
    {
        public override void Trigger(bool triggered, string triggerArguments)
        {
            if (triggered)
            {
                // The trigger arguments go unchanged to the apparel pagination load.
                ApparelPaginationUI.Instance.Load(triggerArguments);
            }

            WorldMenuUI.Instance.profileUI.Close();
        }
    }

    public class ClassesTriggerActionUI : TriggerActionUI
    {
        public ClassesMenuUI classesMenuUI;

        /// <summary>
        /// Editor reset picks up a ClassesMenuUI on the same object.
        /// </summary>
        private void Reset()
        {
            classesMenuUI = GetComponent<ClassesMenuUI>();
        }

        public override void Trigger(bool triggered, string triggerArguments)
        {
            if (triggered)
            {
                classesMenuUI.Show();
            }

            WorldMenuUI.Instance.profileUI.Close();
        }
    }

    public class InventoryTriggerActionUI : TriggerActionUI
    {
        public override void Trigger(bool triggered, string triggerArguments)
        {
            if (triggered)
            {
                // Puts the signed-in user's id in place of the USER_ID placeholder before loading.
                triggerArguments = triggerArguments.Replace("USER_ID", Data.UserAuthDatumHolder.UserAuthDatum.UserDatum.Id);
                InventoryPaginationUI.Instance.LoadNext(triggerArguments, true);
            }

            WorldMenuUI.Instance.profileUI.Close();
        }
    }
}
