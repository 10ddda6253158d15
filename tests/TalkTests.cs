using System.Text.Json.Nodes;
using Xunit;

namespace Tests;

/// <summary>Talking to villagers in the game stand-in, through the mod as Valley wires it.</summary>
public class TalkTests
{
    [Fact]
    public async Task AnOwnKeyTalkGoesFromTheKeyToTheLineAndItsChoices()
    {
        await Game.NewGame();
        await Game.OwnKey("sk-good");
        await Game.Do("face Abigail");
        var talk = await Game.Say("hi everyone");
        Assert.Contains("[Abigail] Abigail listens. \"hi everyone\"", talk);
        Assert.Contains("1) Tell me more about everyone.", talk);
        Assert.Contains("4) (Say something else...)", talk);
        Assert.Contains("6) Goodbye.", talk);

        // A suggested reply is said for the player; "say something else" opens the box again.
        Assert.Contains("\"Tell me more about everyone.\"", await Game.Until("[question]", "answer 1", "wait 30", "key Enter"));
        Assert.Contains("(menu: TextInputMenu)", await Game.Do("answer 4", "wait 2"));
        // Blank text ends the talk, and the villager's own line waits as before.
        await Game.Do("key Enter", "wait 2");
        // With the talk over, the villager's usual line is shown again.
        Assert.Contains("[Abigail] I love the rain.", await Game.Do("key X"));
    }

    [Fact]
    public async Task FailuresAreShownToThePlayer()
    {
        await Game.NewGame();
        // A refused key is reported as a "[game]" line; Enter closes each message before the next
        // case.
        await Game.OwnKey("sk-wrong");
        await Game.Do("face Emily");
        Assert.Contains("[game] Your API key was turned down. Press F9 to check it.", await Game.Until("[game]", "key Q", "type hi", "key Enter"));
        await Game.Do("key Enter");
        await Game.OwnKey("sk-broke");
        Assert.Contains("[game] Your API key has no credit left.", await Game.Until("[game]", "key Q", "type hi", "key Enter"));
        await Game.Do("key Enter");

        // Signed in with no mushies the turn fails; after both tokens die, the sign-in menu opens.
        await Game.SignIn();
        Game.Service.Balance = 0;
        Assert.Contains("[game] You're out of mushies on Alritia.", await Game.Until("[game]", "key Q", "type hi", "key Enter"));
        await Game.Do("key Enter");
        Game.Service.RevokeRefreshTokens();
        Game.Service.ExpireAccessTokens();
        Assert.Contains("(menu: SignInMenu)", await Game.Until("SignInMenu", "key Q", "type hi", "key Enter"));
        await Game.Do("key Escape");
    }

    [Fact]
    public async Task EscapeWhileThinkingCancelsTheTurn()
    {
        await Game.NewGame();
        await Game.OwnKey("sk-good");
        // A 1500 ms think keeps the turn pending when Escape arrives after "wait 5".
        Game.Settings.ThinkMilliseconds = 1500;
        try
        {
            await Game.Do("face Lewis", "key Q", "type are you there", "key Enter", "wait 5");
            var after = await Game.Do("key Escape", "wait 150", "screen");
            // The cancelled reply never appears and no menu is left open.
            Assert.DoesNotContain("[Lewis] Lewis listens", after);
            Assert.Contains("screen: no menu", after);
            // The talk has ended: Lewis's own lines are back, and a line the game opens is left open.
            Assert.Contains("[Lewis] Good to see you out and about", await Game.Do("key X", "wait 2"));
            // After the talk, a line the game opens stays on screen; mid-talk ones are closed, as
            // tested below.
            Assert.Contains(") Hello there", await Game.Do("key Enter", "key Enter", "speak Abigail Hello there", "wait 30", "screen"));
        }
        finally { Game.Settings.ThinkMilliseconds = 0; }
    }

