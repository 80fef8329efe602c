/*
 * Registers the server's developer console commands with DVConsole and implements each one as a
 * lambda that checks argument count and integer parsing, logging a usage or error line when a
 * check fails. Player commands scan the player controllers of every running match for a connection
 * id and act on the first controller that matches. Buff, remove-buff and weapon commands build a
 * one-entry WorldSyncMessage and hand it to the match's world mode sync handler together with the
 * player's controller, so the change goes through that handler instead of editing the player
 * directly. Match commands look a match up by its MatchDatum id.
 */
using VALVOLIX;
using VALVOLIX.Data;
using Torvovik.Network;
using UnityEngine;

namespace Torvovik.Server
{
    public static class ConsoleCommandsServer
    {
        /// <summary>
        /// Each helper below only registers one or two command handlers; nothing runs until the
        /// console dispatches a command by its registered name.
        /// </summary>
        public static void Init()
        {
            DevKickCommand();
            DevBuffCommand();
            DevRemoveBuffCommand();
            DevWeaponCommand();
            DevCoinIntervalCommand();
            DevExpIntervalCommand();
            DevEndMatchCommand();
            DevItemCommand();
        }

        /// <summary>
        /// Usage is "dev_kick CONNECTION_ID". The player is disconnected through the main server's
        /// network, and the return after the first hit keeps the "not found" line from being
        /// logged.
        /// </summary>
        private static void DevKickCommand()
        {
            DVConsole.AddCommand((string id, string[] values) =>
            {
                // Any argument count other than exactly one prints the usage line instead of
                // running the command.
                if (values.Length == 1)
                {
                    int connectionId;
                    if (int.TryParse(values[0], out connectionId))
                    {
                        // The search covers every match, so the first controller across all
                        // matches whose connection id matches ends the command.
                        foreach (Matches.MatchServer server in Matches.MatchServer.MatchServers)
                        {
                            GameModes.WorldModeServer worldModeServer = server.WorldModeServer;

                            foreach (Units.PlayerServerController playerServerController in worldModeServer.PlayerServerControllers.Values)
                            {
                                if (playerServerController.Connection.Id == connectionId)
                                {
                                    Main.MainServerClientToMasterServer.MainServer.Network.Disconnect(playerServerController.Connection, true);
                                    return;
                                }
                            }
                        }

                        // Reached only when no controller matched, which includes the case where
                        // no matches are running.
                        DVConsole.Log($"[DVConsole] {DVConsoleCommand.dev_kick} Player-{connectionId} not found");
                    }
                    else
                    {
                        DVConsole.Log($"[DVConsole] {DVConsoleCommand.dev_kick} [CONNECTION_ID] should be an int");
                    }
                }
                else
                {
                    DVConsole.Log($"[DVConsole] {DVConsoleCommand.dev_kick} [CONNECTION_ID]");
                }
            }, DVConsoleCommand.dev_kick);
        }

