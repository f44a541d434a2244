// Stands in for the online service the app calls through RestService.cs (.../api_v2/): users,
// apiaries, hives, devices with their inputs and notes, held in memory and seeded from a JSON file.
// Start: dotnet run --project stubs/OnlineService -- --urls http://127.0.0.1:5080 [--seed FILE]
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace OnlineService
{
    public static class Program
    {
        public static void Main(string[] args) => Build(args).Run();

        /// <summary>Starts the service on url (port 0: any free one, see app.Urls); the caller stops it.</summary>
        public static WebApplication Start(string seed, string url)
        {
            var app = Build(new[] { "--seed", seed, "--urls", url, "--Logging:LogLevel:Default", "Warning" });
            app.StartAsync().GetAwaiter().GetResult();
            return app;
        }

        static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
            var s = new Store(builder.Configuration["seed"] ?? Path.Combine(AppContext.BaseDirectory, "online-seed.json"));
            var app = builder.Build();
            var api = app.MapGroup("/api_v2");
            api.MapGet("users", (HttpRequest r) => s.Run(() => s.GetUser(r.Query["username"], r.Query["password"])));
            api.MapPost("users", async (HttpRequest r) => { var f = await r.ReadFormAsync(); return s.Run(() => s.CreateUser(f)); });
            api.MapGet("apiaries", (HttpRequest r) => s.Run(() => s.List("apiaries", r.Query["username"])));
            api.MapGet("hives", (HttpRequest r) => s.Run(() => s.List("hives", r.Query["username"])));
            api.MapPost("apiaries", async (HttpRequest r) => { var f = await r.ReadFormAsync(); return s.Run(() => s.CreateApiary(f)); });
            api.MapPost("hives", async (HttpRequest r) => { var f = await r.ReadFormAsync(); return s.Run(() => s.CreateHive(f)); });
            api.MapGet("devices", (HttpRequest r) => s.Run(() => s.GetDevice(r.Query["api_id"])));
            api.MapPost("devices", async (HttpRequest r) =>
            {
                if (r.HasFormContentType) { var f = await r.ReadFormAsync(); return s.Run(() => s.CreateDevice(f)); }
                string body = await new StreamReader(r.Body).ReadToEndAsync();
                return s.Run(() => s.Upload(body));
            });
            api.MapPut("devices", async (HttpRequest r) => { var f = await r.ReadFormAsync(); return s.Run(() => s.Reassign(f["device_uuid"], f["hive_uuid"])); });
            api.MapDelete("apiaries", (HttpRequest r) => s.Run(() => s.Delete("apiaries", r.Query["uuid"])));
            api.MapDelete("hives", (HttpRequest r) => s.Run(() => s.Delete("hives", r.Query["uuid"])));
            api.MapDelete("devices", (HttpRequest r) => s.Run(() => s.Delete("devices", r.Query["uuid"])));
            api.MapGet("device_inputs", (HttpRequest r) => s.Run(() => s.Inputs(r.Query)));
            api.MapPost("devices/notes", async (HttpRequest r) => { string body = await new StreamReader(r.Body).ReadToEndAsync(); return s.Run(() => s.Notes(body)); });
            api.MapPost("logs/mobile_app_diagnostic", async (HttpRequest r) => { var f = await r.ReadFormAsync(); return s.Run(() => s.Log(f)); });
            api.MapGet("norvolor_hub_upload", (HttpRequest r) => s.Run(() => s.Hub(r.Query)));
            return app;
        }
    }

    /// <summary>
    /// The data: one JSON document (users, apiaries, hives, devices with inputs and notes), changed
    /// under a lock. Every reply is {"code":"...","message":"...","output_format":"json","payload":...}.
    /// </summary>
    class Store
    {
        readonly JObject db;
        readonly Dictionary<string, HashSet<string>> stored = new Dictionary<string, HashSet<string>>();
        static readonly string[] inputFields = { "sql_timestamp", "timestamp", "sample", "battery_charge", "temperature", "humidity", "weight", "weightlraw", "weightrraw" };

        public Store(string seed)
        {
            db = File.Exists(seed) ? JObject.Parse(File.ReadAllText(seed)) : new JObject();
            foreach (var k in new[] { "users", "apiaries", "hives", "devices", "logs" })
                db[k] ??= new JArray();
            foreach (JObject d in Arr("devices"))
            {
                var inputs = (JArray)(d["inputs"] ??= new JArray());
                d["notes"] ??= new JArray();
                foreach (JObject i in inputs)
                {
                    i["sql_timestamp"] ??= Sql((int)i["timestamp"]);
                    Seen(d).Add(i["timestamp"] + "/" + i["sample"]);
                }
            }
        }

        JArray Arr(string k) => (JArray)db[k];
        JObject Find(string k, string field, string value) => Arr(k).Children<JObject>().FirstOrDefault(o => value != null && (string)o[field] == value);
        HashSet<string> Seen(JObject d) => stored.TryGetValue((string)d["uuid"], out var h) ? h : stored[(string)d["uuid"]] = new HashSet<string>();
        static string Sql(long unix) => DateTimeOffset.FromUnixTimeSeconds(unix).UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss");
        static string Now => Sql(DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        static string Num(JToken t) => ((string)t)?.Replace(',', '.');

        static (string, string, JToken) Ok(JToken payload, string message = "OK") => ("200", message, payload);
        static (string, string, JToken) Fail(string code, string message) => (code, message, null);

        public IResult Run(Func<(string code, string message, JToken payload)> work)
        {
            (string code, string message, JToken payload) r;
            lock (db)
                r = work();
            var reply = new JObject { ["code"] = r.code, ["message"] = r.message, ["output_format"] = "json", ["payload"] = r.payload };
            return Results.Content(reply.ToString(Formatting.None), "application/json");
        }

        JObject New(string k, JObject o)
        {
            o.AddFirst(new JProperty("created", Now));
            o.AddFirst(new JProperty("uuid", Guid.NewGuid().ToString()));
            o.AddFirst(new JProperty("id", (Arr(k).Count + 1).ToString()));
            Arr(k).Add(o);
            return o;
        }

        public (string, string, JToken) GetUser(string username, string password)
        {
            var u = Find("users", "username", username);
            if (u == null) return Fail("404", "User not found");
            if (password != null && (string)u["password"] != password) return Fail("401", "Wrong password");
            return Ok(new JObject { ["id"] = u["id"], ["uuid"] = u["uuid"], ["username"] = u["username"], ["first_name"] = u["first_name"], ["last_name"] = u["last_name"] });
        }

        public (string, string, JToken) CreateUser(IFormCollection f)
        {
            if (string.IsNullOrEmpty(f["username"]) || string.IsNullOrEmpty(f["password"])) return Fail("400", "username and password are required");
            if (Find("users", "username", f["username"]) != null) return Fail("409", "User already exists");
            var u = New("users", new JObject { ["username"] = (string)f["username"], ["password"] = (string)f["password"], ["first_name"] = (string)f["first_name"], ["last_name"] = (string)f["last_name"] });
            return Ok(new JObject { ["uuid"] = u["uuid"], ["username"] = u["username"] }, "User created");
        }

        /// <summary>The user's apiaries, or the hives in them (with their apiary's name and zipcode).</summary>
        public (string, string, JToken) List(string k, string username)
        {
            var u = Find("users", "username", username);
            if (u == null) return Fail("404", "User not found");
            var apiaries = Arr("apiaries").Children<JObject>().Where(a => (string)a["user_uuid"] == (string)u["uuid"]).ToList();
            if (k == "apiaries") return Ok(new JArray(apiaries.Select(a => a.DeepClone())));
            return Ok(new JArray(from a in apiaries
                                 from JObject h in Arr("hives")
                                 where (string)h["apiary_uuid"] == (string)a["uuid"]
                                 select new JObject((JObject)h.DeepClone()) { ["apiary_name"] = a["name"], ["zipcode"] = a["zipcode"] }));
        }

        public (string, string, JToken) CreateApiary(IFormCollection f)
        {
            if (Find("users", "uuid", f["user_uuid"]) == null) return Fail("404", "User not found");
            var a = New("apiaries", new JObject { ["name"] = (string)f["name"], ["zipcode"] = (string)f["zipcode"], ["country_code"] = (string)f["country_code"], ["user_uuid"] = (string)f["user_uuid"] });
            return Ok(new JObject { ["apiary_uuid"] = a["uuid"], ["zipcode"] = a["zipcode"], ["apiary_name"] = a["name"], ["country_code"] = a["country_code"] }, "Apiary created");
        }

        public (string, string, JToken) CreateHive(IFormCollection f)
        {
            var a = Find("apiaries", "uuid", f["apiary_uuid"]);
            if (a == null) return Fail("404", "Apiary not found");
            var h = New("hives", new JObject { ["name"] = (string)f["name"], ["apiary_uuid"] = a["uuid"] });
            return Ok(new JObject { ["uuid"] = h["uuid"], ["name"] = h["name"], ["apiary_uuid"] = a["uuid"], ["zipcode"] = a["zipcode"], ["apiary_name"] = a["name"] }, "Hive created");
        }

        public (string, string, JToken) GetDevice(string apiId)
        {
            var d = Find("devices", "api_id", apiId);
            if (d == null) return Fail("404", "Device not found");
            var h = Find("hives", "uuid", (string)d["hive_uuid"]);
            var a = h == null ? null : Find("apiaries", "uuid", (string)h["apiary_uuid"]);
            var inputs = ((JArray)d["inputs"]).Children<JObject>();
            return Ok(new JObject
            {
                ["uuid"] = d["uuid"], ["created"] = d["created"], ["name"] = d["name"], ["vendor"] = d["vendor"], ["model"] = (string)d["model"] ?? "",
                ["api_id"] = d["api_id"], ["data_last_received"] = d["data_last_received"],
                ["data_last_upload_timestamp"] = inputs.Select(i => (int)i["timestamp"]).DefaultIfEmpty(0).Max().ToString(),
                ["max_sample"] = inputs.Select(i => int.TryParse((string)i["sample"], out int n) ? n : 0).DefaultIfEmpty(0).Max().ToString(),
                ["hive_uuid"] = h?["uuid"], ["hive_name"] = h?["name"], ["apiary_uuid"] = a?["uuid"], ["apiary_name"] = a?["name"],
                ["zipcode"] = a?["zipcode"], ["country_code"] = a?["country_code"]
            });
        }

        JObject Register(string apiId, string model, string vendor, string hive = null, string position = null) =>
            New("devices", new JObject { ["name"] = apiId, ["api_id"] = apiId, ["vendor"] = vendor ?? "NorvoLor", ["model"] = model ?? "", ["hive_uuid"] = hive, ["position_id"] = position, ["inputs"] = new JArray(), ["notes"] = new JArray() });

        public (string, string, JToken) CreateDevice(IFormCollection f)
        {
            if (Find("devices", "api_id", f["api_id"]) != null) return Fail("409", "Device already registered");
            if (Find("hives", "uuid", f["hive_uuid"]) == null) return Fail("404", "Hive not found");
            var d = Register(f["api_id"], f["model"], f["vendor"], f["hive_uuid"], f["position_id"]);
            d["name"] = (string)f["name"];
            return Ok(null, "Device created");
        }

        public (string, string, JToken) Reassign(string device, string hive)
        {
            var d = Find("devices", "uuid", device);
            if (d == null) return Fail("404", "Device not found");
            if (Find("hives", "uuid", hive) == null) return Fail("404", "Hive not found");
            d["hive_uuid"] = hive;
            return Ok(null, "Device reassigned");
        }

        public (string, string, JToken) Delete(string k, string uuid)
        {
            var o = Find(k, "uuid", uuid);
            if (o == null) return Fail(uuid == null ? "400" : "404", uuid == null ? "uuid is required" : "Not found");
            o.Remove();
            if (k == "apiaries")
                foreach (var h in Arr("hives").Where(h => (string)h["apiary_uuid"] == uuid).ToList()) h.Remove();
            return Ok(null, "Deleted");
        }

        /// <summary>
        /// Stores a reading as an input of the device, once per timestamp and sample. Samples are
        /// kept without the 100000-per-reset offset a local rebuild adds, as the app compares them.
        /// </summary>
        bool AddInput(JObject d, long timestamp, string sample, string battery, string temperature, string humidity, string weight, string left, string right)
        {
            sample = int.TryParse(sample, out int n) ? (n % 100000).ToString() : sample;
            if (!Seen(d).Add(timestamp + "/" + sample)) return false;
            ((JArray)d["inputs"]).Add(new JObject
            {
                ["sql_timestamp"] = Sql(timestamp), ["timestamp"] = timestamp, ["sample"] = sample, ["battery_charge"] = battery, ["temperature"] = temperature,
                ["humidity"] = humidity, ["weight"] = weight, ["weightlraw"] = left, ["weightrraw"] = right
            });
            d["data_last_received"] = Now;
            return true;
        }

        /// <summary>
        /// The app's upload {"uuid":U,"device_data":[...]}, built by concatenation: Json.NET reads
        /// it leniently (trailing commas, raw line breaks in strings). Readings (records with a
        /// Sample) become inputs, notes records notes. With an empty uuid each record goes to the
        /// device its device_id names, which an unknown device_id registers.
        /// </summary>
        public (string, string, JToken) Upload(string body)
        {
            JObject doc;
            try { doc = JObject.Parse(body); }
            catch (JsonException e) { return Fail("400", "Malformed JSON: " + e.Message); }
            string uuid = (string)doc["uuid"];
            var target = string.IsNullOrEmpty(uuid) ? null : Find("devices", "uuid", uuid);
            if (!string.IsNullOrEmpty(uuid) && target == null) return Fail("404", "Device not found");
            int added = 0;
            foreach (JObject r in (doc["device_data"] as JArray ?? new JArray()).Children<JObject>())
            {
                var d = target ?? Find("devices", "api_id", (string)r["device_id"]) ?? Register((string)r["device_id"], (string)r["model"], (string)r["vendor"]);
                if (!long.TryParse((string)r["timestamp"], out long ts)) return Fail("400", "Bad timestamp");
                if (r["notes"] != null)
                    ((JArray)d["notes"]).Add(new JObject { ["timestamp"] = ts, ["notes"] = r["notes"] });
                else if (AddInput(d, ts, (string)r["Sample"], Num(r["battery_level"]), Num(r["temperature"]), Num(r["humidity"]), Num(r["weight"]), Num(r["weightL"]), Num(r["weightR"])))
                    added++;
            }
            return Ok(new JObject { ["added"] = added }, added + " inputs added");
        }

        /// <summary>The device's inputs in [min_timestamp, max_timestamp], oldest first, then offset and limit.</summary>
        public (string, string, JToken) Inputs(IQueryCollection q)
        {
            var d = Find("devices", "uuid", q["device_uuid"]);
            if (d == null) return Fail("404", "Device not found");
            long min = long.TryParse(q["min_timestamp"], out long a) ? a : long.MinValue, max = long.TryParse(q["max_timestamp"], out long b) ? b : long.MaxValue;
            var all = ((JArray)d["inputs"]).Children<JObject>().Where(i => (long)i["timestamp"] >= min && (long)i["timestamp"] <= max).OrderBy(i => (long)i["timestamp"]).ToList();
            int offset = int.TryParse(q["offset"], out int o) ? o : 0, limit = int.TryParse(q["limit"], out int l) && l > 0 ? l : int.MaxValue;
            var page = all.Skip(offset).Take(limit).Select(i => new JObject(inputFields.Select(k => new JProperty(k, i[k]))));
            return Ok(new JObject
            {
                ["device_uuid"] = d["uuid"], ["api_id"] = d["api_id"], ["vendor"] = d["vendor"], ["firmware"] = d["firmware"],
                ["total_timestamps"] = all.Count.ToString(), ["device_data"] = new JArray(page)
            });
        }

        public (string, string, JToken) Notes(string body)
        {
            JObject doc;
            try { doc = JObject.Parse(body); }
            catch (JsonException e) { return Fail("400", "Malformed JSON: " + e.Message); }
            var d = Find("devices", "api_id", (string)doc["device_id"]);
            if (d == null) return Fail("404", "Device not found");
            foreach (JObject n in (doc["notes"] as JArray ?? new JArray()).Children<JObject>())
                ((JArray)d["notes"]).Add(new JObject { ["timestamp"] = long.TryParse((string)n["timestamp"], out long t) ? t : 0, ["username"] = doc["username"], ["notes"] = n["notes"] });
            return Ok(null, "Notes added");
        }

        public (string, string, JToken) Log(IFormCollection f)
        {
            Arr("logs").Add(new JObject { ["created"] = Now, ["description"] = (string)f["description"], ["app_version"] = (string)f["app_version"] });
            Console.WriteLine("diagnostic log (app " + f["app_version"] + "): " + f["description"]);
            return Ok(null, "Log stored");
        }

        /// <summary>A hub's reading (id address, m model, v firmware, e sample, b t h l r values) becomes an input now.</summary>
        public (string, string, JToken) Hub(IQueryCollection q)
        {
            if (string.IsNullOrEmpty(q["id"])) return Fail("400", "id is required");
            var d = Find("devices", "api_id", q["id"]) ?? Register(q["id"], q["m"], null);
            d["firmware"] = (string)q["v"];
            AddInput(d, DateTimeOffset.UtcNow.ToUnixTimeSeconds(), q["e"], q["b"], q["t"], q["h"], null, q["l"], q["r"]);
            return Ok(null, "Reading stored");
        }
    }
}
