// Example: sign in to Alritia, show the account, then talk to a character from typed lines.
//   dotnet run --project 001_AlritiaGames/example -- http://127.0.0.1:5080 [--qr] [--card ID | --inline NAME] [--own-key KEY [--own-url URL] [--own-model ID]]
using Alritia.Games;

// The first argument is taken as the server URL only when it isn't a flag, so running with just
// "--qr" keeps the local default.
var url = args.Length > 0 && !args[0].StartsWith("--") ? args[0] : "http://127.0.0.1:5080";
// Option gives the word after a flag, or null when the flag is absent or is the last argument;
// with args ["--card"], Option("--card") is null.
string Option(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;

var options = new AlritiaOptions
{
    ClientId = "example", BaseUrl = url, UserAgent = "Example/1.0",
    // No browser here: the sign-in page is printed for the player to open.
    OpenBrowser = page => Console.WriteLine("Open this page to sign in:\n  " + page),
};
// With --own-key the example never signs in, and the endpoint defaults to the server URL plus
// "/v1".
if (Option("--own-key") is { } key)
    options.OwnKey = new OwnKeyApi { Key = key, Url = Option("--own-url") ?? url + "/v1", Model = Option("--own-model") ?? "stand-in-chat" };
using var client = new AlritiaClient(options);

// A declined sign-in or a refused key is printed as the talk loop prints errors, and ends the example.
try
{
    if (options.OwnKey == null)
    {
        if (args.Contains("--qr"))
        {
            var link = await client.StartQrSignInAsync();
            Console.WriteLine($"Scan the code or open {link.VerificationUri} and type {link.UserCode}  ({link.Url})");
            // Each printed line packs two QR rows into one character: dark on top only gives ▀,
            // dark below only gives ▄, both give █.
            for (var row = 0; row < link.Qr.Size; row += 2)
                Console.WriteLine(string.Concat(Enumerable.Range(0, link.Qr.Size).Select(col =>
                    (link.Qr.IsDark(row, col), link.Qr.IsDark(row + 1, col)) switch { (true, true) => '█', (true, false) => '▀', (false, true) => '▄', _ => ' ' })));
            // The account reads below run only after this wait returns.
            await link.WaitAsync();
        }
        else await client.SignInWithBrowserAsync();

        var me = await client.GetAccountAsync();
        Console.WriteLine($"Signed in as {me.Name} (@{me.Username}), plan {me.Plan}, {me.Balance} mushies.");
        foreach (var m in await client.GetModelsAsync())
            Console.WriteLine($"  model {m.Id}: {m.Name} [{m.Tier}]{(m.Available ? "" : " needs a plan")}{(m.IsDefault ? " (default)" : "")}");
        foreach (var c in await client.GetCardsAsync())
            Console.WriteLine($"  card {c.Id}: {c.Name}, {c.Description}");
    }
    else
    {
        // The manifest is set only on the own-key path. It declares one action, give_gold, whose
        // amount runs from 1 to 100, and one output, friendship_delta, from -20 to 20.
        options.Manifest = JsonValue.Parse("{\"actions\":[{\"id\":\"give_gold\",\"params\":{\"amount\":{\"type\":\"number\",\"min\":1,\"max\":100}}}],"
            + "\"outputs\":[{\"id\":\"friendship_delta\",\"type\":\"number\",\"min\":-20,\"max\":20}]}");
        foreach (var id in await options.OwnKey.ListModelsAsync()) Console.WriteLine("  own model " + id);
    }
}
catch (AlritiaException e)
{
    Console.WriteLine($"! {e.Message} ({e.Code})");
    return;
}

// When both --inline and --card are given, --inline wins here and in the character id below.
var card = Option("--inline") is { } name
    ? CardRef.Inline(JsonValue.NewObject().Set("name", name).Set("entries", JsonValue.NewArray()))
    : CardRef.Hub(Option("--card") ?? "card-luna");
var character = client.Character((Option("--inline") ?? Option("--card") ?? "card-luna").ToLowerInvariant(), card);
Console.WriteLine("Say something (an empty line ends):");
// The loop ends on an empty line, or at end of input, where ReadLine gives null and fails the
// pattern.
while (Console.ReadLine() is { Length: > 0 } line)
{
    try
    {
        var shown = 0;
        // The code treats the callback's text as everything so far and prints only the new tail.
        // For example, "Hel" then "Hello" prints "Hel", then "lo". Math.Min keeps the slice in
        // range if a shorter text arrives.
        var turn = await character.SayAsync(line, onText: text => { Console.Write(text[Math.Min(shown, text.Length)..]); shown = text.Length; });
        Console.WriteLine();
        for (var i = 0; i < turn.Choices.Count; i++) Console.WriteLine($"  {i + 1}. {turn.Choices[i]}");
        if (turn.Action != null) Console.WriteLine("  action: " + turn.Action);
        if (turn.Outputs.Count > 0) Console.WriteLine("  outputs: " + turn.Outputs);
        Console.WriteLine(turn.OwnKey ? "  (own key)" : $"  cost {turn.Cost}, balance {turn.Balance}");
    }
    catch (AlritiaException e) { Console.WriteLine($"! {e.Message} ({e.Code}){(e.NeedsMushies ? " - out of mushies" : "")}"); }
}