        /// <summary>
        /// Usage is "dev_buff BUFF_ID CONNECTION_ID", for example "dev_buff 7 12" gives stat effect
        /// 7 to the player on connection 12. Registering this also registers dev_god as an alias.
        /// </summary>
        private static void DevBuffCommand()
        {
            DVConsole.AddCommand((string id, string[] values) =>
            {
                if (values.Length == 2)
                {
                    int buffId;
                    // The buff id is parsed and checked against DVStatEffectData before the
                    // connection id is parsed, so an unknown buff is reported even when the
                    // connection id is also invalid.
                    if (int.TryParse(values[0], out buffId))
                    {
                        if (DVStatEffectData.Get(s => s.Id == buffId) == null)
                        {
                            DVConsole.Log($"[DVConsole] {DVConsoleCommand.dev_buff} StatEffect-{buffId} not found");
                            return;
                        }

                        int connectionId;
                        if (int.TryParse(values[1], out connectionId))
                        {
                            foreach (Matches.MatchServer server in Matches.MatchServer.MatchServers)
                            {
                                GameModes.WorldModeServer worldModeServer = server.WorldModeServer;

                                foreach (Units.PlayerServerController playerServerController in worldModeServer.PlayerServerControllers.Values)
                                {
                                    if (playerServerController.Connection.Id == connectionId)
                                    {
                                        // Every array holds exactly one element, so the message
                                        // carries a single sync entry. Its time is the world's
                                        // current time converted to milliseconds, its frame is the
                                        // controller's current sync frame, its id is the player's
                                        // network id rather than the connection id, and its kind
                                        // is PickupPowerup with the buff id as the value.
                                        worldModeServer.OnWorldSyncMessage(new WorldSyncMessage
                                        {
                                            times = new int[] { Tiles.DVTileWorld.TimeToMilliseconds(server.WorldModeServer.World.Time) },
                                            syncFrames = new int[] { playerServerController.SyncFrame },
                                            rows = new int[] { 1000 },
                                            columns = new int[] { 1000 },
                                            ids = new int[] { playerServerController.PlayerNetwork.Id },
                                            syncKinds = new int[] { (int)WorldSyncKind.PickupPowerup },
                                            syncValues = new int[] { buffId }
                                        }, playerServerController);
                                        return;
                                    }
                                }
                            }

                            DVConsole.Log($"[DVConsole] {DVConsoleCommand.dev_buff} Player-{connectionId} not found");
                        }
                        else
                        {
                            DVConsole.Log($"[DVConsole] {DVConsoleCommand.dev_buff} [CONNECTION_ID] should be an int");
                        }
                    }
                    else
                    {
                        DVConsole.Log($"[DVConsole] {DVConsoleCommand.dev_buff} [BUFF_ID] should be an int");
                    }
                }
                else
                {
                    DVConsole.Log($"[DVConsole] {DVConsoleCommand.dev_buff} [BUFF_ID] [CONNECTION_ID]");
                }
            }, DVConsoleCommand.dev_buff);
            // dev_god re-dispatches to dev_buff by name with the same values, so it takes the same
            // two arguments and runs the same checks.
            DVConsole.AddCommand((string id, string[] values) => DVConsole.Command(DVConsoleCommand.dev_buff.ToString(), values), DVConsoleCommand.dev_god);
        }

        /// <summary>
        /// Mirrors the buff command, but the sync entry uses the RemoveBuff kind, and it also
        /// registers dev_remove_god as an alias.
        /// </summary>
        private static void DevRemoveBuffCommand()
        {
            DVConsole.AddCommand((string id, string[] values) =>
            {
                if (values.Length == 2)
                {
                    int buffId;
                    if (int.TryParse(values[0], out buffId))
                    {
                        if (DVStatEffectData.Get(s => s.Id == buffId) == null)
                        {
                            DVConsole.Log($"[DVConsole] {DVConsoleCommand.dev_remove_buff} StatEffect-{buffId} not found");
                            return;
                        }

                        int connectionId;
                        if (int.TryParse(values[1], out connectionId))
                        {
                            foreach (Matches.MatchServer server in Matches.MatchServer.MatchServers)
                            {
                                GameModes.WorldModeServer worldModeServer = server.WorldModeServer;

                                foreach (Units.PlayerServerController playerServerController in worldModeServer.PlayerServerControllers.Values)
                                {
                                    if (playerServerController.Connection.Id == connectionId)
                                    {
                                        // Built the same way as in the buff command; only the sync
                                        // kind differs.
                                        worldModeServer.OnWorldSyncMessage(new WorldSyncMessage
                                        {
                                            times = new int[] { Tiles.DVTileWorld.TimeToMilliseconds(server.WorldModeServer.World.Time) },
                                            syncFrames = new int[] { playerServerController.SyncFrame },
                                            rows = new int[] { 1000 },
                                            columns = new int[] { 1000 },
                                            ids = new int[] { playerServerController.PlayerNetwork.Id },
                                            syncKinds = new int[] { (int)WorldSyncKind.RemoveBuff },
                                            syncValues = new int[] { buffId }
                                        }, playerServerController);
                                        return;
                                    }
                                }
                            }

                            DVConsole.Log($"[DVConsole] {DVConsoleCommand.dev_remove_buff} Player-{connectionId} not found");
                        }
                        else
                        {
                            DVConsole.Log($"[DVConsole] {DVConsoleCommand.dev_remove_buff} [CONNECTION_ID] should be an int");
                        }
                    }
                    else
                    {
                        DVConsole.Log($"[DVConsole] {DVConsoleCommand.dev_remove_buff} [BUFF_ID] should be an int");
                    }
                }
                else
                {
                    DVConsole.Log($"[DVConsole] {DVConsoleCommand.dev_remove_buff} [BUFF_ID] [CONNECTION_ID]");
                }
            }, DVConsoleCommand.dev_remove_buff);
            // dev_remove_god forwards its values unchanged to dev_remove_buff.
            DVConsole.AddCommand((string id, string[] values) => DVConsole.Command(DVConsoleCommand.dev_remove_buff.ToString(), values), DVConsoleCommand.dev_remove_god);
        }

