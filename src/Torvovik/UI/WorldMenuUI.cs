/*
 * The in-world menu, created once as a static instance under the GUI holder. Awake turns it off
 * and hides its child canvases until SetEnabled(true) shows them, registers the sidebar with
 * EscapeUI and subscribes the profile panel. SetMatch picks lobby or world sidebar buttons and
 * loads the user's like or dislike for the world. The rating is sent to the master server only
 * when the sidebar closes with a changed value. The class also hosts sidebar button handlers and
 * random apparel selection.
 */
using System;
using System.Linq;
using VALVOLIX;
using GameModes.Tools;
using GameModes.UI;
using JetBrains.Annotations;
using Torvovik.Network;
using Data;
using UnityEngine;
using UnityEngine.UI;
using Main = Torvovik.Main;

namespace Torvovik.UI
{
    public class WorldMenuUI : MonoBehaviour
    {
        public static WorldMenuUI Instance { get; private set; }

        public WorldEditorUI editorUI;
        
        /// <summary>
        /// Gathered in Awake, inactive ones included, so SetActiveCanvases can toggle them all
        /// later.
        /// </summary>
        private Canvas[] canvases;
        public GameObject sidebars;
        public SidebarProfileUI sidebarProfileUI;

        public ProfileUI profileUI;
        
        public StatusUI statusUI;
        public NotificationsUI notificationsUI;
        
        public ScoreboardUI scoreboardUI;
        
        public Transform sidebarButtonsParent;
        public GameObject[] worldMenuSidebarButtons;
        public GameObject[] lobbyMenuSidebarButtons;

        public Toggle likeToggle;
        public Toggle dislikeToggle;
        /// <summary>
        /// The rating as of the last SetMatch or send; closing the sidebar compares against it so
        /// unchanged ratings are not sent.
        /// </summary>
        private int likeDislikeValue;

        public Button restartButton;
        public GameObject restartPlaceholder;
        
        public Text inventoryBadgeText;
        public Text playersOnlineText;

        /// <summary>
        /// Set by SetMatch; ToggleSidebar reads its world id when sending a rating.
        /// </summary>
        private MatchDatum matchDatum;
        
        public void SetMatch(MatchDatum matchDatum)
        {
            this.matchDatum = matchDatum;
            
            // Editor sessions show the world buttons even when the match is a lobby.
            SetInLobby(matchDatum.IsLobby && !matchDatum.Editor);

            string worldId = matchDatum.WorldDatum.Id;
            likeToggle.isOn = UserAuthDatumHolder.UserAuthDatum.UserDatum.WorldsRated.Positive.Any((string likedWorldId) => worldId == likedWorldId);
            dislikeToggle.isOn = UserAuthDatumHolder.UserAuthDatum.UserDatum.WorldsRated.Negative.Any((string dislikedWorldId) => worldId == dislikedWorldId);
            // The baseline is taken after setting the toggles, so the saved rating is not sent
            // back.
            likeDislikeValue = GetLikeDislikeValue;
        }

        private void SetInLobby(bool inLobby)
        {
            foreach (Transform sidebarButton in sidebarButtonsParent)
            {
                // Buttons in neither array are left untouched; a button in both arrays stays
                // visible in either mode.
                bool isWorldMenuButton = worldMenuSidebarButtons.Contains(sidebarButton.gameObject);
                bool isLobbyMenuButton = lobbyMenuSidebarButtons.Contains(sidebarButton.gameObject);

                if (isWorldMenuButton || isLobbyMenuButton)
                {
                    sidebarButton.gameObject.SetActive(inLobby ? isLobbyMenuButton : isWorldMenuButton);
                }
            }
        }
        
        public static void Create()
        {
            Instance = Instantiate(MainUI.Instance.worldMenuUIResource, GUIToggler.GUIHolder.transform)
                .GetComponent<WorldMenuUI>();
        }
        private void Awake()
        {
            // Turned off so Update does not run until SetEnabled(true).
            enabled = false;

            // Registers the sidebar with EscapeUI: the close entry checks whether it is active,
            // and ToggleSidebar handles both closing and opening.
            EscapeUI.Instance.EscapeToggleOff.Add(sidebars, (() => sidebars.gameObject.activeInHierarchy, ToggleSidebar));
            EscapeUI.Instance.EscapeToggleOn.Add(ToggleSidebar);
            
            canvases = GetComponentsInChildren<Canvas>(true);
            SetActiveCanvases(false);

            // Subscribes the profile panel to profile replies before any Load.
            profileUI.Init();
        }

        private void ToggleSidebar(bool active)
        {
            sidebars.gameObject.SetActive(active);

            // Only a close with a changed rating sends, e.g. liking an unrated world sends 1 once,
            // and reopening and closing without changes sends nothing.
            if (!active && likeDislikeValue != GetLikeDislikeValue)
            {
                likeDislikeValue = GetLikeDislikeValue;
                Main.ClientToMasterServer.Network.Send(new RateWorldMessage { worldId = matchDatum.WorldDatum.Id, value = likeDislikeValue }, true);
                DVConsole.Log($"[{nameof(WorldMenuUI)}] Rate World: {matchDatum.WorldDatum.Id} -> {likeDislikeValue}");
            }
        }

