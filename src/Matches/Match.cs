/*
 * Client side of a match. Init creates a GameObject carrying WorldModeNetwork and WorldMode, then
 * wires the two together. With a connected client, it joins the match chat and waits for the
 * authenticated message to pick music and hide the loading screen. Without one, it hides the
 * loading screen at once. Close runs only once and tears down the client network and the world
 * mode object.
 */
using Data;
using GameModes;
using VALVOLIX;
using VALVOLIX.DVN;
using Torvovik;
using Torvovik.Audio;
using Torvovik.Client;
using Torvovik.UI;
using UnityEngine;

namespace Matches
{
    public class Match : MatchNetwork
    {
        public WorldMode WorldMode { get; private set; }
        public bool IsClosed { get; private set; }

        public void Init(MainClientToMasterServer owner)
        {
            var worldModeNetwork = new GameObject($"Match-{MatchDatum.Id}-WorldMode").AddComponent<WorldModeNetwork>();
            WorldMode = worldModeNetwork.gameObject.AddComponent<WorldMode>();
            WorldMode.Init(this, worldModeNetwork);

            if (Main.Client != null)
            {
                Main.Client.ConnectedAuthenticatedMessage += OnConnectedAuthenticatedMessage;
                // "m" is one of the command names the master server gives the match chat channel.
                owner.Chat.SendCommand(ChatCommandKind.Join, "m");
            }
            else
            {
                MainUI.LoadingScreen = false;
            }

            DVConsole.Log($"[{nameof(Match)}] Playing world:{MatchDatum.WorldDatum.Id} for match:{MatchDatum.Id}");
        }

        private void OnConnectedAuthenticatedMessage(DVNConnection connection, DVNMessage message)
        {
            SetMusic();
            MainUI.LoadingScreen = false;
        }

        public void SetMusic()
        {
            var audioManager = AudioManager.Instance;
            var mode = MatchDatum.WorldDatum.Mode;
            // Runner maps to runner music, Deathmatch to action music, and every other mode to
            // chill music.
            var music = mode == WorldDatumMode.Runner ? audioManager.runnerMusic : mode == WorldDatumMode.Deathmatch ? audioManager.actionMusic : audioManager.chillMusic;

            AudioManager.MusicPlaylist.Clear();
            // The playlist is cleared first, so a mode with no tracks ends up with an empty
            // playlist.
            if (music == null || music.Length == 0)
            {
                return;
            }
            AudioManager.MusicPlaylist.AddRange(music);
            // Random.Range with int arguments excludes the maximum, so the index is always valid.
            AudioManager.SetMusic(music[Random.Range(0, music.Length)]);
        }

        public override void Close()
        {
            // Guard so a repeated Close does not tear down twice.
            if (IsClosed)
            {
                return;
            }
            IsClosed = true;

            if (Main.Client != null)
            {
                Main.Client.Network.DisconnectWithoutEvents();
                Object.Destroy(Main.Client.Network);
                // Clearing Main.Client makes later code see no client.
                Main.Client = null;
            }

            if (WorldMode != null)
            {
                Object.Destroy(WorldMode.gameObject);
            }

            DVConsole.Log($"[{nameof(Match)}] Closing match:{MatchDatum.Id}");
        }
    }
}
