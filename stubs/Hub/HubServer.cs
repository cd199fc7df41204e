// Stands in for the hub, the product's backend: the server, sign-in, catalogue, files and launch.
using System.Net;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dordetix.Hub;

delegate IResult Handler(Player me, JsonObject body, HttpRequest request);

public static class HubServer
{
    /// <summary>
    /// The hub, ready to start, with its files in <paramref name="dataDir"/>. It listens on
    /// <paramref name="url"/> unless <paramref name="args"/> holds <c>--urls</c>. After
    /// <c>StartAsync</c>, <c>app.Urls</c> holds the bound address (port 0 becomes a real port).
    /// With <c>--qa</c> in <paramref name="args"/> it runs in QA mode (<see cref="Qa"/>).
    /// </summary>
    public static WebApplication Create(string dataDir, string url = "http://127.0.0.1:0", string[]? args = null)
    {
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping);
        var qa = args?.Contains("--qa") == true;
        var command = new ConfigurationBuilder().AddCommandLine(args?.Where(a => a != "--qa").ToArray() ?? []).Build();
        builder.WebHost.UseUrls(command["urls"] ?? url);
        var app = builder.Build();
        var files = new Catalogue(Path.GetFullPath(dataDir));
        files.Prepare();
        var s = new HubState();
        MapAccount(app, s, qa);
        MapFiles(app, s, files);
        Social.Map(app, s);
        Voice.Map(app, s);
        return app;
    }

    /// <summary>Creates and starts the hub on 127.0.0.1 with a free port; gives back the app and its address.</summary>
    public static async Task<(WebApplication App, string Url)> StartAsync(string dataDir)
    {
        var app = Create(dataDir);
        await app.StartAsync();
        return (app, app.Urls.First());
    }

    internal static string HubUrl(HttpRequest r) => r.Scheme + "://" + r.Host;

    internal static IResult Err(int status, string text) => Results.Json(new { error = text }, statusCode: status);

    internal static string? Str(JsonObject b, string key) => b[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
    internal static bool Bool(JsonObject b, string key) => b[key] is JsonValue v && v.TryGetValue<bool>(out var x) && x;
    internal static long Long(JsonObject b, string key) => b[key] is JsonValue v && v.TryGetValue<long>(out var x) ? x : 0;

    static async Task<JsonObject?> ReadBody(HttpRequest r)
    {
        var text = await new StreamReader(r.Body).ReadToEndAsync();
        if (string.IsNullOrWhiteSpace(text)) return new JsonObject();
        try { return JsonNode.Parse(text) as JsonObject; }
        catch (JsonException) { return null; }
    }

    static Player? Authorize(HubState s, HttpRequest r)
    {
        var header = r.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.Ordinal)) return null;
        return s.Sessions.TryGetValue(header[7..].Trim(), out var id) ? s.Players[id] : null;
    }

    /// <summary>A route that needs the session. Any signed call counts as the player being around.</summary>
    internal static void Signed(WebApplication app, HubState s, string method, string route, Handler handler) =>
        app.MapMethods("/" + route, [method], async (HttpContext ctx) =>
        {
            var body = method == "POST" ? await ReadBody(ctx.Request) : new JsonObject();
            lock (s.Gate)
            {
                var me = Authorize(s, ctx.Request);
                if (me == null) return Err(401, "Tu sesión terminó. Entrá de nuevo con tu Dordetix ID.");
                if (body == null) return Err(400, "No entendimos el pedido. Probá de nuevo.");
                me.Seen = DateTime.UtcNow;
                s.Sweep();
                return handler(me, body, ctx.Request);
            }
        });

    static IResult Page(string title, string html, int status = 200) => Results.Content(
        "<!doctype html><html lang=\"es\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width\">" +
        "<title>" + WebUtility.HtmlEncode(title) + "</title><style>body{font-family:system-ui,sans-serif;background:#15161c;color:#eee;" +
        "display:flex;justify-content:center;padding-top:12vh}main{max-width:26rem}input,button{box-sizing:border-box;font-size:1rem;" +
        "padding:.6rem;margin:.4rem 0;width:100%}button{background:#FFC533;border:0;font-weight:bold;cursor:pointer}.error{color:#ff8a80}" +
        "</style></head><body><main><h1>" + WebUtility.HtmlEncode(title) + "</h1>" + html + "</main></body></html>",
        "text/html; charset=utf-8", statusCode: status);

    static IResult SignInPage(string code, string? error = null, int status = 200)
    {
        var c = WebUtility.HtmlEncode(code);
        return Page("Entrá con tu Dordetix ID",
            "<p>Código de ingreso: <b>" + c + "</b></p>" +
            (error == null ? "" : "<p class=\"error\">" + WebUtility.HtmlEncode(error) + "</p>") +
            "<form method=\"post\" action=\"entrar?codigo=" + WebUtility.UrlEncode(code) + "\">" +
            "<label>Tu nombre<input name=\"nombre\" maxlength=\"32\" required autofocus></label>" +
            "<button type=\"submit\">Entrar</button></form>" +
            "<p><small>¿Ya tenés cuenta? Escribí tu código de jugador (por ejemplo CG-000001) para volver a entrar como vos.</small></p>",
            status);
    }

    static void MapAccount(WebApplication app, HubState s, bool qa)
    {
        const string Gone = "Ese código no existe o se venció. Volvé a LorvaZo y probá de nuevo.";

        app.MapPost("/auth/start", async (HttpRequest r) =>
        {
            var body = qa ? await ReadBody(r) ?? new JsonObject() : null;
            lock (s.Gate)
            {
                foreach (var old in s.SignIns.Where(x => x.Value.Expires < DateTime.UtcNow).Select(x => x.Key).ToList())
                    s.SignIns.Remove(old);
                var code = RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 8).Insert(4, "-");
                var signIn = new SignIn(DateTime.UtcNow.AddMinutes(10));
                if (body != null && (signIn.PlayerId = Qa.Confirm(s, body)?.Id) == null)
                    return Err(404, "No encontramos a " + Str(body, "nombre") + " en el lobby «" + Str(body, "lobby") + "».");
                s.SignIns[code] = signIn;
                return Results.Json(new { code, url = HubUrl(r) + "/entrar?codigo=" + code });
            }
        });

        app.MapPost("/auth/poll", async (HttpRequest r) =>
        {
            var body = await ReadBody(r) ?? new JsonObject();
            lock (s.Gate)
            {
                var code = Str(body, "code") ?? "";
                if (!s.SignIns.TryGetValue(code, out var signIn) || signIn.Expires < DateTime.UtcNow)
                {
                    s.SignIns.Remove(code);
                    return Err(404, Gone);
                }
                if (signIn.PlayerId == null) return Results.Json(new { pending = true });
                // The session is handed over once; the code is spent.
                s.SignIns.Remove(code);
                var token = HubState.Secret();
                s.Sessions[token] = signIn.PlayerId;
                var p = s.Players[signIn.PlayerId];
                p.Seen = DateTime.UtcNow;
                return Results.Json(new { token, user = new { id = p.Id, name = p.Name } });
            }
        });

        app.MapGet("/entrar", (string? codigo) =>
        {
            if (qa) return Page("Modo QA", "<p>El hub de prueba ya confirmó el ingreso. Podés volver a LorvaZo.</p>");
            lock (s.Gate)
                return codigo != null && s.SignIns.TryGetValue(codigo, out var signIn) && signIn.Expires > DateTime.UtcNow && signIn.PlayerId == null
                    ? SignInPage(codigo)
                    : Page("Entrá con tu Dordetix ID", "<p class=\"error\">" + Gone + "</p>", 404);
        });

        app.MapPost("/entrar", async (HttpRequest r, string? codigo) =>
        {
            var nombre = r.HasFormContentType ? (await r.ReadFormAsync())["nombre"].ToString().Trim() : "";
            lock (s.Gate)
            {
                if (codigo == null || !s.SignIns.TryGetValue(codigo, out var signIn) || signIn.Expires < DateTime.UtcNow || signIn.PlayerId != null)
                    return Page("Entrá con tu Dordetix ID", "<p class=\"error\">" + Gone + "</p>", 404);
                if (nombre.Length is 0 or > 32) return SignInPage(codigo, "Escribí un nombre de hasta 32 letras.", 400);
                // No passwords here: each confirmation makes a new player with that name, so every
                // sign-in is someone new. Typing a player's code signs in as that player again.
                var p = s.FindPlayer(nombre) ?? s.NewPlayer(nombre);
                signIn.PlayerId = p.Id;
                return Page("¡Listo, " + p.Name + "!", "<p>Ya podés volver a LorvaZo. Tu código de jugador es <b>" + p.Code + "</b>.</p>");
            }
        });

        Signed(app, s, "GET", "me", (me, _, _) => Results.Json(new { id = me.Id, name = me.Name, code = me.Code }));

        Signed(app, s, "POST", "auth/logout", (_, _, r) =>
        {
            s.Sessions.Remove(r.Headers.Authorization.ToString()[7..].Trim());
            return Results.Json(new { ok = true });
        });
    }

    static void MapFiles(WebApplication app, HubState s, Catalogue files)
    {
        app.MapGet("/catalog", (HttpRequest r) => Results.Json(files.Catalog(HubUrl(r))));

        app.MapGet("/juegos/{id}/downloads/manifest.json", (HttpRequest r, string id) =>
            files.Game(id) is { } game ? Results.Json(files.Manifest(HubUrl(r), game)) : Err(404, "Ese juego no existe."));

        app.MapGet("/juegos/{id}/downloads/{name}", (string id, string name) =>
            files.Game(id) != null && files.GameFile(id, name) is { } path
                ? Results.File(path, "application/octet-stream", enableRangeProcessing: true)
                : Err(404, "Ese archivo no está."));

        app.MapGet("/descargas/{name}", (string name) =>
            files.LauncherFile() is { } file && file.Name == name
                ? Results.File(file.FullName, "application/octet-stream", enableRangeProcessing: true)
                : Err(404, "Ese archivo no está."));

        // The browser game itself: a plain page standing in for it.
        app.MapGet("/juegos/{id}", (string id) => files.Game(id) is { } game
            ? Page((string?)game["name"] ?? id, "<p>" + WebUtility.HtmlEncode((string?)game["tagline"] ?? "") + "</p><p>Este es el juego de prueba del hub.</p>")
            : Page("No encontramos ese juego", "<p class=\"error\">Ese juego no existe.</p>", 404));

        Signed(app, s, "POST", "launch", (me, body, r) =>
        {
            var id = Str(body, "game") ?? "";
            if (files.Game(id) == null) return Err(404, "Ese juego no existe.");
            foreach (var old in s.Launches.Where(x => x.Value.Expires < DateTime.UtcNow).Select(x => x.Key).ToList())
                s.Launches.Remove(old);
            var token = HubState.Secret();
            s.Launches[token] = (id, DateTime.UtcNow.AddMinutes(5));
            return Results.Json(new { url = Catalogue.Origin(HubUrl(r), id) + "/api/dordetix/start?t=" + token });
        });

        // The one-time link: good once, for its own game, for five minutes.
        app.MapGet("/juegos/{id}/api/dordetix/start", (string id, string? t) =>
        {
            lock (s.Gate)
            {
                if (t == null || !s.Launches.Remove(t, out var launch) || launch.Game != id || launch.Expires < DateTime.UtcNow)
                    return Page("Este enlace ya no sirve", "<p class=\"error\">Ya se usó o se venció. Abrí el juego de nuevo desde LorvaZo.</p>", 410);
            }
            var name = (string?)files.Game(id)?["name"] ?? id;
            return Page(name, "<p>¡Entraste! Ya podés jugar con tu Dordetix ID.</p>");
        });
    }
}
