using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests;

/// <summary>The mod's menus and its save-bound jobs, in the game stand-in.</summary>
public class SettingsTests
{
    /// <summary>
    /// Reads the file on each call, so it sees only saved values; JSON strings come back unquoted
    /// and a boolean as "false".
    /// </summary>
    static string Setting(string name) => JsonNode.Parse(File.ReadAllText(Game.Config))![name]!.ToString();

    /// <summary>What is drawn, once it shows the text (10 s at most): answers from the service come when they come.</summary>
    static async Task<string> Screen(string shows = "")
    {
        // Up to 61 screen reads with "wait 10" between them; the empty default pattern matches at
        // once. If the pattern never appears, the last screen is returned and the assertion
        // reports it.
        for (var i = 0; ; i++)
        {
            var screen = await Game.Do("screen");
            if (Regex.IsMatch(screen, shows) || i == 60) return screen;
            await Game.Do("wait 10");
        }
    }

    [Fact]
    public async Task SettingsOpenThreeWaysAndTheirPagesWork()
    {
        await Game.NewGame();
        await Game.OwnKey("sk-good");
        Assert.Contains("(menu: SettingsMenu)", await Game.Do("key F9", "wait 2"));
        // Escape closes the menu F9 opened; E opens the game menu, whose "Open settings" puts the
        // settings over it.
        await Game.Do("key Escape", "key E", "wait 2");
        Assert.Contains("(menu: SettingsMenu over GameMenu)", await Game.Click("Open settings"));

        await Game.Click("Help");
        await Game.Click("Common questions");
        await Game.Click("How do I talk to someone?");
        Assert.Contains("Walk up to a villager and press Q", await Screen());
        // Each Escape goes back one page, so two return from an answer to the Help page.
        await Game.Do("key Escape", "key Escape");
        await Game.Click("What's new");
        await Game.Click("v1.0.0");
        Assert.Contains("First release.", await Screen());
        await Game.Do("key Escape", "key Escape");
        await Game.Click("What is Alritia?");
        Assert.Contains("Alritia is a platform for AI characters.", await Screen());

        await Game.Do("key Escape");
        await Game.Click("Chat settings");
        // The option waits for the next key; pressing T sets it and saves it to the config at
        // once.
        await Game.Click("Talk key");
        Assert.Contains("press a key...", await Screen());
        Assert.Contains("Talk key: T", await Game.Do("key T", "screen"));
        Assert.Equal("T", Setting("TalkKey"));
        await Game.Click("Show the key over villagers");
        await Game.Click("Friendship from talking, per day");
        var chat = await Screen();
        Assert.Contains("Off", chat);
        Assert.Contains("up to 100 pts", chat);
        Assert.Equal("false", Setting("ShowHint"));
        // Closes three levels of menus, then resets and saves so the talk key is back to Q on
        // disk.
        await Game.Do("key Escape", "key Escape", "key Escape", "gmcm reset", "gmcm save");
    }

    [Fact]
    public async Task OwnKeyModelsPasteAndTheConnectionTest()
    {
        await Game.NewGame();
        await Game.OwnKey("sk-good");
        await Game.Do("key F9", "wait 2");
        await Game.Click("Model");
        var models = await Screen("stand-in-mini");
        Assert.Contains("stand-in-mini", models);
        await Game.Click("stand-in-mini");
        Assert.Equal("stand-in-mini", Setting("OwnModel"));
        await Game.Click("Model");
        // A pasted id is saved as it is, whether or not the list offers it.
        await Game.Do("clipboard my-model");
        await Game.Click("Paste a model id");
        Assert.Equal("my-model", Setting("OwnModel"));
        await Game.Do("key Escape");
        await Game.Click("Test the connection");
        // The test uses the pasted "my-model".
        Assert.Matches("All good: my-model answered in [0-9]+ ms", await Screen("All good"));

        // Another provider clears the model; one that can't list shows its own catalogue.
        await Game.Click("Provider");
        await Game.Click("OpenRouter");
        // Changing the provider empties the saved model.
        Assert.Equal("", Setting("OwnModel"));
        Assert.Contains("deepseek/deepseek-v4.1-flash", await Screen());
        await Game.Click("Model");
        Assert.Contains("google/gemini-3.8-flash", await Screen());
        await Game.Do("key Escape", "key Escape");
    }

