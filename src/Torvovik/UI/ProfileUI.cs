/*
 * A profile panel that is either filled from a UserDatum at once or requested from the master
 * server by id. Init() must run once first to subscribe to the profile-loaded message. Load clears
 * the fields, remembers the id and sends the request. The reply is decompressed, parsed from JSON
 * and shown only if its id matches. Showing a profile also starts loading that user's worlds list.
 */
using System.Diagnostics;
using VALVOLIX;
using VALVOLIX.DVN;
using VALVOLIX.IO;
using Data;
using Data.Stats;
using Torvovik.Network;
using UnityEngine;
using UnityEngine.UI;

namespace Torvovik.UI
{
    public class ProfileUI : MonoBehaviour
    {
        public ApparelBoxUI avatarUI;
        public Text usernameText;
        public Text levelText;
        public Text classText;
        public WorldsPaginationUI worldsPaginationUI;

        public Text publicWorldsText;
        public Text privateWorldsText;
        public Text coinsText;
        public Text itemsInCollectionText;
        
        public GameObject privateWorlds;
        public GameObject coins;
        public GameObject itemsInCollection;

        /// <summary>
        /// Latest requested id; a reply for any other id is logged and dropped, so an older request
        /// cannot overwrite a newer one.
        /// </summary>
        private string loadingUserId;

        public void Init()
        {
            Main.MainClientToMasterServer.MainClient.DBLoadedProfileMessage += OnDBLoadedProfileMessage;
        }
        
        public void Init(UserDatum userDatum, bool displayPrivateInfo = false)
        {
            avatarUI.gameObject.SetActive(true);
            avatarUI.Init(userDatum.Apparel);
            usernameText.text = userDatum.Username;
            // Adds one to the value from UserStats, e.g. a result of 0 shows "Level 1"; missing
            // stats count as 0 experience.
            int level = UserStats.GetCurrentLevel(userDatum.Stats?.Experience ?? 0) + 1;
            levelText.text = $"Level {level}";
            var playerClassDatum = PlayerDatum.GetClass((PlayerClassDatum c) => c.Id == userDatum.ClassId);
            classText.text = ClassBoxUI.GetClassName(playerClassDatum);

            // Missing stats show as "0" rather than empty.
            publicWorldsText.text = userDatum.Stats != null ? $"{userDatum.Stats.PublicWorlds}" : "0";
            if (displayPrivateInfo)
            {
                privateWorldsText.text = userDatum.Stats != null ? $"{userDatum.Stats.PrivateWorlds}" : "0";
                coinsText.text = userDatum.Stats != null ? $"{userDatum.Stats.Coins}" : "0";
                itemsInCollectionText.text = userDatum.Stats != null ? $"{userDatum.Stats.ItemsInCollection}" : "0";
            }
            
            // Private counters are hidden unless requested, and their text is not updated in that
            // case.
            privateWorlds.SetActive(displayPrivateInfo);
            coins.SetActive(displayPrivateInfo);
            itemsInCollection.SetActive(displayPrivateInfo);
            
            // Requests worlds with status 1 created by this user, sorted by c_at in descending
            // order.
            worldsPaginationUI.LoadNext($"worlds?status=1&creator_id={userDatum.Id}&direction=desc&sort=c_at");
            
            gameObject.SetActive(true);
        }

        public void Load(string userId)
        {
            // Cleared first so the previous profile does not show while the request is pending.
            avatarUI.gameObject.SetActive(false);
            usernameText.text = "";
            levelText.text = "";
            classText.text = "";
            publicWorldsText.text = "";
            privateWorldsText.text = "";
            coinsText.text = "";
            itemsInCollectionText.text = "";
            
            loadingUserId = userId;
            Main.MainClientToMasterServer.MainClient.Network.Send(new DBLoadProfileMessage { id = userId }, true);

            gameObject.SetActive(true);
        }
        
        private void OnDBLoadedProfileMessage(DVNConnection connection, DVNMessage message)
        {
            DBLoadedProfileMessage loadedProfileMessage = message.ReadMessage<DBLoadedProfileMessage>();
            if (loadedProfileMessage.userId == loadingUserId)
            {
                UserDatum userDatum = DVJson.FromJson<UserDatum>(DVDataCompressor.Decompress(loadedProfileMessage.profileDataJson));
                // Profiles loaded this way use the default and keep the private counters hidden.
                Init(userDatum);
            }
            else
            {
                DVConsole.LogWarning($"[{nameof(ProfileUI)}] Got {nameof(UserDatum)} for a user that was not requested ({loadedProfileMessage.userId})");
            }
        }

        /// <summary>
        /// Hiding the object by any route goes through Close.
        /// </summary>
        private void OnDisable()
        {
            Close();
        }
        public void Close()
        {
            gameObject.SetActive(false);
        }
    }
}
