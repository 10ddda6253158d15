/*
 * Collects one line of text for a villager in a box near the bottom of the screen and reports the
 * outcome through callbacks. Enter passes the typed text to _done, Escape passes an empty string,
 * and the optional button calls _gift. _sent lets only the first of these fire, and each one
 * releases the keyboard dispatcher. None of them calls exitThisMenu here.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using StardewValley;
using StardewValley.Menus;

namespace Alritia.Games.Stardew;

/// <summary>
/// 大框输入。右上角可以带一个「送礼」按钮，点了就交给送礼的回调。
/// </summary>
internal sealed class TextInputMenu : IClickableMenu
{
    private readonly TextBox _box;
    private readonly string _title;
    private readonly Action<string> _done;
    private readonly Action? _gift;

    private Rectangle _giftButton;
    /// <summary>
    /// Set by the first of Enter, Escape or a gift click; after that, all three do nothing.
    /// </summary>
    private bool _sent;

    public TextInputMenu(string villager, Action<string> done, Action? gift = null)
        : base(Game1.uiViewport.Width / 2 - 520, Game1.uiViewport.Height - 300, 1040, 220, showUpperRightCloseButton: false)
    {
        _title = Talk.Text($"Say to {villager}:", $"对{villager}说：");
        _done = done;
        _gift = gift;

        // 送礼按钮落在右上角，和标题同一行。
        _giftButton = new Rectangle(xPositionOnScreen + width - 260, yPositionOnScreen + 22, 220, 60);

        // Input is capped at 140 characters. limitWidth is off, so that count is the only cap.
        _box = new TextBox(Game1.content.Load<Texture2D>(@"LooseSprites\textBox"), null, Game1.smallFont, Game1.textColor)
        {
            X = xPositionOnScreen + 40,
            Y = yPositionOnScreen + 90,
            Width = width - 80,
            textLimit = 140,
            limitWidth = false,
            Text = "",
        };
        _box.OnEnterPressed += _ => Send();
        _box.SelectMe();
        // Routes typed keys to the box until one of the three exits sets Subscriber back to null.
        Game1.keyboardDispatcher.Subscriber = _box;
    }

    private void Send()
    {
        if (_sent) return;
        _sent = true;
        Game1.keyboardDispatcher.Subscriber = null;
        // Passes the text as typed, so an empty box sends the same empty string that Escape uses
        // for cancel.
        _done(_box.Text);
    }

    /// <summary>
    /// Does not call the base handler, so Escape is the only key handled here. Typing reaches the
    /// box through the dispatcher.
    /// </summary>
    public override void receiveKeyPress(Keys key)
    {
        if (key == Keys.Escape && !_sent)
        {
            _sent = true; // 别让文本框的回车再补一次
            Game1.keyboardDispatcher.Subscriber = null;
            _done(""); // 空串 = 取消
        }
    }

    public override void receiveLeftClick(int x, int y, bool playSound = true)
    {
        // _giftButton is set even without a gift callback, so _gift is checked first. After _sent,
        // the click falls through to the box.
        if (_gift != null && _giftButton.Contains(x, y) && !_sent)
        {
            _sent = true;
            Game1.keyboardDispatcher.Subscriber = null;
            Game1.playSound("smallSelect");
            _gift();
            return;
        }
        _box.Update();
    }

    public override void draw(SpriteBatch b)
    {
        b.Draw(Game1.fadeToBlackRect, Game1.graphics.GraphicsDevice.Viewport.Bounds, Color.Black * 0.25f);
        Game1.drawDialogueBox(xPositionOnScreen, yPositionOnScreen - 80, width, height + 80, false, true);
        Utility.drawTextWithShadow(b, _title, Game1.dialogueFont, new Vector2(xPositionOnScreen + 44, yPositionOnScreen + 30), Game1.textColor);
        _box.Draw(b);
        Utility.drawTextWithShadow(b, Talk.Text("Enter to say it · Esc to leave", "回车说出口 · Esc 离开"), Game1.smallFont,
            new Vector2(xPositionOnScreen + 44, yPositionOnScreen + 148), Game1.textColor * 0.6f);
        if (_gift != null)
        {
            bool hover = _giftButton.Contains(Game1.getMouseX(), Game1.getMouseY());
            drawTextureBox(b, Game1.mouseCursors, new Rectangle(432, 439, 9, 9), _giftButton.X, _giftButton.Y, _giftButton.Width, _giftButton.Height,
                hover ? Color.Wheat : Color.White, 4f, false);
            string t = Talk.Text("Give a gift", "送礼……");
            Vector2 sz = Game1.smallFont.MeasureString(t);
            Utility.drawTextWithShadow(b, t, Game1.smallFont,
                new Vector2(_giftButton.Center.X - sz.X / 2f, _giftButton.Center.Y - sz.Y / 2f + 2), Game1.textColor);
        }
        drawMouse(b);
    }
}