        private void Update()
        {
            if (MainUI.LoadingScreen)
            {
                return;
            }

            // The scoreboard shows on the on input and hides on the off input; with neither input
            // it keeps its state.
            if (scoreboardUI != null)
            {
                    if (TorvovikInput.ScoreboardOn)
                    {
                        scoreboardUI.Visible = true;
                    }
                    else if (TorvovikInput.ScoreboardOff)
                    {
                        scoreboardUI.Visible = false;
                    }
            }
        }

        /// <summary>
        /// Handlers marked as used implicitly are reached without direct calls in this code.
        /// </summary>
        [UsedImplicitly]
        public void JoinEditor()
        {
            Main.MainClientToMasterServer.JoinWorld(new JoinWorldMessage { editor = true });
        }

        [UsedImplicitly]
        public void SignOut()
        {
            // Disconnects first, then shows the login menu with the disconnected message.
            Main.MainClientToMasterServer.MainClient.Network.Disconnect();
            LoginMenuUI.Show(Locale.Get(LocaleKey.DISCONNECTED));
        }

        [UsedImplicitly]
        public void Respawn()
        {
            DVConsole.Command(DVConsoleCommand.respawn);
            // The sidebar closes after the command, which also sends any changed rating.
            ToggleSidebar(false);
        }

        [UsedImplicitly]
        public void Restart()
        {
            DVConsole.Command(DVConsoleCommand.restart);
            ToggleSidebar(false);
        }

        [UsedImplicitly]
        public void JoinLobby()
        {
            Main.MainClientToMasterServer.JoinLobby();
        }

        [UsedImplicitly]
        public void QuitGame()
        {
            Main.QuitGame();
        }
        
        public void EquipRandomApparel()
        {
            UserApparelDatum userApparelDatum = UserAuthDatumHolder.UserAuthDatum.UserDatum.Apparel;
            // Every slot except head_f and face_accessory_f is rerolled, and each pass builds on
            // the previous result.
            foreach (ApparelSlot slot in Enum.GetValues(typeof(ApparelSlot)).Cast<ApparelSlot>().ToList())
            {
                if (slot == ApparelSlot.head_f || slot == ApparelSlot.face_accessory_f)
                {
                    continue;
                }
                
                userApparelDatum = EquipRandomSlot(slot, userApparelDatum);
            }
            
			ApparelPaginationUI.SetApparel(ApparelSlot.torso, userApparelDatum);
        }

        private UserApparelDatum EquipRandomSlot(ApparelSlot slot, UserApparelDatum current)
        {
            var userApparelItems = UserAuthDatumHolder.UserAuthDatum.UserDatum.ApparelItems;
            // Keeps items whose category equals the slot name and whose id is in the user's owned
            // apparel list.
            var userApparelItemData = GameData.Instance.Apparel.Data.FindAll((ApparelItemDatum item) => item.Category == slot.ToString() && (userApparelItems.Contains(item.Id) ? new InventoryItem{ItemId = item.Id} : null) != null);
            // Range with int bounds excludes the upper bound, so any owned index can be picked;
            // with no owned items the result is null.
            var apparelItemDatum = userApparelItemData.Count > 0 ? userApparelItemData[UnityEngine.Random.Range(0, userApparelItemData.Count)] : null;

            // && binds tighter than ||, so head_accessory is emptied with a chance of about 50%
            // and face_accessory about 80%.
            if (slot == ApparelSlot.head_accessory && UnityEngine.Random.value <= 0.5f || slot == ApparelSlot.face_accessory && UnityEngine.Random.value <= 0.8f)
            {
                apparelItemDatum = null;
            }
            
            // Only the apparel datum from the returned pair is kept.
            return ApparelPaginationUI.EquipApparelItem(slot, apparelItemDatum, current).Item1;
        }

        public static void SetEnabled(bool value) => Instance.SetEnabledImpl(value);
        private void SetEnabledImpl(bool value)
        {
            enabled = value;
            SetActiveCanvases(value);

            // Disabling also closes the sidebar, so a pending rating change is sent.
            if (!value)
            {
                ToggleSidebar(false);
            }
        }
        private void SetActiveCanvases(bool value)
        {
            foreach (Canvas canvas in canvases)
            {
                canvas.gameObject.SetActive(value);
            }
        }

        /// <summary>
        /// 1 if liked, -1 if disliked, 0 if neither; liked wins if both are on.
        /// </summary>
        private int GetLikeDislikeValue => likeToggle.isOn ? 1 : dislikeToggle.isOn ? -1 : 0;

        public void SetInventoryBadgeText(int itemsUnseen)
        {
            // Zero or a negative count hides the badge's parent, but the number is still written.
            bool visible = itemsUnseen > 0;
            inventoryBadgeText.transform.parent.gameObject.SetActive(visible);
            inventoryBadgeText.text = itemsUnseen.ToString();
        }
    }
}
