using System.Collections.Generic;
using System.Reflection;
using VALVOLIX.Utils;

namespace Torvovik.Tests
{
    // Starts the program in this process as the player does, with the given command line.
    public static class Modes
    {
        public static void Boot(params string[] args)
        {
            var commandLine = new List<string> { "Torvovik" };
            commandLine.AddRange(args);
            // The command line is cached in a non-public static. Setting it here makes the program
            // see these switches as if started with them.
            typeof(DVCL).GetProperty("CommandLineArgs", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, commandLine.ToArray());
            // Cleared so that the parsed switches are built again from the new command line, not
            // kept from an earlier boot.
            typeof(DVCL).GetField("dict", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            // Statics left by an earlier boot in this process are reset first, so each test starts
            // as a fresh process would.
            Main.IsMasterServer = Main.IsServer = Main.IsClient = false;
            Main.MasterServerPort = -1;
            Main.Client = null;
            typeof(Data.GameData).GetProperty("Instance").SetValue(null, null); // a new process has no game data until it loads or gets it
            TorvovikPlayer.Program.LoadFirstScene();
        }
    }
}
