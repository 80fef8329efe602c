using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Torvovik.Tests
{
    // The master server as a player process of its own (it spawns the game server on MasterPort + 1, as it does in use), once per test run.
    public static class Servers
    {
        private static int masterPort;
        private static Process master;

        public static int MasterPort
        {
            // The master is started on first use only, so it starts once per test run.
            get
            {
                if (master == null)
                {
                    Start();
                }
                return masterPort;
            }
        }

        private static void Start()
        {
            masterPort = FreePort.Get();
            string output = AppContext.BaseDirectory;
            // A watchdog ends the master when this test process is gone (its game server then quits by itself).
            string watchdog = $"dotnet \"$@\" & m=$!; while kill -0 {Environment.ProcessId} 2>/dev/null && kill -0 $m 2>/dev/null; do sleep 1; done; kill $m";
            // With sh -c, the word after the script becomes $0, and the rest become "$@": the dll
            // path and the switches passed to dotnet.
            var info = new ProcessStartInfo("sh")
            {
                ArgumentList = { "-c", watchdog, "sh", Path.Combine(output, "TorvovikPlayer.dll"), "-sqlx-master-server", "--master-server-port=" + masterPort, "--dvdb-address=" + Dvdb.Address, "--sqlx-server-path=" + output, "--dvdb-password=test" },
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // The game server reads the game data the master saves, so both share one home.
            info.Environment["HOME"] = Path.Combine(Path.GetTempPath(), "torvovik-tests", "servers-" + Guid.NewGuid().ToString("N"));
            master = Process.Start(info);
            var registered = new ManualResetEventSlim();
            master.OutputDataReceived += (sender, e) =>
            {
                // Ready only once the game server on masterPort + 1 has registered with the
                // master, not just when the master is up.
                if (e.Data != null && e.Data.Contains($"Server: {masterPort + 1} initialized"))
                {
                    registered.Set();
                }
            };
            // Both redirected streams are read, so that a full pipe cannot stall the master.
            master.ErrorDataReceived += (sender, e) => { };
            master.BeginOutputReadLine();
            master.BeginErrorReadLine();
            // If the master and its game server are not both up within 60 seconds, the tests fail
            // here rather than hang.
            if (!registered.Wait(TimeSpan.FromSeconds(60)))
            {
                throw new TimeoutException("the master and its game server did not start");
            }
        }
    }
}
