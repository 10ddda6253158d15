// STAND-IN for the Alritia service (sign-in, wallet, AI turns) and for a player's own
// OpenAI-compatible endpoint, neither of which can be had here. One local account, on 127.0.0.1.
// Replies are computed from each request (the character's name and the player's words), never
// fixed; the wallet answers unpaid: a free plan and a small free balance.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Alritia.Games;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using QRCoder;

namespace AlritiaService;

public sealed class ServiceSettings
{
    public int Port { get; set; }                        // 0 takes a free port
    public string[] OwnKeys { get; set; } = Array.Empty<string>();
    public string[] KeysWithoutCredit { get; set; } = Array.Empty<string>();
    public string ManifestFile { get; set; }
    public int AccessSeconds { get; set; } = 3600;
    public int LinkSeconds { get; set; } = 600;
    /// <summary>How long a character thinks before answering.</summary>
    public int ThinkMilliseconds { get; set; }
}

public sealed class Service : IAsyncDisposable
{
    sealed class Grant { public string Challenge, Redirect; }
    sealed class Link { public string PollToken, UserCode, AuthorizeUrl, Status = "pending", Code; public DateTime Expires, LastPoll; }
    sealed class Stored { public string Id, Prev, Character, Conversation, Period, User, Text, Action; public DateTime At; }

    readonly ServiceSettings _settings;
    readonly WebApplication _app;
    readonly ConcurrentDictionary<string, Grant> _codes = new();
    readonly ConcurrentDictionary<string, DateTime> _access = new();
    readonly ConcurrentDictionary<string, bool> _refresh = new();
    readonly ConcurrentDictionary<string, Link> _links = new();
    readonly ConcurrentDictionary<string, Stored> _turns = new();
    readonly object _wallet = new();

    public string Url { get; private set; }
    /// <summary>The last turn asked for, through the account or an own key, as it came.</summary>
    public JsonValue LastRequest { get; private set; }
    /// <summary>The free balance, in mushies.</summary>
    public double Balance { get; set; } = 5;

    Service(ServiceSettings settings)
    {
        _settings = settings;
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls("http://127.0.0.1:" + settings.Port);
        _app = builder.Build();
        Routes(_app);
    }

    public static async Task<Service> StartAsync(ServiceSettings settings)
    {
        var service = new Service(settings);
        await service._app.StartAsync();
        service.Url = service._app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        return service;
    }

    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();
    public async ValueTask DisposeAsync() => await _app.DisposeAsync();

    /// <summary>Every access token lapses at once, as when the service restarts.</summary>
    public void ExpireAccessTokens() => _access.Clear();
    /// <summary>Every refresh token is revoked, as when the player signs out elsewhere.</summary>
    public void RevokeRefreshTokens() => _refresh.Clear();

