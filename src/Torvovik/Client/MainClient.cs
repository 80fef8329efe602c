/*
 * Owns one network client and turns its traffic into typed events. Connect replaces any earlier
 * client component with a new one from DVNManager, wires its connect, disconnect and message
 * callbacks, and then starts connecting. Each incoming message is routed by its Id to the event of
 * the same name. Callers subscribe only to the kinds they handle and read the payload themselves.
 * Separate instances serve the master-server link and the per-match server link.
 */
using System;
using VALVOLIX;
using VALVOLIX.DVN;
using Newtonsoft.Json;
using Matches;
using Data;
using Torvovik.Network;
using Torvovik.UI;
using UnityEngine;
using UnityEngine.SceneManagement;
using VALVOLIX.IO;
using VALVOLIX.Utils;

namespace Torvovik.Client
{
    public class MainClient
    {
        /// <summary>
        /// The live client component. It is replaced on every Connect, so a reference kept from
        /// before a reconnect points to the destroyed component.
        /// </summary>
        public DVNClient Network { get; private set; }

        /// <summary>
        /// The port is required. The address defaults to null and is passed unchanged to the
        /// client's own Connect.
        /// </summary>
        public void Connect(int port, string address = null)
        {
            if (Network != null)
            {
                // Destroying the earlier component stops a reconnect from leaving the old client
                // running beside the new one.
                UnityEngine.Object.Destroy(Network);
            }

            Network = DVNManager.AddClient();

            // All three callbacks are attached before Connect is called, so an early connection
            // result still reaches these handlers.
            Network.Connected += OnConnected;
            Network.Disconnected += OnDisconnected;
            Network.Message += OnMessage;

            Network.Connect(port, address);
        }

        /// <summary>
        /// The event is raised again here so owners can subscribe once to MainClient rather than to
        /// each replacement Network component.
        /// </summary>
        public event DVNConnectedHandler Connected;
        private void OnConnected(DVNConnection connection)
        {
            Connected?.Invoke(connection);
        }

        /// <summary>
        /// Forwarded the same way as Connected, passing on the connection object from the network
        /// layer.
        /// </summary>
        public event DVNDisconnectedHandler Disconnected;
        private void OnDisconnected(DVNConnection connection)
        {
            Disconnected?.Invoke(connection);
        }

        /// <summary>
        /// There is one event per message kind handled in OnMessage. Each subscriber gets the raw
        /// message and must deserialize it with ReadMessage. An event with no subscribers drops its
        /// messages.
        /// </summary>
        public event SQMessageHandler VersionResponseMessage;
        public event SQMessageHandler AuthenticatedMessage;
        public event SQMessageHandler AuthErrorMessage;
        public event SQMessageHandler PlayersOnlineMessage;
        public event SQMessageHandler MatchReadyMessage;
        public event SQMessageHandler UserDatumMessage;
        public event SQMessageHandler WorldSavedMessage;
        public event SQMessageHandler WorldDeletedMessage;
        public event SQMessageHandler ChatChannelMessage;
        public event SQMessageHandler ChatMessage;
        public event SQMessageHandler InventoryItemUsedMessage;
        public event SQMessageHandler DBLoadedWorldMessage;
        public event SQMessageHandler DBLoadedWorldsMessage;
        public event SQMessageHandler DBLoadedInventoryMessage;
        public event SQMessageHandler DBLoadedLeaderboardsMessage;
        public event SQMessageHandler DBLoadedProfileMessage;
        public event SQMessageHandler WorldTimeMessage;
        public event SQMessageHandler ConnectedAuthenticatedMessage;
        public event SQMessageHandler WorldSyncMessage;
        public event SQMessageHandler AddPlayerMessage;
        public event SQMessageHandler RemovePlayerMessage;
        public event SQMessageHandler UserStatsSessionMessage;
        public event SQMessageHandler DamagePlayerMessage;
        public event SQMessageHandler LinearProjectileMessage;
        public event SQMessageHandler SyncMovementSnapshotMessage;
        public event SQMessageHandler PlayerAbilityMessage;
        public event SQMessageHandler PlayerStatusMessage;
        public event SQMessageHandler ScoreboardMessage;
        public event SQMessageHandler ItemDropMessage;
        public event SQMessageHandler EndMatchMessage;

