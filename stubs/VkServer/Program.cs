// Stand-in for the social network's servers that VkApi talks to: the sign-in (oauth: GET /token),
// the two-factor pages (m.: /login?act=...), the API methods (api.: /method/NAME), track files and
// pictures. Every answer is computed from data.json and the request; audio.add and audio.delete
// change the lists in memory for the run. The client id and secret are passed on, not checked.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using Newtonsoft.Json.Linq;

namespace VkServer
{
    public class Server
    {
        readonly JObject data;
        readonly object dataLock = new object();

        Server(JObject data) { this.data = data; }

        public static void Main(string[] args)
        {
            var app = Create(args);
            app.Run();
        }

        /// <summary>The server on --urls (default http://127.0.0.1:5080), reading data.json beside it (or --data FILE).</summary>
        public static WebApplication Create(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Logging.ClearProviders();
            builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://127.0.0.1:5080");
            string file = builder.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "data.json");
            var server = new Server(JObject.Parse(File.ReadAllText(file)));
            var app = builder.Build();
            app.MapGet("/token", (HttpContext c) => Json(server.Token(c.Request.Query, Base(c))));
            app.MapGet("/login", (HttpContext c) => server.LoginPage(c));
            app.MapPost("/login", async c => await (await server.AuthcheckCode(c)).ExecuteAsync(c));
            app.MapGet("/blank.html", () => Results.Content("<html><body></body></html>", "text/html"));
            app.MapGet("/method/{name}", (HttpContext c, string name) => Json(server.Method(c, name)));
            app.MapGet("/audio/{key}.wav", (string key) => server.TrackFile(key));
            app.MapGet("/img/{name}.png", (string name) => Results.File(Png(name), "image/png"));
            return app;
        }

        static IResult Json(JToken token) => Results.Content(token.ToString(Newtonsoft.Json.Formatting.None), "application/json");

        static string Base(HttpContext c) => $"{c.Request.Scheme}://{c.Request.Host}";

        static string Md5(string text) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

        // ---------------- sign-in ----------------

        JObject UserBy(string field, string value) =>
            data["users"].Cast<JObject>().FirstOrDefault(u => u[field].ToString() == value);

        /// <summary>
        /// The token depends only on the user's id and password, so each sign-in gets the same one
        /// and it lasts until the password changes, unlike the real service's freshly issued
        /// tokens.
        /// </summary>
        static string AccessToken(JObject user) => Md5($"token:{user["id"]}:{user["password"]}");
        static string Secret(string accessToken) => Md5("secret:" + accessToken).Substring(0, 18);
        static string ApiHash(JObject user) => Md5("api:" + user["login"]);
        static string ResendHash(string apiHash) => Md5("resend:" + apiHash);
        static string FormHash(string apiHash) => Md5("form:" + apiHash);

        JObject Token(IQueryCollection q, string baseUrl)
        {
            var user = UserBy("login", q["username"]);
            if (q["grant_type"] != "password" || user == null || user["password"].ToString() != q["password"])
                return new JObject { ["error"] = "invalid_client", ["error_description"] = "Username or password is incorrect" };
            string kind = user["two_factor"].ToString();
            if (kind != "none")
                return new JObject
                {
                    ["error"] = "need_validation",
                    ["error_description"] = "use app code",
                    ["validation_type"] = kind == "app" ? "2fa_app" : "2fa_sms",
                    ["redirect_uri"] = $"{baseUrl}/login?act=authcheck&api_hash={ApiHash(user)}"
                };
            return TokenOf(user);
        }

        static JObject TokenOf(JObject user)
        {
            string token = AccessToken(user);
            return new JObject { ["access_token"] = token, ["expires_in"] = 0, ["user_id"] = user["id"], ["secret"] = Secret(token) };
        }

        JObject UserByApiHash(string apiHash) =>
            data["users"].Cast<JObject>().FirstOrDefault(u => u["two_factor"].ToString() != "none" && ApiHash(u) == apiHash);

        IResult LoginPage(HttpContext c)
        {
            var q = c.Request.Query;
            string baseUrl = Base(c), body;
            if (q["act"] == "authcheck" && UserByApiHash(q["api_hash"]) is JObject user)
            {
                string apiHash = q["api_hash"];
                body = $"<form method=\"post\" action=\"{baseUrl}/login?act=authcheck_code&hash={FormHash(apiHash)}\"><input name=\"code\"/></form>";
                if (q.ContainsKey("help_opened") && user["two_factor"].ToString() == "app")
                    body = $"<p>Enter the code from the app.</p><span class=\"login_resend_link\"><a href=\"{baseUrl}/login?act=authcheck_sms&hash={ResendHash(apiHash)}\">Send SMS</a></span>";
            }
            else if (q["act"] == "authcheck_sms" && data["users"].Cast<JObject>().FirstOrDefault(u => ResendHash(ApiHash(u)) == q["hash"]) is JObject smsUser)
                body = $"<p>SMS sent.</p><form method=\"post\" action=\"{baseUrl}/login?act=authcheck_code&hash={FormHash(ApiHash(smsUser))}\"><input name=\"code\"/></form>";
            else
                return Results.NotFound();
            return Results.Content($"<html><body>{body}</body></html>", "text/html");
        }

