/*
 * Registers in-game console commands that inspect the current world mode and, for users with the
 * Developer role or higher, forward developer actions to the server. Init must run first, because
 * it stores the world mode that the handlers read later. The buff, god and weapon commands do not
 * touch the network themselves. Each turns its arguments into a string list and re-runs dev_send
 * through DVConsole.Command. The dev_send handler then packs that list into a
 * DevConsoleCommandMessage carrying the user's auth token. When no target player id is given, the
 * local player's network id is used.
 */
using VALVOLIX.Data;
using Newtonsoft.Json;
using Torvovik.Network;
using System.Linq;
using UnityEngine;
using Units;

namespace Torvovik
{
    public class ConsoleCommands
    {
        /// <summary>
        /// Set by Init and read by the handlers when a command runs, not when it is registered.
        /// </summary>
        private GameModes.WorldMode worldMode;

        public void Init(GameModes.WorldMode worldMode)
        {
            this.worldMode = worldMode;
            PlayersCommand();
            MatchCommand();
            RemovePlayerCorpsesCommand();

            // Roles are compared by enum order, so any role ranked at or above Developer gets the
            // dev commands. dev_send is registered in the same block as the commands that
            // re-dispatch to it.
            if (Data.UserAuthDatumHolder.UserAuthDatum.UserDatum.Role >= Data.UserRole.Developer)
            {
                DevSendCommand();
                DevBuffCommand();
                DevWeaponCommand();
            }
        }

        private void PlayersCommand()
        {
            VALVOLIX.DVConsole.AddCommand((commandId, values) =>
            {
                // Prints each player as name-or-id, a dash and the network id, joined with commas,
                // for example "A-1, B-2".
                VALVOLIX.DVConsole.Log(string.Join(", ", worldMode.Players.Values.Select(p => string.Format("{0}-{1}", p.UsernameOrId, p.PlayerNetwork.Id))));
            }, VALVOLIX.DVConsoleCommand.players);
        }

        private void MatchCommand()
        {
            VALVOLIX.DVConsole.AddCommand((commandId, values) =>
            {
                VALVOLIX.DVConsole.Log(string.Format("Match-{0}", worldMode.MatchDatum.Id));
            }, VALVOLIX.DVConsoleCommand.match);
        }

        private void RemovePlayerCorpsesCommand()
        {
            VALVOLIX.DVConsole.AddCommand((commandId, values) =>
            {
                // Unity defers GameObject.Destroy to the end of the frame, so each corpse object
                // still exists while this loop runs.
                foreach (PlayerCorpse corpse in PlayerCorpse.Corpses)
                {
                    GameObject.Destroy(corpse.gameObject);
                }
            }, VALVOLIX.DVConsoleCommand.remove_corpses);
        }

        private void DevSendCommand()
        {
            VALVOLIX.DVConsole.AddCommand((commandId, commandValues) =>
            {
                // The first value becomes the server-side command id and the rest become its
                // arguments; for example "dev_send foo 1 2" sends commandId "foo" with values
                // ["1","2"].
                if (commandValues.Length >= 1)
                {
                    string devCommandId = commandValues[0];
                    string[] devCommandValues = commandValues.Skip(1).ToArray();
                    // Nothing is sent when Main.Client is null, and the auth token is read from
                    // the current user datum at the moment of sending.
                    Main.Client?.Network.Send(new DevConsoleCommandMessage()
                    {
                        authToken = Data.UserAuthDatumHolder.UserAuthDatum.AuthToken,
                        commandId = devCommandId,
                        commandValues = devCommandValues
                    }, true);
                }
                else
                {
                    // With no values, only a usage line is printed.
                    VALVOLIX.DVConsole.Log(string.Format("{0} [COMMAND_ID] [COMMAND_VALUES]=[]", VALVOLIX.DVConsoleCommand.dev_send));
                    return;
                }
            }, VALVOLIX.DVConsoleCommand.dev_send);
        }

        private void DevBuffCommand()
        {
            // dev_buff and dev_remove_buff share one handler, which forwards the typed command id
            // unchanged as the server command, so the two differ only in that id.
            VALVOLIX.DVConsole.AddCommand(DevBuffCommandFull, VALVOLIX.DVConsoleCommand.dev_buff);
            VALVOLIX.DVConsole.AddCommand(DevBuffCommandFull, VALVOLIX.DVConsoleCommand.dev_remove_buff);
            VALVOLIX.DVConsole.AddCommand((id, values) =>
            {
                // Toggles god mode from the local player's god stat: if the stat is on,
                // dev_remove_god is sent, otherwise dev_god. Either way the command travels
                // through dev_send with the local player's network id as the last value.
                VALVOLIX.DVConsoleCommand godCommand = worldMode.PlayerController.PlayerUnit.Get(UnitStat.god).CurrentBool ? VALVOLIX.DVConsoleCommand.dev_remove_god : VALVOLIX.DVConsoleCommand.dev_god;
                VALVOLIX.DVConsole.Command(VALVOLIX.DVConsoleCommand.dev_send.ToString(), new string[]
                {
                    string.Format("{0}", godCommand),
                    string.Format("{0}",322),
                    string.Format("{0}",worldMode.PlayerController.PlayerNetwork.Id)
                });
            }, VALVOLIX.DVConsoleCommand.dev_god);
        }

