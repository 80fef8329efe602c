/*
 * Renders one selectable card in the class list and handles choosing it. Init fills the name,
 * icon, ability icons, stats and tooltips from a PlayerClassDatum, or for class id 0 hides the
 * icon, stats and abilities and shows an info text instead. OnClick sends the choice for the local
 * player's unit and restyles every sibling card so that only this one looks selected. Awake keeps
 * the default border and frame sprites so deselected cards can be restored.
 */
using VALVOLIX;
using VALVOLIX.Localization;
using Data;
using Units;
using UnityEngine;
using UnityEngine.UI;

namespace Torvovik.UI
{
	public class ClassBoxUI : MonoBehaviour
	{
        private const string ArtPath = "Art/UI/Classes/";

        public Button classButton;
        public Image classBorder;
        public Sprite classSelectedBorder;
        /// <summary>
        /// Captured in Awake, before Init or OnClick can swap in the selected sprite.
        /// </summary>
        private Sprite classDefaultBorder;
        
        public Image classFrame;
        public Sprite classSelectedFrame;
        private Sprite classDefaultFrame;
        
        /// <summary>
        /// This Text field is what the class name and the selected colour go to.
        /// </summary>
        public Text name;
        public GameObject classIconWrapper;
        public Image classIcon;
        
        public Image classActiveAbilityIcon;
        public Image classPassiveAbilityIcon;
        
        public TooltipUI classActiveAbilityTooltip;
        public TooltipUI classPassiveAbilityTooltip;
        
        public Text statHealthText;
        public Text statShieldText;
        public Text statSpeedText;
        public Text statSprintText;
        
        public LocaleTextUI classInfoText;
        
        public GameObject statsHolder;
        public GameObject abilitiesHolder;

        private PlayerClassDatum playerClassDatum;
        /// <summary>
        /// Gold used for the selected card's name.
        /// </summary>
        private readonly Color32 selectedColor = new Color32(231, 183, 38, 255);

        private void Awake()
        {
            classDefaultBorder = classBorder.sprite;
            classDefaultFrame = classFrame.sprite;
        }

        public void Init(PlayerClassDatum playerClassDatum, int selectedClassId)
        {
            this.playerClassDatum = playerClassDatum;

            name.text = GetClassName(playerClassDatum);
            
            // Only the selected card is restyled here; the others keep their prefab look.
            if (selectedClassId == playerClassDatum.Id)
            {
                ApplySelectedClass();
            }
            
            classIcon.sprite = DVResources<Sprite>.Load(ArtPath + playerClassDatum.Art);

            // Abilities[0] is shown as the active ability and Abilities[1] as the passive one,
            // each found by id in AbilityData.
            if (playerClassDatum.Id != 0)
            {
                classActiveAbilityIcon.sprite = DVResources<Sprite>.Load(ClassUI.AbilityArtPath +AbilityData.Get(a => a.Id == playerClassDatum.Abilities[0]).Art);
                classPassiveAbilityIcon.sprite = DVResources<Sprite>.Load(ClassUI.AbilityArtPath +AbilityData.Get(a => a.Id == playerClassDatum.Abilities[1]).Art);

                statHealthText.text = playerClassDatum.Health.ToString();
                statShieldText.text = playerClassDatum.Shield.ToString();

                // The "#%" format multiplies by 100, so a multiplier of 1.2 shows as "120%".
                statSpeedText.text = playerClassDatum.SpeedMultiplier.ToString("#%");
                statSprintText.text = playerClassDatum.SprintSpeedMultiplier.ToString("#%");

                // Tooltip keys are built from the art name, e.g. art "sniper" gives
                // "CLASS_BOX_ACTIVE_ABILITY_SNIPER".
                classActiveAbilityTooltip.SetText("CLASS_BOX_ACTIVE_ABILITY_" + playerClassDatum.Art.ToUpper());
                classPassiveAbilityTooltip.SetText("CLASS_BOX_PASSIVE_ABILITY_" + playerClassDatum.Art.ToUpper());
            }
            else
            {
                classIconWrapper.SetActive(false);
                statsHolder.SetActive(false);
                abilitiesHolder.SetActive(false);
                
                classInfoText.SetText("CLASS_BOX_" + playerClassDatum.Art.ToUpper());
                classInfoText.gameObject.SetActive(true);
            }
        }

        public void OnClick()
        {
            var match = Main.MainClientToMasterServer.Match;
            // The class is sent only when the local player unit exists; the cards are restyled
            // either way.
            var player = match.WorldMode.PlayerController?.PlayerUnit;
            if (player != null)
            {
                player.SetClassAndSend(playerClassDatum, match.MatchDatum.WorldDatum);
            }

            // Every sibling under the same parent is expected to carry a ClassBoxUI.
            foreach (Transform transform in base.transform.parent)
            {
                var classBoxUI = transform.gameObject.GetComponent<ClassBoxUI>();
                if (classBoxUI == this)
                {
                    ApplySelectedClass();
                }
                else
                {
                    classBoxUI.name.color = Color.white;

                    // This card's default sprites are applied to the others, which assumes all
                    // cards share the same default art.
                    classBoxUI.classBorder.sprite = classDefaultBorder;
                    classBoxUI.classFrame.sprite = classDefaultFrame;

                    classBoxUI.classButton.interactable = true;
                }
            }
        }

        private void ApplySelectedClass()
        {
            name.color = selectedColor;
            classBorder.sprite = classSelectedBorder;
            classFrame.sprite = classSelectedFrame;
            
            // The selected card is made non-interactive so it can't be chosen again.
            classButton.interactable = false;
        }

        /// <summary>
        /// Title-cases the art name and then turns underscores into spaces, e.g. "sniper" gives
        /// "Sniper".
        /// </summary>
        public static string GetClassName(PlayerClassDatum playerClassDatum)
        {
            return DVLocalization.TextInfo.ToTitleCase(playerClassDatum.Art).Replace("_", " ");
        }
    }
}