        async Task<IResult> AuthcheckCode(HttpContext c)
        {
            var form = await c.Request.ReadFormAsync();
            var user = data["users"].Cast<JObject>().FirstOrDefault(u => u["two_factor"].ToString() != "none" && FormHash(ApiHash(u)) == c.Request.Query["hash"]);
            string fragment = "fail=1";
            if (c.Request.Query["act"] == "authcheck_code" && user != null && user["code"].ToString() == form["code"])
            {
                var token = TokenOf(user);
                fragment = $"success=1&access_token={token["access_token"]}&secret={token["secret"]}&user_id={token["user_id"]}";
            }
            return Results.Redirect($"{Base(c)}/blank.html#{fragment}");
        }

        // ---------------- API methods ----------------

        static JObject Error(int code, string message) => new JObject { ["error"] = new JObject { ["error_code"] = code, ["error_msg"] = message } };

        JObject Method(HttpContext c, string name)
        {
            var q = c.Request.Query;
            // No version parameter is required and no request rate is limited here, while the real
            // API demands v and answers error 6 to too many requests per second.
            var user = data["users"].Cast<JObject>().FirstOrDefault(u => AccessToken(u) == q["access_token"]);
            if (user == null)
                return Error(5, "User authorization failed: invalid access_token.");
            // The signature is the md5 of the path, the decoded query without sig, and the secret.
            string raw = c.Request.QueryString.Value ?? "";
            int sigAt = raw.IndexOf("&sig=", StringComparison.Ordinal);
            string signed = HttpUtility.UrlDecode(sigAt < 0 ? raw : raw.Substring(0, sigAt));
            if (Md5(c.Request.Path + signed + Secret(AccessToken(user))) != q["sig"])
                return Error(4, "Incorrect signature.");
            lock (dataLock)
            {
                JToken response = Answer(name, q, user, Base(c));
                if (response != null)
                    return new JObject { ["response"] = response };
                // A failed execute script answers with its errors and no response, as execute does.
                return name.StartsWith("execute.") ? new JObject { ["execute_errors"] = new JArray(Error(100, "One of the parameters specified was missing or invalid.")["error"]) }
                    : Error(100, "One of the parameters specified was missing or invalid.");
            }
        }

        int Int(IQueryCollection q, string key, int fallback) => int.TryParse(q[key], out int v) ? v : fallback;

        /// <summary>A page of a list as the API gives it: the total count and the items from offset, at most max_count of them.</summary>
        JObject Page(IEnumerable<JToken> all, IQueryCollection q, string count = "count", string offset = "offset", string items = "items")
        {
            var list = all.ToList();
            // One max_count caps every method's page here, while the real API sets its own maximum
            // for each method.
            int take = Math.Min(Int(q, count, 100), data["max_count"].Value<int>());
            return new JObject { ["count"] = list.Count, [items] = new JArray(list.Skip(Int(q, offset, 0)).Take(take)) };
        }

