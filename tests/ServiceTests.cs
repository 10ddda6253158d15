/*
 * Runs the client library's jobs against an in-process service started in InitializeAsync with a
 * manifest written to a temp file, two configured API keys and a one-hour access lifetime. xUnit
 * creates the class and calls InitializeAsync and DisposeAsync around each test, so every test
 * gets a fresh service and manifest. Client points the library's OpenBrowser at an HttpClient that
 * just GETs the authorize URL, so browser sign-in finishes unattended. Tests then act on the
 * service directly (expiring tokens, revoking refresh tokens, setting the balance) to push the
 * library into its error paths. The assembly attribute runs all tests in the assembly one at a
 * time.
 */
using System.Net;
using Alritia.Games;
using AlritiaService;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>The library's jobs against the service stand-in, started here on a free port.</summary>
public sealed class ServiceTests : IAsyncLifetime
{
    /// <summary>
    /// Set in InitializeAsync, which xUnit runs before each test, hence the null-forgiving default.
    /// </summary>
    Service _service = null!;
    /// <summary>
    /// Stands in for the player's browser and phone: it follows authorize links and posts approval
    /// forms.
    /// </summary>
    readonly HttpClient _browser = new();
    /// <summary>
    /// Temp file path; DisposeAsync deletes it after each test.
    /// </summary>
    string _manifest = null!;

    public async Task InitializeAsync()
    {
        // The manifest drives the own-key test: one input "hearts"; give_gold amount 1 to 100,
        // once per period; invite needs hearts of 2 or more, refused as "not close enough";
        // give_item takes a string; place_bet stake only 5 or 10; output friendship_delta kept
        // within -20 to 20.
        _manifest = Path.GetTempFileName();
        File.WriteAllText(_manifest, "{\"inputs\":[{\"id\":\"hearts\"}],\"actions\":[" +
            "{\"id\":\"give_gold\",\"params\":{\"amount\":{\"type\":\"number\",\"min\":1,\"max\":100}},\"limits\":{\"perPeriod\":1}}," +
            "{\"id\":\"invite\",\"params\":{\"place\":{\"type\":\"string\"}},\"when\":[{\"input\":\"hearts\",\"min\":2,\"reason\":\"not close enough\"}]}," +
            "{\"id\":\"give_item\",\"params\":{\"item\":{\"type\":\"string\"}}}," +
            "{\"id\":\"place_bet\",\"params\":{\"stake\":{\"type\":\"number\",\"enum\":[5,10]}}}]," +
            "\"outputs\":[{\"id\":\"friendship_delta\",\"type\":\"number\",\"min\":-20,\"max\":20}]}");
        // sk-good has credit and sk-broke has none; other keys, such as sk-wrong and sk-stolen,
        // are refused as the tests expect.
        _service = await Service.StartAsync(new ServiceSettings { OwnKeys = new[] { "sk-good" }, KeysWithoutCredit = new[] { "sk-broke" }, ManifestFile = _manifest, AccessSeconds = 3600 });
    }

    public async Task DisposeAsync() { await _service.DisposeAsync(); File.Delete(_manifest); }

    /// <summary>A client whose "browser" follows the authorize page, adding <paramref name="extra"/> to it.</summary>
    AlritiaClient Client(string extra = "") => new(new AlritiaOptions
    {
        ClientId = "test", BaseUrl = _service.Url,
        OpenBrowser = url => _ = _browser.GetAsync(url + extra),
    });

    /// <summary>
    /// With nothing added to the authorize URL the service approves, so this yields a signed-in
    /// client.
    /// </summary>
    async Task<AlritiaClient> SignedIn()
    {
        var client = Client();
        await client.SignInWithBrowserAsync();
        return client;
    }

    [Fact]
    public async Task BrowserSignInSignsInAndADeclineSaysSo()
    {
        var client = Client();
        Account? raised = null;
        client.SignedIn += a => raised = a;
        var account = await client.SignInWithBrowserAsync();
        Assert.Equal("player", account.Username);
        // SignedIn hands listeners the same Account object the call returns.
        Assert.Same(account, raised);
        Assert.True(client.IsSignedIn);

        // Appending "&decision=deny" makes the service decline; the library surfaces the OAuth
        // error code access_denied.
        var declined = await Assert.ThrowsAsync<AlritiaException>(() => Client("&decision=deny").SignInWithBrowserAsync());
        Assert.Equal("access_denied", declined.Code);
    }

    [Fact]
    public async Task QrSignInWaitsForTheApprovalOrTheDenial()
    {
        // A fresh client per decision, so sign-in state from "allow" cannot leak into "deny".
        foreach (var decision in new[] { "allow", "deny" })
        {
            var client = Client();
            var link = await client.StartQrSignInAsync();
            // A QR code is at least 21 modules wide (version 1), so a smaller size would mean no
            // real code.
            Assert.True(link.Qr.Size >= 21);
            Assert.Equal(link.VerificationUri + "?code=" + link.UserCode, link.Url);
            // The wait must still be pending 300 ms later, before anyone has approved.
            var waiting = link.WaitAsync();
            await Task.Delay(300);
            Assert.False(waiting.IsCompleted);
            // Posting the code and decision to the verification address is what a phone would do
            // after scanning.
            await _browser.PostAsync(link.VerificationUri, new FormUrlEncodedContent(new Dictionary<string, string> { ["code"] = link.UserCode, ["decision"] = decision }));
            if (decision == "allow") Assert.Equal("player", (await waiting).Username);
            else Assert.Equal("access_denied", (await Assert.ThrowsAsync<AlritiaException>(() => waiting)).Code);
            Assert.Equal(decision == "allow", client.IsSignedIn);
        }
    }