    static string Token(int bytes) => Convert.ToBase64String(RandomNumberGenerator.GetBytes(bytes)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    static string S256(string verifier) => Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    static IResult Json(JsonValue v, int status = 200) => Results.Text(v.ToString(), "application/json", Encoding.UTF8, status);
    static IResult Error(int status, string code, string message) =>
        Json(JsonValue.NewObject().Set("error", JsonValue.NewObject().Set("code", code).Set("message", message)), status);
    static IResult OAuthError(string code, string description) =>
        Json(JsonValue.NewObject().Set("error", code).Set("error_description", description), 400);
    static async Task<JsonValue> Body(HttpRequest req) =>
        JsonValue.TryParse(await new StreamReader(req.Body).ReadToEndAsync(), out var v) ? v : JsonValue.NewObject();
    string Origin(HttpRequest req) => req.Scheme + "://" + req.Host;

    bool Authed(HttpRequest req)
    {
        var auth = req.Headers.Authorization.ToString();
        return auth.StartsWith("Bearer ") && _access.TryGetValue(auth[7..], out var until) && until > DateTime.UtcNow;
    }

    JsonValue Tokens()
    {
        var access = Token(24);
        var refresh = Token(24);
        _access[access] = DateTime.UtcNow.AddSeconds(_settings.AccessSeconds);
        _refresh[refresh] = true;
        return JsonValue.NewObject().Set("access_token", access).Set("token_type", "Bearer")
            .Set("expires_in", _settings.AccessSeconds).Set("refresh_token", refresh);
    }

    /// <summary>The one local account approves the authorize request: a code bound to its PKCE
    /// challenge and redirect.</summary>
    string Approve(Dictionary<string, string> query)
    {
        var code = Token(18);
        _codes[code] = new Grant { Challenge = query.GetValueOrDefault("code_challenge"), Redirect = query.GetValueOrDefault("redirect_uri") };
        return code;
    }

    static Dictionary<string, string> QueryOf(string url) =>
        Microsoft.AspNetCore.WebUtilities.QueryHelpers.ParseQuery(new Uri(url).Query).ToDictionary(p => p.Key, p => p.Value.ToString());

    void Routes(WebApplication app)
    {
        // ---------- sign-in ----------
        app.MapGet("/api/auth/oauth2/authorize", (HttpRequest req) =>
        {
            var q = req.Query.ToDictionary(p => p.Key, p => p.Value.ToString());
            var redirect = q.GetValueOrDefault("redirect_uri") ?? "";
            var state = Uri.EscapeDataString(q.GetValueOrDefault("state") ?? "");
            if (!redirect.StartsWith("http")) return Results.BadRequest("redirect_uri is required");
            var join = redirect.Contains('?') ? "&" : "?";
            // decision=deny is the player pressing "Decline" on the consent page.
            if (q.GetValueOrDefault("decision") == "deny") return Results.Redirect(redirect + join + "error=access_denied&state=" + state);
            if (q.GetValueOrDefault("code_challenge_method") != "S256" || string.IsNullOrEmpty(q.GetValueOrDefault("code_challenge")))
                return Results.Redirect(redirect + join + "error=invalid_request&state=" + state);
            return Results.Redirect(redirect + join + "code=" + Approve(q) + "&state=" + state);
        });

        app.MapPost("/api/auth/oauth2/token", async (HttpRequest req) =>
        {
            var form = await req.ReadFormAsync();
            switch (form["grant_type"].ToString())
            {
                case "authorization_code":
                    if (!_codes.TryRemove(form["code"].ToString(), out var grant)) return OAuthError("invalid_grant", "Unknown or used code.");
                    if (grant.Redirect != form["redirect_uri"].ToString()) return OAuthError("invalid_grant", "The redirect_uri differs.");
                    if (grant.Challenge != S256(form["code_verifier"].ToString())) return OAuthError("invalid_grant", "The PKCE verifier doesn't match.");
                    return Json(Tokens());
                case "refresh_token":
                    // Single use: the old refresh token is gone once it is spent.
                    if (!_refresh.TryRemove(form["refresh_token"].ToString(), out _)) return OAuthError("invalid_grant", "Unknown or used refresh token.");
                    return Json(Tokens());
                default: return OAuthError("unsupported_grant_type", "Unsupported grant type.");
            }
        });

        app.MapPost("/api/auth/oauth2/revoke", async (HttpRequest req) =>
        {
            _refresh.TryRemove((await req.ReadFormAsync())["token"].ToString(), out _);
            return Results.Ok();
        });

        // ---------- QR / code sign-in ----------
        app.MapPost("/api/apps/link", async (HttpRequest req) =>
        {
            var body = await Body(req);
            var authorize = body["authorize_url"].AsString("");
            if (!Uri.TryCreate(authorize, UriKind.Absolute, out _)) return Error(400, "invalid_request", "authorize_url is required.");
            var link = new Link { PollToken = Token(24), UserCode = Token(6).ToUpperInvariant().Replace('-', 'X').Replace('_', 'Y')[..6],
                AuthorizeUrl = authorize, Expires = DateTime.UtcNow.AddSeconds(_settings.LinkSeconds) };
            _links[link.PollToken] = link;
            var page = Origin(req) + "/link";
            var complete = page + "?code=" + link.UserCode;
            var rows = JsonValue.NewArray();
            foreach (var row in QrRows(complete)) rows.Add(new JsonValue(row));
            return Json(JsonValue.NewObject().Set("poll_token", link.PollToken).Set("user_code", link.UserCode)
                .Set("verification_uri", page).Set("verification_uri_complete", complete)
                .Set("qr", JsonValue.NewObject().Set("rows", rows)).Set("interval", 1).Set("expires_in", _settings.LinkSeconds));
        });

        app.MapGet("/link", (string? code) =>
        {
            var form = "<form method=post action=/link><input name=code value='" + System.Net.WebUtility.HtmlEncode(code ?? "") + "'>"
                + "<button name=decision value=allow>Allow</button> <button name=decision value=deny>Decline</button></form>";
            return Results.Content("<!doctype html><title>Alritia sign-in</title><h1>Sign in to the game</h1><p>Type the code the game shows.</p>" + form, "text/html");
        });

        app.MapPost("/link", async (HttpRequest req) =>
        {
            var form = await req.ReadFormAsync();
            var code = form["code"].ToString().Trim().ToUpperInvariant();
            var link = _links.Values.FirstOrDefault(l => l.UserCode == code && l.Status == "pending" && l.Expires > DateTime.UtcNow);
            if (link == null) return Results.Content("<p>No sign-in is waiting for that code.</p>", "text/html", Encoding.UTF8, 404);
            if (form["decision"] == "deny") { link.Status = "denied"; return Results.Content("<p>Declined. Go back to the game.</p>", "text/html"); }
            link.Code = Approve(QueryOf(link.AuthorizeUrl));
            link.Status = "ready";
            return Results.Content("<p>Signed in. Go back to the game.</p>", "text/html");
        });

        app.MapPost("/api/apps/link/poll", async (HttpRequest req) =>
        {
            var body = await Body(req);
            if (!_links.TryGetValue(body["poll_token"].AsString(""), out var link)) return Error(404, "not_found", "No such sign-in.");
            if (link.Expires < DateTime.UtcNow) return Error(410, "expired", "The code expired.");
            // Polls must keep the interval (1 s) the link asked for.
            if (DateTime.UtcNow - link.LastPoll < TimeSpan.FromMilliseconds(800)) return Error(429, "slow_down", "Polling too fast.");
            link.LastPoll = DateTime.UtcNow;
            var answer = JsonValue.NewObject().Set("status", link.Status);
            if (link.Status == "ready") { answer.Set("code", link.Code); _links.TryRemove(link.PollToken, out _); }
            return Json(answer);
        });

        // ---------- the account ----------
        var api = app.MapGroup("/api/ai/v1").AddEndpointFilter(async (ctx, next) =>
            Authed(ctx.HttpContext.Request) ? await next(ctx) : Error(401, "invalid_token", "Sign in again."));

        api.MapGet("/me", (HttpRequest req) => Json(JsonValue.NewObject().Set("name", "Local Player").Set("username", "player")
            .Set("plan", "free").Set("balance", Balance).Set("defaultModel", "alritia-mini")
            .Set("plansUrl", Origin(req) + "/app/plans").Set("siteUrl", Origin(req))));

        api.MapGet("/models", () =>
        {
            var data = JsonValue.NewArray();
            foreach (var (id, name, tier) in Models)
                data.Add(JsonValue.NewObject().Set("id", id).Set("name", name).Set("group", "Alritia").Set("tier", tier)
                    .Set("available", tier != "premium").Set("default", id == "alritia-mini"));
            return Json(JsonValue.NewObject().Set("data", data));
        });

        api.MapGet("/cards", (HttpRequest req) =>
        {
            var data = JsonValue.NewArray();
            foreach (var (id, name, about) in Cards)
                data.Add(JsonValue.NewObject().Set("id", id).Set("name", name).Set("description", about).Set("language", "en")
                    .Set("url", Origin(req) + "/cards/" + id).Set("picked", true));
            return Json(JsonValue.NewObject().Set("data", data));
        });

        api.MapGet("/memory", (string character, int? limit, string? head) =>
        {
            var data = JsonValue.NewArray();
            // Walked back from the head the client remembers, newest first.
            for (var at = head; at != null && _turns.TryGetValue(at, out var t) && data.Count < (limit ?? 50); at = t.Prev)
                if (t.Character == character)
                    data.Add(JsonValue.NewObject().Set("id", t.Id).Set("conversation", t.Conversation).Set("period", t.Period)
                        .Set("at", t.At.ToString("o")).Set("user", t.User).Set("text", t.Text));
            return Json(JsonValue.NewObject().Set("data", data));
        });

        api.MapGet("/manifest", () => Json(Manifest()));

        api.MapPost("/turns", async (HttpContext ctx) =>
        {
            var request = LastRequest = await Body(ctx.Request);
            await Task.Delay(_settings.ThinkMilliseconds);
            var ownKey = ctx.Request.Headers["X-Own-Key"].ToString();
            var own = request["ownKey"].Type == JsonValue.Kind.Object;
            if (own && _settings.KeysWithoutCredit.Contains(ownKey)) return Error(403, "own_key_no_credit", "This API key has no credit left with its provider.");
            if (own && !_settings.OwnKeys.Contains(ownKey)) return Error(403, "own_key_rejected", "The provider refused this API key.");
            double? balance = null;
            if (!own)
                lock (_wallet)
                {
                    if (Balance < 1) return Error(402, "insufficient_balance", "Not enough mushies for this reply.");
                    balance = Balance -= 1;
                }
            var turn = Turn(request, own, balance);
            if (!request["stream"].AsBool(false)) return Json(JsonValue.NewObject().Set("turn", turn));

            ctx.Response.ContentType = "text/event-stream";
            var text = turn["text"].AsString("");
            var sent = "";
            foreach (var word in Regex.Split(text, @"(?<= )"))
            {
                sent += word;
                await Event(ctx.Response, "text", JsonValue.NewObject().Set("delta", word));
            }
            await Event(ctx.Response, "line", JsonValue.NewObject().Set("text", sent));
            await Event(ctx.Response, "turn", JsonValue.NewObject().Set("turn", turn));
            return Results.Empty;
        });

        // ---------- an own key's OpenAI-compatible endpoint ----------
        app.MapGet("/v1/models", (HttpRequest req) =>
        {
            if (KeyRefusal(req) is { } refused) return refused;
            var data = JsonValue.NewArray();
            // Each model here carries only id and object, while OpenAI's model list also gives
            // created and owned_by for each entry.
            foreach (var id in new[] { "stand-in-chat", "stand-in-mini" }) data.Add(JsonValue.NewObject().Set("id", id).Set("object", "model"));
            return Json(JsonValue.NewObject().Set("object", "list").Set("data", data));
        });

        // With stream set to true this still answers with one whole JSON completion, unlike the
        // OpenAI chat API, which then sends the reply as server-sent event chunks. The model named
        // in the body is echoed back even when /v1/models does not list it, whereas OpenAI answers
        // a model it does not know with a 404.
        app.MapPost("/v1/chat/completions", async (HttpRequest req) =>
        {
            if (KeyRefusal(req) is { } refused) return refused;
            var body = LastRequest = await Body(req);
            await Task.Delay(_settings.ThinkMilliseconds);
            // Only the last system message and the last user message are kept, and earlier turns
            // in the list are passed over, unlike a real model, which reads the whole
            // conversation.
            string system = "", user = "";
            foreach (var m in body["messages"])
            {
                if (m["role"].AsString() == "system") system = m["content"].AsString("");
                if (m["role"].AsString() == "user") user = m["content"].AsString("");
            }
            // The character's name and the actions the game offers are read back from the prompt.
            var name = Regex.Match(system, @"# Who you are: (.*)").Groups[1].Value.Trim();
            var ids = Regex.Matches(system, @"^- (?:\{""id"":""([a-z_]+)""|NOT ([a-z_]+):)", RegexOptions.Multiline)
                .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value);
            var reply = Reply(name.Length > 0 ? name : "Someone", user, ids);
            foreach (Match r in Regex.Matches(system, @"^- ([a-z_]+): (done|did not happen)(?: \((.*)\))?$", RegexOptions.Multiline))
                reply.Text += Result(r.Groups[1].Value, r.Groups[2].Value == "done", r.Groups[3].Success ? r.Groups[3].Value : null);
            var language = Regex.Match(system, @"Write text and choices in (.+)\.").Groups[1].Value;
            if (language.Length > 0 && language != "English") reply.Text = "(" + language + ") " + reply.Text;
            var content = JsonValue.NewObject().Set("text", reply.Text).Set("choices", reply.Choices)
                .Set("outputs", reply.Outputs).Set("action", reply.Action ?? JsonValue.Null).ToString();
            // The completion lacks the created and usage fields that OpenAI's chat completions
            // carry.
            return Json(JsonValue.NewObject().Set("id", "chatcmpl-" + Token(8)).Set("object", "chat.completion").Set("model", body["model"].AsString(""))
                .Set("choices", JsonValue.NewArray().Add(JsonValue.NewObject().Set("index", 0)
                    .Set("message", JsonValue.NewObject().Set("role", "assistant").Set("content", content)).Set("finish_reason", "stop"))));
        });

        app.MapGet("/app/{page}", (string page) => Results.Content("<!doctype html><h1>Alritia " + page + "</h1><p>The stand-in has no shop.</p>", "text/html"));
        app.MapGet("/", () => Results.Content("<!doctype html><h1>Alritia (local stand-in)</h1>", "text/html"));
    }

