// Stand-in for the cloud service (README "Cloud stand-in"): the tenant API under /v1/tenants/{tenant}, in the
// shapes the print service's workers read (ConfigSync, WSManager, TaskManager, JobManager, UploadDriver, Proxy).
// Every call needs a valid Bearer access token, except an unauthenticated GET of the tenant itself (the config).
using System.Net;
using System.Text.Json.Nodes;

static partial class Cloud
{
    static void MapApi(WebApplication app)
    {
        var api = app.MapGroup("/v1/tenants/{t}").AddEndpointFilter(async (ctx, next) =>
        {
            var c = ctx.HttpContext;
            if ((string)c.Request.RouteValues["t"] != T)
                return Err(404, "unknown tenant");
            bool open = HttpMethods.IsGet(c.Request.Method) && c.Request.Path.Value.TrimEnd('/').EndsWith("/" + T) && !c.Request.Headers.ContainsKey("Authorization");
            lock (S)
                c.Items["token"] = Token(c);
            return c.Items["token"] == null && !open ? Unauthorized(c) : await next(ctx);
        });

        // Config (ConfigInfoUtils.WriteConfigInfo): seed fields, the links the workers follow, products and features.
        api.MapGet("", (HttpContext c) =>
        {
            string b = Base(c);
            var o = Seed["config"].DeepClone().AsObject();
            var links = new JsonObject { ["self"] = Href(b) };
            foreach (var (rel, path) in new[] { ("px:printers", "/printers"), ("px:workstations", "/workstations"), ("px:printjobs", "/printjobs"),
                         ("px:tenantusers", "/tenantusers"), ("px:printerDrivers", "/printerdrivers"), ("px:currentuser", "/currentuser") })
                links[rel] = Href(b + path);
            o["_links"] = links;
            o["_embedded"] = new JsonObject
            {
                ["productsAndFeatures"] = new JsonObject
                {
                    ["features"] = Seed["features"]?.DeepClone() ?? new JsonObject(),
                    ["products"] = Seed["products"]?.DeepClone() ?? new JsonObject(),
                    ["_links"] = new JsonObject { ["px:printLaterConfig"] = Href(b + "/printLaterConfig") }
                }
            };
            return J(o);
        });
        api.MapGet("/printLaterConfig", () => J(Seed["printLaterConfig"]));
        api.MapGet("/currentuser", (HttpContext c) =>
        {
            var u = SeedItem("users", (string)((JsonObject)c.Items["token"])["user"]);
            return u == null ? Err(404, "unknown user") : J(UserOut(c, u));
        });
        api.MapGet("/tenantusers/{id}", (HttpContext c, string id) => SeedItem("users", id) is JsonObject u ? J(UserOut(c, u)) : Err(404, "unknown user"));
        api.MapGet("/networks/{id}", (HttpContext c, string id) =>
        {
            if (SeedItem("networks", id)?.DeepClone() is not JsonObject n)
                return Err(404, "unknown network");
            n["_links"] = new JsonObject { ["self"] = Href(Base(c) + "/networks/" + id) };
            return J(n);
        });

        // Printers (001 PrinterInfoUtils.SavePrinters): ?os=&embed=drivers[&network=], printers of other networks left out.
        api.MapGet("/printers", (HttpContext c) =>
        {
            var q = c.Request.Query;
            string net = q["network"];
            var list = new JsonArray();
            foreach (var p in SeedList("printers").Where(p => string.IsNullOrEmpty(net) || p["network"] == null || (string)p["network"] == net))
                list.Add(PrinterOut(c, p));
            // the client cache's drivers: each printer's default drivers, listed at the root with the fields that
            // the service's older parser (which reads every root list as printers) also takes
            var drivers = new JsonArray(list.SelectMany(p => p["_embedded"]["defaultDrivers"]?.AsArray() ?? new JsonArray()).Select(d => (JsonNode)new JsonObject(
                d.AsObject().Where(kv => kv.Key is "name" or "downloadUrl" or "driverpath" or "operatingSystem" or "_links").Select(kv => KeyValuePair.Create(kv.Key, kv.Value.DeepClone())))).ToArray());
            return J(new JsonObject { ["_links"] = new JsonObject { ["self"] = Href(Base(c) + "/printers") }, ["_embedded"] = new JsonObject { ["printers"] = list, ["drivers"] = drivers } });
        });
        api.MapGet("/printers/{id}", (HttpContext c, string id) => SeedItem("printers", id) is JsonObject p ? J(PrinterOut(c, p)) : Err(404, "unknown printer"));

        // Workstations (WSManager): POST creates (or, for a known name, takes up again), PATCH applies a JSON Patch.
        api.MapPost("/workstations", async (HttpContext c) =>
        {
            if (await Body(c) is not JsonObject b)
                return Err(400, "workstation JSON expected");
            lock (S)
            {
                var ws = S["workstations"].OfType<JsonObject>().FirstOrDefault(w => b["name"] != null && string.Equals((string)w["name"], (string)b["name"], StringComparison.OrdinalIgnoreCase));
                bool created = ws == null;
                if (created)
                {
                    string id = NewId();
                    ws = S.Add("workstations", new JsonObject { ["id"] = id, ["href"] = Base(c) + "/workstations/" + id, ["created"] = Now(), ["user"] = (string)((JsonObject)c.Items["token"])["user"] });
                }
                foreach (var kv in b.ToList())
                    if (kv.Key is not ("id" or "href" or "created" or "user" or "network"))
                        ws[kv.Key] = kv.Value?.DeepClone();
                Placed(ws);
                if (created)
                    foreach (var st in SeedList("tasks").Where(st => (string)st["workstation"] == "*" || string.Equals((string)st["workstation"], (string)ws["name"], StringComparison.OrdinalIgnoreCase)))
                        NewTask(ws, (string)st["command"], st["args"]);
                return J(WsOut(c, ws), created ? 201 : 200);
            }
        });
        api.MapGet("/workstations/{id}", (HttpContext c, string id) =>
        {
            lock (S)
                return S.Find("workstations", "id", id) is JsonObject ws ? J(WsOut(c, ws)) : Err(404, "unknown workstation");
        });
        api.MapPatch("/workstations/{id}", async (HttpContext c, string id) =>
        {
            if (await Body(c) is not JsonArray ops)
                return Err(400, "JSON Patch expected");
            lock (S)
            {
                if (S.Find("workstations", "id", id) is not JsonObject ws)
                    return Err(404, "unknown workstation");
                try
                {
                    foreach (var op in ops)
                    {
                        string[] p = ((string)op["path"]).Trim('/').Split('/');
                        JsonObject at = ws;
                        foreach (string part in p[..^1])
                            at = (at[part] ??= new JsonObject()).AsObject();
                        if ((string)op["op"] == "remove")
                            at.Remove(p[^1]);
                        else
                            at[p[^1]] = op["value"]?.DeepClone();
                    }
                }
                catch (InvalidOperationException)
                {
                    return Err(400, "JSON Patch not applicable");
                }
                Placed(ws);
                return J(WsOut(c, ws));
            }
        });
        // Log upload (UPLOAD_LOGS task): multipart clientLocalTime + file.
        api.MapPost("/workstations/{id}/logs", async (HttpContext c, string id) =>
        {
            if (!c.Request.HasFormContentType || (await c.Request.ReadFormAsync()).Files["file"] is not IFormFile file)
                return Err(400, "multipart with a file expected");
            string logId = NewId(), path = S.SaveFile("logs", logId + ".zip", file.OpenReadStream());
            lock (S)
                return J(S.Add("logs", new JsonObject { ["id"] = logId, ["workstation"] = id, ["clientLocalTime"] = (string)c.Request.Form["clientLocalTime"], ["file"] = path, ["size"] = file.Length, ["received"] = Now() }).DeepClone(), 201);
        });

        // Tasks (TaskManager): the workstation's open tasks; then completed / failed / progress.
        api.MapGet("/internal/tasks", (HttpContext c) =>
        {
            lock (S)
            {
                if (FindWs(c.Request.Query["workstation"]) is not JsonObject ws)
                    return Err(404, "unknown workstation");
                var list = new JsonArray();
                foreach (var t in S["tasks"].OfType<JsonObject>().Where(t => (string)t["workstation"] == (string)ws["id"] && (string)t["state"] is "QUEUED" or "HANDED_OUT"))
                {
                    t["state"] = "HANDED_OUT";
                    t["handedOut"] ??= Now();
                    list.Add(new JsonObject { ["taskId"] = (string)t["taskId"], ["command"] = (string)t["command"], ["args"] = (string)t["args"] });
                }
                S.Save("tasks");
                return J(list);
            }
        });
        api.MapPost("/internal/tasks/{id}/{what}", async (HttpContext c, string id, string what) =>
        {
            var body = await Body(c);
            lock (S)
            {
                if (what is not ("completed" or "failed" or "progress") || S.Find("tasks", "taskId", id) is not JsonObject t)
                    return Err(404, "unknown task");
                if (what == "progress")
                    (t["progress"] ??= new JsonArray()).AsArray().Add(new JsonObject { ["time"] = Now(), ["progress"] = body });
                else
                {
                    t["state"] = what.ToUpperInvariant();
                    t["finished"] = Now();
                    t[what == "completed" ? "result" : "error"] = body;
                }
                S.Save("tasks");
                return Results.NoContent();
            }
        });
        api.MapPost("/internal/error/reportErrorResponse", async (HttpContext c) =>
        {
            var body = await Body(c);
            lock (S)
                S.Add("errors", new JsonObject { ["received"] = Now(), ["workstation"] = (string)((JsonObject)c.Items["token"])["workstation"], ["report"] = body });
            return Results.NoContent();
        });
        api.MapPost("/internal/proxy/payload/{id}/{what}", async (HttpContext c, string id, string what) =>
        {
            var body = await Body(c);
            lock (S)
            {
                if (what is not ("delivered" or "failed") || S.Find("payloads", "payloadId", id) is not JsonObject p)
                    return Err(404, "unknown payload");
                p["state"] = what.ToUpperInvariant();
                p["answered"] = Now();
                p["error"] = body;
                S.Save("payloads");
                return Results.NoContent();
            }
        });

        // Print jobs (JobManager): create, look up, state changes, tracking.
        api.MapPost("/printjobs", async (HttpContext c) =>
        {
            if ((await Body(c))?.DeepClone() is not JsonObject job)
                return Err(400, "job JSON expected");
            // a user without the PRINT permission may not print
            if (SeedItem("users", (string)((JsonObject)c.Items["token"])["user"])?["permissions"] is JsonArray perms && !perms.Any(p => (string)p == "PRINT"))
                return Err(403, "user may not print");
            lock (S)
            {
                job["id"] = NewId();
                job["received"] = Now();
                job["tenantUser"] = (string)((JsonObject)c.Items["token"])["user"];
                job["jobStates"] = new JsonArray();
                job["tracking"] = new JsonArray();
                return J(JobOut(c, S.Add("jobs", job)), 201);
            }
        });
        api.MapGet("/printjobs/{id}", (HttpContext c, string id) =>
        {
            lock (S)
                return S.Find("jobs", "id", id) is JsonObject job ? J(JobOut(c, job)) : Err(404, "unknown job");
        });
        api.MapPost("/printjobs/{id}/trackingdata", async (HttpContext c, string id) =>
        {
            var body = await Body(c);
            lock (S)
            {
                if (S.Find("jobs", "id", id) is not JsonObject job)
                    return Err(404, "unknown job");
                var rec = new JsonObject { ["received"] = Now(), ["data"] = body };
                job["tracking"].AsArray().Add(rec);
                S.Save("jobs");
                return J(rec.DeepClone(), 201);
            }
        });
        api.MapPost("/command/printjob/state", async (HttpContext c) =>
        {
            if (await Body(c) is not JsonArray list)
                return Err(400, "list of job states expected");
            lock (S)
            {
                int found = 0;
                foreach (var item in list.OfType<JsonObject>())
                    if (S.Find("jobs", "id", Last((string)item["printJobId"])) is JsonObject job)
                    {
                        job["jobState"] = item["jobState"]?.DeepClone();
                        job["jobStates"].AsArray().Add(new JsonObject { ["time"] = Now(), ["jobState"] = item["jobState"]?.DeepClone() });
                        found++;
                    }
                S.Save("jobs");
                return found == 0 ? Err(404, "unknown job") : Results.NoContent();
            }
        });

        // Drivers (UploadDriver): which of the advertised drivers the stand-in lacks; the upload of one.
        api.MapPost("/internal/printerinfo/advertiseDrivers", async (HttpContext c) =>
        {
            if (await Body(c) is not JsonArray list)
                return Err(400, "list of drivers expected");
            lock (S)
                return J(new JsonArray(list.Where(d => S["drivers"].All(u => !string.Equals((string)u["sha256"], (string)d["sha256Hash"], StringComparison.OrdinalIgnoreCase))).Select(d => d.DeepClone()).ToArray()));
        });
        api.MapPost("/printerdrivers", async (HttpContext c) =>
        {
            if (!c.Request.HasFormContentType || (await c.Request.ReadFormAsync()).Files["file"] is not IFormFile file)
                return Err(400, "multipart with a file expected");
            var f = c.Request.Form;
            string id = NewId(), path = S.SaveFile("drivers", id + ".zip", file.OpenReadStream());
            JsonNode meta;
            try { meta = JsonNode.Parse((string)f["metadata"] ?? "null"); }
            catch (System.Text.Json.JsonException) { meta = (string)f["metadata"]; }
            lock (S)
            {
                var rec = S.Add("drivers", new JsonObject
                {
                    ["id"] = id, ["sha256"] = (string)f["sha256"], ["metadata"] = meta, ["file"] = path, ["size"] = file.Length,
                    ["workstation"] = (string)((JsonObject)c.Items["token"])["workstation"], ["received"] = Now()
                }).DeepClone().AsObject();
                rec["_links"] = new JsonObject { ["self"] = Href(Base(c) + "/printerdrivers/" + id) };
                return J(rec, 201);
            }
        });
    }