        /// <summary>
        /// Usage is "dev_weapon WEAPON_ID CONNECTION_ID". It sends a PickupWeapon sync entry whose
        /// value is the weapon id.
        /// </summary>
        private static void DevWeaponCommand()
        {
            DVConsole.AddCommand((string id, string[] values) =>
            {
                if (values.Length == 2)
                {
                    int weaponId;
                    if (int.TryParse(values[0], out weaponId))
                    {
                        // A weapon id of -1 skips the WeaponData lookup and is sent as is.
                        // "dev_weapon -1 5" goes straight on to the player search, while
                        // "dev_weapon 3 5" first requires weapon 3 to exist.
                        if (weaponId != -1 && Data.WeaponData.Get(s => s.Id == weaponId) == null)
                        {
                            DVConsole.Log($"[DVConsole] {DVConsoleCommand.dev_weapon} Weapon-{weaponId} not found");
                            return;
                        }

                        int connectionId;
                        if (int.TryParse(values[1], out connectionId))
                        {
                            foreach (Matches.MatchServer server in Matches.MatchServer.MatchServers)
                            {
                                GameModes.WorldModeServer worldModeServer = server.WorldModeServer;

                                foreach (Units.PlayerServerController playerServerController in worldModeServer.PlayerServerControllers.Values)
                                {
                                    if (playerServerController.Connection.Id == connectionId)
                                    {
                                        worldModeServer.OnWorldSyncMessage(new WorldSyncMessage
                                        {
                                            times = new int[] { Tiles.DVTileWorld.TimeToMilliseconds(server.WorldModeServer.World.Time) },
                                            syncFrames = new int[] { playerServerController.SyncFrame },
                                            rows = new int[] { 1000 },
                                            columns = new int[] { 1000 },
                                            ids = new int[] { playerServerController.PlayerNetwork.Id },
                                            syncKinds = new int[] { (int)WorldSyncKind.PickupWeapon },
                                            syncValues = new int[] { weaponId }
                                        }, playerServerController);
                                        return;
                                    }
                                }
                            }

                            DVConsole.Log($"[DVConsole] {DVConsoleCommand.dev_weapon} Player-{connectionId} not found");
                        }
                        else
                        {
                            DVConsole.Log($"[DVConsole] {DVConsoleCommand.dev_weapon} [CONNECTION_ID] should be an int");
                        }
                    }
                    else
                    {
                        DVConsole.Log($"[DVConsole] {DVConsoleCommand.dev_weapon} [WEAPON_ID] should be an int");
                    }
                }
                else
                {
                    DVConsole.Log($"[DVConsole] {DVConsoleCommand.dev_weapon} [WEAPON_ID] [CONNECTION_ID]");
                }
            }, DVConsoleCommand.dev_weapon);
        }

        /// <summary>
        /// Usage is "dev_coin_interval INTERVAL MATCH_ID". It sets the Interval of that match's
        /// coin tile spawner to the parsed value.
        /// </summary>
        private static void DevCoinIntervalCommand()
        {
            DVConsole.AddCommand((string id, string[] values) =>
            {
                if (values.Length == 2)
                {
                    int interval;

                    if (int.TryParse(values[0], out interval))
                    {
                        int matchId;
                        if (int.TryParse(values[1], out matchId))
                        {
                            foreach (Matches.MatchServer server in Matches.MatchServer.MatchServers)
                            {
                                if (server.MatchDatum.Id == matchId)
                                {
                                    // A match whose world has no coin spawner is still treated as
                                    // found: nothing changes and nothing is logged.
                                    if (server.WorldModeServer.CoinTileSpawner != null)
                                    {
                                        server.WorldModeServer.CoinTileSpawner.Interval = interval;
                                    }
                                    return;
                                }
                            }

                            DVConsole.Log($"[DVConsole] {DVConsoleCommand.dev_coin_interval} Server-{matchId} not found");
                        }
                    }
                    else
                    {
                        DVConsole.Log($"[DVConsole] {DVConsoleCommand.dev_coin_interval} [INTERVAL] should be an int");
                    }
                }
                else
                {
                    DVConsole.Log($"[DVConsole] {DVConsoleCommand.dev_coin_interval} [INTERVAL] [MATCH_ID]");
                }
            }, DVConsoleCommand.dev_coin_interval);
        }

