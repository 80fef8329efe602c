/*
 * Reports liveness to the database from a Unity component: every 60 seconds of frame time it PUTs
 * a server_status body that promises 65 seconds, 5 more than the send interval.
 */
using VALVOLIX;
using VALVOLIX.DVN.DB;
using Newtonsoft.Json;
using UnityEngine;

namespace Torvovik.MasterServer
{
    public class MasterServerStatus : MonoBehaviour
    {
        const int SendTimer = 60; // seconds
        const int SendTimerPromise = 65; // seconds

        /// <summary>
        /// Starting at the interval makes the first Update send at once; subtracting rather than
        /// zeroing keeps the overshoot, so a time of 60.02 sends and leaves 0.02.
        /// </summary>
        float time = SendTimer;

        string serverStatusJson;

        void Awake()
        {
            serverStatusJson = DVJson.ToJson(new ServerStatusDatum()
            {
                ServerStatusPromise = SendTimerPromise
            });
        }

        void Update()
        {
            time += Time.deltaTime;

            if (time >= SendTimer)
            {
                time -= SendTimer;

                DVDBManager.PUTJson("server_status", serverStatusJson,
                    json =>
                    {
                    },
                    DVConsole.LogError);
            }
        }
    }

    public class ServerStatusDatum
    {
        [JsonProperty("server_status_promise")]
        public int ServerStatusPromise { get; set; }
    }
}
