/*
 * Checks the Alritia.Games client in three places: local memory must survive an Export/Import
 * round trip, JsonValue lookups must fall back instead of throwing, and a full turn is checked
 * against a fake HTTP handler. That handler, Answers, replies by request path and records every
 * request, so each test can look at exactly what the client sent.
 */
using System.Net;
using System.Text;
using Alritia.Games;
using Xunit;

namespace Tests;

/// <summary>A test's own answers to the client's requests, and what it was sent.</summary>
sealed class Answers : HttpMessageHandler
{
    /// <summary>
    /// Requests are kept in the order they were sent, so Seen.Last() is always the most recent
    /// turn.
    /// </summary>
    public readonly List<(string Path, string Body, HttpRequestMessage Request)> Seen = new();
    readonly Func<string, JsonValue?, (int, string)> _answer;
    public Answers(Func<string, JsonValue?, (int, string)> answer) => _answer = answer;

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
    {
        // A request with no content is recorded with an empty body.
        var body = request.Content == null ? "" : await request.Content.ReadAsStringAsync(cancel);
        Seen.Add((request.RequestUri!.AbsolutePath, body, request));
        JsonValue.TryParse(body, out var json);
        var (status, text) = _answer(request.RequestUri.AbsolutePath, json);
        // The status number is cast straight to HttpStatusCode, and every reply is labelled as
        // UTF-8 JSON.
        return new HttpResponseMessage((HttpStatusCode)status) { Content = new StringContent(text, Encoding.UTF8, "application/json") };
    }
}

public class LibraryTests
{
    [Fact]
    public void LocalMemoryExportImportKeepsEveryField()
    {
        var from = new AlritiaClient(new AlritiaOptions { ClientId = "test" });
        // The text holds a quote, a newline, a backslash, a tab and non-ASCII characters, so the
        // round trip also proves that escaping is reversed exactly.
        from.LocalMemory.Import(JsonValue.NewArray().Add(JsonValue.NewObject().Set("c", "abigail").Set("v", "conv-1").Set("p", "y1-spring-1")
            .Set("u", "Say \"hi\"\n\\ 你好").Set("r", "Hi!\t").Set("a", "give_gold").Set("ok", true).Set("t", "2026-01-02T03:04:05.0000000Z")).ToString());
        var saved = from.LocalMemory.Export();

        var to = new AlritiaClient(new AlritiaOptions { ClientId = "test" });
        to.LocalMemory.Import(saved);
        Assert.Equal(saved, to.LocalMemory.Export());
        var m = Assert.Single(to.LocalMemory.For("abigail"));
        Assert.Equal("Say \"hi\"\n\\ 你好", m.PlayerSaid);
        Assert.Equal("Hi!\t", m.CharacterSaid);
        Assert.Equal("y1-spring-1", m.Period);

        // Broken text leaves the memory empty rather than throwing.
        to.LocalMemory.Import("[{\"c\":");
        Assert.Equal("[]", to.LocalMemory.Export());
    }

    [Fact]
    public void JsonLookupsOnMissingOrWrongKindsFallBack()
    {
        var v = JsonValue.Parse("{\"a\":[1,2.5,-3e2],\"s\":\"x\",\"n\":null,\"b\":false}");
        // Indexing a missing key, and then indexing its result, gives a null value rather than an
        // exception.
        Assert.True(v["missing"]["deeper"].IsNull);
        Assert.Equal(7, v["s"].AsNumber(7));
        Assert.Equal("fb", v["a"].AsString("fb"));
        Assert.Equal(new[] { 1, 2.5, -300 }, v["a"].Select(x => x.AsNumber()));
        Assert.Empty(v["s"]);
        Assert.False(v["b"].AsBool(true));
        // Numbers are written out again in their normal form, so -3e2 comes back as -300.
        Assert.Equal("{\"a\":[1,2.5,-300],\"s\":\"x\",\"n\":null,\"b\":false}", v.ToString());
        Assert.False(JsonValue.TryParse("{\"a\":1} trailing", out var bad));
        Assert.Null(bad);
    }

