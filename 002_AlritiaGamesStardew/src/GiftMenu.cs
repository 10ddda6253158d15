/*
 * A modal backpack picker for giving one item to a villager. Only objects the game allows as gifts
 * are highlighted and can be picked, alongside the villager's portrait and gift status. The _done
 * flag lets only one of the pick or cancel callbacks run, whether the menu closes by picking an
 * item, Escape, the menu button, a right click, or another exit that reaches cleanupBeforeExit. A
 * pick closes the menu before handing the object to its callback.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using StardewValley;
using StardewValley.BellsAndWhistles;
using StardewValley.Menus;

namespace Alritia.Games.Stardew
{
    /// <summary>Pick the thing to give them from your own backpack.</summary>
    internal sealed class GiftMenu : IClickableMenu
    {
        readonly NPC _npc;
        readonly System.Action<StardewValley.Object> _pick;
        readonly System.Action _cancel;
        readonly InventoryMenu _inventory;
        private StardewValley.Item _hover;
        private bool _done;
        private const int Height = 412;
        private static int Width => 768 + borderWidth * 2 + 32;

        /// <summary>
        /// The box is centred on the UI viewport, then shifted 40 pixels down.
        /// </summary>
        public GiftMenu(NPC npc, System.Action<StardewValley.Object> pick, System.Action cancel)
            : base(Game1.uiViewport.Width / 2 - Width / 2,
                   Game1.uiViewport.Height / 2 - Height / 2 + 40,
                   Width, Height, true)
        {
            _npc = npc;
            _pick = pick;
            _cancel = cancel;
            _inventory = new InventoryMenu(xPositionOnScreen + borderWidth + 16, yPositionOnScreen + 140, true,
                highlightMethod: CanGive);
        }

        /// <summary>
        /// Anything that is not an Object, such as a tool, never qualifies; for objects, the game's
        /// canBeGivenAsGift decides.
        /// </summary>
        static bool CanGive(StardewValley.Item item) => item is StardewValley.Object obj && obj.canBeGivenAsGift();

        public override void receiveLeftClick(int x, int y, bool playSound = true)
        {
            base.receiveLeftClick(x, y, playSound);
            // Once a pick or cancel has happened, further clicks do nothing.
            if (_done) return;
            StardewValley.Item item = _inventory.getItemAt(x, y);
            if (item is StardewValley.Object obj && CanGive(obj))
            {
                // _done is set before exitThisMenu so that cleanupBeforeExit does not also fire
                // the cancel callback.
                _done = true;
                Game1.playSound("give_gift");
                exitThisMenu(false);
                _pick(obj);
            }
        }

        public override void receiveKeyPress(Keys key)
        {
            // Other keys are ignored, and the base key handling is not called.
            if (key == Keys.Escape || Game1.options.doesInputListContain(Game1.options.menuButton, key)) Cancel();
        }

        public override void receiveRightClick(int x, int y, bool playSound = true) => Cancel();

        void Cancel()
        {
            if (_done) return;
            _done = true;
            exitThisMenu();
            _cancel();
        }

        protected override void cleanupBeforeExit()
        {
            // Covers exits that do not go through Cancel or a pick, treating them as a cancel.
            if (!_done) { _done = true; _cancel(); }
        }

        public override void performHoverAction(int x, int y)
        {
            base.performHoverAction(x, y);
            // The hovered item is kept for the tooltip drawn in draw.
            _hover = _inventory.hover(x, y);
        }

        public override void draw(SpriteBatch b)
        {
            // Layers are drawn in order: dimmed screen, box, title scroll, portrait and status,
            // inventory, base, tooltip, then the mouse, so the cursor sits on top.
            b.Draw(Game1.fadeToBlackRect, Game1.graphics.GraphicsDevice.Viewport.Bounds, Color.Black * 0.4f);
            drawTextureBox(b, xPositionOnScreen, yPositionOnScreen, width, height, Color.White);
            SpriteText.drawStringWithScrollCenteredAt(b, Talk.Text("A gift for " + _npc.displayName, "送" + _npc.displayName + "什么？"), xPositionOnScreen + width / 2, yPositionOnScreen - 72, "", 1f, null, 0, 0.88f);
            var pic = new Rectangle(xPositionOnScreen + 40, yPositionOnScreen + 30, 96, 96);
            // Only the top-left 64 by 64 frame of the portrait sheet is drawn, scaled to 96.
            if (_npc.Portrait != null) b.Draw(_npc.Portrait, pic, new Rectangle(0, 0, 64, 64), Color.White);
            Friendship friendship = Game1.player.friendshipData.TryGetValue(_npc.Name, out Friendship f) ? f : null;
            // With no friendship entry the status is empty. A birthday replaces whichever status
            // was chosen.
            string status = friendship == null ? ""
                : friendship.GiftsToday > 0 ? Talk.Text("Already got a gift from you today", "今天已经收过你的礼物了")
                : Talk.Text($"Gifts this week: {friendship.GiftsThisWeek} / 2", $"这周送过 {friendship.GiftsThisWeek} / 2 次");
            if (_npc.isBirthday()) status = Talk.Text("It's their birthday today!", "今天是 TA 的生日！");
            Utility.drawTextWithShadow(b, _npc.displayName, Game1.dialogueFont, new Vector2(pic.Right + 24, pic.Y + 4), Game1.textColor);
            Utility.drawTextWithShadow(b, status, Game1.smallFont, new Vector2(pic.Right + 24, pic.Y + 56),
                _npc.isBirthday() ? new Color(180, 40, 90) : Game1.textColor * 0.75f);
            _inventory.draw(b);
            string hint = Talk.Text("Click something to give it · Esc to put it away", "点一样东西送出去 · Esc 收起来");
            Vector2 hintSize = Game1.smallFont.MeasureString(hint);
            Utility.drawTextWithShadow(b, hint, Game1.smallFont, new Vector2(xPositionOnScreen + width / 2 - hintSize.X / 2, yPositionOnScreen + height - 62), Game1.textColor * 0.6f);
            base.draw(b);
            if (_hover != null) drawToolTip(b, _hover.getDescription(), _hover.DisplayName, _hover);
            drawMouse(b);
        }
    }
}
