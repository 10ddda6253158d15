using Xunit;

namespace Tests;

/// <summary>Talking to villagers in the game stand-in, through the mod as Valley wires it.</summary>
public class TalkTests
{
    /// <summary>Says the words to the villager faced, reads the line and waits for the choices.</summary>
    static async Task<string> Say(string words, string first = "key Q") =>
        await Game.Until("(menu: DialogueBox)", first, "type " + words, "key Enter") + await Game.Until("[question]", "key Enter");

    [Fact]
    public async Task AnOwnKeyTalkGoesFromTheKeyToTheLineAndItsChoices()
    {
        await Game.NewGame();
        await Game.OwnKey("sk-good");
        await Game.Do("face Abigail");
        var talk = await Say("hi everyone");
        Assert.Contains("(menu: ThinkingMenu)", talk);
        Assert.Contains("[Abigail] Abigail listens. \"hi everyone\"", talk);
        Assert.Contains("1) Tell me more about everyone.", talk);
        Assert.Contains("4) (Say something else...)", talk);
        Assert.Contains("6) Goodbye.", talk);

        // A suggested reply is said for the player; "say something else" opens the box again.
        Assert.Contains("\"Tell me more about everyone.\"", await Game.Until("[question]", "answer 1", "wait 30", "key Enter"));
        Assert.Contains("(menu: TextInputMenu)", await Game.Do("answer 4", "wait 2"));
        // Blank text ends the talk, and the villager's own line waits as before.
        await Game.Do("key Enter", "wait 2");
        Assert.Contains("[Abigail] I love the rain.", await Game.Do("key X"));
    }

    [Fact]
    public async Task FailuresAreShownToThePlayer()
    {
        await Game.NewGame();
        await Game.OwnKey("sk-wrong");
        await Game.Do("face Emily");
        Assert.Contains("[game] Your API key was turned down. Press F9 to check it.", await Game.Until("[game]", "key Q", "type hi", "key Enter"));
        await Game.Do("key Enter");
        await Game.OwnKey("sk-broke");
        Assert.Contains("[game] Your API key has no credit left.", await Game.Until("[game]", "key Q", "type hi", "key Enter"));
        await Game.Do("key Enter");

        await Game.SignIn();
        Game.Service.Balance = 0;
        Assert.Contains("[game] You're out of mushies on Alritia.", await Game.Until("[game]", "key Q", "type hi", "key Enter"));
        Game.Service.Balance = 50;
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
        Game.Settings.ThinkMilliseconds = 1500;
        try
        {
            await Game.Do("face Lewis", "key Q", "type are you there", "key Enter", "wait 5");
            var after = await Game.Do("key Escape", "wait 150", "screen");
            Assert.DoesNotContain("[Lewis] Lewis listens", after);
            Assert.Contains("screen: no menu", after);
        }
        finally { Game.Settings.ThinkMilliseconds = 0; }
    }
}