    IResult KeyRefusal(HttpRequest req)
    {
        var auth = req.Headers.Authorization.ToString();
        var key = auth.StartsWith("Bearer ") ? auth[7..].Trim() : "";
        if (_settings.KeysWithoutCredit.Contains(key))
            return Json(JsonValue.NewObject().Set("error", JsonValue.NewObject().Set("message", "You exceeded your current quota.")
                .Set("type", "insufficient_quota").Set("code", "insufficient_quota")), 429);
        if (!_settings.OwnKeys.Contains(key))
            return Json(JsonValue.NewObject().Set("error", JsonValue.NewObject().Set("message", "Incorrect API key provided.")
                .Set("type", "invalid_request_error").Set("code", "invalid_api_key")), 401);
        return null;
    }

    static readonly (string Id, string Name, string Tier)[] Models =
        { ("alritia-mini", "Alritia Mini", "free"), ("alritia-standard", "Alritia Standard", "standard"), ("alritia-grand", "Alritia Grand", "premium") };
    static readonly (string Id, string Name, string About)[] Cards =
        { ("card-luna", "Luna", "A lighthouse keeper who collects stories."), ("card-bram", "Bram", "A retired sailor with opinions.") };

    JsonValue Manifest() =>
        _settings.ManifestFile != null && File.Exists(_settings.ManifestFile) && JsonValue.TryParse(File.ReadAllText(_settings.ManifestFile), out var m)
            ? m : JsonValue.NewObject().Set("inputs", JsonValue.NewArray()).Set("actions", JsonValue.NewArray());