    [Fact]
    public async Task GiftsLeaveTheBackpackAndKeepToTheGamesRules()
    {
        await Game.NewGame();
        await Game.OwnKey("sk-good");
        await Game.Do("face Abigail", "key Q", "wait 2");
        await Game.Click("Give a gift");
        // Items that cannot be given are marked "(no)".
        Assert.Contains("(no) Axe", await Game.Do("screen"));
        // A favourite gift: +80 friendship, the item leaves the backpack and the reply notes it is
        // a favourite.
        var given = await Game.Click("Diamond", "(menu: DialogueBox)") + await Game.Until("[question]", "key Enter");
        Assert.Contains("Friendship with Abigail: +80", given);
        Assert.Contains("Backpack: - Diamond", given);
        Assert.Contains("HUD: Gave Abigail Diamond", given);
        Assert.Contains("To you it is one of your favourite things", given);

        // Once a day: from the choices, a second gift is refused and stays in the backpack.
        await Game.Do("answer 5", "wait 2");
        var refused = await Game.Click("Daffodil", "(menu: DialogueBox)");
        Assert.Contains("HUD: Abigail can't take any more gifts right now", refused);
        Assert.Contains("you already got a gift from the player today", refused);
        // The refused Daffodil is still in the backpack.
        Assert.Contains("Daffodil", await Game.Do("key Enter", "answer 6", "status"));

        // Twice a week: the second day takes one more, the third refuses it.
        await Game.Do("sleep", "face Abigail", "key Q", "wait 2");
        await Game.Click("Give a gift");
        await Game.Click("Daffodil", "(menu: DialogueBox)");
        await Game.Do("key Enter", "answer 6", "sleep", "face Abigail", "key Q", "wait 2");
        await Game.Click("Give a gift");
        refused = await Game.Click("Parsnip", "(menu: DialogueBox)");
        Assert.Contains("you already got two gifts from the player this week", refused);
        await Game.Do("key Enter", "answer 6");
    }

    [Fact]
    public async Task TheVillagersActionsHappenInTheGame()
    {
        await Game.NewGame();
        await Game.OwnKey("sk-good");
        await Game.Do("face Emily");
        Assert.Contains("Backpack: + Salmon x1", await Game.Say("give_item item=Salmon"));
        // After these item commands, the next item given is expected to land on the ground.
        await Game.Do("item 16", "item 20", "item 22", "item 66", "item 128", "item 613", "item 724");
        var full = await Game.Say("give_item item=Pizza", "answer 4");
        Assert.Contains("Pizza drops on the ground.", full);
        Assert.Contains("HUD: Backpack full: Pizza is on the ground", full);
        // Own key: the manifest wants four hearts for gold.
        Assert.Contains("HUD: Emily didn't actually hand anything over.", await Game.Until("(menu: DialogueBox)", "answer 4", "type give_gold amount=50", "key Enter"));
        await Game.Do("key Enter", "wait 2", "answer 3");

        // Through the account too; the next day, with four hearts in the save, she hands it over.
        await Game.SignIn();
        await Game.Do("face Emily");
        Assert.Contains("HUD: Emily didn't actually hand anything over.", await Game.Say("give_gold amount=50"));
        await Game.Do("answer 3", "sleep");
        // Raises Emily's friendship points in the save, then reloads it; the next day she has the
        // hearts the manifest asks for.
        var save = Path.Combine(Game.Root, "Saves", "save.json");
        var json = JsonNode.Parse(File.ReadAllText(save))!;
        json["Friends"]!["Emily"]!["Points"] = 1000;
        File.WriteAllText(save, json.ToJsonString());
        await Game.Do("load", "face Emily");
        Assert.Contains("HUD: Emily gave you 50g", await Game.Say("give_gold amount=50"));
        // The status shows gold that includes the 50g.
        Assert.Contains("550g", await Game.Do("answer 6", "status"));
    }

