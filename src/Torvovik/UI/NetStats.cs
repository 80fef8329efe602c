/*
 * Shows a frame-rate and latency readout in a UI text, refreshed once per second. Update feeds
 * each frame's unscaled delta into a smoothed average. When the one-second timer fills, UpdateFPS
 * overwrites the text and UpdatePing then appends ping lines, so that call order matters. Awake
 * registers the single static instance and hides the object, and the static Active property
 * toggles it through that instance.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Torvovik.UI
{
    public class NetStats : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake; Active reads and writes through it, so Active needs a NetStats that has
        /// already woken.
        /// </summary>
        public static NetStats Instance { get; private set; }

        public Text text;
        
        private const float UpdateRate = 1f;
        private float updateTimer;

        private float fpsDeltaTime;

        private void Reset()
        {
            text = GetComponent<Text>();
        }

        private void Awake()
        {
            Instance = this;

            Active = false;
        }

        private void Update()
        {
            updateTimer += Time.deltaTime;
            // Exponential moving average with weight 0.1: starting at 10 ms, one 20 ms frame moves
            // the average to 11 ms.
            fpsDeltaTime += (Time.unscaledDeltaTime - fpsDeltaTime) * 0.1f;
            if (updateTimer >= UpdateRate)
            {
                updateTimer = 0f;
                
                UpdateFPS();
                UpdatePing();
            }
        }

        private void UpdateFPS()
        {
            float ms = fpsDeltaTime * 1000.0f;
            // Both values come from the same smoothed delta, e.g. 0.02 s gives 20.0 ms and 50 fps.
            float fps = 1.0f / fpsDeltaTime;

            text.text = $"{fps:0.} fps | {ms:0.0} ms";
        }

        private void UpdatePing()
        {
            // The master-server line appears only on a client that has a master connection object;
            // a null Network counts as not connected.
            if (Main.IsClient && Main.ClientToMasterServer != null)
            {
                if (Main.ClientToMasterServer.Network?.IsConnected ?? false)
                {
                    text.text += $"\nping to master: {Main.ClientToMasterServer.Network.Ping:0.}";
                }
                else
                {
                    text.text += "\nping to master: not connected";
                }
            }
            // The same pattern for the game-server connection.
            if (Main.IsClient && Main.Client != null)
            {
                if (Main.Client.Network.IsConnected)
                {
                    text.text += $"\nping: {Main.Client.Network.Ping:0.}";
                }
                else
                {
                    text.text += "\nping: not connected";
                }
            }
        }

        public static bool Active
        {
            get => Instance.gameObject.activeSelf;
            set => Instance.gameObject.SetActive(value);
        }
    }
}