        /// <summary>
        /// Dispatches synchronously inside the network callback. Each known Id raises exactly one
        /// event with the original connection and message.
        /// </summary>
        private void OnMessage(DVNConnection connection, DVNMessage message)
        {
            switch (message.Id)
            {
                case DVNMessageKind.VersionResponseMessage:
                    VersionResponseMessage?.Invoke(connection, message);
                    break;
                case DVNMessageKind.AuthenticatedMessage:
                    AuthenticatedMessage?.Invoke(connection, message);
                    break;
                case DVNMessageKind.AuthErrorMessage:
                    AuthErrorMessage?.Invoke(connection, message);
                    break;
                case DVNMessageKind.PlayersOnlineMessage:
                    PlayersOnlineMessage?.Invoke(connection, message);
                    break;
                case DVNMessageKind.MatchReadyMessage:
                    MatchReadyMessage?.Invoke(connection, message);
                    break;
                case DVNMessageKind.UserDatumMessage:
                    UserDatumMessage?.Invoke(connection, message);
                    break;
                case DVNMessageKind.WorldSavedMessage:
                    WorldSavedMessage?.Invoke(connection, message);
                    break;
                case DVNMessageKind.WorldDeletedMessage:
                    WorldDeletedMessage?.Invoke(connection, message);
                    break;
                case DVNMessageKind.ChatChannelMessage:
                    ChatChannelMessage?.Invoke(connection, message);
                    break;
                case DVNMessageKind.ChatMessage:
                    ChatMessage?.Invoke(connection, message);
                    break;
                case DVNMessageKind.InventoryItemUsedMessage:
                    InventoryItemUsedMessage?.Invoke(connection, message);
                    break;
                case DVNMessageKind.DBLoadedWorldMessage:
                    DBLoadedWorldMessage?.Invoke(connection, message);
                    break;
                case DVNMessageKind.DBLoadedWorldsMessage:
                    DBLoadedWorldsMessage?.Invoke(connection, message);
                    break;
                case DVNMessageKind.DBLoadedInventoryMessage:
                    DBLoadedInventoryMessage?.Invoke(connection, message);
                    break;
                case DVNMessageKind.DBLoadedLeaderboardsMessage:
                    DBLoadedLeaderboardsMessage?.Invoke(connection, message);
                    break;
                case DVNMessageKind.DBLoadedProfileMessage:
                    DBLoadedProfileMessage?.Invoke(connection, message);
                    break;
                case DVNMessageKind.WorldTimeMessage:
                    WorldTimeMessage?.Invoke(connection, message);
                    break;
                case DVNMessageKind.ConnectedAuthenticatedMessage:
                    ConnectedAuthenticatedMessage?.Invoke(connection, message);
                    break;
                case DVNMessageKind.WorldSyncMessage:
                    WorldSyncMessage?.Invoke(connection, message);
                    break;
                case DVNMessageKind.ItemDropMessage:
                    ItemDropMessage?.Invoke(connection, message);
                    break;
                case DVNMessageKind.AddPlayerMessage:
                    AddPlayerMessage?.Invoke(connection, message);
                    break;
                case DVNMessageKind.RemovePlayerMessage:
                    RemovePlayerMessage?.Invoke(connection, message);
                    break;
                case DVNMessageKind.UserStatsSessionMessage:
                    UserStatsSessionMessage?.Invoke(connection, message);
                    break;
                case DVNMessageKind.DamagePlayerMessage:
                    DamagePlayerMessage?.Invoke(connection, message);
                    break;
                case DVNMessageKind.LinearProjectileMessage:
                    LinearProjectileMessage?.Invoke(connection, message);
                    break;
                case DVNMessageKind.SyncMovementSnapshotMessage:
                    SyncMovementSnapshotMessage?.Invoke(connection, message);
                    break;
                case DVNMessageKind.PlayerAbilityMessage:
                    PlayerAbilityMessage?.Invoke(connection, message);
                    break;
                case DVNMessageKind.PlayerStatusMessage:
                    PlayerStatusMessage?.Invoke(connection, message);
                    break;
                case DVNMessageKind.ScoreboardMessage:
                    ScoreboardMessage?.Invoke(connection, message);
                    break;
                case DVNMessageKind.EndMatchMessage:
                    EndMatchMessage?.Invoke(connection, message);
                    break;
                // Ids without a case are ignored. A new message kind needs both an event and a
                // case here to reach any handler.
                default:
                    break;
            }
        }
    }
}
