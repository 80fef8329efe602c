/*
 * Provides the base every engine test runs on, and a helper for free ports. Each EngineTest resets
 * the frame loop, points persistent data at its own temporary folder and initialises DVData.
 * Dispose resets the loop again and deletes that folder. Pump is how tests wait: it runs frames on
 * the test thread until a condition holds. Parallel runs are turned off for the assembly because
 * this engine state is static.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Torvovik.Tests
{
    // Drives the stand-in engine the way the player does: one scene, frames run on the test's thread.
    public abstract class EngineTest : IDisposable
    {
        protected readonly string DataPath = Path.Combine(Path.GetTempPath(), "torvovik-tests", Guid.NewGuid().ToString("N"));

        protected EngineTest()
        {
            PlayerLoopStandIn.Reset();
            PlayerLoopStandIn.FixedDeltaTime = null;
            Application.persistentDataPath = DataPath;
            VALVOLIX.IO.DVData.Init();
        }

        // Runs frames until the condition holds; fails after the timeout.
        protected static void Pump(Func<bool> until, int timeoutMs = 5000)
        {
            var watch = Stopwatch.StartNew();
            while (!until())
            {
                // The timeout is checked before each frame, so a condition that never holds fails
                // the test instead of hanging.
                Assert.True(watch.ElapsedMilliseconds < timeoutMs, "timed out waiting for a condition");
                PlayerLoopStandIn.RunFrame();
                Thread.Sleep(2);
            }
        }

        public virtual void Dispose()
        {
            PlayerLoopStandIn.Reset();
            try { Directory.Delete(DataPath, true); } catch (IOException) { }
        }
    }

    public static class FreePort
    {
        public static int Get()
        {
            // Port 0 lets the system choose a free loopback port. The listener is stopped at once,
            // so the port is only known to be free at that moment.
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