        /// <summary>
        /// Accepts one value (a buff id, applied to the local player) or two (a buff id and a
        /// player id), and both must parse as ints. Any other count prints usage plus the powerup
        /// list.
        /// </summary>
        private void DevBuffCommandFull(string id, string[] values)
        {
            // Prefixes error text with the console tag and the typed command id, so the same
            // message serves both dev_buff and dev_remove_buff.
            void Error(string text)
            {
                VALVOLIX.DVConsole.Log("[DVConsole] " + id + " " + text);
            }

            if (values.Length == 1)
            {
                if (int.TryParse(values[0], out int buffId))
                {
                    // Example: "dev_buff 5" typed by a local player with network id 3
                    // re-dispatches as "dev_send dev_buff 5 3".
                    VALVOLIX.DVConsole.Command(VALVOLIX.DVConsoleCommand.dev_send.ToString(), new string[]
                    {
                        string.Format("{0}", id),
                        string.Format("{0}",buffId),
                        string.Format("{0}",worldMode.PlayerController.PlayerNetwork.Id)
                    });
                }
                else
                {
                    Error("[BUFF_ID] should be an int");
                }
            }
            else if (values.Length == 2)
            {
                if (int.TryParse(values[0], out int buffId))
                {
                    if (int.TryParse(values[1], out int playerId))
                    {
                        VALVOLIX.DVConsole.Command(VALVOLIX.DVConsoleCommand.dev_send.ToString(), new string[]
                        {
                            string.Format("{0}", id),
                            string.Format("{0}",buffId),
                            string.Format("{0}",playerId),
                        });
                    }
                    else
                    {
                        Error("[PLAYER_ID] should be an int");
                    }
                }
                else
                {
                    Error("[BUFF_ID] should be an int");
                }
            }
            else
            {
                VALVOLIX.DVConsole.Log("[DVConsole] [BUFF_ID] [PLAYER_ID]=SELF");
                // Lists only stat effects of the powerup kind, each shown as art-id.
                var effects = DVStatEffectData.Instance.StatEffects.Where(statEffect => statEffect.Kind == DVStatEffectKind.powerup).Select(statEffect => string.Format("{0}-{1}", statEffect.Art,statEffect.Id)).ToList();
                VALVOLIX.DVConsole.Log("[DVConsole] Powerups: " + string.Join(", ", effects));
            }
        }

        private void DevWeaponCommand()
        {
            // Follows the same argument rules as the buff handler, but the server command id is
            // always dev_weapon.
            VALVOLIX.DVConsole.AddCommand((id, values) =>
            {
                if (values.Length == 1)
                {
                    if (int.TryParse(values[0], out int weaponId))
                    {
                        VALVOLIX.DVConsole.Command(VALVOLIX.DVConsoleCommand.dev_send.ToString(), new string[]
                        {
                            string.Format("{0}",VALVOLIX.DVConsoleCommand.dev_weapon),
                            string.Format("{0}",weaponId),
                            string.Format("{0}",worldMode.PlayerController.PlayerNetwork.Id)
                        });
                    }
                    else
                    {
                        VALVOLIX.DVConsole.Log(string.Format("[DVConsole] {0} [WEAPON_ID] should be an int", VALVOLIX.DVConsoleCommand.dev_weapon));
                    }
                }
                else if (values.Length == 2)
                {
                    if (int.TryParse(values[0], out int weaponId))
                    {
                        if (int.TryParse(values[1], out int playerId))
                        {
                            VALVOLIX.DVConsole.Command(VALVOLIX.DVConsoleCommand.dev_send.ToString(), new string[]
                            {
                                string.Format("{0}",VALVOLIX.DVConsoleCommand.dev_weapon),
                                string.Format("{0}",weaponId),
                                string.Format("{0}",playerId)
                            });
                        }
                        else
                        {
                            VALVOLIX.DVConsole.Log(string.Format("[DVConsole] {0} [PLAYER_ID] should be an int", VALVOLIX.DVConsoleCommand.dev_weapon));
                        }
                    }
                    else
                    {
                        VALVOLIX.DVConsole.Log(string.Format("[DVConsole] {0} [WEAPON_ID] should be an int", VALVOLIX.DVConsoleCommand.dev_weapon));
                    }

                }
                else
                {
                    VALVOLIX.DVConsole.Log("[DVConsole] [WEAPON_ID] [PLAYER_ID]=SELF");
                    // Lists every weapon in the dictionary as art-id, with no filtering.
                    var weapons = Data.WeaponData.WeaponsDict.Values.Select(weapon => string.Format("{0}-{1}", weapon.Art,weapon.Id)).ToList();

                    VALVOLIX.DVConsole.Log("[DVConsole] Weapons: " + string.Join(", ", weapons));
                }
            }, VALVOLIX.DVConsoleCommand.dev_weapon);
        }
    }
}