    static Task Event(HttpResponse res, string name, JsonValue data) =>
        res.WriteAsync("event: " + name + "\ndata: " + data + "\n\n").ContinueWith(_ => res.Body.FlushAsync()).Unwrap();

    sealed class Answer { public string Text; public JsonValue Choices, Outputs, Action; }

    /// <summary>What the game told the character about its last action, said back.</summary>
    static string Result(string action, bool applied, string note) =>
        $" (I know {action} {(applied ? "happened" : "did not happen")}{(note == null ? "" : ": " + note)}.)";

    /// <summary>The reply to the player's words: an action id they typed (a known one, or any
    /// snake_case word, with name=value params) is asked for, and friendship_delta=N sets that output.</summary>
    static Answer Reply(string name, string said, IEnumerable<string> actionIds)
    {
        var words = Regex.Matches(said, @"[\p{L}\p{N}_=.-]+").Select(m => m.Value.TrimEnd('.', '-')).ToList();
        var topic = words.Where(w => !w.Contains('=')).OrderByDescending(w => w.Length).FirstOrDefault() ?? "that";
        var answer = new Answer
        {
            Text = $"{name} listens. \"{said.Trim()}\", you say? {name} thinks about {topic} for a moment.",
            Choices = JsonValue.NewArray().Add(new JsonValue($"Tell me more about {topic}.")).Add(new JsonValue($"What do you think, {name}?")).Add(new JsonValue("See you later.")),
            Outputs = JsonValue.NewObject(),
        };
        var delta = Regex.Match(said, @"friendship_delta=(-?\d+)");
        if (delta.Success) answer.Outputs.Set("friendship_delta", double.Parse(delta.Groups[1].Value));
        var asked = words.FirstOrDefault(w => actionIds.Contains(w) || Regex.IsMatch(w, "^[a-z]+(_[a-z]+)+$"));
        if (asked != null)
        {
            var prm = JsonValue.NewObject();
            foreach (Match p in Regex.Matches(said, @"(\w+)=(""[^""]*""|\S+)"))
            {
                var key = p.Groups[1].Value;
                var value = p.Groups[2].Value.Trim('"');
                if (key == "friendship_delta") continue;
                if (double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var n)) prm.Set(key, n);
                else prm.Set(key, value.Replace('_', ' '));
            }
            answer.Action = JsonValue.NewObject().Set("id", asked).Set("params", prm);
            answer.Text += " " + name + " does it: " + asked + ".";
        }
        return answer;
    }

    /// <summary>One turn through the account (or an own key carried through the service).</summary>
    JsonValue Turn(JsonValue request, bool own, double? balance)
    {
        var manifest = Manifest();
        var card = request["card"];
        var hub = Cards.FirstOrDefault(c => c.Id == card["id"].AsString());
        var name = card["world"]["name"].AsString(hub.Name ?? request["character"].AsString("Someone"));
        var said = request["text"].AsString("");
        var offered = manifest["actions"].Select(a => a["id"].AsString()).Where(id => id != null).ToList();
        var reply = Reply(name, said, offered);
        foreach (var r in request["results"]) reply.Text += Result(r["action"].AsString(), r["applied"].AsBool(), r["note"].AsString());
        if (request["language"].AsString("English") != "English") reply.Text = "(" + request["language"].AsString() + ") " + reply.Text;
        var conversation = request["conversation"].AsString(null) ?? "c_" + Token(9);
        if (reply.Action != null) Check(reply.Action, manifest, request, conversation);
        var accepted = reply.Action?["status"].AsString() == "accepted";
        if (reply.Action != null && !accepted) reply.Choices = JsonValue.NewArray();

        var id = "t_" + Token(9);
        _turns[id] = new Stored { Id = id, Prev = request["memory"]["head"].AsString(null), Character = request["character"].AsString(),
            Conversation = conversation, Period = request["period"].AsString(""), User = said, Text = reply.Text, At = DateTime.UtcNow,
            Action = accepted ? reply.Action["id"].AsString() : null };
        var model = own ? request["ownKey"]["model"].AsString("") : request["model"].AsString("alritia-mini");
        var alritia = JsonValue.NewObject().Set("cost", own ? 0 : 1).Set("ownKey", own);
        if (balance != null) alritia.Set("balance", balance.Value);
        return JsonValue.NewObject().Set("id", id).Set("character", request["character"].AsString()).Set("conversation", conversation)
            .Set("text", reply.Text).Set("choices", reply.Choices).Set("outputs", Clamp(reply.Outputs, manifest))
            .Set("action", reply.Action ?? JsonValue.Null).Set("memory", JsonValue.NewObject().Set("head", id))
            .Set("model", model).Set("alritia", alritia);
    }

    /// <summary>Accepts the action when the turn offers it, the manifest's conditions hold on the turn's inputs, it is
    /// within its limits over the turns kept, and its params keep to the offer and the manifest.</summary>
    void Check(JsonValue action, JsonValue manifest, JsonValue request, string conversation)
    {
        var id = action["id"].AsString();
        var spec = manifest["actions"].FirstOrDefault(a => a["id"].AsString() == id);
        var offer = request["allow"].Type != JsonValue.Kind.Array ? JsonValue.NewObject()
            : request["allow"].FirstOrDefault(a => a.AsString() == id || a["id"].AsString() == id);
        string reason = spec == null ? "not an action of this game" : request["blocked"].Has(id) ? request["blocked"][id].AsString("")
            : offer == null ? "not possible right now" : Unmet(spec["when"], request["inputs"]);
        int Done(Func<Stored, bool> within) =>
            _turns.Values.Count(t => t.Character == request["character"].AsString() && t.Action == id && within(t));
        var limits = (spec ?? JsonValue.Null)["limits"];
        if (reason == null && limits["perPeriod"].Type == JsonValue.Kind.Number
            && Done(t => t.Period == request["period"].AsString("")) >= limits["perPeriod"].AsNumber()) reason = "you already did this today";
        if (reason == null && limits["perConversation"].Type == JsonValue.Kind.Number
            && Done(t => t.Conversation == conversation) >= limits["perConversation"].AsNumber()) reason = "you already did this in this conversation";
        foreach (var p in (spec ?? JsonValue.Null)["params"].Keys)
        {
            if (reason != null) break;
            var v = action["params"][p];
            if (v.IsNull) continue;
            foreach (var lim in new[] { spec["params"][p], offer!["params"][p] })
            {
                if (lim["enum"].Type == JsonValue.Kind.Array && !lim["enum"].Any(e => e.ToString() == v.ToString())) reason = p + " must be one of the game's choices";
                else if (lim["min"].Type == JsonValue.Kind.Number && v.AsNumber() < lim["min"].AsNumber()) reason = p + " is below what the game allows";
                else if (lim["max"].Type == JsonValue.Kind.Number && v.AsNumber() > lim["max"].AsNumber()) reason = p + " is above what the game allows";
                if (reason != null) break;
            }
        }
        action.Set("status", reason == null ? "accepted" : "rejected");
        if (reason != null) action.Set("code", "not_allowed").Set("reason", reason);
    }

    /// <summary>The reason of the first condition the inputs don't meet; a missing input meets none.</summary>
    static string Unmet(JsonValue when, JsonValue inputs)
    {
        foreach (var c in when)
        {
            var v = inputs[c["input"].AsString("")];
            var number = v.Type == JsonValue.Kind.Number;
            if (v.IsNull
                || c["min"].Type == JsonValue.Kind.Number && !(number && v.AsNumber() >= c["min"].AsNumber())
                || c["max"].Type == JsonValue.Kind.Number && !(number && v.AsNumber() <= c["max"].AsNumber())
                || !c["is"].IsNull && c["is"].ToString() != v.ToString()
                || c["in"].Type == JsonValue.Kind.Array && !(v.Type == JsonValue.Kind.String && c["in"].Any(x => x.AsString() == v.AsString())))
                return c["reason"].AsString(null) ?? "needs " + c["input"].AsString();
        }
        return null;
    }

    static JsonValue Clamp(JsonValue outputs, JsonValue manifest)
    {
        foreach (var o in manifest["outputs"])
        {
            var id = o["id"].AsString();
            if (id == null || outputs[id].Type != JsonValue.Kind.Number) continue;
            var n = outputs[id].AsNumber();
            if (o["min"].Type == JsonValue.Kind.Number) n = Math.Max(n, o["min"].AsNumber());
            if (o["max"].Type == JsonValue.Kind.Number) n = Math.Min(n, o["max"].AsNumber());
            outputs.Set(id, n);
        }
        return outputs;
    }

    /// <summary>The QR code of the page's address, a row of '1' (dark) and '0' per line, without its quiet zone.</summary>
    static IEnumerable<string> QrRows(string text)
    {
        using var generator = new QRCodeGenerator();
        var matrix = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.M).ModuleMatrix;
        for (var y = 4; y < matrix.Count - 4; y++)
        {
            var row = new StringBuilder();
            for (var x = 4; x < matrix[y].Length - 4; x++) row.Append(matrix[y][x] ? '1' : '0');
            yield return row.ToString();
        }
    }
}
