using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Alritia.Games
{
    /// <summary>
    /// The client. One per app. It signs in, keeps the player's session fresh, and remembers
    /// where each conversation left off so you never do.
    ///
    /// **There is no `Start()` or `Update()`.** A game is a script of turns: you read a line,
    /// the player answers, you reply. So the client is a plain object you create when your scene
    /// loads, keep in a field, and call from wherever your code already runs — a coroutine, a
    /// button handler, a task.
    /// </summary>
    public sealed class AlritiaClient : IDisposable
    {
        /// <summary>The library's own version, sent with every request.</summary>
        public const string Version = "0.1.0";

        /// <summary>Ports the loopback redirect may bind, in order.</summary>
        public static readonly int[] LoopbackPorts = { 47613, 47614, 47615, 47616, 47617 };

        readonly AlritiaOptions _options;
        readonly HttpClient    _http;

        public event Action<Account> SignedIn;
        public event Action          SignedOut;

        public AlritiaOptions Options      => _options;
        public string        Origin { get; }

        string Api                   => Origin + "/api/ai/v1";
        string AuthBase              => Origin + "/api/auth/oauth2";
        // Refreshing tokens hold refresh_token's single use: racing two at once means the second
        // one is rejected and the player signed out, so refreshes run one at a time.
        readonly SemaphoreSlim _refreshing = new SemaphoreSlim(1, 1);

        // A conversation is a chain: each turn names the one before it. Two turns racing would
        // name the same link twice, so turns run one at a time per client, across all characters.
        readonly SemaphoreSlim _turns = new SemaphoreSlim(1, 1);

        /// <summary>Where each character left off, remembered on this machine — what lets a turn
        /// send only what's new.</summary>
        public SaveMemory Memory { get; } = new SaveMemory();

        /// <summary>Everything kept on this machine, per player, outside Alritia.</summary>
        public LocalMemory LocalMemory { get; } = new LocalMemory();

        /// <param name="options">Who's signing in, and how.</param>
        /// <param name="handler">The message handler — how a test answers Alritia from memory.
        /// Leave it alone to talk to Alritia for real.</param>
        public AlritiaClient(AlritiaOptions options, HttpMessageHandler handler = null)
        {
            _options = options ?? throw new ArgumentNullException(nameof(options));
            if (string.IsNullOrWhiteSpace(options.ClientId))
                throw new ArgumentException("ClientId is required (alritia.example → Developer).");

            Origin = (options.BaseUrl ?? "https://alritia.example").Trim().TrimEnd('/');
            _http  = handler == null ? new HttpClient() : new HttpClient(handler);
            _http.Timeout = Timeout.InfiniteTimeSpan;             // turns and sign-in are long polls
            // For example, UserAgent "MyGame" gives "AlritiaGames/0.1.0 MyGame".
            var ua = "AlritiaGames/" + Version + (string.IsNullOrWhiteSpace(options.UserAgent) ? "" : " " + options.UserAgent.Trim());
            _http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", ua);
        }

        public void Dispose() { _http.Dispose(); }

        /// <summary>
        /// This reads the stored refresh token on every call, so it stays true while the access
        /// token has lapsed.
        /// </summary>
        public bool IsSignedIn => !string.IsNullOrEmpty(_options.TokenStore.Load());

        // ==================== sign-in ====================

        static string B64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        static string RandomToken(int bytes)
        {
            var b = new byte[bytes];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            return B64Url(b);
        }

        static string Challenge(string verifier)
        {
            using (var sha = SHA256.Create()) return B64Url(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier)));
        }

        /// <summary>
        /// The challenge and state are base64url, which needs no escaping in a query.
        /// </summary>
        string AuthorizeUrl(string redirect, string challenge, string state, bool alwaysConsent = false) =>
            AuthBase + "/authorize?response_type=code" +
            "&client_id=" + Uri.EscapeDataString(_options.ClientId) +
            "&redirect_uri=" + Uri.EscapeDataString(redirect) +
            "&scope=" + Uri.EscapeDataString(string.Join(" ", _options.Scopes)) +
            "&code_challenge=" + challenge + "&code_challenge_method=S256" +
            "&state=" + state +
            "&resource=" + Uri.EscapeDataString(Api) +
            (alwaysConsent ? "&prompt=consent" : "");

        void Open(string url)
        {
            // A supplied OpenBrowser replaces the shell launch entirely.
            if (_options.OpenBrowser != null) { _options.OpenBrowser(url); return; }
            // UseShellExecute is needed to open a URL in the default browser rather than run it as
            // a program.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        }

        // Desktop: open the browser on this machine and catch the code on a loopback port.

        /// <summary>Desktop sign-in (the local loopback flow): opens the browser here and catches the
        /// code on a loopback port. Use when the game runs on the screen it's played on.</summary>
        public async Task<Account> SignInWithBrowserAsync(CancellationToken cancel = default)
        {
            TcpListener listener = null;
            var port = 0;
            foreach (var p in LoopbackPorts)
            {
                try { listener = new TcpListener(IPAddress.Loopback, p); listener.Start(); port = p; }
                catch (SocketException) { listener = null; continue; }
                // Only a successful Start reaches this break, so the first free port in
                // LoopbackPorts wins and the rest are never tried.
                break;
            }
            // Every port threw on Start, so there is nowhere for the browser to send the code
            // back.
            if (listener == null) throw new AlritiaException(
                "Ports 47613–47617 are all busy. Close other apps signing in to Alritia, or use the QR sign-in.", 0, "no_port");

            try
            {
                // 48 random bytes come out as a 64-character base64url verifier (16 bytes make a
                // 22-character state). The same verifier must reach Exchange, or the server
                // rejects the code.
                var verifier = RandomToken(48);
                var state    = RandomToken(16);
                var redirect = string.Format("http://127.0.0.1:{0}/callback", port);
                Open(AuthorizeUrl(redirect, Challenge(verifier), state));

                var deadline = DateTime.UtcNow.AddMinutes(10);
                // One accept is kept across loop passes. A new one starts only after the last was
                // consumed, so the 500 ms ticks don't pile up pending accepts.
                Task<TcpClient> accept = null;
                while (true)
                {
                    cancel.ThrowIfCancellationRequested();
                    if (DateTime.UtcNow > deadline) throw new AlritiaException("The sign-in took too long. Try again.", 0, "expired");
                    if (accept == null) accept = listener.AcceptTcpClientAsync();
                    // The 500 ms wait is what lets the loop see cancellation and the 10-minute
                    // deadline while no browser has connected. A cancelled delay only wakes
                    // WhenAny; the throw comes at the top of the loop.
                    if (await Task.WhenAny(accept, Task.Delay(500, cancel)).ConfigureAwait(false) != accept) continue;

                    using (var client = accept.Result)
                    {
                        // Cleared so the next pass starts listening again.
                        accept = null;
                        var (query, ours) = await ReadCallback(client, state).ConfigureAwait(false);
                        if (!ours) continue;   // a stray connection, not sign-in's doing - don't let it end the wait
                        if (query.TryGetValue("code", out var code)) return await Exchange(code, redirect, verifier).ConfigureAwait(false);
                        var err = query.TryGetValue("error", out var e) ? e : "no_code";
                        // A callback with our state but no code ends the sign-in. Only a stray
                        // connection keeps the wait going.
                        throw new AlritiaException(err == "access_denied" ? "The player declined." : "Sign-in failed: " + err, 0, err);
                    }
                }
            }
            finally { try { listener.Stop(); } catch { } }
        }

        static async Task<(Dictionary<string, string> query, bool ours)> ReadCallback(TcpClient client, string state)
        {
            var query = new Dictionary<string, string>();
            var stream = client.GetStream();
            var buf = new byte[8192];
            int n;
            try
            {
                var read = stream.ReadAsync(buf, 0, buf.Length);
                // A connection that sends nothing within 5 s counts as stray, so a silent client
                // can't hold the wait.
                if (await Task.WhenAny(read, Task.Delay(5000)).ConfigureAwait(false) != read) return (query, false);
                n = read.Result;
            }
            catch { return (query, false); }
            if (n <= 0) return (query, false);

            // Only the first read is parsed, so the request line has to arrive in the first 8192
            // bytes.
            var line = Encoding.ASCII.GetString(buf, 0, n);
            // Anything that isn't a GET of /callback, such as a browser asking for an icon, stays
            // unmatched and gets the 404 below.
            var match = Regex.Match(line, @"^GET /callback\?(\S*) HTTP");
            var ours = false;
            if (match.Success)
            {
                foreach (var pair in match.Groups[1].Value.Split('&'))
                {
                    var eq = pair.IndexOf('=');
                    // Pairs with no '=' or no name are skipped. A repeated name keeps its last
                    // value. '+' becomes a space only in values.
                    if (eq > 0) query[Uri.UnescapeDataString(pair.Substring(0, eq))] = Uri.UnescapeDataString(pair.Substring(eq + 1).Replace('+', ' '));
                }
                // The state must match the one sent in the authorize URL. Otherwise the callback
                // is not ours and its code is never used.
                ours = query.TryGetValue("state", out var s) && s == state;
            }

            // This page is written before the code is exchanged, so "signed in" means only that a
            // matching code arrived.
            var success = ours && query.ContainsKey("code");
            var html = "<!doctype html><meta charset=utf-8><meta name=viewport content='width=device-width'><title>Alritia</title>"
                     + "<body style=\"margin:0;height:100vh;display:grid;place-items:center;background:#161412;color:#f2eee9;font:18px system-ui,sans-serif;text-align:center\"><div>"
                     + (success
                         ? "<h1 style=font-size:26px>You're signed in · 已登录</h1><p style=opacity:.7>Go back to the game. You can close this tab. · 回到游戏吧，这个页面可以关掉。</p>"
                         : "<h1 style=font-size:26px>Not signed in · 没有登录</h1><p style=opacity:.7>Go back to the game and try again. · 回到游戏重试。</p>")
                     + "</div>";
            var body = Encoding.UTF8.GetBytes(html);
            var head = Encoding.ASCII.GetBytes(string.Format(
                "HTTP/1.1 {0}\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: {1}\r\nConnection: close\r\nCache-Control: no-store\r\n\r\n",
                match.Success ? "200 OK" : "404 Not Found", body.Length));
            // Write failures are ignored; the browser may already have gone, and the parsed query
            // still decides the outcome.
            try { await stream.WriteAsync(head, 0, head.Length).ConfigureAwait(false); await stream.WriteAsync(body, 0, body.Length).ConfigureAwait(false); } catch { }
            return (query, ours);
        }

        // A screen with no browser: show a QR code (and the words); the player signs in on
        // their phone.

        public async Task<QrSignIn> StartQrSignInAsync(CancellationToken cancel = default)
        {
            var verifier = RandomToken(48);
            var state    = RandomToken(16);
            // The relay is the redirect_uri. It travels on as link.Relay because the exchange must
            // send the identical value.
            var relay    = Origin + "/api/apps/link/callback";

            var body = JsonValue.NewObject()
                .Set("client_id", _options.ClientId)
                .Set("authorize_url", AuthorizeUrl(relay, Challenge(verifier), state, alwaysConsent: true));

            var res = await Send(HttpMethod.Post, Origin + "/api/apps/link", body, null, cancel).ConfigureAwait(false);
            var rows = new List<string>();
            foreach (var row in res["qr"]["rows"]) rows.Add(row.AsString(""));

            return new QrSignIn(this, res["poll_token"].AsString(), verifier, relay)
            {
                UserCode  = res["user_code"].AsString(),
                VerificationUri = res["verification_uri"].AsString(),
                Url = res["verification_uri_complete"].AsString(),
                Qr = new QrCode(rows),
                Interval = TimeSpan.FromSeconds(Math.Max(1, res["interval"].AsNumber(2))),
                ExpiresAt = DateTime.UtcNow.AddSeconds(res["expires_in"].AsNumber(600)),
            };
        }

        internal async Task<Account> FinishQr(QrSignIn link, CancellationToken cancel)
        {
            while (true)
            {
                cancel.ThrowIfCancellationRequested();
                // Expiry is checked before each wait, so a poll can start up to one interval after
                // ExpiresAt has passed.
                if (DateTime.UtcNow > link.ExpiresAt) throw new AlritiaException("The code expired. Start the sign-in again.", 410, "expired");
                await Task.Delay(link.Interval, cancel).ConfigureAwait(false);

                JsonValue res;
                try
                {
                    res = await Send(HttpMethod.Post, Origin + "/api/apps/link/poll",
                        JsonValue.NewObject().Set("poll_token", link.PollToken), null, cancel).ConfigureAwait(false);
                }
                catch (AlritiaException e) when (e.Status == 429) { link.Interval = TimeSpan.FromSeconds(5); continue; }
                catch (AlritiaException e) when (e.Status == 410) { throw new AlritiaException("The code expired. Start the sign-in again.", 410, "expired"); }

                // Any other status, or none, means keep polling.
                switch (res["status"].AsString(null))
                {
                    case "ready":  return await Exchange(res["code"].AsString(), link.Relay, link.Verifier).ConfigureAwait(false);
                    case "denied": throw new AlritiaException("The player declined.", 0, "access_denied");
                }
            }
        }

        async Task<Account> Exchange(string code, string redirect, string verifier)
        {
            var tokens = await Token(new Dictionary<string, string>
            {
                ["grant_type"]    = "authorization_code",
                ["code"]          = code,
                ["redirect_uri"]  = redirect,
                ["client_id"]     = _options.ClientId,
                ["code_verifier"] = verifier,
                ["resource"]      = Api,
            }).ConfigureAwait(false);
            // The tokens are kept first because GetAccountAsync goes through Call, which needs
            // _access.
            Keep(tokens);

            Account account = null;
            try { account = await GetAccountAsync().ConfigureAwait(false); } catch (AlritiaException) { } // not fatal - the token's in hand
            // SignedIn fires even when the account couldn't be read, so handlers get null in that
            // case.
            SignedIn?.Invoke(account);
            return account;
        }

        async Task<JsonValue> Token(Dictionary<string, string> form)
        {
            // The token call has its own 30 s limit and takes no caller cancellation.
            using (var req = new HttpRequestMessage(HttpMethod.Post, AuthBase + "/token") { Content = new FormUrlEncodedContent(form) })
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
            {
                HttpResponseMessage res;
                try { res = await _http.SendAsync(req, cts.Token).ConfigureAwait(false); }
                catch (Exception e) when (!(e is AlritiaException)) { throw new AlritiaException("Can't reach Alritia: " + e.Message, 0, "network", e); }

                using (res)
                {
                    // A body that isn't JSON leaves tokens null, and it is read as JsonValue.Null.
                    JsonValue.TryParse(await res.Content.ReadAsStringAsync().ConfigureAwait(false), out var tokens);
                    tokens = tokens ?? JsonValue.Null;
                    // A 2xx answer without access_token is still a failure.
                    if (!res.IsSuccessStatusCode || tokens["access_token"].IsNull)
                        throw new AlritiaException(tokens["error_description"].AsString(tokens["error"].AsString(res.ReasonPhrase)),
                            (int)res.StatusCode, tokens["error"].AsString());

                    return tokens;
                }
            }
        }

        // ==================== tokens ====================

        void Keep(JsonValue tokens)
        {
            _access = tokens["access_token"].AsString(null);
            // Access is treated as expired 30 s early. With expires_in 3600 it lapses after 3570
            // s, or after 570 s when none is given. An expires_in of 30 or less means the next
            // call refreshes at once.
            _accessUntil = DateTime.UtcNow.AddSeconds(tokens["expires_in"].AsNumber(600) - 30); // skew
            var refresh = tokens["refresh_token"].AsString(null);
            // A response with no refresh_token keeps the one already stored.
            if (!string.IsNullOrEmpty(refresh)) _options.TokenStore.Save(refresh);
        }

        string _access;
        DateTime _accessUntil;

        async Task<string> AccessTokenAsync()
        {
            // This fast path skips the lock while the access token is still good.
            if (_access != null && DateTime.UtcNow < _accessUntil) return _access;
            await _refreshing.WaitAsync().ConfigureAwait(false);
            try
            {
                // Checked again because another caller may have refreshed while this one waited on
                // the lock.
                if (_access != null && DateTime.UtcNow < _accessUntil) return _access;
                var refresh = _options.TokenStore.Load();
                if (string.IsNullOrEmpty(refresh)) throw new AlritiaException("Sign in with Alritia first.", 401, "missing_token");
                JsonValue tokens;
                try
                {
                    tokens = await Token(new Dictionary<string, string>
                    {
                        ["grant_type"]    = "refresh_token",
                        ["refresh_token"] = refresh,
                        ["client_id"]     = _options.ClientId,
                        ["resource"]      = Api,
                    }).ConfigureAwait(false);
                }
                catch (AlritiaException e) when (e.Status == 400 || e.Status == 401)
                {
                    ForgetSignIn();    // a bad refresh token is a lost sign-in, not a transient error
                    throw new AlritiaException("Sign in with Alritia again.", 401, "invalid_token", e);
                }
                Keep(tokens);
                return _access;
            }
            finally { _refreshing.Release(); }
        }

        void ForgetSignIn()
        {
            // Read before clearing, so SignedOut fires only when a sign-in actually ends.
            var wasSignedIn = IsSignedIn;
            _options.TokenStore.Save(null);
            // A null _access forces the next AccessTokenAsync to refresh, whatever _accessUntil
            // says.
            _access = null;
            if (wasSignedIn) SignedOut?.Invoke();
        }

        public async Task SignOutAsync()
        {
            // Loaded before ForgetSignIn clears the store, because the revoke needs it.
            var refresh = _options.TokenStore.Load();
            // The local sign-out happens first and stands even if the revoke below fails or times
            // out.
            ForgetSignIn();
            if (string.IsNullOrEmpty(refresh)) return;
            try
            {
                using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
                    (await _http.PostAsync(AuthBase + "/revoke",
                        new FormUrlEncodedContent(new Dictionary<string, string> { ["token"] = refresh, ["token_type_hint"] = "refresh_token", ["client_id"] = _options.ClientId }),
                        cts.Token).ConfigureAwait(false)).Dispose();
            }
            catch { }
        }

        // ==================== requests ====================

        async Task<JsonValue> Send(HttpMethod method, string url, JsonValue body, string token,
            CancellationToken cancel, int timeoutSeconds = 30, string ownKey = null)
        {
            using (var cts = CancellationTokenSource.CreateLinkedTokenSource(cancel))
            using (var req = new HttpRequestMessage(method, url))
            {
                // The linked source ends the request on caller cancellation or on the timeout,
                // whichever comes first.
                cts.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
                if (token != null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                if (ownKey != null) req.Headers.TryAddWithoutValidation("X-Own-Key", ownKey);
                if (body != null) req.Content = new StringContent(body.ToString(), Encoding.UTF8, "application/json");

                HttpResponseMessage res;
                try { res = await _http.SendAsync(req, cts.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
                { throw new AlritiaException("Alritia took too long to answer.", 0, "timeout"); }
                catch (HttpRequestException e) { throw new AlritiaException("Can't reach Alritia: " + e.Message, 0, "network", e); }

                using (res)
                {
                    JsonValue.TryParse(await res.Content.ReadAsStringAsync().ConfigureAwait(false), out var node);
                    // A 2xx with an empty or non-JSON body comes back as JsonValue.Null.
                    if (res.IsSuccessStatusCode) return node ?? JsonValue.Null;
                    throw ErrorFrom(node, res);
                }
            }
        }

        // An error reads as {"error":{"code","message"}}, an OAuth error/error_description pair,
        // or the HTTP status's reason phrase.
        static AlritiaException ErrorFrom(JsonValue node, HttpResponseMessage res)
        {
            node = node ?? JsonValue.Null;
            var err = node["error"];
            // {"error":{"code":"x","message":"m"}} gives message "m" and code "x".
            // {"error":"x","error_description":"d"} gives "d" and "x". Anything else falls back to
            // the reason phrase.
            if (err.Type == JsonValue.Kind.Object)
                return new AlritiaException(err["message"].AsString(res.ReasonPhrase), (int)res.StatusCode, err["code"].AsString());
            return new AlritiaException(node["error_description"].AsString(err.AsString(res.ReasonPhrase)), (int)res.StatusCode, err.AsString());
        }

        // Authorised call: retries once on an expired access token.
        async Task<JsonValue> Call(HttpMethod method, string path, JsonValue body,
            CancellationToken cancel, int timeoutSeconds = 30, string ownKey = null)
        {
            // On the first 401, _access is dropped so the next pass refreshes. A second 401 means
            // the refreshed token was refused too, so the sign-in is forgotten.
            for (var attempt = 0; ; attempt++)
            {
                var token = await AccessTokenAsync().ConfigureAwait(false);
                try { return await Send(method, Api + path, body, token, cancel, timeoutSeconds, ownKey).ConfigureAwait(false); }
                catch (AlritiaException e) when (e.Status == 401 && attempt == 0) { _access = null; continue; }
                catch (AlritiaException e) when (e.Status == 401) { ForgetSignIn(); throw; }
            }
        }

        /// <summary>Raw authed call at any path (e.g. /video/tasks). Body is yours; the server shapes it.
        /// Timeout is 150 s.</summary>
        public Task<JsonValue> RequestAsync(HttpMethod method, string path, JsonValue body = null, CancellationToken cancel = default) =>
            Call(method, path.StartsWith("/") ? path : "/" + path, body, cancel, 150);

        // ==================== account ====================

        /// <summary>The player's account: name, plan, balance, default model.</summary>
        public async Task<Account> GetAccountAsync(CancellationToken cancel = default)
        {
            var node = await Call(HttpMethod.Get, "/me", null, cancel).ConfigureAwait(false);

            return new Account
            {
                Name = node["name"].AsString(), Username = node["username"].AsString(),
                Plan = node["plan"].AsString(), Balance = node["balance"].AsNumber(),
                DefaultModel = node["defaultModel"].AsString(),
                PlansUrl = node["plansUrl"].AsString(), SiteUrl = node["siteUrl"].AsString(),
            };
        }

        /// <summary>The models the player can use.</summary>
        public async Task<IReadOnlyList<Model>> GetModelsAsync(CancellationToken cancel = default)
        {
            var node = await Call(HttpMethod.Get, "/models", null, cancel).ConfigureAwait(false);
            var list = new List<Model>();
            foreach (var r in node["data"])
            {
                list.Add(new Model {
                    Id = r["id"].AsString(),
                    Name = r["name"].AsString(r["id"].AsString()),
                    Group = r["group"].AsString(), Tier = r["tier"].AsString(),
                    Available = r["available"].AsBool(true), IsDefault = r["default"].AsBool(false),
                });
            }
            return list;
        }

        // ==================== cards ====================

        /// <summary>The player's library of cards they can chat with.</summary>
        public async Task<IReadOnlyList<CardInfo>> GetCardsAsync(CancellationToken cancel = default)
        {
            var node = await Call(HttpMethod.Get, "/cards", null, cancel).ConfigureAwait(false);
            var list = new List<CardInfo>();
            foreach (var r in node["data"])
            {
                list.Add(new CardInfo {
                    Id = r["id"].AsString(), Name = r["name"].AsString(), Description = r["description"].AsString(""),
                    ThumbnailUrl = r["thumbnail"].AsString(), Language = r["language"].AsString(),
                    Url = r["url"].AsString(), Picked = r["picked"].AsBool(false),
                });
            }
            return list;
        }

        // ==================== memory ====================

        /// <summary>What passed between the player and the character before — so a game that
        /// rebuilds its screens can keep showing the last session instead of starting blank.
        /// <paramref name="limit"/> asks for that many.</summary>
        public async Task<IReadOnlyList<Memory>> GetMemoriesAsync(string character, int limit = 50,
            CancellationToken cancel = default)
        {
            // The character must not be null, since escaping it would throw. The remembered head
            // is sent only once one exists.
            var path = "/memory?character=" + Uri.EscapeDataString(character) + "&limit=" + limit +
                (string.IsNullOrEmpty(Memory.Head) ? "" : "&head=" + Uri.EscapeDataString(Memory.Head));
            var node = await Call(HttpMethod.Get, path, null, cancel).ConfigureAwait(false);
            var list = new List<Memory>();
            foreach (var r in node["data"])
            {
                list.Add(new Memory {
                    Id = r["id"].AsString(), Conversation = r["conversation"].AsString(), Period = r["period"].AsString(),
                    At = DateTime.TryParse(r["at"].AsString(), out var at) ? at.ToUniversalTime() : default,
                    PlayerSaid = r["user"].AsString(""), CharacterSaid = r["text"].AsString(""),
                });
            }
            return list;
        }

        // ==================== turns ====================

        /// <summary>Send a turn built by hand and get the server's turn back as it is, without
        /// streaming. The memory head it carries is remembered.</summary>
        public async Task<JsonValue> RawTurnAsync(JsonValue request, CancellationToken cancel = default)
        {
            // The request is changed in place. Unlike TurnAsync, the memory head is not filled in
            // here; it carries whatever the caller set.
            request.Set("stream", false);
            // This shares the turn lock with TurnAsync, so raw and built turns never race on the
            // chain.
            await _turns.WaitAsync(cancel).ConfigureAwait(false);
            try
            {
                var node = await Call(HttpMethod.Post, "/turns", request, cancel, 150).ConfigureAwait(false);
                // A reply with no head leaves the remembered one as it was.
                var head = node["turn"]["memory"]["head"].AsString(null);
                if (!string.IsNullOrEmpty(head)) Memory.Set(head);
                return node["turn"];
            }
            finally { _turns.Release(); }
        }

        /// <summary>A character to talk to, built on the given card.</summary>
        public Character Character(string id, CardRef card) => new Character(this, id, card);

        /// <summary>One turn, one at a time per client. The reply arrives when the character has
        /// finished; to read it while it's being written, pass <paramref name="onText"/> or
        /// <paramref name="onLine"/>.</summary>
        internal async Task<Turn> TurnAsync(JsonValue request, Action<string> onText, CancellationToken cancel, Action<string> onLine = null)
        {
            await _turns.WaitAsync(cancel).ConfigureAwait(false);
            try
            {
                // The head is set inside the lock, so it is the one left by the previous finished
                // turn. Before any turn it is sent as JSON null.
                request.Set("memory", JsonValue.NewObject().Set("head", Memory.Head == null ? JsonValue.Null : new JsonValue(Memory.Head)));
                return await SendTurn(request, onText, cancel, onLine).ConfigureAwait(false);
            }
            finally { _turns.Release(); }
        }

        string OwnKeyFor(JsonValue request)
        {
            // The key header goes out only when the request asks for an own key and the options
            // hold one; surrounding whitespace is trimmed.
            if (request["ownKey"].Type != JsonValue.Kind.Object) return null;
            return _options.OwnKey?.Key?.Trim();
        }

        async Task<Turn> SendTurn(JsonValue request, Action<string> onText, CancellationToken cancel, Action<string> onLine)
        {
            // Streaming is used only when someone is listening.
            if (onText == null && onLine == null)
            {
                request.Set("stream", false);   // ask for one reply; don't hold the line open
                var node = await Call(HttpMethod.Post, "/turns", request, cancel, 150, OwnKeyFor(request)).ConfigureAwait(false);
                return Done(Turn.FromJson(node["turn"]));
            }

            request.Set("stream", true);
            // This mirrors Call's one retry on 401, because a streamed turn doesn't go through
            // Call.
            for (var attempt = 0; ; attempt++)
            {
                var token = await AccessTokenAsync().ConfigureAwait(false);
                // A missing onText becomes a no-op, so the event handler can call it
                // unconditionally.
                try { return Done(await StreamTurn(request, token, onText ?? (_ => { }), cancel, onLine).ConfigureAwait(false)); }
                catch (AlritiaException e) when (e.Status == 401 && attempt == 0) { _access = null; continue; }
                catch (AlritiaException e) when (e.Status == 401) { ForgetSignIn(); throw; }
            }
        }

        // A reply came back; remember where the memory moved to, and hand it over.
        Turn Done(Turn turn)
        {
            if (!string.IsNullOrEmpty(turn.MemoryHead)) Memory.Set(turn.MemoryHead);
            return turn;
        }

        async Task<Turn> StreamTurn(JsonValue request, string token, Action<string> onText, CancellationToken cancel, Action<string> onLine)
        {
            // Read while the model is still writing. The server sends "text" events carrying a
            // delta (or "replace" when it has to retract what it sent) and "line" events carrying
            // the reply so far; each one hands the reply so far to onText.
            using (var cts = CancellationTokenSource.CreateLinkedTokenSource(cancel))
            using (var req = new HttpRequestMessage(HttpMethod.Post, Api + "/turns"))
            {
                // The 5-minute limit covers reading the whole stream, not just the headers.
                cts.CancelAfter(TimeSpan.FromMinutes(5));   // the backstop for a turn that goes quiet
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/event-stream"));
                var ownKey = OwnKeyFor(request);
                // A key that trims to empty is not sent.
                if (ownKey != null && ownKey.Length > 0)
                    req.Headers.TryAddWithoutValidation("X-Own-Key", ownKey);
                req.Content = new StringContent(request.ToString(), Encoding.UTF8, "application/json");

                HttpResponseMessage res;
                // Reading after the headers lets events arrive as they are written, instead of
                // after the whole body.
                try { res = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
                { throw new AlritiaException("Alritia took too long to answer.", 0, "timeout"); }
                catch (HttpRequestException e) { throw new AlritiaException("Can't reach Alritia: " + e.Message, 0, "network", e); }

                using (res)
                {
                    if (!res.IsSuccessStatusCode)
                    {
                        JsonValue.TryParse(await res.Content.ReadAsStringAsync().ConfigureAwait(false), out var errBody);
                        throw ErrorFrom(errBody, res);
                    }

                    var shown = "";          // the reply so far
                    var lined = false;       // whether a line event has already reached onLine
                    Turn turn = null;
                    AlritiaException failure = null;
                    using (var stream = await res.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    {
                        await Sse.ReadAsync(stream, (evt, data) =>
                        {
                            // Event data that isn't JSON is skipped, and so are unknown event
                            // names.
                            if (!JsonValue.TryParse(data, out var obj)) return;
                            switch (evt)
                            {
                                case "text":
                                    // "replace" swaps out the whole reply so far, where "delta"
                                    // appends to it.
                                    shown = obj.Has("replace") ? obj["replace"].AsString("") : shown + obj["delta"].AsString("");
                                    onText(shown);
                                    return;
                                case "line":
                                    // A line event without text keeps the reply so far.
                                    shown = obj["text"].AsString(shown);
                                    onText(shown);
                                    lined = true;
                                    onLine?.Invoke(shown);
                                    return;
                                // If several turn events arrive, the last one wins.
                                case "turn": turn = Turn.FromJson(obj["turn"]); return;
                                case "error":
                                    var error = obj["error"];
                                    // An error is recorded and the stream keeps being read. A
                                    // later turn event still wins over it.
                                    failure = new AlritiaException(error["message"].AsString("The reply failed."), 0, error["code"].AsString());
                                    return;
                            }
                        }, cts.Token).ConfigureAwait(false);
                    }

                    // The server's reply is what the player reads and what history keeps;
                    // if the last streamed piece somehow differs, the reply wins.
                    if (turn != null)
                    {
                        if (turn.Text != shown) onText(turn.Text);
                        // onLine is called exactly once, either by a line event or here.
                        if (!lined) onLine?.Invoke(turn.Text);
                        return turn;
                    }
                    // A stream that closes with neither a turn nor an error ends as stream_ended.
                    throw failure ?? new AlritiaException("The reply ended early.", 0, "stream_ended");
                }
            }
        }
    }
}
