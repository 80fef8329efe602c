/*
 * Holds the outcome of a failed database request and turns it into readable messages. GetErrors
 * reads the response body's "errors" member and falls back to the exception text or the status
 * code when it finds nothing there.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VALVOLIX.DVN.DB
{
    public class DVNWebError
    {
        private readonly string method;
        private readonly string route;
        private readonly int statusCode;
        private readonly string body;
        private readonly string failure;

        public DVNWebError(string method, string route, int statusCode, string body, string failure)
        {
            this.method = method;
            this.route = route;
            this.statusCode = statusCode;
            this.body = body;
            this.failure = failure;
        }

        // {"errors":["msg"]}, {"errors":{"field":["msg"]}} (read as "field msg"); otherwise the failure itself.
        public string[] GetErrors()
        {
            var errors = new List<string>();
            try
            {
                // A null body parses as an empty string; like any body that is not a JSON object,
                // it throws JsonReaderException and ends at the fallback message.
                JObject answer = JObject.Parse(body ?? "");
                JToken token = answer["errors"];
                if (token is JObject fields)
                {
                    foreach (JProperty field in fields.Properties())
                    {
                        errors.AddRange(Values(field.Value).Select(message => field.Name + " " + message));
                    }
                }
                else if (token != null)
                {
                    errors.AddRange(Values(token));
                }
            }
            catch (JsonReaderException)
            {
            }
            if (errors.Count == 0)
            {
                // Fallback order: the exception message, else "No answer" when no status arrived,
                // else for example "HTTP 404".
                errors.Add(failure ?? (statusCode == 0 ? "No answer" : "HTTP " + statusCode));
            }
            return errors.ToArray();
        }

        private static IEnumerable<string> Values(JToken token)
        {
            // An array gives one message per element; any other token, such as a plain string,
            // gives one message.
            return token is JArray array ? array.Select(t => t.ToString()) : new[] { token.ToString() };
        }

        public override string ToString()
        {
            return $"[DVDBManager] {method} {route} failed: " + (failure ?? $"{statusCode} {body}");
        }
    }
}
