/*
 * When triggered, it replaces USER_ID in the arguments with the current user's id and loads that
 * world list; in every case it closes the profile panel.
 */
using Data;
using System;

namespace Torvovik.UI
{
    public class WorldsTriggerActionUI : TriggerActionUI
    {
        public WorldsPaginationUI worldsPaginationUI;

        public override void Trigger(bool triggered, string triggerArguments)
        {
            if (triggered)
            {
                // triggerArguments must be non-null whenever triggered is true.
                triggerArguments = triggerArguments.Replace("USER_ID", UserAuthDatumHolder.UserAuthDatum.UserDatum.Id);
                worldsPaginationUI.LoadNext(triggerArguments, true);
            }

            WorldMenuUI.Instance.profileUI.Close();
        }
    }
}
