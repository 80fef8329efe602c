/*
 * Page-loading list of worlds: LoadURL asks the master server for a page of worlds, and the reply
 * handler turns each returned world into a WorldBoxUI under worldBoxHolder. Master-server events
 * are subscribed in Awake and removed in OnDestroy.
 */
using Data;
using VALVOLIX;
using VALVOLIX.DVN;
using VALVOLIX.IO;
using Torvovik.Network;
using System.Collections.Generic;
using UnityEngine;

namespace Torvovik.UI
{
    public class WorldsPaginationUI : PaginationUI
    {
        public Transform worldBoxHolder;
        public GameObject worldBox;

        protected override void Awake()
        {
            base.Awake();
            Main.ClientToMasterServer.DBLoadedWorldsMessage += OnDBLoadedWorldsMessage;
            Main.ClientToMasterServer.WorldDeletedMessage += OnWorldDeletedMessage;
        }
        protected override void OnDestroy()
        {
            base.OnDestroy();
            Main.ClientToMasterServer.DBLoadedWorldsMessage -= OnDBLoadedWorldsMessage;
            Main.ClientToMasterServer.WorldDeletedMessage -= OnWorldDeletedMessage;
        }
        protected override void LoadURL(string url)
        {
            base.LoadURL(url);
            DBLoadWorldsMessage message = new DBLoadWorldsMessage
            {
                url = url
            };
            Main.ClientToMasterServer.Network.Send(message, true);
        }

        private void OnDBLoadedWorldsMessage(DVNConnection connection, DVNMessage message)
        {
            // Replies that arrive while no load is pending are dropped.
            if (!Loading)
            {
                return;
            }

            List<WorldDatum> worlds = DVJson.FromJson<WorldData>(DVDataCompressor.Decompress(message.ReadMessage<DBLoadedWorldsMessage>().loadedWorldsJson)).Worlds;

            // An empty page stops scroll loading. Page 1 shows the "no worlds" text and later
            // pages show the "no more pages" text.
            if (worlds.Count == 0)
            {
                DisableScrollLoading();
                paginationStatusText.SetText(Locale.Get(Page == 1 ? LocaleKey.WORLDS_PAGINATION_NO_WORLDS : LocaleKey.WORLDS_PAGINATION_NO_PAGES));
            }
            else
            {
                foreach (WorldDatum world in worlds)
                {
                    CreateWorldBox(world);
                }
                // Moves the status text below the newly added boxes and clears it.
                paginationStatusText.transform.SetAsLastSibling();
                paginationStatusText.SetText("");
            }

            Loading = false;
        }

        private void OnWorldDeletedMessage(DVNConnection connection, DVNMessage message)
        {
            WorldDeletedMessage worldDeletedMessage = message.ReadMessage<WorldDeletedMessage>();
            DVConsole.Log($"[{nameof(WorldsPaginationUI)}] World deleted: {worldDeletedMessage.deleted}");
        }

        private void CreateWorldBox(WorldDatum worldDatum)
        {
            GameObject newWorldBox = Instantiate(worldBox, worldBoxHolder);
            // Ownership is matched by creator id, and edit or delete rights are granted to roles
            // at or above Admin in the UserRole order.
            newWorldBox.GetComponent<WorldBoxUI>().Init(worldDatum, UserAuthDatumHolder.UserAuthDatum.UserDatum.Id == worldDatum.CreatorId, UserAuthDatumHolder.UserAuthDatum.UserDatum.Role >= UserRole.Admin);
            // The box is tracked in PaginationGameObjects along with the other boxes of the
            // pagination.
            PaginationGameObjects.Add(newWorldBox);
        }
    }
}
