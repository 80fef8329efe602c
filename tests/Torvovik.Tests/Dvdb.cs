using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;

namespace Torvovik.Tests
{
    // One DVDB stand-in per test run, in this process, on a free port with a fresh store.
    public static class Dvdb
    {
        // The lobby world of the stand-in's seed.
        public const string Lobby = "000000000000000000000001";

        private static string address;
        private static string data;

        public static string Address
        {
            get
            {
                // Only the first use starts the server. Later uses share its address, so the port
                // and the store last for the whole run.
                if (address == null)
                {
                    int port = FreePort.Get();
                    data = Path.Combine(Path.GetTempPath(), "torvovik-tests", Guid.NewGuid().ToString("N") + ".json");
                    // A background thread, so the server does not keep the test process alive once
                    // the run ends.
                    new Thread(() => DVDB.Program.Main(new[] { "--port=" + port, "--data=" + data })) { IsBackground = true }.Start();
                    address = $"http://127.0.0.1:{port}/";
                    using var http = new HttpClient();
                    // Polls until the server answers. Up to 100 failures are retried 100 ms apart,
                    // about 10 s in all, and the 101st failure is thrown.
                    for (int i = 0; ; i++)
                    {
                        try { http.GetStringAsync(address + "startup").Wait(); break; }
                        catch (AggregateException) when (i < 100) { Thread.Sleep(100); }
                    }
                }
                return address;
            }
        }

        // The stand-in's whole store, as last saved.
        public static JsonObject Store => JsonNode.Parse(File.ReadAllText(data)).AsObject();

        // A call of the web API as the game's own code makes it (for what a test sets up or reads back).
        public static JsonNode Call(HttpMethod method, string route, string json = null)
        {
            using var http = new HttpClient();
            var request = new HttpRequestMessage(method, Address + route) { Content = json == null ? null : new StringContent(json, Encoding.UTF8, "application/json") };
            // A non-success status throws here instead of parsing an error body.
            return JsonNode.Parse(http.Send(request).EnsureSuccessStatusCode().Content.ReadAsStringAsync().Result);
        }
    }
}