    /// <summary>The workstation's network: the first seed network with a subnet holding one of its IP addresses.</summary>
    static void Placed(JsonObject ws)
    {
        var ips = (ws["ipAddresses"] as JsonArray ?? new JsonArray()).Select(i => IPAddress.TryParse((string)i, out var a) ? a : null).Where(a => a != null).ToList();
        var net = SeedList("networks").FirstOrDefault(n => n["subnets"].AsArray().Any(s => IPNetwork.TryParse((string)s, out var p) && ips.Any(p.Contains)));
        ws["network"] = (string)net?["id"];
        ws["onTenantNetwork"] = net != null;
        ws["updated"] = Now();
        S.Save("workstations");
    }

    static JsonObject WsOut(HttpContext c, JsonObject ws)
    {
        var o = ws.DeepClone().AsObject();
        var links = new JsonObject { ["self"] = Href((string)ws["href"]) };
        if (ws["network"] != null)
            links["px:network"] = Href(Base(c) + "/networks/" + (string)ws["network"]);
        o.Remove("href");
        o.Remove("network");
        o["_links"] = links;
        return o;
    }

    static JsonObject JobOut(HttpContext c, JsonObject job)
    {
        var o = job.DeepClone().AsObject();
        string self = Base(c) + "/printjobs/" + (string)job["id"];
        o["_links"] = new JsonObject { ["self"] = Href(self), ["px:trackingdata"] = Href(self + "/trackingdata") };
        return o;
    }