        /// <summary>
        /// Same flow as the coin command, applied to the match's experience tile spawner.
        /// </summary>
        private static void DevExpIntervalCommand()
        {
            DVConsole.AddCommand((string id, string[] values) =>
            {
                if (values.Length == 2)
                {
                    int interval;

                    if (int.TryParse(values[0], out interval))
                    {
                        int matchId;
                        if (int.TryParse(values[1], out matchId))
                        {
                            foreach (Matches.MatchServer server in Matches.MatchServer.MatchServers)
                            {
                                if (server.MatchDatum.Id == matchId)
                                {
                                    // When the spawner is missing, the command returns without a
                                    // change or a log line, just as the coin command does.
                                    if (server.WorldModeServer.ExperienceTileSpawner != null)
                                    {
                                        server.WorldModeServer.ExperienceTileSpawner.Interval = interval;
                                    }
                                    return;
                                }
                            }

                            DVConsole.Log($"[DVConsole] {DVConsoleCommand.dev_exp_interval} Match-{matchId} not found");
                        }
                    }
                    else
                    {
                        DVConsole.Log($"[DVConsole] {DVConsoleCommand.dev_exp_interval} [INTERVAL] should be an int");
                    }
                }
                else
                {
                    DVConsole.Log($"[DVConsole] {DVConsoleCommand.dev_exp_interval} [INTERVAL] [MATCH_ID]");
                }
            }, DVConsoleCommand.dev_exp_interval);
        }

        /// <summary>
        /// Usage is "dev_end_match MATCH_ID". It ends the match on the server first and then
        /// broadcasts EndMatchMessage to everyone in that match.
        /// </summary>
        private static void DevEndMatchCommand()
        {
            DVConsole.AddCommand((string id, string[] values) =>
            {
                if (values.Length == 1)
                {
                    int matchId;
                    if (int.TryParse(values[0], out matchId))
                    {
                        foreach (Matches.MatchServer server in Matches.MatchServer.MatchServers)
                        {
                            if (server.MatchDatum.Id == matchId)
                            {
                                // Only a world mode whose GameObject carries a
                                // WorldDeathmatchModeServer component can be ended. For any other
                                // mode the command returns silently once the match is found.
                                GameModes.WorldDeathmatchModeServer worldDeathmatchModeServer = server.WorldModeServer.GetComponent<GameModes.WorldDeathmatchModeServer>();
                                if(worldDeathmatchModeServer != null)
                                {
                                    worldDeathmatchModeServer.EndMatch();
                                    server.SendToAll(new EndMatchMessage(), true, null);
                                }

                                return;
                            }
                        }
                        DVConsole.Log($"[DVConsole] {DVConsoleCommand.dev_end_match} Match-{matchId} not found");
                    }
                }
                else
                {
                    DVConsole.Log($"[DVConsole] {DVConsoleCommand.dev_end_match} [MATCH_ID]");
                }
            }, DVConsoleCommand.dev_end_match);
        }

        /// <summary>
        /// Usage is "dev_item CONNECTION_ID". It calls TryDropItem on the matching player's
        /// controller with the fixed arguments shown.
        /// </summary>
        private static void DevItemCommand()
        {
            DVConsole.AddCommand((string id, string[] values) =>
            {
                if (values.Length == 1)
                {
                    int connectionId;
                    if (int.TryParse(values[0], out connectionId))
                    {
                        foreach (Matches.MatchServer server in Matches.MatchServer.MatchServers)
                        {
                            GameModes.WorldModeServer worldModeServer = server.WorldModeServer;

                            foreach (Units.PlayerServerController playerServerController in worldModeServer.PlayerServerControllers.Values)
                            {
                                if (playerServerController.Connection.Id == connectionId)
                                {
                                    playerServerController.TryDropItem(1f, "DevCommand");
                                    return;
                                }
                            }
                        }

                        DVConsole.Log($"[DVConsole] {DVConsoleCommand.dev_item} Player-{connectionId} not found");
                    }
                    else
                    {
                        DVConsole.Log($"[DVConsole] {DVConsoleCommand.dev_item} [CONNECTION_ID] should be an int");
                    }
                }
                else
                {
                    DVConsole.Log($"[DVConsole] {DVConsoleCommand.dev_item} [CONNECTION_ID]");
                }
            }, DVConsoleCommand.dev_item);
        }
    }
}