        JToken Answer(string name, IQueryCollection q, JObject user, string baseUrl)
        {
            string me = user["id"].ToString();
            string owner = string.IsNullOrEmpty(q["owner_id"]) ? me : q["owner_id"].ToString();
            switch (name)
            {
                case "execute.getUserInfo":
                    return new JObject { ["profile"] = Profile(user, baseUrl), ["func_v"] = q["func_v"].ToString() };
                case "auth.refreshToken":
                    return new JObject { ["token"] = AccessToken(user), ["secret"] = Secret(AccessToken(user)) };
                case "users.get":
                    var ids = string.IsNullOrEmpty(q["user_ids"]) ? new[] { me } : q["user_ids"].ToString().Split(',');
                    return new JArray(ids.Select(id => UserBy("id", id)).Where(u => u != null).Select(u => Profile(u, baseUrl)));
                case "friends.get":
                    var friends = (data["friends"][q["user_id"].FirstOrDefault() ?? me] ?? new JArray()).Select(id => UserBy("id", id.ToString()));
                    return Page(string.IsNullOrEmpty(q["fields"]) ? friends.Select(f => f["id"]) : friends.Select(f => Profile(f, baseUrl)), q);
                case "groups.get":
                    var groups = (data["members"][q["user_id"].FirstOrDefault() ?? me] ?? new JArray()).Select(id => data["groups"].First(g => g["id"].ToString() == id.ToString()));
                    // screen_name is always club plus the id here, while a real community may have
                    // a short name of its own.
                    return Page(q["extended"] == "1" ? groups.Select(g => (JToken)new JObject { ["id"] = g["id"], ["name"] = g["name"], ["screen_name"] = "club" + g["id"], ["photo_100"] = $"{baseUrl}/img/{g["photo"]}.png" }) : groups.Select(g => g["id"]), q);
                case "wall.get":
                    return Page((data["walls"][owner] ?? new JArray()).Select(p => Post(p, owner, baseUrl)), q);
                case "wall.getComments":
                    return Page((data["comments"][$"{owner}_{q["post_id"]}"] ?? new JArray()).Select(m => Comment(m, q["need_likes"] == "1", baseUrl)), q);
                case "audio.get":
                    var list = Tracks(string.IsNullOrEmpty(q["playlist_id"]) ? AudioList(owner)
                        : (data["playlists"][owner] ?? new JArray()).FirstOrDefault(p => p["id"].ToString() == q["playlist_id"])?["audios"] ?? new JArray(), baseUrl);
                    if (Int(q, "shuffle_seed", 0) != 0)
                    {
                        var random = new Random(Int(q, "shuffle_seed", 0));
                        list = list.OrderBy(_ => random.Next()).ToList();
                    }
                    return Page(list, q);
                case "audio.search":
                    string text = q["q"].ToString().ToLowerInvariant();
                    var pool = q["search_own"] == "1" ? Tracks(AudioList(me), baseUrl) : data["tracks"].Select(t => Audio(t, baseUrl));
                    return Page(pool.Where(a => a["artist"].ToString().ToLowerInvariant().Contains(text)
                        || (q["performer_only"] != "1" && a["title"].ToString().ToLowerInvariant().Contains(text))), q);
                case "audio.add":
                    var source = Track($"{q["owner_id"]}_{q["audio_id"]}");
                    if (source == null) return null;
                    int newId = data["tracks"].Where(t => t["owner_id"].ToString() == me).Select(t => t["id"].Value<int>()).DefaultIfEmpty(0).Max() + 1;
                    var copy = (JObject)source.DeepClone();
                    copy["owner_id"] = user["id"];
                    copy["id"] = newId;
                    ((JArray)data["tracks"]).Add(copy);
                    AudioList(me).Insert(0, $"{me}_{newId}");
                    return newId;
                case "audio.delete":
                    var mine = AudioList(me);
                    var key = mine.FirstOrDefault(k => k.ToString() == $"{q["owner_id"]}_{q["audio_id"]}");
                    if (key == null) return null;
                    key.Remove();
                    return 1;
                case "audio.getById":
                    return new JArray(Tracks(new JArray(q["audios"].ToString().Split(',')), baseUrl));
                case "audio.getPlaylists":
                    return Page((data["playlists"][owner] ?? new JArray()).Select(p => (JToken)new JObject { ["id"] = p["id"], ["owner_id"] = int.Parse(owner), ["title"] = p["title"], ["count"] = p["audios"].Count() }), q);
                case "execute.getPlaylist":
                    var playlist = (data["playlists"][owner] ?? new JArray()).FirstOrDefault(p => p["id"].ToString() == q["id"]);
                    if (playlist == null) return null;
                    var page = Page(Tracks(playlist["audios"], baseUrl), q, "audio_count", "audio_offset", "audios");
                    page["playlist"] = new JObject { ["id"] = playlist["id"], ["owner_id"] = int.Parse(owner), ["title"] = playlist["title"] };
                    return page;
                case "audio.getRecommendations":
                    return Page(Tracks(data["recommendations"][me] ?? new JArray(), baseUrl), q);
                case "audio.getCatalog":
                    return Page(data["catalog"].Select(b => (JToken)new JObject { ["id"] = b["id"], ["title"] = b["title"], ["audios"] = new JArray(Tracks(b["audios"], baseUrl)) }), q);
            }
            return null;
        }

        JArray AudioList(string owner) => (JArray)(data["audios"][owner] ??= new JArray());

        JToken Track(string key) => data["tracks"].FirstOrDefault(t => $"{t["owner_id"]}_{t["id"]}" == key);

        List<JToken> Tracks(JToken keys, string baseUrl) =>
            keys.Select(k => Track(k.ToString())).Where(t => t != null).Select(t => Audio(t, baseUrl)).ToList();

