/*
 * Runs a modal sign-in panel with two modes: a browser mode with one wide button, and a code mode
 * that fetches a QR code plus a page address and short code, then waits for confirmation. Each
 * mode waits inside a fire-and-forget Task.Run tied to the token of _cancel. Starting a mode,
 * switching away or closing cancels that source first. The tasks report through _status, _link and
 * _waiting, which draw reads on later frames, and on success they hand Done to _mod.Post. draw
 * rebuilds the clickable rectangles every frame, so clicks are tested against the last drawn
 * layout.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using StardewValley;
using StardewValley.BellsAndWhistles;
using StardewValley.Menus;

namespace Alritia.Games.Stardew;

/// <summary>
/// 登录界面。两种登法：在浏览器里登录，登好了游戏自己收到；或者用手机扫二维码，
/// 也可以在任何设备上打开给出的网页输入码。
/// </summary>
internal sealed class SignInMenu : IClickableMenu
{
    /// <summary>
    /// True only when the SteamDeck environment variable is exactly "1". An unset variable gives
    /// null, which compares false, so other machines start in browser mode.
    /// </summary>
    private static bool OnSteamDeck => Environment.GetEnvironmentVariable("SteamDeck") == "1";

    private readonly Valley _mod;
    private readonly Action? _then;
    /// <summary>
    /// Replaced, never reused: a cancelled source stays cancelled, so every mode start cancels the
    /// current one and creates a new one.
    /// </summary>
    private CancellationTokenSource _cancel = new();

    // false 是浏览器方式（默认），true 是扫码方式。
    private bool _qr;
    /// <summary>
    /// Set once the browser wait starts, which switches the big button to its reopen label. Errors
    /// or a switch to code mode clear it.
    /// </summary>
    private bool _waiting;
    /// <summary>
    /// Null until StartQrSignInAsync returns. draw shows the address and short code only once it is
    /// set, and ShowQr clears it so an old code never shows while a new one loads.
    /// </summary>
    private QrSignIn? _link;
    private string? _status;

    /// <summary>
    /// Assigned by draw only in browser mode and left stale in code mode. Before the first draw it
    /// is an empty rectangle that contains no point.
    /// </summary>
    private Rectangle _primary;
    private Rectangle _switch;

    /// <summary>
    /// Starts as a 940 by 640 box centred on the UI viewport. draw later changes the height and
    /// re-centres it vertically; the x position stays fixed.
    /// </summary>
    public SignInMenu(Valley mod, Action? then)
        : base(Game1.uiViewport.Width / 2 - 470, Game1.uiViewport.Height / 2 - 320, 940, 640, showUpperRightCloseButton: true)
    {
        _mod = mod;
        _then = then;
        // Steam Deck 上默认扫码。
        if (OnSteamDeck) ShowQr();
    }

    /// <summary>换方式：先把上一种整个停掉，不同时挂两条监听。</summary>
    private void ShowQr()
    {
        _cancel.Cancel();
        _cancel = new CancellationTokenSource();
        // Captured into a local so the task keeps watching its own token even after a later switch
        // replaces _cancel.
        var token = _cancel.Token;
        _qr = true;
        _waiting = false;
        _link = null;
        _status = Talk.Text("Getting a code...", "正在拿登录码……");

        // Not awaited; every exception is caught inside. Cancellation is swallowed silently, and
        // any other error becomes the status text. An AlritiaException with Code "expired" becomes
        // a hint to pick this mode again, which runs ShowQr and fetches a fresh code.
        _ = Task.Run(async () =>
        {
            try
            {
                var link = await _mod.Alritia.StartQrSignInAsync(token);
                _link = link;
                _status = Talk.Text("Waiting for you to sign in on your phone...", "等你在手机上登录……");
                // Done is posted only if this await returns without throwing; anything it raises
                // lands in the catches below.
                await _link.WaitAsync(token);
                _mod.Post(Done);
            }
            catch (OperationCanceledException) { }
            catch (AlritiaException e) { _status = e.Code == "expired" ? Talk.Text("The code expired. Pick this again for a new one.", "登录码过期了，再点一次换个新的。") : e.Message; }
            catch (Exception e) { _status = e.Message; }
        });
    }

    private void OpenBrowser()
    {
        // 二维码还在轮询的话先停掉，不同时挂两条监听。
        _cancel.Cancel();
        _cancel = new CancellationTokenSource();
        var token = _cancel.Token;
        _qr = false;
        _waiting = true;
        _status = Talk.Text("Sign in in the browser that just opened. The game picks it up by itself.",
            "浏览器已经打开了，在里面登录就行，好了会自动回到游戏。");

        _ = Task.Run(async () =>
        {
            try
            {
                // As in code mode, only a normal return posts Done. Any non-cancel error also
                // clears _waiting, so the button goes back to its first-time label.
                await _mod.Alritia.SignInWithBrowserAsync(token);
                _mod.Post(Done);
            }
            catch (OperationCanceledException) { }
            catch (AlritiaException e) { _status = e.Message; _waiting = false; }
            catch (Exception e) { _status = e.Message; _waiting = false; }
        });
    }

    /// <summary>
    /// Runs the success steps in a fixed order: sound, account refresh, manifest refresh, provider
    /// update and a HUD note, then closing the menu, and finally _then.
    /// </summary>
    private void Done()
    {
        Game1.playSound("reward");
        _mod.Account.Refresh(true);
        _mod.RefreshManifest();
        _mod.ApplyProvider();
        Game1.addHUDMessage(new HUDMessage(Talk.Text("Signed in to Alritia", "已登录 Alritia"), 1));
        // Closes only if this menu is still the active one, so a menu that replaced it meanwhile
        // stays open. _then runs either way.
        if (Game1.activeClickableMenu == this) exitThisMenu(false);
        _then?.Invoke();
    }

    /// <summary>
    /// Closing by any route cancels the current token, so a pending browser or code wait is told to
    /// stop and its cancellation is swallowed.
    /// </summary>
    protected override void cleanupBeforeExit()
    {
        _cancel.Cancel();
    }

    public override void receiveLeftClick(int x, int y, bool playSound = true)
    {
        base.receiveLeftClick(x, y, playSound);
        // The _qr check keeps the stale, invisible _primary rectangle from firing while the code
        // is shown.
        if (!_qr && _primary.Contains(x, y))
        {
            Game1.playSound("bigSelect");
            OpenBrowser();
            return;
        }
        if (_switch.Contains(x, y))
        {
            Game1.playSound("smallSelect");
            if (_qr)
            {
                // Going back to browser mode only stops the code wait and resets state. The
                // browser opens only when the big button is clicked.
                _cancel.Cancel();
                _qr = false;
                _waiting = false;
                _status = null;
            }
            else
            {
                ShowQr();
            }
        }
    }

    public override void draw(SpriteBatch b)
    {
        // 高度跟着方式走，框和关闭钮都跟着挪。
        height = _qr ? 640 : 470;
        // On a 1080-pixel-high viewport the top lands at 540 - 320 = 220 in code mode and 540 -
        // 235 = 305 in browser mode.
        yPositionOnScreen = Game1.uiViewport.Height / 2 - height / 2;
        if (upperRightCloseButton != null) upperRightCloseButton.bounds.Y = yPositionOnScreen - 8;

        b.Draw(Game1.fadeToBlackRect, Game1.graphics.GraphicsDevice.Viewport.Bounds, Color.Black * 0.5f);
        drawTextureBox(b, xPositionOnScreen, yPositionOnScreen, width, height, Color.White);
        SpriteText.drawStringWithScrollCenteredAt(b, Talk.Text("Sign in with Alritia", "用 Alritia 登录"), xPositionOnScreen + width / 2, yPositionOnScreen - 72, "", 1f, null, 0, 0.88f, false);

        // 60-pixel margins leave an 820-pixel content column inside the 940-wide box.
        int left = xPositionOnScreen + 60, right = xPositionOnScreen + width - 60;
        int y = yPositionOnScreen + 50;
        int mx = Game1.getMouseX(), my = Game1.getMouseY();

        string pitch = Talk.Text(
            "Sign in to talk with the people of Pelican Town. New accounts get free mushies, and more every month: no API key to find.",
            "登录以后就能和鹈鹕镇的人聊天。新账号送免费蘑菇币，每个月还有，不用自己去找 API Key。");
        string pitchText = Game1.parseText(pitch, Game1.smallFont, right - left);
        Utility.drawTextWithShadow(b, pitchText, Game1.smallFont, new Vector2(left, y), Game1.textColor);
        // Measures the wrapped pitch so the next element starts 34 pixels below its last line, in
        // either language.
        int textBottom = y + (int)Game1.smallFont.MeasureString(pitchText).Y;
        y = textBottom + 34;

        if (!_qr)
        {
            // 主按钮占满整行。
            _primary = new Rectangle(left, y, right - left, 120);
            drawTextureBox(b, Game1.mouseCursors, new Rectangle(432, 439, 9, 9), _primary.X, _primary.Y, _primary.Width, _primary.Height,
                _primary.Contains(mx, my) ? Color.Wheat : Color.White, 4f, false);
            // Once _waiting is set, clicking this label calls OpenBrowser again, which cancels the
            // earlier wait first.
            string t = _waiting ? Talk.Text("Open the browser again", "重新打开浏览器") : Talk.Text("Sign in / sign up in the browser", "在浏览器里登录 / 注册");
            Vector2 sz = Game1.dialogueFont.MeasureString(t);
            Utility.drawTextWithShadow(b, t, Game1.dialogueFont, new Vector2(_primary.Center.X - sz.X / 2f, _primary.Center.Y - sz.Y / 2f), Game1.textColor);
            y += 120 + 30;

            if (_status != null)
            {
                string bs = Game1.parseText(_status, Game1.smallFont, right - left);
                Utility.drawTextWithShadow(b, bs, Game1.smallFont, new Vector2(left, y), new Color(40, 100, 40));
            }
        }
        else
        {
            // 二维码靠左，右边是说明。白底上一格一格画出码点。
            int qr = 300;
            // The white square is drawn before any code exists, so the area shows even before
            // _link arrives and serves as the light background for the modules.
            b.Draw(Game1.staminaRect, new Rectangle(left, y, qr, qr), Color.White);
            QrCode? code = _link?.Qr;
            if (code is { Size: > 0 })
            {
                // Fits the modules plus room for 8 more inside 300 - 16. For example, a 25-module
                // code gives 284 / 33 = 8 pixels per module.
                int scale = (qr - 16) / (code.Size + 8);
                // Centres the code: 25 modules of 8 pixels span 200, leaving 50 pixels of white on
                // each side.
                int off = (qr - scale * code.Size) / 2;
                for (int yy = 0; yy < code.Size; yy++)
                for (int xx = 0; xx < code.Size; xx++)
                    if (code.IsDark(yy, xx))
                        b.Draw(Game1.staminaRect, new Rectangle(left + off + xx * scale, y + off + yy * scale, scale, scale), Color.Black);
            }

            // The text column starts 40 pixels right of the square, leaving 820 - 340 = 480 pixels
            // of width.
            int tx = left + qr + 40, tw = right - tx;
            string side = Talk.Text("Scan with your phone's camera and sign in. Or open this page anywhere and type the code:",
                "用手机相机扫码登录。也可以在任何设备上打开这个网页，输入下面的码：");
            string sideText = Game1.parseText(side, Game1.smallFont, tw);
            Utility.drawTextWithShadow(b, sideText, Game1.smallFont, new Vector2(tx, y), Game1.textColor);
            int sy = y + (int)Game1.smallFont.MeasureString(sideText).Y + 16;
            if (_link != null)
            {
                string url = _link.VerificationUri.Replace("https://", "");
                // 长网址按宽度缩小，不换行。
                float us = Math.Min(1f, tw / Game1.smallFont.MeasureString(url).X);
                // For example, a 600-pixel URL in the 480-pixel column is drawn at scale 0.8.
                // Math.Min keeps short URLs at full size instead of enlarging them.
                b.DrawString(Game1.smallFont, url, new Vector2(tx, sy), Game1.textColor * 0.75f, 0f, Vector2.Zero, us, SpriteEffects.None, 1f);
                Utility.drawTextWithShadow(b, _link.UserCode, Game1.dialogueFont, new Vector2(tx, sy + 44), Game1.textColor);
            }
            if (_status != null)
            {
                string bs = Game1.parseText(_status, Game1.smallFont, tw);
                Utility.drawTextWithShadow(b, bs, Game1.smallFont, new Vector2(tx, sy + 120), new Color(40, 100, 40));
            }
        }

        // 底部换方式的链接，鼠标移上去垫一层底色。
        string sw = _qr ? Talk.Text("Use this PC's browser instead", "改用这台电脑的浏览器") : Talk.Text("No browser on this device? Scan with your phone", "这台设备没有浏览器？用手机扫码");
        Vector2 swSize = Game1.smallFont.MeasureString(sw);
        // Anchored 110 pixels above the bottom of the box, so it follows the height change between
        // modes. It is rebuilt each frame and is the rectangle receiveLeftClick tests.
        _switch = new Rectangle(left - 8, yPositionOnScreen + height - 110, (int)swSize.X + 16, 52);
        if (_switch.Contains(mx, my))
            b.Draw(Game1.staminaRect, _switch, Color.Wheat * 0.55f);
        Utility.drawTextWithShadow(b, sw, Game1.smallFont, new Vector2(left, _switch.Y + 8), new Color(150, 80, 20));

        base.draw(b); // 画关闭钮
        drawMouse(b);
    }
}