    [Fact]
    public async Task ALapsedAccessTokenIsRefreshedOnceAndARefusedRefreshSignsOut()
    {
        var client = await SignedIn();
        var first = client.Options.TokenStore!.Load();
        // With the access token expired, the next call must refresh it and then succeed.
        _service.ExpireAccessTokens();
        Assert.Equal("player", (await client.GetAccountAsync()).Username);
        // The refresh token is single use: the stored one was replaced.
        Assert.NotEqual(first, client.Options.TokenStore.Load());

        var signedOut = false;
        client.SignedOut += () => signedOut = true;
        // Now both tokens are dead, so the call fails, asks for sign-in, raises SignedOut and
        // clears IsSignedIn.
        _service.ExpireAccessTokens();
        _service.RevokeRefreshTokens();
        var e = await Assert.ThrowsAsync<AlritiaException>(() => client.GetAccountAsync());
        Assert.True(e.NeedsSignIn);
        Assert.True(signedOut);
        Assert.False(client.IsSignedIn);
    }

    [Fact]
    public async Task SignOutForgetsAndRevokes()
    {
        var client = await SignedIn();
        // Kept so the server can be asked whether it still honours this refresh token.
        var refresh = client.Options.TokenStore!.Load();
        await client.SignOutAsync();
        Assert.False(client.IsSignedIn);
        // A 400 from the token endpoint shows sign-out revoked the token on the server, not only
        // forgot it locally.
        var res = await _browser.PostAsync(_service.Url + "/api/auth/oauth2/token", new FormUrlEncodedContent(new Dictionary<string, string>
            { ["grant_type"] = "refresh_token", ["refresh_token"] = refresh!, ["client_id"] = "test" }));
        Assert.Equal(HttpStatusCode.BadRequest, res.StatusCode);
    }

    [Fact]
    public async Task AccountModelsCardsAndTurnsOnOneMemoryChain()
    {
        var client = await SignedIn();
        var me = await client.GetAccountAsync();
        Assert.Equal("free", me.Plan);
        var models = await client.GetModelsAsync();
        Assert.Contains(models, m => m.IsDefault && m.Available);
        // The free plan sees premium models listed but not available.
        Assert.Contains(models, m => m.Tier == "premium" && !m.Available);
        var cards = await client.GetCardsAsync();
        Assert.Contains(cards, c => c.Name == "Luna");

        var luna = client.Character("luna", cards.First(c => c.Name == "Luna").Ref);
        var plain = await luna.SayAsync("hello lighthouse");
        Assert.StartsWith("Luna", plain.Text);
        Assert.Equal(3, plain.Choices.Count);
        // Each turn costs one mushy: the returned balance is the account's balance minus 1.
        Assert.Equal(me.Balance - 1, plain.Balance);

        var streamed = new List<string>();
        string? line = null;
        // onText gets the text as it streams, ending on the final text; onLine gets the whole
        // line.
        var second = await luna.SayAsync("tell me about storms", onText: streamed.Add, onLine: l => line = l);
        Assert.True(streamed.Count > 2);
        Assert.Equal(second.Text, streamed.Last());
        Assert.Equal(second.Text, line);
        Assert.Equal(plain.Conversation, second.Conversation);
        // Both turns share one conversation, and Memory.Head moves to the newest turn so the next
        // turn chains onto it.
        Assert.Equal(second.Id, client.Memory.Head);

        var memories = await client.GetMemoriesAsync("luna");
        // Memories come back newest first.
        Assert.Equal(new[] { "tell me about storms", "hello lighthouse" }, memories.Select(m => m.PlayerSaid));

        _service.Balance = 0;
        var broke = await Assert.ThrowsAsync<AlritiaException>(() => luna.SayAsync("one more"));
        Assert.True(broke.NeedsMushies);
    }

