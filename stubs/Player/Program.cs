// Stand-in for the Unity player's part: loads the first scene (Startup, whose main is the Main prefab) and runs frames until Application.Quit().
using Torvovik;
using UnityEngine;
using VALVOLIX.DVN;

// The product version (Unity's bundle version); the DVDB stand-in's seed gives its startup record the same.
Application.version = "1.0.0";

var main = new GameObject("Main") { IsPrefabAsset = true };
main.AddComponent<DVNManager>();
main.AddComponent<Main>();

// Scene objects get their serialized fields before Awake.
var startup = new GameObject("Startup");
startup.SetActive(false);
startup.AddComponent<Startup>().main = main;
startup.SetActive(true);

PlayerLoopStandIn.Run();
