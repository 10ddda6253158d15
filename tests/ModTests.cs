/*
 * Drives the mod through the host's text commands and checks what it prints, what it writes to its
 * config file and what it answers through a file bridge. Each test awaits Game commands in order
 * and asserts on the text they return or on Game.Output. Tests that play first call Game.NewGame.
 * Settings a test changes are put back before it ends. The bridge test writes a batch of commands
 * to cmd.txt and polls out.txt for a marker, so each batch must end with a command whose answer
 * holds that marker.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace Tests;

/// <summary>The mod as the host loads it: its start, letter, hint, console commands and developer bridge.</summary>
public class ModTests
{
    [Fact]
    public async Task TheModLoadsWithItsConfigCommandsAndMenuOptions()
    {
        // A wait runs first because the load line is read from Game.Output directly, not from a
        // command's answer.
        await Game.Do("wait 1");
        Assert.Contains("[SMAPI] Loaded Alritia Games 1.0.0", Game.Output);
        // The config is read from disk, so the defaults must have been saved, not only held in
        // memory.
        var config = JsonNode.Parse(File.ReadAllText(Game.Config))!;
        Assert.Equal("Q", (string?)config["TalkKey"]);
        Assert.Equal("1.0.0", (string?)config["SeenVersion"]);
        var help = await Game.Do("help");
        Assert.Contains("alritia_stardew_signout, alritia_stardew_settings", help);
        var options = await Game.Do("gmcm list");
        Assert.Contains("Talk key: Q", options);
        Assert.Contains("Friendship from talking, per day: 60 (60) [0..1000 step 20]", options);
    }

    [Fact]
    public async Task TheWelcomeLetterWaitsInTheMailboxUntilRead()
    {
        await Game.NewGame();
        // The letter is expected only after the first night; the second "mail" finds the box
        // empty, and a further night must not deliver it again.
        await Game.Do("sleep");
        var read = await Game.Do("mail", "mail");
        Assert.Contains("[letter] A letter from Lewis", read);
        Assert.Contains("Walk up to anyone and press Q to talk", read);
        Assert.Contains("The mailbox is empty.", read);
        Assert.Contains("The mailbox is empty.", await Game.Do("sleep", "mail"));
    }

    [Fact]
    public async Task FacingSomeoneNewShowsTheTalkKeyOnce()
    {
        await Game.NewGame();
        var abigail = await Game.Until("(above Abigail's head) Q: talk", "face Abigail");
        Assert.Contains("(above Abigail's head) Q: talk", abigail);
        // The hint is shown once per villager, so facing Abigail again brings no hint.
        Assert.DoesNotContain("above Abigail's head", await Game.Do("wait 60"));
        var emily = await Game.Until("(above Emily's head)", "face Emily");
        Assert.Contains("(above Emily's head) Q: talk", emily);
        // With the option off, neither villager gets a hint; "gmcm reset" turns it back on for
        // later tests.
        await Game.Do("gmcm set Show the talk key over villagers false", "face Abigail", "wait 30");
        Assert.DoesNotContain("above Abigail's head", await Game.Do("face Emily", "wait 30"));
        await Game.Do("gmcm reset");
    }

    [Fact]
    public async Task TheConsoleCommandsOpenSettingsAndSignOut()
    {
        await Game.NewGame();
        var opened = await Game.Do("alritia_stardew_settings", "wait 2", "screen");
        Assert.Contains("screen: SettingsMenu", opened);
        Assert.Contains("Provider", opened);

        // A made-up token file under Game.Root stands for a signed-in account; signing out must
        // delete it.
        var token = Path.Combine(Game.Root, "config", "Alritia", "Alritia.Stardew", "account.token");
        Directory.CreateDirectory(Path.GetDirectoryName(token)!);
        File.WriteAllText(token, "refresh-token");
        await Game.Do("key Escape", "alritia_stardew_signout", "wait 5");
        Assert.False(File.Exists(token));
    }

    [Fact]
    public async Task BridgeCommandsActAndAnswerInOutTxt()
    {
        await Game.NewGame();
        var bridge = Path.Combine(Game.ModFolder, "bridge");
        var outTxt = Path.Combine(bridge, "out.txt");
        // Writes the whole batch at once and polls out.txt until it contains the marker, then
        // returns the file's full text.
        async Task<string> Bridge(string commands, string until)
        {
            File.WriteAllText(Path.Combine(bridge, "cmd.txt"), commands);
            await Game.Host.Until(() => File.ReadAllText(outTxt).Contains(until), 600);
            return File.ReadAllText(outTxt);
        }

        await Game.Do("alritia_stardew_settings", "wait 2");
        var shot = Path.Combine(bridge, "menu.png");
        // "bogus" is answered as unknown while the later click still runs and is reported.
        var said = await Bridge("freeze on\ncursor off\nshot menu.png\nflash\nbogus\nclick Chat settings\n", "sync wall=");
        Assert.Contains("clock frozen", said);
        Assert.Contains("cursor hidden", said);
        Assert.Contains("sync wall=", said);
        Assert.Contains("unknown command: bogus", said);
        Assert.Contains("clicked Chat settings", said);
        // The screenshot must be a real image: its first four bytes are the PNG file signature.
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(shot)[..4]);
        Assert.Contains("Talk key", await Game.Do("screen"));
        // With the clock frozen, 60 waits after closing both menus leave the time at 6:00 am.
        var time = await Game.Do("key Escape", "key Escape", "wait 60", "status");
        Assert.Contains("6:00 am", time);

        // Typed into the open text box by the bridge, then sent as the ok button would.
        await Game.OwnKey("sk-good");
        await Game.Do("face Abigail", "key Q");
        // "type" fills the text box that Q opened; the marker waits until the bridge reports the
        // text as sent.
        said = await Bridge("type hello there\n", "said: hello there");
        Assert.Contains("typing: hello there", said);
        await Game.Seen("[Abigail] Abigail listens. \"hello there\"");
        Assert.Contains("[Abigail] Abigail listens. \"hello there\"", Game.Output);
        // Unfreezes the clock and shows the cursor again so later tests start from a normal game.
        await Bridge("freeze off\ncursor on\n", "cursor shown");
    }
}
