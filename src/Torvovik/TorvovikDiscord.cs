/*
 * Drives Discord rich presence. Awake creates the SDK client, Update pumps its callbacks every
 * frame, and the static methods build and push the activity shown on the player's profile. A
 * static initialized flag gates both static methods. The component disables itself when creating
 * the client fails or when running callbacks throws, which also stops further Update calls.
 * Instance points to the last TorvovikDiscord that awoke.
 */
using Discord;
using Data;
using UnityEngine;

namespace Torvovik
{
    public class TorvovikDiscord : MonoBehaviour
    {
        const string TAG = nameof(TorvovikDiscord);

        // Discord application id
        const long DISCORD_CLIENT_ID = 0;

        static TorvovikDiscord Instance { get; set; }

        Discord.Discord DiscordSDK { get; set; }

        static bool initialized = false;

        void Awake()
        {
            Instance = this;
            // Disabled before construction so that Update never runs with a null SDK if the
            // constructor throws.
            enabled = false;

            try
            {
                DiscordSDK = new Discord.Discord(DISCORD_CLIENT_ID, (ulong)CreateFlags.NoRequireDiscord);
                enabled = initialized = true;
            }
            catch (System.Exception e)
            {
                VALVOLIX.DVConsole.LogWarning($"[{TAG}] Could not launch Discord SDK: {e}");
            }
        }

        void Update()
        {
            try
            {
                DiscordSDK.RunCallbacks();
            }
            catch (ResultException e)
            {
                // Clearing the flag makes later SetActivity calls do nothing and makes GetActivity
                // return an empty activity.
                enabled = initialized = false;
                VALVOLIX.DVConsole.LogWarning($"[{TAG}] Could not run callbacks in Discord SDK: {e}");
            }
        }

        public static void SetActivity(Discord.Activity activity)
        {
            if (!initialized)
                return;

            // The update is asynchronous; its result is only logged when the SDK calls back during
            // RunCallbacks.
            Instance.DiscordSDK.GetActivityManager().UpdateActivity(activity, (result) => {
                VALVOLIX.DVConsole.Log($"[{TAG}] UpdateActivity: {result}");
            });
        }

        public static Discord.Activity GetActivity(MatchDatum matchDatum = null)
        {
            // Returns an empty activity when the SDK is unavailable, so callers can pass it to
            // SetActivity, which ignores it.
            if (!initialized)
                return new Discord.Activity();

            // Details show "Login screen" with no match, "Lobby" for a lobby, or the world's mode
            // name, with " Editor" added in the editor.
            string details = matchDatum == null ? "Login screen" : (matchDatum.IsLobby ? "Lobby" : matchDatum.WorldDatum.Mode.ToString()) ?? "";
            if (matchDatum != null && matchDatum.Editor)
                details += " Editor";

            string state = null;
            // State stays null on the login screen and in lobbies; public worlds show their name
            // and creator, other saved worlds show their status, and unsaved worlds show "New
            // World".
            if (matchDatum != null && !matchDatum.IsLobby)
            {
                if (matchDatum.WorldDatum.ExistsInDB)
                {
                    if (matchDatum.WorldDatum.Status == WorldDatumStatus.Public)
                        state = $"{matchDatum.WorldDatum.Name} by {matchDatum.WorldDatum.Creator}";
                    else
                        state = $"{matchDatum.WorldDatum.Status} World";
                }
                else
                {
                    state = $"New World";
                }
            }

            // The start time is now in Unix seconds; the end is added only for non-editor matches
            // with a positive Duration, which is added directly to those seconds.
            ActivityTimestamps timestamps = new ActivityTimestamps() { Start = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds() };
            if (matchDatum != null && !matchDatum.Editor && matchDatum.Duration > 0)
                timestamps.End = timestamps.Start + matchDatum.Duration;

            ActivityAssets assets = new ActivityAssets() {
                LargeImage = "sqlx-game-icon"
            };

            Discord.Activity activity = new Discord.Activity {
                Details = details,
                State = state,
                Timestamps = timestamps,
                Assets = assets
            };

            return activity;
        }
    }
}