    [Fact]
    public async Task TheAccountPageShowsTheWalletLinksTheServiceAndSignsOut()
    {
        await Game.NewGame();
        await Game.SignIn();
        // The connection test reports the balance set on the service, so 7 must show.
        Game.Service.Balance = 7;
        await Game.Do("key F9", "wait 2");
        await Game.Click("Test the connection");
        Assert.Matches("All good: [0-9]+ ms, 7 mushies", await Screen("All good"));
        await Game.Click("Model");
        // Models the plan does not cover are marked and polled for; the standard one can still be
        // chosen and saved.
        Assert.Contains("needs a plan", await Screen("needs a plan"));
        await Game.Click("Alritia Standard");
        Assert.Equal("alritia-standard", Setting("Model"));
        // The username button opens the account page, which shows the wallet.
        await Game.Click("player");
        Assert.Contains("7 mushies", await Screen("7 mushies"));

        // With no browser to hand it to, the address shows: the service in use.
        var path = Environment.GetEnvironmentVariable("PATH")!;
        // Dropping the PATH entries that end in StardewValley leaves the mod no browser to start;
        // the finally restores PATH even if the assertion fails.
        Environment.SetEnvironmentVariable("PATH", string.Join(':', path.Split(':').Where(p => !p.EndsWith("StardewValley"))));
        try { Assert.Contains("HUD: " + Game.Service.Url + "/app/quests", await Game.Click("Daily quests", "HUD:")); }
        finally { Environment.SetEnvironmentVariable("PATH", path); }

        // Signing out returns the page to its sign-in button with a notice.
        await Game.Click("Sign out");
        var signedOut = await Screen();
        Assert.Contains("Sign in / sign up with Alritia", signedOut);
        Assert.Contains("Signed out.", signedOut);
        await Game.Do("key Escape", "gmcm reset");
    }

    [Fact]
    public async Task QrSignInShowsTheCodeAndStopsWhenClosed()
    {
        await Game.NewGame();
        await Game.SignIn();
        // Signing out first makes the menu offer sign-in again.
        await Game.Do("alritia_stardew_signout", "key F9", "wait 2");
        await Game.Click("Sign in / sign up with Alritia");
        // The pattern waits for ") " followed by a six-character code and a newline, the form the
        // capture below reads.
        var qr = await Game.Click("No browser on this device? Scan with your phone") + await Screen(@"\) [A-Z0-9]{6}\n");
        Assert.Contains("Waiting for you to sign in", qr);
        var code = Regex.Match(qr, @"\) ([A-Z0-9]{6})\n").Groups[1].Value;
        using var browser = new HttpClient();
        // Posting the code with "allow" to /link approves it as a phone would; the mod's wait then
        // ends with a HUD note.
        await browser.PostAsync(Game.Service.Url + "/link", new FormUrlEncodedContent(new Dictionary<string, string> { ["code"] = code, ["decision"] = "allow" }));
        Assert.Contains("HUD: Signed in to Alritia", await Game.Until("HUD: Signed in"));

        // Closed while waiting: approving afterwards signs no one in.
        await Game.Do("key Escape", "alritia_stardew_signout", "key F9", "wait 2");
        await Game.Click("Sign in / sign up with Alritia");
        qr = await Game.Click("No browser on this device? Scan with your phone") + await Screen(@"\) [A-Z0-9]{6}\n");
        code = Regex.Match(qr, @"\) ([A-Z0-9]{6})\n").Groups[1].Value;
        // The QR page is closed before the approval, so the late "allow" must sign no one in
        // within 120 waits.
        await Game.Do("key Escape");
        await browser.PostAsync(Game.Service.Url + "/link", new FormUrlEncodedContent(new Dictionary<string, string> { ["code"] = code, ["decision"] = "allow" }));
        Assert.DoesNotContain("Signed in", await Game.Do("wait 120"));
        await Game.Do("key Escape");
    }