    [Fact]
    public async Task OwnKeyTurnsAreAnsweredHereAndCheckedAgainstTheManifest()
    {
        var client = Client();
        // A key pointed at the service's own /v1 with the manifest set here lets the library check
        // turns without the service's turn endpoint.
        client.Options.OwnKey = new OwnKeyApi { Url = _service.Url + "/v1", Key = "sk-good", Model = "stand-in-chat" };
        client.Options.Manifest = JsonValue.Parse(File.ReadAllText(_manifest));
        var marnie = client.Character("marnie", CardRef.Inline("{\"name\":\"Marnie\",\"entries\":[]}"));
        // One heart, below the 2 that invite needs.
        var hearts = new Dictionary<string, object> { ["hearts"] = 1 };
        // A game-side reason for refusing give_item, passed through as the action's reason.
        var blocked = new Dictionary<string, string> { ["give_item"] = "nothing in hand" };

        // Every ask uses the same period key "y1-spring-1", which the once-per-period limit counts
        // against.
        async Task<GameAction?> Ask(string text, IEnumerable<object>? allow = null) =>
            (await marnie.SayAsync(text, hearts, allow, "y1-spring-1", blocked: blocked)).Action;

        Assert.Equal("amount is above what the game allows", (await Ask("give_gold amount=500")).Reason);
        // The allow rule narrows amount to 1 to 50, so 60 fails though the manifest allows 100.
        Assert.Equal("amount is above what the game allows", (await Ask("give_gold amount=60", new object[] { Allow.Action("give_gold").Range("amount", 1, 50) })).Reason);
        // An allow list naming only invite shuts out give_gold.
        Assert.Equal("not possible right now", (await Ask("give_gold amount=5", new object[] { "invite" })).Reason);
        Assert.Equal("nothing in hand", (await Ask("give_item item=Salmon")).Reason);
        Assert.Equal("not close enough", (await Ask("invite place=Saloon")).Reason);
        Assert.Equal("not an action of this game", (await Ask("unknown_thing")).Reason);
        Assert.Equal("stake must be one of the game's choices", (await Ask("place_bet stake=7")).Reason);
        Assert.True((await Ask("place_bet stake=10")).Accepted);
        // No blocked map here; friendship_delta=90 is clamped to the manifest's maximum of 20.
        var granted = await marnie.SayAsync("give_gold amount=5 friendship_delta=90", hearts, null, "y1-spring-1");
        Assert.True(granted.Action!.Accepted);
        Assert.True(granted.OwnKey);
        Assert.Equal(20, granted.Outputs["friendship_delta"].AsNumber());
        // The give_gold granted above used the one allowed for "y1-spring-1"; the refused ones did
        // not count.
        Assert.Equal("you already did this today", (await Ask("give_gold amount=5")).Reason);
        // Ten turns were said to marnie, refused ones included, and each one is kept in local
        // memory.
        Assert.Equal(10, client.LocalMemory.For("marnie").Count);
    }

    [Fact]
    public async Task OwnKeyThroughTheServiceAndTheProvidersAnswers()
    {
        var client = await SignedIn();
        var balance = (await client.GetAccountAsync()).Balance;
        // A remote provider URL while signed in sends the turn through the service with the
        // player's key.
        client.Options.OwnKey = new OwnKeyApi { Url = "https://provider.example/v1", Key = "sk-good", Model = "their-model" };
        var bram = client.Character("bram", CardRef.Hub("card-bram"));
        var turn = await bram.SayAsync("ahoy");
        Assert.True(turn.OwnKey);
        Assert.Equal("their-model", turn.Model);
        // An own-key turn leaves the mushy balance untouched.
        Assert.Equal(balance, (await client.GetAccountAsync()).Balance);
        client.Options.OwnKey.Key = "sk-stolen";
        Assert.Equal("own_key_rejected", (await Assert.ThrowsAsync<AlritiaException>(() => bram.SayAsync("ahoy"))).Code);

        var own = new OwnKeyApi { Url = _service.Url + "/v1", Key = "sk-good", Model = "stand-in-chat" };
        // The service's own address counts as local.
        Assert.True(own.IsLocal);
        Assert.Contains("stand-in-mini", await own.ListModelsAsync());
        // TestAsync returns a non-negative number for a working key.
        Assert.True(await own.TestAsync() >= 0);
        own.Key = "sk-wrong";
        Assert.Equal("own_key_rejected", (await Assert.ThrowsAsync<AlritiaException>(() => own.TestAsync())).Code);
        own.Key = "sk-broke";
        Assert.Equal("own_key_no_credit", (await Assert.ThrowsAsync<AlritiaException>(() => own.ListModelsAsync())).Code);
        // Nothing answers on port 1, so the failure is reported as "network".
        own.Url = "http://127.0.0.1:1/v1";
        Assert.Equal("network", (await Assert.ThrowsAsync<AlritiaException>(() => own.ListModelsAsync())).Code);
    }

    [Fact]
    public async Task RawTurnsAndAnyAuthedRequest()
    {
        var client = await SignedIn();
        // A null memory head starts a new chain; the body is sent as built.
        var raw = await client.RawTurnAsync(JsonValue.NewObject().Set("character", "luna").Set("card", JsonValue.NewObject().Set("id", "card-luna"))
            .Set("text", "give_gold amount=5").Set("memory", JsonValue.NewObject().Set("head", JsonValue.Null)));
        Assert.Equal("accepted", raw["action"]["status"].AsString());
        // Raw turns move Memory.Head like SayAsync does.
        Assert.Equal(raw["id"].AsString(), client.Memory.Head);
        // Any path relative to the service can be requested with the account's authorization.
        var manifest = await client.RequestAsync(HttpMethod.Get, "manifest");
        Assert.Equal("give_gold", manifest["actions"].First()["id"].AsString());
    }
}
