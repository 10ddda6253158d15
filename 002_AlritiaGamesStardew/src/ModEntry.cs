/*
 * Hands SMAPI's single entry call to Valley.Start, giving it this mod instance and a ValleyOptions
 * that names the client and carries one change note for the current release.
 */
using StardewModdingAPI;

namespace Alritia.Games.Stardew;

/// <summary>The mod's start: SMAPI creates it from manifest.json and calls Entry.</summary>
public sealed class ModEntry : Mod
{
    /// <summary>
    /// Entry does no work of its own: the mod instance and its options go straight to Valley.Start.
    /// </summary>
    public override void Entry(IModHelper helper) => Valley.Start(this, new ValleyOptions
    {
        ClientId = "alritia-stardew",
        Changes = new[]
        {
            new ChangeNote
            {
                // The note's version is read from the mod's own manifest at run time, so it
                // matches whatever manifest.json declares. The notes hold an English and a Chinese
                // text, both passed to Talk.Text.
                Version = ModManifest.Version.ToString(), Date = "2026-12-13",
                Notes = () => Talk.Text(
                    "First release. Walk up to a villager and press the talk key to talk in your own words. They remember what you said, can hand you things, lend a little gold or agree to meet, all by the game's own rules. Play with an Alritia account or your own API key.",
                    "第一个版本。走到村民面前按聊天键，用你自己的话聊天。她们记得你说过的话，也会给你东西、借一点钱、约你见面，都按游戏自己的规则来。用 Alritia 账号或者你自己的 API Key 都能玩。"),
            },
        },
    });
}