    static JsonObject UserOut(HttpContext c, JsonObject u)
    {
        string b = Base(c);
        var groups = new JsonArray();
        foreach (string g in (u["groups"] as JsonArray ?? new JsonArray()).Select(g => (string)g))
            groups.Add(new JsonObject { ["name"] = (string)SeedItem("groups", g)?["name"] ?? g, ["_links"] = new JsonObject { ["self"] = Href(b + "/groups/" + g) } });
        var emb = new JsonObject
        {
            ["user"] = new JsonObject { ["name"] = (string)u["name"], ["email"] = (string)u["email"], ["language"] = (string)u["language"] },
            ["groups"] = groups,
            ["permissions"] = new JsonObject { ["permissions"] = u["permissions"]?.DeepClone() ?? new JsonArray() }
        };
        if (u["authentication_details"] != null)
            emb["authentication_details"] = u["authentication_details"].DeepClone();
        return new JsonObject { ["id"] = (string)u["id"], ["_links"] = new JsonObject { ["self"] = Href(b + "/tenantusers/" + (string)u["id"]) }, ["_embedded"] = emb };
    }

    /// <summary>A seed printer as the printer list carries it: its own fields, self and network links, the model
    /// and, on ?embed=drivers, the drivers of ?os (all systems without it) as [{"OS": [drivers]}],
    /// and the first driver of each OS as a linked `defaultDrivers` entry.</summary>
    static JsonObject PrinterOut(HttpContext c, JsonObject p)
    {
        string os = c.Request.Query["os"];
        var o = new JsonObject();
        foreach (var kv in p)
            if (kv.Key is not ("id" or "network" or "model" or "drivers"))
                o[kv.Key] = kv.Value?.DeepClone();
        // the model's support flags also on the printer, where the client cache (003 PrinterInfoUtils) reads them
        foreach (string flag in new[] { "colorSupport", "duplexSupport", "a3Support", "scanSupport" })
            if (p["model"]?[flag] != null)
                o[flag] = p["model"][flag].DeepClone();
        var links = new JsonObject { ["self"] = Href(Base(c) + "/printers/" + (string)p["id"]) };
        if (p["network"] != null)
            links["px:network"] = Href(Base(c) + "/networks/" + (string)p["network"]);
        var emb = new JsonObject();
        if (p["model"] != null)
            emb["printerModel"] = p["model"].DeepClone();
        // The printer's queue (the client cache, 003 PrinterInfoUtils.SavePrinters): the seed's "queues", or one of the printer's own fields.
        emb["queues"] = p["queues"]?.DeepClone() ?? new JsonArray(new JsonObject { ["name"] = (string)p["name"], ["active"] = (bool?)p["active"] ?? true,
            ["autoInstall"] = (bool?)p["autoInstall"] ?? false, ["defaultMono"] = (bool?)p["defaultMono"] ?? false, ["defaultDuplex"] = (bool?)p["defaultDuplex"] ?? false,
            ["_links"] = new JsonObject { ["self"] = Href(Base(c) + "/printers/" + (string)p["id"] + "/queues/" + (string)p["id"]) } });
        if (c.Request.Query["embed"].ToString().Split(',').Contains("drivers"))
        {
            var byOs = new JsonObject();
            foreach (var kv in p["drivers"] as JsonObject ?? new JsonObject())
                if (string.IsNullOrEmpty(os) || kv.Key == os)
                    byOs[kv.Key] = new JsonArray(kv.Value.AsArray().Select(d =>
                    {
                        var x = d.DeepClone().AsObject();
                        if (((string)x["downloadUrl"])?.StartsWith("/") == true)
                            x["downloadUrl"] = (string)Seed["downloadBase"] + (string)x["downloadUrl"];
                        return (JsonNode)x;
                    }).ToArray());
            emb["drivers"] = new JsonArray(byOs);
            // the client cache (003 PrinterInfoUtils.SavePrinters): the first driver of each OS as the default, by link
            emb["defaultDrivers"] = new JsonArray(byOs.Where(kv => kv.Value.AsArray().Count > 0).Select(kv =>
            {
                var d = kv.Value[0].DeepClone().AsObject();
                d["operatingSystem"] = kv.Key;
                d["_links"] = new JsonObject { ["self"] = Href(Base(c) + "/printerdrivers/" + (string)p["id"] + "-" + kv.Key) };
                return (JsonNode)d;
            }).ToArray());
        }
        o["_links"] = links;
        o["_embedded"] = emb;
        return o;
    }
}