    [Fact]
    public async Task MemoriesAreKeptWithTheSave()
    {
        // The same check runs with an own key and with an account.
        foreach (var own in new[] { true, false })
        {
            await Game.NewGame();
            if (own) await Game.OwnKey("sk-good");
            else await Game.SignIn();
            await Game.Do("face Abigail");
            await Game.Talk("remember the blue shell");
            await Game.Do("key Q", "wait 2");
            await Game.Click("Give a gift");
            await Game.Click("Parsnip", "(menu: DialogueBox)");
            await Game.Until("[question]", "key Enter");
            await Game.Do("answer 6");
            // Sleeping saves the day; words said after it are lost when "title" and "load" return
            // to that save.
            await Game.Do("sleep", "face Abigail");
            await Game.Talk("unsaved words");
            await Game.Do("title", "load", "key F9", "wait 2");

            await Game.Click("What they remember");
            await Game.Click("Abigail");
            // Polls until at least one "You: " line is drawn.
            var memories = await Screen("You: ");
            Assert.Contains("You: remember the blue shell", memories);
            Assert.Contains("You: (gave a gift)", memories);
            Assert.DoesNotContain("unsaved words", memories);
            await Game.Do("key Escape", "key Escape", "key Escape");
        }
    }

    [Fact]
    public async Task AContentPacksPagesAndRulesReachTheTurn()
    {
        await Game.NewGame();
        await Game.SignIn();
        await Game.Do("face Abigail");
        await Game.Talk("hello");
        // The turn's card carries these entries in this exact order.
        var entries = Game.Service.LastRequest["card"]["world"]["entries"].Select(e => e["id"].AsString()).ToList();
        Assert.Equal(new[] { "tastes", "pack-who", "pack--ag--moody-abigail-about", "pack-everyone-0" }, entries);
        var allow = Game.Service.LastRequest["allow"].ToString();
        // The pack's limits reach the turn as allow rules: gold at most 10, and only Amethyst as a
        // gift.
        Assert.Contains("{\"id\":\"give_gold\",\"params\":{\"amount\":{\"max\":10}}}", allow);
        Assert.Contains("{\"id\":\"give_item\",\"params\":{\"item\":{\"enum\":[\"Amethyst\"]}}}", allow);
        Assert.Equal("busy this week", Game.Service.LastRequest["blocked"]["invite"].AsString());
        // Actions that are blocked or outside the allow rules are told to the player as not done;
        // the Amethyst gift is handed over.
        Assert.Contains("didn't actually do it", await Game.Talk("invite place=saloon"));
        Assert.Contains("didn't actually hand anything over", await Game.Talk("give_item item=Salmon"));
        Assert.Contains("Backpack: + Amethyst", await Game.Talk("give_item item=Amethyst"));

        // Emily has only the "*" floor.
        await Game.Do("face Emily");
        await Game.Talk("hello");
        // Emily gets the "*" floor: gold up to 100 and invite allowed, and her first entry is
        // "profile".
        Assert.Contains("{\"id\":\"give_gold\",\"params\":{\"amount\":{\"max\":100}}}", Game.Service.LastRequest["allow"].ToString());
        Assert.Contains("\"invite\"", Game.Service.LastRequest["allow"].ToString());
        Assert.Equal("profile", Game.Service.LastRequest["card"]["world"]["entries"].First()["id"].AsString());
    }

    [Fact]
    public async Task GenericModConfigMenuChangesAndSavesTheKeys()
    {
        await Game.NewGame();
        await Game.OwnKey("sk-good");
        // A GMCM change counts only once "gmcm save" writes it.
        await Game.Do("gmcm set Talk key T", "gmcm save");
        Assert.Equal("T", Setting("TalkKey"));
        // The new key must open the talk box.
        Assert.Contains("(menu: TextInputMenu)", await Game.Do("face Abigail", "key T", "wait 2"));
        // Resetting and saving puts Q back on disk for other tests.
        await Game.Do("key Escape", "gmcm reset", "gmcm save");
        Assert.Equal("Q", Setting("TalkKey"));
    }
}
