// Stand-in for the cloud service the print service talks to (README "Cloud stand-in"), not a rebuild of it: one
// Kestrel program answers the API host and the sign-in host over HTTPS and the assets and download hosts over
// HTTP (every path on both listeners), from a seed file (seed.json) and from what clients sent (Store).
// This file: start-up, OAuth sign-in, the stand-in's own endpoints (/standin/...), assets and downloads.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.WebSockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

static partial class Cloud
{
    static Store S;
    static JsonObject Seed;
    static string T, Downloads;
    /// <summary>Open proxy WebSockets (PROXY_START), by workstation id.</summary>
    static readonly ConcurrentDictionary<string, WebSocket> Proxies = new();

    static void Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        string Opt(string name, string env, string def) => builder.Configuration[name] ?? Environment.GetEnvironmentVariable(env) ?? def;
        string dir = typeof(Cloud).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "ProjectDir").Value;
        int http = int.Parse(Opt("http-port", "CLOUD_HTTP_PORT", "80")), https = int.Parse(Opt("https-port", "CLOUD_HTTPS_PORT", "443"));
        string certDir = Opt("cert-dir", "CLOUD_CERT_DIR", Path.Combine(dir, "cert"));
        if (!File.Exists(Path.Combine(certDir, "server.key")))
        {
            Console.Error.WriteLine($"No certificate in {certDir}: run stubs/cloud/make-cert.sh first.");
            Environment.Exit(1);
        }
        var cert = X509Certificate2.CreateFromPemFile(Path.Combine(certDir, "server.crt"), Path.Combine(certDir, "server.key"));
        Seed = JsonNode.Parse(File.ReadAllText(Opt("seed", "CLOUD_SEED", Path.Combine(dir, "seed.json"))), null,
            new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true }).AsObject();
        T = (string)Seed["tenant"]["id"];
        S = new Store(Opt("state", "CLOUD_STATE", "/tmp/cloud-state"));
        Downloads = Opt("downloads", "CLOUD_DOWNLOADS", Path.Combine(dir, "downloads"));

        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.ConfigureKestrel(k =>
        {
            k.Limits.MaxRequestBodySize = null;
            k.ListenAnyIP(http);
            k.ListenAnyIP(https, l => l.UseHttps(cert));
        });
        var app = builder.Build();
        app.Use(async (c, next) =>
        {
            await next();
            Console.WriteLine($"{DateTime.Now:HH:mm:ss} {c.Request.Method} {c.Request.Scheme}://{c.Request.Host}{c.Request.Path}{c.Request.QueryString} {c.Response.StatusCode}");
        });
        app.UseWebSockets();
        MapAuth(app);
        MapApi(app);
        MapStandIn(app);
        MapFiles(app);
        Console.WriteLine($"Cloud stand-in: tenant {T}, HTTPS on {https}, HTTP on {http}, state in {S.Dir}, downloads from {Downloads}");
        app.Run();
    }

    // ---- helpers ----
    static long Unix() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    static string Now() => DateTime.UtcNow.ToString("o");
    static string NewId() => Guid.NewGuid().ToString();
    static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
    static JsonObject Href(string href) => new() { ["href"] = href };
    static string Base(HttpContext c) => $"{c.Request.Scheme}://{c.Request.Host}/v1/tenants/{T}";
    static string Last(string url) => url?.TrimEnd('/').Split('/').Last();
    static IResult J(JsonNode n, int status = 200) => Results.Text(n?.ToJsonString(Store.Plain) ?? "null", "application/json", Encoding.UTF8, status);
    static IResult Err(int status, string error) => J(new JsonObject { ["error"] = error }, status);
    static IEnumerable<JsonObject> SeedList(string set) => Seed[set]?.AsArray().OfType<JsonObject>() ?? Enumerable.Empty<JsonObject>();
    static JsonObject SeedItem(string set, string id) => SeedList(set).FirstOrDefault(x => (string)x["id"] == id);

    static async Task<JsonNode> Body(HttpContext c)
    {
        string s = await new StreamReader(c.Request.Body).ReadToEndAsync();
        if (string.IsNullOrWhiteSpace(s))
            return null;
        try { return JsonNode.Parse(s); }
        catch (JsonException) { return JsonValue.Create(s); }
    }

    /// <summary>The valid access token the request carries as Bearer, else null. Call under lock (S).</summary>
    static JsonObject Token(HttpContext c)
    {
        string h = c.Request.Headers.Authorization;
        if (h == null || !h.StartsWith("Bearer "))
            return null;
        var t = S.Find("tokens", "token", h.Substring(7).Trim());
        return t != null && (string)t["type"] == "access" && (long)t["expires"] > Unix() ? t : null;
    }

    static IResult Unauthorized(HttpContext c)
    {
        c.Response.Headers.WWWAuthenticate = "Bearer error=\"invalid_token\"";
        return Err(401, "invalid_token");
    }

    /// <summary>A workstation by id, URL or name. Call under lock (S).</summary>
    static JsonObject FindWs(string key) => key == null ? null : S["workstations"].OfType<JsonObject>().FirstOrDefault(w =>
        (string)w["id"] == Last(key) || string.Equals((string)w["name"], key, StringComparison.OrdinalIgnoreCase));

    /// <summary>Queues a task for a workstation; args go out as a JSON string, as TaskManager reads them.
    /// UPLOAD_LOGS and PROXY_START get this stand-in's endpoints when the args leave them out. Call under lock (S).</summary>
    static JsonObject NewTask(JsonObject ws, string command, JsonNode args, string state = "QUEUED")
    {
        if (args is JsonObject a)
        {
            a = a.DeepClone().AsObject();
            if (command == "UPLOAD_LOGS" && a["uploadEndpoint"] == null)
                a["uploadEndpoint"] = (string)ws["href"] + "/logs";
            if (command == "PROXY_START" && a["proxyEndpoint"] == null)
                a["proxyEndpoint"] = "wss://" + new Uri((string)ws["href"]).Authority + "/proxy/" + ws["id"];
            args = a;
        }
        string text = args == null ? "{}" : args is JsonValue v && v.TryGetValue(out string s) ? s : args.ToJsonString(Store.Plain);
        return S.Add("tasks", new JsonObject { ["taskId"] = NewId(), ["workstation"] = (string)ws["id"], ["command"] = command, ["args"] = text, ["state"] = state, ["created"] = Now() });
    }

    // ---- sign-in host: OAuth ----
    static JsonObject Issue(string type, string kind, string user, string ws)
    {
        long now = Unix();
        S["tokens"].OfType<JsonObject>().Where(t => (string)t["type"] == "access" && (long)t["expires"] <= now).ToList().ForEach(t => S["tokens"].Remove(t));
        return S.Add("tokens", new JsonObject
        {
            ["token"] = NewToken(), ["type"] = type, ["kind"] = kind, ["user"] = user, ["workstation"] = ws, ["issued"] = Now(),
            ["expires"] = type == "access" ? now + ((int?)Seed["tokenLifetime"] ?? 3600) : long.MaxValue
        });
    }

    /// <summary>A new access token for the refresh token, which stays valid.</summary>
    static IResult TokenAnswer(JsonObject rt)
    {
        var at = Issue("access", (string)rt["kind"], (string)rt["user"], (string)rt["workstation"]);
        return J(new JsonObject { ["access_token"] = (string)at["token"], ["refresh_token"] = (string)rt["token"], ["token_type"] = "Bearer", ["expires_in"] = (long)at["expires"] - Unix() });
    }

    static void MapAuth(WebApplication app)
    {
        // The user who signs in: login_hint or user (kiosk) or state naming a seed user by id, login, email or
        // name; else the first seed user (the one signed in to the browser).
        IResult Authorize(HttpContext c, string t)
        {
            var q = c.Request.Query;
            string redirect = q["redirect_uri"], state = q["state"];
            if (t != T)
                return Err(404, "unknown tenant");
            if (string.IsNullOrEmpty(redirect) || q["response_type"] != "code")
                return Err(400, "invalid_request");
            string hint = q["login_hint"].FirstOrDefault() ?? q["user"].FirstOrDefault() ?? state;
            var u = SeedList("users").FirstOrDefault(x => new[] { "id", "login", "email", "name" }.Any(k => string.Equals((string)x[k], hint, StringComparison.OrdinalIgnoreCase)))
                ?? SeedList("users").First();
            string code = NewToken();
            lock (S)
                S.Add("codes", new JsonObject { ["code"] = code, ["user"] = (string)u["id"], ["client_id"] = (string)q["client_id"], ["redirect_uri"] = redirect, ["expires"] = Unix() + 600, ["used"] = false });
            return Results.Redirect(redirect + (redirect.Contains('?') ? "&" : "?") + "code=" + code + "&state=" + Uri.EscapeDataString(state ?? ""));
        }
        app.MapGet("/oauth/authorize/tenant/{t}", Authorize);
        app.MapGet("/oauth/authorize/tenant/{t}/kiosk", Authorize);

        app.MapPost("/oauth/token", async (HttpContext c) =>
        {
            if (!c.Request.HasFormContentType)
                return Err(400, "invalid_request");
            var f = await c.Request.ReadFormAsync();
            lock (S)
            {
                switch ((string)f["grant_type"])
                {
                    case "authorization_code":
                        var code = S.Find("codes", "code", f["code"]);
                        if (code == null || (bool)code["used"] || (long)code["expires"] < Unix() || (f.ContainsKey("redirect_uri") && (string)f["redirect_uri"] != (string)code["redirect_uri"]))
                            return Err(400, "invalid_grant");
                        code["used"] = true;
                        S.Save("codes");
                        return TokenAnswer(Issue("refresh", "user", (string)code["user"], null));
                    case "refresh_token":
                        var rt = S.Find("tokens", "token", f["refresh_token"]);
                        return rt == null || (string)rt["type"] != "refresh" ? Err(401, "invalid_grant") : TokenAnswer(rt);
                    default:
                        return Err(400, "unsupported_grant_type");
                }
            }
        });

        // A client token pair for a workstation, given a user's access token (AuthenticationComm.getClientRT).
        app.MapPost("/oauth/client", async (HttpContext c) =>
        {
            if (!c.Request.HasFormContentType)
                return Err(400, "invalid_request");
            var f = await c.Request.ReadFormAsync();
            lock (S)
            {
                var at = Token(c);
                if (at == null || (string)at["kind"] != "user")
                    return Unauthorized(c);
                if ((string)f["grant_type"] != "client_token")
                    return Err(400, "unsupported_grant_type");
                var ws = FindWs(f["ws_resource_uri"]);
                return ws == null ? Err(404, "unknown workstation") : TokenAnswer(Issue("refresh", "client", (string)at["user"], (string)ws["id"]));
            }
        });
    }

    // ---- the stand-in's own endpoints ----
    static void MapStandIn(WebApplication app)
    {
        app.MapGet("/", () => "Cloud stand-in\n");
        app.MapGet("/standin/state", () =>
        {
            lock (S)
            {
                var o = S.Dump();
                o["proxies"] = new JsonArray(Proxies.Keys.Select(k => (JsonNode)k).ToArray());
                return J(o);
            }
        });

        // {"workstation": id|URL|name, "command": "...", "args": {...} or "..."}
        app.MapPost("/standin/tasks", async (HttpContext c) =>
        {
            if (await Body(c) is not JsonObject b || b["command"] == null)
                return Err(400, "need workstation, command, args");
            lock (S)
            {
                var ws = FindWs((string)b["workstation"]);
                return ws == null ? Err(404, "unknown workstation") : J(NewTask(ws, (string)b["command"], b["args"]), 201);
            }
        });

        // The proxy socket a workstation opens on PROXY_START; /standin/proxy sends tasks through it.
        app.Map("/proxy/{ws}", async (HttpContext c, string ws) =>
        {
            if (!c.WebSockets.IsWebSocketRequest)
                return Err(400, "WebSocket only");
            using var sock = await c.WebSockets.AcceptWebSocketAsync();
            Proxies[ws] = sock;
            try
            {
                var buf = new byte[4096];
                while ((await sock.ReceiveAsync(buf, CancellationToken.None)).MessageType != WebSocketMessageType.Close) { }
                await sock.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
            }
            catch (Exception e) when (e is WebSocketException or IOException) { }
            Proxies.TryRemove(new KeyValuePair<string, WebSocket>(ws, sock));
            return Results.Empty;
        });

        // {"workstation": the proxy's workstation, "target": the workstation to reach, "command", "args"}
        app.MapPost("/standin/proxy", async (HttpContext c) =>
        {
            if (await Body(c) is not JsonObject b || b["command"] == null)
                return Err(400, "need workstation, target, command, args");
            JsonObject pay;
            WebSocket sock;
            string msg;
            lock (S)
            {
                JsonObject proxy = FindWs((string)b["workstation"]), target = FindWs((string)b["target"]);
                if (proxy == null || target == null)
                    return Err(404, "unknown workstation");
                if (!Proxies.TryGetValue((string)proxy["id"], out sock))
                    return Err(409, "no proxy connection from that workstation");
                var task = NewTask(target, (string)b["command"], b["args"], "PROXIED");
                var payload = new JsonObject { ["taskId"] = (string)task["taskId"], ["command"] = (string)task["command"], ["args"] = (string)task["args"] };
                pay = S.Add("payloads", new JsonObject { ["payloadId"] = NewId(), ["proxy"] = (string)proxy["id"], ["taskId"] = (string)task["taskId"], ["state"] = "SENT", ["sent"] = Now() });
                msg = new JsonObject
                {
                    ["payloadId"] = (string)pay["payloadId"],
                    ["proxyRouting"] = new JsonObject
                    {
                        ["workstationId"] = (string)target["href"],
                        ["ipAddresses"] = target["ipAddresses"]?.DeepClone() ?? new JsonArray(),
                        ["port"] = target["taskManagementPort"]?.ToJsonString()
                    },
                    ["payload"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(payload.ToJsonString(Store.Plain)))
                }.ToJsonString(Store.Plain);
            }
            await sock.SendAsync(Encoding.UTF8.GetBytes(msg), WebSocketMessageType.Text, true, CancellationToken.None);
            return J(pay.DeepClone(), 201);
        });
    }

    // ---- assets and download hosts ----
    static void MapFiles(WebApplication app)
    {
        app.MapGet("/captions/Caption_Client_ALL.json", () => J(Seed["captions"]));

        app.MapGet("/3rdpartysoftware/{name}/WindowsVersion.json", (HttpContext c, string name) =>
        {
            string v = (string)Seed["software"]?[name]?["version"];
            string b = $"{c.Request.Scheme}://{c.Request.Host}/3rdpartysoftware/{name}/{v}/";
            return v == null ? Err(404, "unknown software") : J(new JsonObject { ["version"] = v, ["Winx86"] = b + "Winx86.zip", ["Winx64"] = b + "Winx64.zip" });
        });

        // md5Zip is MD5(zip) XOR MD5(version), upper-case hex, as UpgradeMgr checks it.
        app.MapGet("/tenants/{t}/clients/WindowsClientVersion.json", (string t) =>
        {
            string v = (string)Seed["software"]?["client"]?["version"];
            if (t != T || v == null)
                return Err(404, "no client version");
            byte[] zip = Download($"tenants/{t}/clients/Windows_{v}/BelneZaWindows.zip");
            string md5 = null, md5Zip = null;
            if (zip != null)
            {
                byte[] h = MD5.HashData(zip), k = MD5.HashData(Encoding.UTF8.GetBytes(v));
                md5 = Convert.ToHexString(h);
                for (int i = 0; i < h.Length; i++)
                    h[i] ^= k[i];
                md5Zip = Convert.ToHexString(h);
            }
            return J(new JsonObject { ["version"] = v, ["name"] = "BelneZaWindows.zip", ["md5"] = md5, ["md5Zip"] = md5Zip });
        });

        app.MapFallback("{*path}", (HttpContext c, string path) =>
        {
            byte[] data = HttpMethods.IsGet(c.Request.Method) ? Download(path) : null;
            return data == null ? Err(404, "not found") : Results.Bytes(data, path.EndsWith(".zip") ? "application/zip" : "application/octet-stream");
        });
    }

    /// <summary>A file of the downloads folder, or for "x.zip" the folder "x" zipped (same bytes each time).</summary>
    static byte[] Download(string path)
    {
        string root = Path.GetFullPath(Downloads) + "/", full = Path.GetFullPath(Path.Combine(root, path ?? ""));
        if (!full.StartsWith(root))
            return null;
        if (File.Exists(full))
            return File.ReadAllBytes(full);
        if (!full.EndsWith(".zip") || !Directory.Exists(full[..^4]))
            return null;
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            foreach (string f in Directory.GetFiles(full[..^4], "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
            {
                var e = zip.CreateEntry(Path.GetRelativePath(full[..^4], f), CompressionLevel.Optimal);
                e.LastWriteTime = new DateTimeOffset(2020, 1, 1, 0, 0, 0, TimeSpan.Zero);
                using var s = e.Open();
                using var r = File.OpenRead(f);
                r.CopyTo(s);
            }
        return ms.ToArray();
    }
}