        static JToken Audio(JToken t, string baseUrl)
        {
            string key = $"{t["owner_id"]}_{t["id"]}";
            var audio = new JObject
            {
                ["id"] = t["id"], ["owner_id"] = t["owner_id"], ["artist"] = t["artist"], ["title"] = t["title"], ["duration"] = t["duration"],
                ["url"] = $"{baseUrl}/audio/{key}.wav?extra={Md5("url:" + key).Substring(0, 12)}"
            };
            if (t["thumb"] != null)
                audio["album"] = new JObject { ["thumb"] = new JObject { ["photo_135"] = $"{baseUrl}/img/{t["thumb"]}.png" } };
            return audio;
        }

        static JObject Profile(JToken u, string baseUrl) =>
            new JObject { ["id"] = u["id"], ["first_name"] = u["first_name"], ["last_name"] = u["last_name"], ["photo_100"] = $"{baseUrl}/img/{u["photo"]}.png" };

        /// <summary>
        /// Every photo size is typed s here, while the real API types them by size: s, m and x for
        /// 75, 130 and 604 pixels.
        /// </summary>
        JArray Attachments(JToken item, string baseUrl) => new JArray((item["attachments"] ?? new JArray()).Select(a => a["type"].ToString() == "audio"
            ? new JObject { ["type"] = "audio", ["audio"] = Audio(Track(a["audio"].ToString()), baseUrl) }
            : new JObject { ["type"] = "photo", ["photo"] = new JObject { ["sizes"] = new JArray(new[] { 75, 130, 604 }.Select(w => new JObject { ["type"] = "s", ["width"] = w, ["height"] = w, ["url"] = $"{baseUrl}/img/{a["photo"]}.png?w={w}" })) } }));

        JObject Post(JToken p, string owner, string baseUrl)
        {
            var post = new JObject
            {
                ["id"] = p["id"], ["owner_id"] = int.Parse(owner), ["from_id"] = p["owner_id"] ?? int.Parse(owner), ["text"] = p["text"] ?? "",
                ["likes"] = new JObject { ["count"] = p["likes"] ?? 0 },
                ["comments"] = new JObject { ["count"] = (data["comments"][$"{owner}_{p["id"]}"] ?? new JArray()).Count() }
            };
            if (p["attachments"] != null)
                post["attachments"] = Attachments(p, baseUrl);
            if (p["copy_history"] != null)
                post["copy_history"] = new JArray(p["copy_history"].Select(r => Post(r, r["owner_id"].ToString(), baseUrl)));
            return post;
        }

        JObject Comment(JToken m, bool needLikes, string baseUrl)
        {
            var comment = new JObject { ["id"] = m["id"], ["from_id"] = m["from_id"], ["text"] = m["text"] };
            if (needLikes)
                comment["likes"] = new JObject { ["count"] = m["likes"] };
            if (m["attachments"] != null)
                comment["attachments"] = Attachments(m, baseUrl);
            return comment;
        }

        // ---------------- files ----------------

        /// <summary>A PCM WAV file (8 kHz, 8 bit, mono) as long as the track's duration, a tone of its own.</summary>
        IResult TrackFile(string key)
        {
            var track = Track(key);
            if (track == null) return Results.NotFound();
            int rate = 8000, samples = rate * track["duration"].Value<int>();
            double pitch = 220 + MD5.HashData(Encoding.UTF8.GetBytes(key))[0];
            var wav = new MemoryStream();
            var w = new BinaryWriter(wav);
            w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + samples); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate); w.Write((short)1); w.Write((short)8);
            w.Write(Encoding.ASCII.GetBytes("data")); w.Write(samples);
            for (int i = 0; i < samples; i++)
                w.Write((byte)(128 + 60 * Math.Sin(2 * Math.PI * pitch * i / rate)));
            return Results.File(wav.ToArray(), "audio/wav", enableRangeProcessing: true);
        }

        /// <summary>A 16x16 PNG filled with a colour taken from the name.</summary>
        static byte[] Png(string name)
        {
            byte[] rgb = MD5.HashData(Encoding.UTF8.GetBytes(name));
            var raw = new MemoryStream();
            for (int y = 0; y < 16; y++)
            {
                raw.WriteByte(0);
                for (int x = 0; x < 16; x++) raw.Write(rgb, 0, 3);
            }
            var packed = new MemoryStream();
            using (var z = new ZLibStream(packed, CompressionLevel.Optimal, true)) raw.WriteTo(z);
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            Chunk(png, "IHDR", new byte[] { 0, 0, 0, 16, 0, 0, 0, 16, 8, 2, 0, 0, 0 });
            Chunk(png, "IDAT", packed.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        static void Chunk(Stream png, string type, byte[] body)
        {
            byte[] typed = Encoding.ASCII.GetBytes(type).Concat(body).ToArray();
            png.Write(BigEndian((uint)body.Length));
            png.Write(typed);
            uint crc = 0xFFFFFFFF;
            foreach (byte b in typed)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            png.Write(BigEndian(~crc));
        }

        static byte[] BigEndian(uint v) => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };
    }
}