    /// <summary>
    /// The store already holds a refresh token, so the client must first swap it for access token
    /// "a" at the token path. Each later turn gets the next id (t1, t2, and so on) from n, and any
    /// other path gets a 404.
    /// </summary>
    static (AlritiaClient, Answers) SignedInClient(Func<JsonValue, JsonValue> turn)
    {
        var store = new MemoryTokenStore();
        store.Save("refresh-1");
        var n = 0;
        var answers = new Answers((path, body) => path switch
        {
            "/api/auth/oauth2/token" => (200, "{\"access_token\":\"a\",\"expires_in\":3600}"),
            "/api/ai/v1/turns" => (200, JsonValue.NewObject().Set("turn", turn(body!).Set("id", "t" + ++n)).ToString()),
            _ => (404, "{}"),
        });
        return (new AlritiaClient(new AlritiaOptions { ClientId = "test", BaseUrl = "http://service.test", TokenStore = store, Language = "English" }, answers), answers);
    }

    [Fact]
    public async Task ATurnCarriesTheCharacterAndKeepsItsConversation()
    {
        // The choices array also holds an object, which the client drops: only "Bye" is expected
        // back.
        var (client, answers) = SignedInClient(req => JsonValue.NewObject().Set("conversation", "c1").Set("text", "Hello, " + req["text"].AsString())
            .Set("choices", JsonValue.NewArray().Add(new JsonValue("Bye")).Add(JsonValue.NewObject()))
            .Set("action", JsonValue.NewObject().Set("id", "give_gold").Set("params", JsonValue.NewObject().Set("amount", 5)).Set("status", "accepted"))
            .Set("outputs", JsonValue.NewObject().Set("friendship_delta", 4)));
        var heads = new List<string>();
        client.Memory.Changed += heads.Add;
        var abigail = client.Character("abigail", CardRef.Hub("card-7"));

        var first = await abigail.SayAsync("hi", new Dictionary<string, object> { ["hearts"] = 3, ["name"] = "Ann", ["rain"] = true },
            new object[] { "invite", Allow.Action("give_gold").Range("amount", 1, 50) }, "y1-spring-1",
            blocked: new Dictionary<string, string> { ["give_item"] = "nothing to give" });

        Assert.Equal("Hello, hi", first.Text);
        Assert.Equal(new[] { "Bye" }, first.Choices);
        Assert.True(first.Action!.Accepted);
        Assert.Equal(5, first.Action.Number("amount"));
        Assert.Equal(4, first.Outputs["friendship_delta"].AsNumber());
        Assert.Equal("c1", abigail.Conversation);
        Assert.Equal("t1", client.Memory.Head);

        var sent = JsonValue.Parse(answers.Seen.Last().Body);
        Assert.Equal("abigail", sent["character"].AsString());
        Assert.Equal("card-7", sent["card"]["id"].AsString());
        // On a first turn there is no conversation and no memory head yet, so both are sent as
        // null.
        Assert.True(sent["conversation"].IsNull);
        Assert.True(sent["memory"]["head"].IsNull);
        Assert.Equal("{\"hearts\":3,\"name\":\"Ann\",\"rain\":true}", sent["inputs"].ToString());
        // A plain string is sent as it is, while Range(1, 50) turns into a params object with min
        // and max.
        Assert.Equal("[\"invite\",{\"id\":\"give_gold\",\"params\":{\"amount\":{\"min\":1,\"max\":50}}}]", sent["allow"].ToString());
        Assert.Equal("nothing to give", sent["blocked"]["give_item"].AsString());
        Assert.Equal("y1-spring-1", sent["period"].AsString());
        Assert.Equal("English", sent["language"].AsString());
        Assert.False(sent["stream"].AsBool(true));
        Assert.False(sent.Has("ownKey"));
        Assert.Equal("Bearer a", answers.Seen.Last().Request.Headers.Authorization!.ToString());

        // The report goes with the next turn only, and the conversation and head carry on.
        abigail.Report(first, true, "the player received 5g");
        await abigail.SayAsync("thanks");
        sent = JsonValue.Parse(answers.Seen.Last().Body);
        Assert.Equal("c1", sent["conversation"].AsString());
        Assert.Equal("t1", sent["memory"]["head"].AsString());
        Assert.Equal("[{\"action\":\"give_gold\",\"applied\":true,\"note\":\"the player received 5g\"}]", sent["results"].ToString());

        // Ending the conversation clears both the conversation id and any queued results, but the
        // memory head goes on. Changed fires once per turn, which gives t1, t2 and t3.
        abigail.EndConversation();
        await abigail.SayAsync("again");
        sent = JsonValue.Parse(answers.Seen.Last().Body);
        Assert.True(sent["conversation"].IsNull);
        Assert.False(sent.Has("results"));
        Assert.Equal(new[] { "t1", "t2", "t3" }, heads);
    }
}
