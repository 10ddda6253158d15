/*
 * Shows a dialogue box with an animated waiting line while a villager's reply is pending. Escape
 * cancels the public Cancel source and closes the menu, so code holding its token can stop.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using StardewValley;
using StardewValley.Menus;

namespace Alritia.Games.Stardew;

/// <summary>
/// 等模型回话时占着对话框：Esc 取消并退出。
/// </summary>
internal sealed class ThinkingMenu : IClickableMenu
{
    private readonly NPC _npc;
    public CancellationTokenSource Cancel { get; } = new();

    public ThinkingMenu(NPC npc)
        : base(Game1.uiViewport.Width / 2 - 360, Game1.uiViewport.Height - 260, 720, 160, showUpperRightCloseButton: false)
    {
        _npc = npc;
    }

    public override void receiveKeyPress(Keys key)
    {
        if (key == Keys.Escape)
        {
            Cancel.Cancel();
            exitThisMenu();
        }
    }

    public override void draw(SpriteBatch b)
    {
        // 不给对话框传文字，只画框，下面自己写一行。
        Game1.drawDialogueBox(xPositionOnScreen, yPositionOnScreen - 80, width, height + 80, false, true);
        // Shows 0 to 3 dots, stepping every 400 ms of game time. At 1,000 ms it shows 2; at 1,600
        // ms it wraps to 0.
        int dots = (int)(Game1.currentGameTime.TotalGameTime.TotalMilliseconds / 400) % 4;
        string line = Talk.Text($"{_npc.displayName} is thinking", $"{_npc.displayName}在想") + new string('.', dots);
        Utility.drawTextWithShadow(b, line, Game1.dialogueFont, new Vector2(xPositionOnScreen + 48, yPositionOnScreen + 50), Game1.textColor);
        drawMouse(b);
    }
}
