using System.Text.Json.Nodes;
using AlritiaService;
using StardewValley;

namespace Tests;

/// <summary>One game stand-in for the whole run (the game's state is static): the host with the mod
/// in a Mods folder, its developer bridge on, the service stand-in beside it.</summary>
static class Game
{
    static readonly List<string> Lines = new();
    static readonly Lazy<Task> Started = new(() => Task.Run(Start));
    public static Service Service { get; private set; } = null!;
    public static readonly ServiceSettings Settings = new() { OwnKeys = new[] { "sk-good" }, KeysWithoutCredit = new[] { "sk-broke" } };
    public static Host Host { get; private set; } = null!;
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "alritia-game-" + Guid.NewGuid().ToString("N")[..8]);
    public static readonly string ModFolder = Path.Combine(Root, "Mods", "AlritiaGamesStardew");
    public static string Config => Path.Combine(ModFolder, "config.json");

    static async Task Start()
    {
        // The sign-in token lives under the user's config folder: here, under the test's own.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        Directory.CreateDirectory(ModFolder);
        Directory.CreateDirectory(Path.Combine(Root, "Saves"));
        Directory.CreateDirectory(Path.Combine(Root, "config"));
        // A content pack: Abigail's own page and rules over the "*" floor for everyone.
        var pack = Directory.CreateDirectory(Path.Combine(Root, "Mods", "[AG] Moody Abigail")).FullName;
        File.WriteAllText(Path.Combine(pack, "manifest.json"), "{\"Name\":\"Moody Abigail\",\"Author\":\"tests\",\"Version\":\"1.0.0\",\"UniqueID\":\"tests.MoodyAbigail\",\"ContentPackFor\":{\"UniqueID\":\"Alritia.Stardew\"}}");
        File.WriteAllText(Path.Combine(pack, "alritia-pack.json"), """
            { "Everyone": "Pelican Town has a new bakery.",
              "Villagers": {
                "*": { "Actions": { "give_gold": { "Range": { "amount": { "Max": 100 } } } } },
                "abigail": { "About": "Abigail is in a gloomy mood this week.", "Replace": true,
                  "Actions": { "give_gold": { "Range": { "amount": { "Max": 10 } } }, "give_item": { "Only": { "item": [ "Amethyst" ] } },
                               "invite": { "Off": true, "Reason": "busy this week" } } } } }
            """);
        foreach (var file in new[] { "manifest.json", "alritia-manifest.json", "AlritiaGamesStardew.dll" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(ModFolder, file));
        Settings.ManifestFile = Path.Combine(ModFolder, "alritia-manifest.json");
        Service = await AlritiaService.Service.StartAsync(Settings);
        // The system's browser command is the game stand-in's, which visits the page.
        var repo = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(repo, "AlritiaGames.slnx"))) repo = Path.GetDirectoryName(repo)!;
        Environment.SetEnvironmentVariable("PATH", Path.Combine(repo, "stubs", "StardewValley") + ":" + Environment.GetEnvironmentVariable("PATH"));
        File.WriteAllText(Config, new JsonObject { ["BaseUrl"] = Service.Url, ["DevBridge"] = true, ["Provider"] = "Custom",
            ["ApiUrl"] = Service.Url + "/v1", ["ApiKey"] = "sk-good", ["OwnModel"] = "stand-in-chat" }.ToJsonString());
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(Root, true); } catch { } };
        Host = Host.Launch(new HostSettings { ModsFolder = Path.Combine(Root, "Mods"), SavesFolder = Path.Combine(Root, "Saves") }, line => { lock (Lines) Lines.Add(line); });
    }

    public static string Output { get { lock (Lines) return string.Join("\n", Lines); } }
    static int Count { get { lock (Lines) return Lines.Count; } }
    static string Since(int start) { lock (Lines) return string.Join("\n", Lines.Skip(start)); }

    /// <summary>Runs the commands one after another and gives back what the player saw meanwhile.</summary>
    public static async Task<string> Do(params string[] commands)
    {
        await Started.Value;
        var start = Count;
        foreach (var command in commands) await Host.Send(command);
        await Host.Until(() => true);
        return Since(start);
    }

    /// <summary>What the player sees from now until the text appears (or 10 s pass).</summary>
    public static async Task<string> Until(string text, params string[] commands)
    {
        await Started.Value;
        var start = Count;
        foreach (var command in commands) await Host.Send(command);
        await Host.Until(() => Since(start).Contains(text), 600);
        return Since(start);
    }

    /// <summary>Clicks the first text drawn last frame that is (or holds) the label, as a player would;
    /// then waits for <paramref name="until"/> to be seen, when given.</summary>
    public static async Task<string> Click(string label, string until = null)
    {
        var screen = await Do("screen");
        var texts = screen.Split('\n').Where(l => l.StartsWith("  (")).Select(l => (Line: l, Text: l[(l.IndexOf(") ") + 2)..])).ToList();
        var line = texts.FirstOrDefault(t => t.Text == label).Line ?? texts.First(t => t.Text.Contains(label)).Line;
        var at = line.Trim()[1..line.Trim().IndexOf(')')].Split(',');
        var click = $"click {int.Parse(at[0]) + 10} {int.Parse(at[1]) + 10}";
        return until == null ? await Do(click, "wait 2") : await Until(until, click);
    }

    /// <summary>The mod's settings: Alritia as the provider, signed in through the browser.</summary>
    public static async Task SignIn()
    {
        // Signed out first, so the sign-in is fresh whatever an earlier test did to the tokens or the wallet.
        Service.Balance = 50;
        await Do("alritia_stardew_signout", "alritia_stardew_settings", "wait 2");
        await Click("Provider");
        await Click("Alritia");
        await Click("Sign in / sign up with Alritia");
        await Click("Sign in / sign up in the browser", "HUD: Signed in to Alritia");
        await Do("wait 10", "key Escape", "wait 2");
    }

    /// <summary>Waits (10 s at most) until the player has seen the text, at any time.</summary>
    public static Task Seen(string text) => Host.Until(() => Output.Contains(text), 600);

    /// <summary>The mod's settings: the player's own key at the service stand-in's endpoint.</summary>
    public static async Task OwnKey(string key)
    {
        await Do("alritia_stardew_settings", "wait 2");
        await Click("Provider");
        // Custom is on the second page of providers.
        if (!(await Do("screen")).Contains("Custom (OpenAI-compatible)")) await Click("Next page");
        await Click("Custom (OpenAI-compatible)");
        await Do("clipboard " + key);
        await Click("API Key");
        await Do("key Escape", "wait 2");
    }

    /// <summary>Says the words to the villager faced, reads the line and waits for the choices.</summary>
    public static async Task<string> Say(string words, string open = "key Q") =>
        await Until("(menu: DialogueBox)", open, "type " + words, "key Enter") + await Until("[question]", "key Enter");

    /// <summary>A whole exchange with the villager faced: the words said, the line read, then
    /// Goodbye from the choices. <paramref name="open"/> is how the text box is reached.</summary>
    public static async Task<string> Talk(string words, string open = "key Q")
    {
        var text = await Say(words, open);
        var bye = System.Text.RegularExpressions.Regex.Match(text, @"(\d)\) Goodbye\.").Groups[1].Value;
        return text + await Do("answer " + bye);
    }

    /// <summary>A new save: spring 1, nothing read, no memory.</summary>
    public static async Task<string> NewGame()
    {
        await Started.Value;
        File.Delete(Path.Combine(Root, "Saves", "save.json"));
        return await Do("load");
    }
}
