/*
 * Fills one world entry in the world list from a WorldDatum and turns its buttons into
 * master-server requests to join, edit or delete that world, or opens the creator's profile. Edit
 * and delete controls appear only for the owner or for users with edit and delete rights.
 */
using System;
using Data;
using VALVOLIX.Utils;
using Torvovik.Network;
using UnityEngine;
using UnityEngine.UI;

namespace Torvovik.UI
{
    public class WorldBoxUI : MonoBehaviour
    {
        public Text name;
        public Text creator;
        public Text mode;
        public Text status;
        public Text currentlyPlaying;
        public GameObject controls;

        private WorldDatum worldDatum;

        public void Init(WorldDatum worldDatum, bool owner, bool otherEditDeleteRights)
        {
            this.worldDatum = worldDatum;

            name.text = worldDatum.Name;
            creator.text = "By " + worldDatum.Creator;
            mode.text = $"{worldDatum.Mode}";

            WorldDatumModeColor worldDatumModeColor;
            // The mode name is parsed into the color enum, whose value is used as a hex color; a
            // mode with no matching name keeps the enum's default value.
            Enum.TryParse<WorldDatumModeColor>(worldDatum.Mode.ToString(), out worldDatumModeColor);
            mode.color = ColorUtils.HexToColor((uint)worldDatumModeColor, 255);

            status.text = $"[{worldDatum.Status}]";
            // The status tag is hidden for public worlds and the player count is hidden when
            // nobody is playing.
            status.gameObject.SetActive(worldDatum.Status != WorldDatumStatus.Public);

            currentlyPlaying.text = $"Players: {worldDatum.CurrentlyPlaying}";
            currentlyPlaying.gameObject.SetActive(worldDatum.CurrentlyPlaying > 0);

            controls.gameObject.SetActive(owner || otherEditDeleteRights);

            // Users who can edit or delete without being the owner see the control labels in
            // yellow.
            if (!owner && otherEditDeleteRights)
            {
                foreach (Text text in controls.GetComponentsInChildren<Text>())
                {
                    text.color = Color.yellow;
                }
            }
        }

        public void JoinWorld()
        {
            Main.MainClientToMasterServer.JoinWorld(new JoinWorldMessage { worldId = worldDatum.Id });
        }

        public void EditWorld()
        {
            Main.MainClientToMasterServer.JoinWorld(new JoinWorldMessage { worldId = worldDatum.Id, editor = true });
        }

        public void DeleteWorld()
        {
            // Only button index 0 confirms. The box is destroyed right after the delete request is
            // sent, without waiting for a reply.
            Popup.Create(PopupKind.YesNo, "WORLD_BOX_POPUP_DELETE_WORLD", (button, index) =>
            {
                if (index == 0)
                {
                    Main.MainClientToMasterServer.DeleteWorld(new DeleteWorldMessage { worldId = worldDatum.Id });
                    Destroy(gameObject);
                }
            });
        }

        public void OpenProfile()
        {
            ProfileUI profileUI = WorldMenuUI.Instance.profileUI;
            UserDatum userDatum = UserAuthDatumHolder.UserAuthDatum.UserDatum;
            // The user's own profile is shown from local data; any other creator's profile is
            // loaded by id.
            if (worldDatum.CreatorId == userDatum.Id)
            {
                profileUI.Init(userDatum, true);
                profileUI.gameObject.SetActive(true);
            }
            else
            {
                profileUI.Load(worldDatum.CreatorId);
            }
        }

        /// <summary>
        /// Closes any open popup, such as the delete confirmation, when this box is disabled.
        /// </summary>
        private void OnDisable()
        {
            Popup.Disable();
        }
    }
}
