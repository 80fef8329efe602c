using System;
using System.IO;
using System.Net.Http;
using System.Threading;

namespace Torvovik.Tests
{
    // One DVDB stand-in per test run, in this process, on a free port with a fresh store.
    public static class Dvdb
    {
        private static string address;

        public static string Address
        {
            get
            {
                if (address == null)
                {
                    int port = FreePort.Get();
                    string data = Path.Combine(Path.GetTempPath(), "torvovik-tests", Guid.NewGuid().ToString("N") + ".json");
                    new Thread(() => DVDB.Program.Main(new[] { "--port=" + port, "--data=" + data })) { IsBackground = true }.Start();
                    address = $"http://127.0.0.1:{port}/";
                    using var http = new HttpClient();
                    for (int i = 0; ; i++)
                    {
                        try { http.GetStringAsync(address + "startup").Wait(); break; }
                        catch (AggregateException) when (i < 100) { Thread.Sleep(100); }
                    }
                }
                return address;
            }
        }
    }
}
