// Stand-in for the game's database web API: an HTTP server on 127.0.0.1 answering the routes the game calls, from an in-memory store saved to a JSON file after each write.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace DVDB
{
    public static class Program
    {
        private const int GuestRole = 0;
        private const int BasicRole = 10;

        private static readonly JsonSerializerOptions Relaxed = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        private static JsonObject db;
        private static string dataPath;

        public static void Main(string[] args)
        {
            Dictionary<string, string> options = args.Where(a => a.StartsWith("--") && a.Contains('='))
                .ToDictionary(a => a[..a.IndexOf('=')], a => a[(a.IndexOf('=') + 1)..]);
            string port = options.GetValueOrDefault("--port", "5080");
            dataPath = Path.GetFullPath(options.GetValueOrDefault("--data", "dvdb.json"));
            bool fresh = !File.Exists(dataPath);
            db = fresh ? Seeder.Seed(options.GetValueOrDefault("--master-port", "7777")) : JsonNode.Parse(File.ReadAllText(dataPath)).AsObject();
            if (!fresh && options.TryGetValue("--master-port", out string masterPort))
            {
                db["startup"]["server_ip"] = "127.0.0.1:" + masterPort;
            }
            Save();

            WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.WebHost.UseUrls("http://127.0.0.1:" + port);
            WebApplication app = builder.Build();
            app.Run(Handle);
            Console.WriteLine($"[DVDB] {(fresh ? "Seeded" : "Loaded")} {dataPath}; listening on http://127.0.0.1:{port}/");
            app.Run();
        }

        private static async System.Threading.Tasks.Task Handle(HttpContext context)
        {
            HttpRequest request = context.Request;
            string text = await new StreamReader(request.Body).ReadToEndAsync();
            int status;
            JsonNode answer;
            string json;
            lock (db)
            {
                try
                {
                    JsonObject body = string.IsNullOrWhiteSpace(text) ? new JsonObject() : JsonNode.Parse(text) as JsonObject ?? new JsonObject();
                    (status, answer) = Route(request.Method, request.Path.Value.Trim('/').Split('/'), request.Query, body);
                    if (request.Method != "GET" && status < 300)
                    {
                        Save();
                    }
                }
                catch (Exception e)
                {
                    (status, answer) = Error(e is JsonException ? 400 : 500, e.Message);
                }
                json = answer?.ToJsonString(Relaxed) ?? "{}";
            }
            Console.WriteLine($"[DVDB] {request.Method} {request.Path}{request.QueryString} -> {status}");
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            await context.Response.WriteAsync(json);
        }

        private static (int, JsonNode) Route(string method, string[] route, IQueryCollection query, JsonObject body)
        {
            return (method, route) switch
            {
                ("GET", ["startup"]) => Ok(db["startup"]),
                ("GET", ["data"]) => Ok(GameData()),
                ("PUT", ["server_status"]) => Ok(db["server_status"] = Stamp(body)),
                ("POST", ["guest"]) => Guest(Unwrap(body, "user")),
                ("POST", ["users"]) => SignUp(Unwrap(body, "user")),
                ("POST", ["auth"]) => SignIn(body),
                ("GET", ["users", "top"]) => Ok(new JsonArray(Page(Users.OrderByDescending(u => Num(u["stats"]?["experience"])), query)
                    .Select(u => (JsonNode)new JsonObject { ["id"] = u["id"]?.DeepClone(), ["username"] = u["username"]?.DeepClone(), ["experience"] = Num(u["stats"]?["experience"]) }).ToArray())),
                ("GET", ["users", var id]) => WithUser(id, user => Ok(Public(user))),
                ("PUT", ["users", var id]) => WithUser(id, user => Ok(Public(Set(user, Unwrap(body, "user"))))),
                ("PUT", ["users", var id, "stats"]) => WithUser(id, user => Ok(Public(Stats(user, Unwrap(body, "user"), Increment(body))))),
                ("PUT", ["users", var id, "mark_items_seen"]) => WithUser(id, user => Ok(Public(Stats(user, new JsonObject { ["items_unseen"] = 0 }, false)))),
                ("GET", ["users", var id, "inventory"]) => WithUser(id, user => Inventory(user, query, false)),
                ("GET", ["users", var id, "collection"]) => WithUser(id, user => Inventory(user, query, true)),
                ("GET", ["scores"]) => Scores(query),
                ("POST", ["scores"]) => PostScore(Unwrap(body, "score")),
                ("GET", ["worlds"]) => Worlds(query),
                ("POST", ["worlds"]) => Created(Add("worlds", Stamp(Unwrap(body, "world")))),
                ("GET", ["worlds", var id]) => WithRecord("worlds", id, world => Ok(WorldOut(world))),
                ("PUT", ["worlds", var id]) => WithRecord("worlds", id, world => Ok(WorldOut(Stamp(Set(world, Unwrap(body, "world")))))),
                ("DELETE", ["worlds", var id]) => WithRecord("worlds", id, world => Remove("worlds", world)),
                ("PUT", ["worlds", var id, "rate"]) => WithRecord("worlds", id, world => Rate(world, body, true)),
                ("PUT", ["worlds", var id, "unrate"]) => WithRecord("worlds", id, world => Rate(world, body, false)),
                ("PUT", ["worlds", var id, "stats"]) => WithRecord("worlds", id, world => Ok(Merge(Child(world, "stats"), Unwrap(body, "world_stat"), Increment(body)))),
                ("POST", ["matches", "clear"]) => Ok(db["matches"] = new JsonArray()),
                ("POST", ["matches"]) => Created(Add("matches", Stamp(Unwrap(body, "match")))),
                ("PUT", ["matches", var id]) => WithRecord("matches", id, match => Ok(Stamp(Set(match, Unwrap(body, "match"))))),
                ("DELETE", ["matches", var id]) => WithRecord("matches", id, match => Remove("matches", match)),
                ("POST", ["items"]) => PostItem(Unwrap(body, "item")),
                ("PUT", ["items", var id]) => WithRecord("items", id, item => PutItem(item, query["user_id"], Unwrap(body, "item"))),
                _ => Error(404, $"No route {method} {string.Join('/', route)}")
            };
        }

        private static JsonObject GameData()
        {
            JsonObject data = db["data"].DeepClone().AsObject();
            data["Startup"] = db["startup"].DeepClone();
            return data;
        }

        private static (int, JsonNode) Guest(JsonObject fields)
        {
            string username = Str(fields["username"]).Trim();
            if (username.Length == 0)
            {
                return Error(422, "username", "can't be blank");
            }
            if (FindUser(username) != null)
            {
                return Error(422, "username", "has already been taken");
            }
            return Authenticated(Add("users", NewUser(username, null, GuestRole, null, fields)));
        }

        private static (int, JsonNode) SignUp(JsonObject fields)
        {
            string username = Str(fields["username"]).Trim();
            string email = Str(fields["email"]).Trim();
            string password = Str(fields["password"]);
            var errors = new JsonObject();
            void Refuse(string field, string message) => (errors[field] ??= new JsonArray()).AsArray().Add(message);
            if (username.Length < 3 || username.Length > 20)
            {
                Refuse("username", "must be 3 to 20 characters long");
            }
            else if (FindUser(username) != null)
            {
                Refuse("username", "has already been taken");
            }
            if (!email.Contains('@'))
            {
                Refuse("email", "is invalid");
            }
            else if (FindUser(email) != null)
            {
                Refuse("email", "has already been taken");
            }
            if (password.Length < 6)
            {
                Refuse("password", "is too short (minimum is 6 characters)");
            }
            if (errors.Count > 0)
            {
                return (422, new JsonObject { ["errors"] = errors });
            }
            return Created(Public(Add("users", NewUser(username, email, BasicRole, password, null))));
        }

        private static (int, JsonNode) SignIn(JsonObject body)
        {
            JsonObject user = FindUser(Str(body["login"]).Trim());
            if (user == null || Str(user["password_digest"]) != Digest(Str(body["password"])))
            {
                return Error(401, "Invalid username, e-mail or password");
            }
            return Authenticated(Set(user, Without(body, "login", "password")));
        }

        private static (int, JsonNode) Authenticated(JsonObject user)
        {
            string token = Guid.NewGuid().ToString("N");
            return Ok(new JsonObject { ["auth_token"] = token, ["user"] = Public(user) });
        }

        private static JsonObject NewUser(string username, string email, int role, string password, JsonObject fields)
        {
            JsonObject user = Stamp(fields == null ? new JsonObject() : (JsonObject)fields.DeepClone());
            user["username"] = username;
            user["email"] = email;
            user["role"] = role;
            user["class_id"] = 0;
            user["apparel"] = new JsonObject();
            user["stats"] = new JsonObject { ["experience"] = 0, ["coins"] = 0, ["items_unseen"] = 0, ["items_in_collection"] = 0, ["public_worlds"] = 0, ["private_worlds"] = 0 };
            user["favorite_tiles"] = new JsonArray();
            user["palette_items"] = BaseItems("Tiles");
            user["apparel_items"] = BaseItems("Apparel");
            user["worlds_rated"] = new JsonObject { ["positive"] = new JsonArray(), ["negative"] = new JsonArray() };
            user["password_digest"] = password == null ? null : Digest(password);
            return user;
        }

        private static JsonObject Stats(JsonObject user, JsonObject stats, bool increment)
        {
            Merge(Child(user, "stats"), stats, increment);
            return user;
        }

        private static (int, JsonNode) Rate(JsonObject world, JsonObject body, bool rate)
        {
            JsonObject user = Find("users", Str(body["user_id"]));
            if (user == null)
            {
                return Error(422, "user_id", "is unknown");
            }
            JsonObject rated = Child(user, "worlds_rated");
            string worldId = Str(world["id"]);
            foreach (string list in new[] { "positive", "negative" })
            {
                JsonArray ids = (rated[list] ??= new JsonArray()).AsArray();
                ids.Where(n => Str(n) == worldId).ToList().ForEach(n => ids.Remove(n));
            }
            if (rate)
            {
                rated[Num(body["value"]) > 0 ? "positive" : "negative"].AsArray().Add(worldId);
            }
            return Ok(Public(user));
        }

        private static (int, JsonNode) Worlds(IQueryCollection query)
        {
            IEnumerable<JsonObject> worlds = Records("worlds").Select(WorldOut).Where(w =>
                Matches(w, query, "status", "0") && Matches(w, query, "creator_id", "")
                && Str(w["name"]).Contains(query["query"].ToString(), StringComparison.OrdinalIgnoreCase));
            List<JsonObject> sorted = Sort(worlds, query, "c_at", "desc").ToList();
            int perPage = PerPage(query);
            return Ok(new JsonObject
            {
                ["total_count"] = sorted.Count,
                ["total_pages"] = (sorted.Count + perPage - 1) / perPage,
                ["worlds"] = new JsonArray(Page(sorted, query).Select(w => (JsonNode)w).ToArray())
            });
        }

        private static JsonObject WorldOut(JsonObject world)
        {
            string worldId = Str(world["id"]);
            JsonObject answer = (JsonObject)world.DeepClone();
            answer["currently_playing"] = Records("matches").Where(m => Str(m["world_id"]) == worldId).Sum(m => Num(m["currently_playing"]));
            return answer;
        }

        private static (int, JsonNode) Scores(IQueryCollection query)
        {
            IEnumerable<JsonObject> scores = Sort(Records("scores").Where(s =>
                Matches(s, query, "world_id", "") && Matches(s, query, "world_mode", "0") && Matches(s, query, "user_id", "")), query, "value", "asc");
            if (query["best_only"] == "true")
            {
                scores = scores.GroupBy(s => Str(s["user_id"])).Select(g => g.First());
            }
            return Ok(new JsonArray(Page(scores, query).Select(s => (JsonNode)Set(new JsonObject { ["score"] = s["value"]?.DeepClone() }, s)).ToArray()));
        }

        private static (int, JsonNode) PostScore(JsonObject score)
        {
            JsonObject user = Find("users", Str(score["user_id"]));
            if (user == null || Find("worlds", Str(score["world_id"])) == null)
            {
                return Error(422, "A score needs a known user_id and world_id");
            }
            score["username"] = user["username"]?.DeepClone();
            return Created(Add("scores", Stamp(score)));
        }

        private static (int, JsonNode) PostItem(JsonObject fields)
        {
            JsonObject user = Find("users", Str(fields["user_id"]));
            JsonObject catalogItem = Catalog().FirstOrDefault(i => Str(i["id"]) == Str(fields["item_id"]));
            if (user == null || catalogItem == null)
            {
                return Error(422, "An item needs a known user_id and item_id");
            }
            JsonObject item = Stamp(fields);
            item["name"] = catalogItem["name"]?.DeepClone();
            item["used"] = false;
            Stats(user, new JsonObject { ["items_unseen"] = 1 }, true);
            return Created(Add("items", item));
        }

        private static (int, JsonNode) PutItem(JsonObject item, string userId, JsonObject fields)
        {
            JsonObject user = Find("users", Str(item["user_id"]));
            if (user == null || (userId != null && userId != Str(item["user_id"])))
            {
                return Error(404, "No such item for this user");
            }
            Stamp(Set(item, Without(fields, "user_id", "item_id")));
            if (item["used"]?.GetValueKind() == JsonValueKind.True)
            {
                string itemId = Str(item["item_id"]);
                bool apparel = Str(Catalog().FirstOrDefault(i => Str(i["id"]) == itemId)?["kind"]) == "apparel";
                JsonArray owned = (user[apparel ? "apparel_items" : "palette_items"] ??= new JsonArray()).AsArray();
                if (owned.All(n => Str(n) != itemId))
                {
                    owned.Add(itemId);
                }
                Child(user, "stats")["items_in_collection"] = Collection(user).Count();
            }
            return Ok(item);
        }

        private static (int, JsonNode) Inventory(JsonObject user, IQueryCollection query, bool collection)
        {
            string userId = Str(user["id"]);
            HashSet<string> owned = Collection(user).ToHashSet();
            List<JsonObject> items = (collection
                ? owned.Select(itemId => new JsonObject { ["item_id"] = itemId, ["user_id"] = userId, ["name"] = Catalog().FirstOrDefault(i => Str(i["id"]) == itemId)?["name"]?.DeepClone() })
                : Records("items").Where(i => Str(i["user_id"]) == userId && i["used"]?.GetValueKind() != JsonValueKind.True).Select(i => (JsonObject)i.DeepClone()))
                .Where(i => Str(i["name"]).Contains(query["query"].ToString(), StringComparison.OrdinalIgnoreCase)).ToList();
            items.ForEach(i => i["has_in_collection"] = owned.Contains(Str(i["item_id"])));
            int perPage = PerPage(query);
            var page = new JsonArray(Page(items, query).Select(i => (JsonNode)i).ToArray());
            return Ok(new JsonObject
            {
                ["total_count"] = items.Count,
                ["total_pages"] = (items.Count + perPage - 1) / perPage,
                ["inventory"] = collection ? new JsonArray() : page,
                ["collection"] = collection ? page : new JsonArray()
            });
        }

        private static IEnumerable<string> Collection(JsonObject user)
        {
            return new[] { "palette_items", "apparel_items" }.SelectMany(list => user[list]?.AsArray().Select(Str) ?? Enumerable.Empty<string>()).Distinct();
        }

        private static IEnumerable<JsonObject> Catalog()
        {
            return new[] { "Tiles", "Apparel" }.SelectMany(kind => db["data"][kind]["data"].AsArray().Select(i => i.AsObject()));
        }

        // Every user owns the base items (the game never drops them).
        private static JsonArray BaseItems(string kind)
        {
            return new JsonArray(db["data"][kind]["data"].AsArray().Where(i => i["base"]?.GetValueKind() == JsonValueKind.True).Select(i => (JsonNode)Str(i["id"])).ToArray());
        }

        // Adds numbers (element-wise for arrays of numbers, recursively for objects) when incrementing, but for the lobby_last_* places, which the game
        // server sends as absolute values; otherwise sets.
        private static JsonObject Merge(JsonObject target, JsonObject fields, bool increment)
        {
            foreach ((string key, JsonNode value) in fields.ToList())
            {
                if (increment && value is JsonObject inner)
                {
                    Merge(Child(target, key), inner, true);
                }
                else if (increment && value?.GetValueKind() == JsonValueKind.Number && !key.StartsWith("lobby_last_"))
                {
                    target[key] = Num(target[key]) + Num(value);
                }
                else if (increment && value is JsonArray values && values.All(v => v?.GetValueKind() == JsonValueKind.Number))
                {
                    JsonArray sums = target[key] as JsonArray ?? new JsonArray();
                    target[key] = new JsonArray(Enumerable.Range(0, Math.Max(sums.Count, values.Count))
                        .Select(i => (JsonNode)((i < sums.Count ? Num(sums[i]) : 0) + (i < values.Count ? Num(values[i]) : 0))).ToArray());
                }
                else
                {
                    target[key] = value?.DeepClone();
                }
            }
            return target;
        }

        private static JsonObject Set(JsonObject target, JsonObject fields)
        {
            return Merge(target, Without(fields, "id", "password_digest"), false);
        }

        private static bool Increment(JsonObject body)
        {
            return body["increment"]?.ToString() == "true";
        }

        private static JsonObject Unwrap(JsonObject body, string wrapper)
        {
            return (JsonObject)(body[wrapper] as JsonObject ?? body).DeepClone();
        }

        private static JsonObject Without(JsonObject fields, params string[] keys)
        {
            JsonObject copy = (JsonObject)fields.DeepClone();
            foreach (string key in keys)
            {
                copy.Remove(key);
            }
            return copy;
        }

        private static JsonObject Public(JsonObject user)
        {
            return Without(user, "password_digest");
        }

        private static JsonObject Stamp(JsonObject record)
        {
            record["u_at"] = DateTime.UtcNow.ToString("o");
            return record;
        }

        private static JsonObject Child(JsonObject parent, string key)
        {
            return parent[key] as JsonObject ?? (JsonObject)(parent[key] = new JsonObject());
        }

        private static JsonArray Table(string table)
        {
            return db[table] as JsonArray ?? (JsonArray)(db[table] = new JsonArray());
        }

        private static IEnumerable<JsonObject> Records(string table)
        {
            return Table(table).Select(n => n.AsObject());
        }

        private static IEnumerable<JsonObject> Users => Records("users");

        private static JsonObject Find(string table, string id)
        {
            return Records(table).FirstOrDefault(r => Str(r["id"]) == id);
        }

        private static JsonObject FindUser(string login)
        {
            return Users.FirstOrDefault(u => string.Equals(Str(u["username"]), login, StringComparison.OrdinalIgnoreCase)
                || string.Equals(Str(u["email"]), login, StringComparison.OrdinalIgnoreCase));
        }

        private static JsonObject Add(string table, JsonObject record)
        {
            int next = (int)Num(db["next_id"]);
            db["next_id"] = next + 1;
            record["id"] = next.ToString("x24");
            record["c_at"] = DateTime.UtcNow.ToString("o");
            Table(table).Add(record);
            return record;
        }

        private static (int, JsonNode) Remove(string table, JsonObject record)
        {
            Table(table).Remove(record);
            return Ok(new JsonObject());
        }

        private static (int, JsonNode) WithRecord(string table, string id, Func<JsonObject, (int, JsonNode)> action)
        {
            JsonObject record = Find(table, id);
            return record == null ? Error(404, $"No {table} record {id}") : action(record);
        }

        private static (int, JsonNode) WithUser(string id, Func<JsonObject, (int, JsonNode)> action)
        {
            return WithRecord("users", id, action);
        }

        private static bool Matches(JsonObject record, IQueryCollection query, string key, string absent)
        {
            return !query.ContainsKey(key) || (record[key] == null ? absent : Str(record[key])) == query[key];
        }

        private static IEnumerable<JsonObject> Sort(IEnumerable<JsonObject> records, IQueryCollection query, string sort, string direction)
        {
            string key = query.ContainsKey("sort") ? query["sort"].ToString() : sort;
            Func<JsonObject, JsonNode> value = r => r[key];
            var comparer = Comparer<JsonNode>.Create((a, b) => a?.GetValueKind() == JsonValueKind.Number || b?.GetValueKind() == JsonValueKind.Number
                ? Num(a).CompareTo(Num(b)) : string.CompareOrdinal(Str(a), Str(b)));
            return (query.ContainsKey("direction") ? query["direction"].ToString() : direction) == "desc"
                ? records.OrderByDescending(value, comparer) : records.OrderBy(value, comparer);
        }

        private static int PerPage(IQueryCollection query)
        {
            return int.TryParse(query["per_page"], out int perPage) && perPage > 0 ? perPage : 20;
        }

        private static IEnumerable<T> Page<T>(IEnumerable<T> records, IQueryCollection query)
        {
            int page = int.TryParse(query["page"], out int p) && p > 0 ? p : 1;
            return records.Skip((page - 1) * PerPage(query)).Take(PerPage(query));
        }

        private static string Str(JsonNode node)
        {
            return node == null ? "" : node.GetValueKind() == JsonValueKind.String ? node.GetValue<string>() : node.ToJsonString();
        }

        private static double Num(JsonNode node)
        {
            return node?.GetValueKind() == JsonValueKind.Number ? double.Parse(node.ToJsonString(), CultureInfo.InvariantCulture) : 0;
        }

        private static string Digest(string password)
        {
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("dvdb:" + password)));
        }

        private static (int, JsonNode) Ok(JsonNode answer)
        {
            return (200, answer);
        }

        private static (int, JsonNode) Created(JsonNode answer)
        {
            return (201, answer);
        }

        private static (int, JsonNode) Error(int status, string message)
        {
            return (status, new JsonObject { ["errors"] = new JsonArray(message) });
        }

        private static (int, JsonNode) Error(int status, string field, string message)
        {
            return (status, new JsonObject { ["errors"] = new JsonObject { [field] = new JsonArray(message) } });
        }

        private static void Save()
        {
            File.WriteAllText(dataPath + ".tmp", db.ToJsonString(new JsonSerializerOptions(Relaxed) { WriteIndented = true }));
            File.Move(dataPath + ".tmp", dataPath, true);
        }
    }
}
