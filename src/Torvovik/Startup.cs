/*
 * Boot component that sets the process role from command-line flags, creates the error-reporting
 * object, and then instantiates the main prefab.
 */
using VALVOLIX.Utils;
using System.Collections.Generic;
using UnityEngine;

namespace Torvovik
{
    public class Startup : MonoBehaviour
    {
        public GameObject main;

        void Awake()
        {
            Dictionary<string, string> commandLineArgs = DVCL.AsDictionary;

            // The |= keeps roles already set elsewhere, and the master-server flag outranks the
            // server flag; any process that is neither becomes a client.
            Main.IsMasterServer |= commandLineArgs.ContainsKey(DVCLArg.MASTER_SERVER);
            Main.IsServer |= commandLineArgs.ContainsKey(DVCLArg.SERVER) && !Main.IsMasterServer;
            Main.IsClient = !Main.IsServer && !Main.IsMasterServer;

            InitSentry();
            Instantiate(main);
        }

        void InitSentry()
        {
            GameObject sentry = new GameObject("Sentry");
            sentry.AddComponent<TorvovikSentry>();
        }
    }
}
