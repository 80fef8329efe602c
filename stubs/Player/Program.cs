// Stand-in for the Unity player's part: loads the first scene (Startup, whose main is the Main prefab) and runs frames until Application.Quit().
using Torvovik;
using UnityEngine;
using VALVOLIX.DVN;

namespace TorvovikPlayer
{
    public static class Program
    {
        // The product version (Unity's bundle version); the DVDB stand-in's seed gives its startup record the same.
        public const string Version = "1.0.0";

        public static void Main()
        {
            LoadFirstScene();
            PlayerLoopStandIn.Run();
        }

        public static void LoadFirstScene()
        {
            Application.version = Version;

            var main = new GameObject("Main") { IsPrefabAsset = true };
            main.AddComponent<DVNManager>();
            main.AddComponent<Main>();

            // Scene objects get their serialized fields before Awake.
            var startup = new GameObject("Startup");
            startup.SetActive(false);
            startup.AddComponent<Startup>().main = main;
            startup.SetActive(true);
        }
    }
}
