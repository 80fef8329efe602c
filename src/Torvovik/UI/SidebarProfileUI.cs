/*
 * Fills the sidebar profile card from a Player. Init sets the name and calls UpdateLevel, which
 * can be called again to refresh the level, progress and tooltips; OpenProfile opens the signed-in
 * user's profile view.
 */
using VALVOLIX.Utils;
using Data.Stats;
using Units;
using UnityEngine;
using UnityEngine.UI;

namespace Torvovik.UI
{
    public class SidebarProfileUI : MonoBehaviour
    {
        public ApparelBoxUI avatarUI;
        public Text usernameText;
        public Text levelText;
        public Text classText;
        public TooltipUI levelTooltipUI;
        public Toggle defaultToggle;

        public void Init(Player player)
        {
            usernameText.text = player.UsernameOrId;

            UpdateLevel(player);
        }

        public void UpdateLevel(Player player)
        {
            // -1 marks an unknown level, and all level texts are left as they were.
            if (player.LastKnownLevel == -1)
                return;

            int expCurrent = UserStats.GetExpForLevel(player.LastKnownLevel);
            int expNext = UserStats.GetExpForLevel(player.LastKnownLevel + 1);
            // Shows one level higher than stored, then progress into that level as two digits.
            // Level 4 with 150 experience, where levels 4 and 5 start at 100 and 200, reads 'Level
            // 5.50'.
            levelText.text = $"Level {player.LastKnownLevel + 1}" + ColorUtils.RichTextColorWrap($".{((float)(player.TotalExperience - expCurrent) / (expNext - expCurrent) * 100):00}", 0xC5C5C5u);

            levelTooltipUI.SetText($"Experience: {player.TotalExperience - expCurrent}/{expNext - expCurrent}");
            avatarUI.tooltip.SetText($"Total Experience: {player.TotalExperience}\nCoins: {player.UserDatum.Stats.Coins}");
        }

        public void OpenProfile()
        {
            // Load User Profile Screen
            WorldMenuUI.Instance.profileUI.Init(Data.UserAuthDatumHolder.UserAuthDatum.UserDatum, true);

            defaultToggle.isOn = true;
        }
    }
}