    [Fact]
    public async Task AMeetingIsKeptWhenThePlayerComesAndBroughtUpWhenMissed()
    {
        await Game.NewGame();
        await Game.OwnKey("sk-good");
        // At 5:00 pm an invite for hour 18 becomes a 6:00 pm meeting, noted on the HUD.
        await Game.Do("time 1700", "face Emily");
        Assert.Contains("HUD: Emily: Stardrop Saloon, 6:00 pm", await Game.Say("invite place=saloon hour=18"));
        Assert.Contains("Emily comes to Stardrop Saloon", await Game.Until("Emily comes", "answer 6", "warp Saloon"));
        var met = await Game.Until("(menu: DialogueBox)", "face Emily");
        // She arrives in the 5 pm hour, ahead of the 6:00 pm meeting.
        Assert.Matches(@"came to saloon at 5:\d0 pm to meet you", met);
        await Game.Do("key Enter", "wait 2", "answer 6");

        await Game.Do("face Lewis");
        await Game.Say("invite place=beach hour=18");
        // Jumping to 9:00 pm and waiting makes the 6:00 pm beach meeting missed.
        await Game.Do("answer 6", "time 2100", "wait 90");
        var missed = await Game.Say("sorry I'm late");
        Assert.Contains("the player never came to beach at 6:00 pm", missed);
        // The missed meeting is raised in one turn only.
        Assert.DoesNotContain("never came", await Game.Say("anyway", "answer 4"));
        await Game.Do("answer 6");
    }

    [Fact]
    public async Task FriendshipFromTalkKeepsToTheDailyCapBothWays()
    {
        await Game.NewGame();
        await Game.OwnKey("sk-good");
        // The daily cap is 40. Traced: +20, then -20, adds up to 40 counted both ways, so the
        // third +20 is dropped.
        await Game.Do("gmcm set Friendship from talking, per day 40", "face Abigail");
        Assert.Contains("Friendship with Abigail: +20", await Game.Say("lovely friendship_delta=20"));
        Assert.Contains("Friendship with Abigail: -20", await Game.Say("rude friendship_delta=-20", "answer 4"));
        var capped = await Game.Say("lovely again friendship_delta=20", "answer 4");
        Assert.DoesNotContain("Friendship with Abigail", capped);
        await Game.Do("answer 6", "gmcm reset");
    }

    [Fact]
    public async Task TheVillagersOwnLinesWaitAndAStrayLineIsClosedOnlyMidTalk()
    {
        await Game.NewGame();
        await Game.OwnKey("sk-good");
        await Game.Do("face Abigail", "key Q", "wait 2");
        // A line the game opens mid-talk is closed, leaving the text box on screen.
        var stray = await Game.Do("speak Abigail Hey, wait a second!", "wait 5", "screen");
        Assert.Contains("(menu: TextInputMenu)", stray);
        Assert.Contains("screen: TextInputMenu", stray);
        // Blank text ends the talk; the villager's own line then waits, and a later game line
        // stays open.
        await Game.Do("key Enter", "wait 2");
        Assert.Contains("[Abigail] I love the rain.", await Game.Do("key X", "wait 2"));
        Assert.Contains("screen: DialogueBox", await Game.Do("key Enter", "speak Emily Good morning!", "wait 5", "screen"));
        await Game.Do("key Enter");
    }

    [Fact]
    public async Task AnActionTheGameCantDoIsReportedAsNotDone()
    {
        // The account's manifest, fetched when a save loads signed in, offers an action the mod has no handler for.
        await Game.NewGame();
        var manifest = Path.Combine(Game.Root, "service-manifest.json");
        // Only "wave" is offered, and the mod has no handler for it.
        File.WriteAllText(manifest, "{\"inputs\":[{\"id\":\"hearts\"}],\"actions\":[{\"id\":\"wave\"}]}");
        Game.Settings.ManifestFile = manifest;
        try
        {
            // Every fetch from the sign-in on gets this manifest, and the load's fetch is given time to land.
            await Game.SignIn();
            await Game.Do("load", "wait 120", "face Lewis");
            // The villager claims to do it, and the next turn carries a note that it did not
            // happen.
            Assert.Contains("Lewis does it: wave.", await Game.Talk("wave"));
            Assert.Contains("(I know wave did not happen: this game does not do that.)", await Game.Talk("hello"));
        }
        finally
        {
            // Points the service back at the mod's manifest and reloads, giving that fetch time to
            // land before later tests.
            Game.Settings.ManifestFile = Path.Combine(Game.ModFolder, "alritia-manifest.json");
            await Game.Do("load", "wait 120");
        }
    }
}
