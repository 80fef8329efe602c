/*
 * Sends JSON HTTP requests to the database service at DB_ADDRESS and reports each result through a
 * callback on the main thread. Every public verb funnels into Send, which builds the URL, awaits
 * the response off the main thread, then queues one callback through MainThreadManager. Success
 * means no exception and a 2xx status; anything else becomes a DVNWebError.
 */
using System;
using System.Net.Http;
using System.Text;
using BeardedManStudios.Forge.Networking.Unity;

namespace VALVOLIX.DVN.DB
{
    public static class DVDBManager
    {
        /// <summary>
        /// Base URL; trailing slashes are trimmed before the route is appended, so base/ with route
        /// users gives base/users.
        /// </summary>
        public static string DB_ADDRESS { get; set; } = "http://127.0.0.1:5080/";

        /// <summary>
        /// One client shared by every request.
        /// </summary>
        private static readonly HttpClient httpClient = new HttpClient();

        public static void GETJson(string route, Action<string> onSuccess, Action<DVNWebError> onError)
        {
            Send(HttpMethod.Get, route, null, onSuccess, onError);
        }

        public static void POSTJson(string route, string json, Action<string> onSuccess, Action<DVNWebError> onError)
        {
            Send(HttpMethod.Post, route, json, onSuccess, onError);
        }

        public static void PUTJson(string route, string json, Action<string> onSuccess, Action<DVNWebError> onError)
        {
            Send(HttpMethod.Put, route, json, onSuccess, onError);
        }

        public static void DELETE(string route, Action onSuccess, Action<DVNWebError> onError)
        {
            Send(HttpMethod.Delete, route, null, _ => onSuccess?.Invoke(), onError);
        }

        /// <summary>
        /// async void: callers cannot await this, and they learn the outcome only through one of
        /// the callbacks; every exception from the request is caught below.
        /// </summary>
        private static async void Send(HttpMethod method, string route, string json, Action<string> onSuccess, Action<DVNWebError> onError)
        {
            MainThreadManager.Create();
            int status = 0;
            string body = null;
            string failure = null;
            try
            {
                using (var request = new HttpRequestMessage(method, DB_ADDRESS.TrimEnd('/') + "/" + route))
                {
                    if (json != null)
                    {
                        request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                    }
                    request.Headers.Accept.ParseAdd("application/json");
                    // The continuation may resume on a pool thread, which is why the callbacks are
                    // queued to the main thread afterwards.
                    using (HttpResponseMessage response = await httpClient.SendAsync(request).ConfigureAwait(false))
                    {
                        status = (int)response.StatusCode;
                        body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    }
                }
            }
            catch (Exception e)
            {
                failure = e.Message;
            }

            MainThreadManager.Run(() =>
            {
                // Status stays 0 when the request threw before a response arrived.
                if (failure == null && status >= 200 && status < 300)
                {
                    onSuccess?.Invoke(body);
                }
                else
                {
                    onError?.Invoke(new DVNWebError(method.Method, route, status, body, failure));
                }
            });
        }
    }
}
