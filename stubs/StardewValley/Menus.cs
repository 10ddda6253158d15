// STAND-IN for the game's menus (Stardew Valley can't be had here): plain boxes that take the same
// clicks and keys, drawn with blank textures; their text is kept for the host's `screen`.
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace StardewValley.BellsAndWhistles
{
    public static class SpriteText
    {
        /// <summary>
        /// Only the text and its position are used here; the game's sprite-font drawing also
        /// honours width, height, alpha, layer depth and the Junimo font, and wraps the text at the
        /// given width.
        /// </summary>
        public static void drawString(SpriteBatch b, string s, int x, int y, int characterPosition = 999999, int width = -1, int height = 999999, float alpha = 1f, float layerDepth = 0.88f, bool junimoText = false) =>
            Game1.Text(x, y, s);

        /// <summary>
        /// Centred by the dialogue font's width and drawn as plain text; the game draws the text on
        /// a scroll.
        /// </summary>
        public static void drawStringWithScrollCenteredAt(SpriteBatch b, string s, int x, int y, string placeHolderWidthText = "", float alpha = 1f, Color? color = null, int scrollType = 0, float layerDepth = 0.88f, bool junimoText = false) =>
            Game1.Text(x - (int)Game1.dialogueFont.MeasureString(s).X / 2, y, s);
    }
}

namespace StardewValley.Menus
{
    public class ClickableComponent
    {
        public Rectangle bounds;
        public ClickableComponent(Rectangle bounds) => this.bounds = bounds;
    }

    public abstract class IClickableMenu
    {
        public const int borderWidth = 40;
        public int xPositionOnScreen, yPositionOnScreen, width, height;
        public ClickableComponent upperRightCloseButton;
        IClickableMenu _child;
        internal IClickableMenu Parent;

        protected IClickableMenu() { }

        protected IClickableMenu(int x, int y, int width, int height, bool showUpperRightCloseButton = false)
        {
            xPositionOnScreen = x; yPositionOnScreen = y; this.width = width; this.height = height;
            if (showUpperRightCloseButton) upperRightCloseButton = new ClickableComponent(new Rectangle(x + width - 36, y - 8, 48, 48));
        }

        public IClickableMenu GetChildMenu() => _child;

        public void SetChildMenu(IClickableMenu menu)
        {
            _child = menu;
            if (menu != null) menu.Parent = this;
        }

        public virtual void receiveLeftClick(int x, int y, bool playSound = true)
        {
            if (upperRightCloseButton != null && upperRightCloseButton.bounds.Contains(x, y)) exitThisMenu();
        }

        public virtual void receiveRightClick(int x, int y, bool playSound = true) { }
        public virtual void performHoverAction(int x, int y) { }

        public virtual void receiveKeyPress(Keys key)
        {
            if (key == Keys.Escape || Game1.options.doesInputListContain(Game1.options.menuButton, key)) exitThisMenu();
        }

        public virtual void draw(SpriteBatch b)
        {
            if (upperRightCloseButton != null)
            {
                b.Draw(Game1.staminaRect, upperRightCloseButton.bounds, Color.DarkRed);
                Game1.Text(upperRightCloseButton.bounds.X + 16, upperRightCloseButton.bounds.Y + 8, "X");
            }
        }

        protected virtual void cleanupBeforeExit() { }

        /// <summary>Closes this menu: from the screen, or from its parent when it is a child menu.</summary>
        public void exitThisMenu(bool playSound = true)
        {
            // playSound is ignored in this stub; the game plays the menu's closing sound when it
            // is true.
            cleanupBeforeExit();
            if (Parent != null && Parent.GetChildMenu() == this) Parent.SetChildMenu(null);
            else if (Game1.activeClickableMenu == this) Game1.activeClickableMenu = null;
        }

        public void drawMouse(SpriteBatch b)
        {
            if (Game1.mouseCursorTransparency > 0)
                b.Draw(Game1.staminaRect, new Rectangle(Game1.getMouseX(), Game1.getMouseY(), 8, 8), Color.Black * Game1.mouseCursorTransparency);
        }

        public static void drawTextureBox(SpriteBatch b, int x, int y, int width, int height, Color color) =>
            drawTextureBox(b, Game1.mouseCursors, new Rectangle(384, 373, 18, 18), x, y, width, height, color, 4f);

        /// <summary>
        /// Texture, source rectangle, scale, shadow and layer are ignored here, and two flat
        /// rectangles are drawn; the game draws a framed box cut from the given texture at the
        /// given scale.
        /// </summary>
        public static void drawTextureBox(SpriteBatch b, Texture2D texture, Rectangle sourceRect, int x, int y, int width, int height, Color color, float scale = 1f, bool drawShadow = true, float draw_layer = -1f)
        {
            b.Draw(Game1.staminaRect, new Rectangle(x, y, width, height), new Color(120, 60, 20));
            b.Draw(Game1.staminaRect, new Rectangle(x + 8, y + 8, width - 16, height - 16), new Color(255, 222, 160).MultiplyBy(color));
        }

        public static void drawToolTip(SpriteBatch b, string hoverText, string hoverTitle, Item hoveredItem)
        {
            Game1.Text(Game1.getMouseX() + 32, Game1.getMouseY() + 32, hoverTitle);
            Game1.Text(Game1.getMouseX() + 32, Game1.getMouseY() + 72, hoverText);
        }
    }

    internal static class ColorMath
    {
        internal static Color MultiplyBy(this Color a, Color b) => new(a.R * b.R / 255, a.G * b.G / 255, a.B * b.B / 255);
    }

    /// <summary>A line of a character or of the game, or a question with its answers.</summary>
    public sealed class DialogueBox : IClickableMenu
    {
        public Dialogue characterDialogue;
        public bool isQuestion;
        readonly string _text;
        readonly Response[] _responses;
        readonly GameLocation.afterQuestionBehavior _answered;

        public DialogueBox(Dialogue dialogue) : this(dialogue.Text, dialogue, null, null) { }
        public DialogueBox(string text) : this(text, (Dialogue)null, null, null) { }
        internal DialogueBox(string question, Response[] responses, GameLocation.afterQuestionBehavior answered, NPC speaker) : this(question, null, responses, answered) { }

        DialogueBox(string text, Dialogue dialogue, Response[] responses, GameLocation.afterQuestionBehavior answered)
            : base(40, Game1.uiViewport.Height - 300 - 40 * (responses?.Length ?? 0), Game1.uiViewport.Width - 80, 280 + 40 * (responses?.Length ?? 0))
        {
            _text = text;
            characterDialogue = dialogue;
            isQuestion = responses != null;
            _responses = responses;
            _answered = answered;
            Game1.dialogueUp = true;
            Game1.Say($"[{(isQuestion ? "question" : dialogue?.speaker?.displayName ?? "game")}] {text}");
            for (var i = 0; i < Responses.Count; i++) Game1.Say($"  {i + 1}) {Responses[i].responseText}");
        }

        public string getCurrentString() => _text;

        internal IReadOnlyList<Response> Responses => _responses ?? Array.Empty<Response>();

        /// <summary>Closes the line: a character's line leaves their pending lines, then afterDialogues runs.</summary>
        internal void Close()
        {
            if (Game1.activeClickableMenu != this) return;
            var speaker = characterDialogue?.speaker;
            if (speaker != null && speaker.CurrentDialogue.Count > 0 && speaker.CurrentDialogue.Peek() == characterDialogue) speaker.CurrentDialogue.Pop();
            Game1.activeClickableMenu = null;
            Game1.dialogueUp = false;
            Game1.currentSpeaker = null;
            var after = Game1.afterDialogues;
            Game1.afterDialogues = null;
            after?.Invoke();
        }

        /// <summary>Picks answer <paramref name="index"/> (from 0) of a question.</summary>
        internal void Answer(int index)
        {
            Game1.activeClickableMenu = null;
            Game1.dialogueUp = false;
            _answered?.Invoke(Game1.player, _responses[index].responseKey);
        }

        /// <summary>
        /// One click closes a plain line here; the game's box first finishes typing the text out
        /// and pages through a longer dialogue before it closes.
        /// </summary>
        public override void receiveLeftClick(int x, int y, bool playSound = true)
        {
            if (!isQuestion) { Close(); return; }
            for (var i = 0; i < _responses.Length; i++)
                if (new Rectangle(xPositionOnScreen, yPositionOnScreen + 80 + i * 40, width, 40).Contains(x, y)) { Answer(i); return; }
        }

        public override void receiveKeyPress(Keys key)
        {
            if (!isQuestion) Close();
        }

        public override void draw(SpriteBatch b)
        {
            drawTextureBox(b, xPositionOnScreen, yPositionOnScreen, width, height, Color.White);
            if (characterDialogue?.speaker != null) Game1.Text(xPositionOnScreen + 32, yPositionOnScreen - 40, characterDialogue.speaker.displayName);
            Game1.Text(xPositionOnScreen + 32, yPositionOnScreen + 32, _text);
            for (var i = 0; i < Responses.Count; i++) Game1.Text(xPositionOnScreen + 48, yPositionOnScreen + 80 + i * 40, Responses[i].responseText);
        }
    }

    /// <summary>The game's menu, with its Options tab.</summary>
    public sealed class GameMenu : IClickableMenu
    {
        public readonly List<IClickableMenu> pages = new();

        public GameMenu() : base(Game1.uiViewport.Width / 2 - 600, Game1.uiViewport.Height / 2 - 320, 1200, 640, true)
        {
            pages.Add(new OptionsPage(xPositionOnScreen, yPositionOnScreen, width, height));
        }

        IClickableMenu Shown => GetChildMenu() ?? pages[0];

        public override void receiveLeftClick(int x, int y, bool playSound = true)
        {
            if (GetChildMenu() is { } child) { child.receiveLeftClick(x, y, playSound); return; }
            base.receiveLeftClick(x, y, playSound);
            pages[0].receiveLeftClick(x, y, playSound);
        }

        public override void receiveRightClick(int x, int y, bool playSound = true) => GetChildMenu()?.receiveRightClick(x, y, playSound);

        public override void receiveKeyPress(Keys key)
        {
            if (GetChildMenu() is { } child) child.receiveKeyPress(key);
            else base.receiveKeyPress(key);
        }

        public override void draw(SpriteBatch b)
        {
            if (GetChildMenu() is { } child) { child.draw(b); return; }
            drawTextureBox(b, xPositionOnScreen, yPositionOnScreen, width, height, Color.White);
            Game1.Text(xPositionOnScreen + 32, yPositionOnScreen - 48, "[Options]");
            Shown.draw(b);
            base.draw(b);
        }
    }

    public sealed class OptionsPage : IClickableMenu
    {
        public readonly List<OptionsElement> options = new() { new OptionsElement("General:"), new OptionsElement("Sound volume: 100%") };

        public OptionsPage(int x, int y, int width, int height) : base(x, y, width, height) { }

        Rectangle Row(int i) => new(xPositionOnScreen + 64, yPositionOnScreen + 64 + i * 64, width - 128, 56);

        public override void receiveLeftClick(int x, int y, bool playSound = true)
        {
            for (var i = 0; i < options.Count; i++)
                if (Row(i).Contains(x, y)) { options[i].receiveLeftClick(x, y); return; }
        }

        public override void draw(SpriteBatch b)
        {
            for (var i = 0; i < options.Count; i++) options[i].draw(b, Row(i).X, Row(i).Y);
        }
    }

    public class OptionsElement
    {
        public string label;
        public OptionsElement(string label) => this.label = label;
        public virtual void receiveLeftClick(int x, int y) { }
        public virtual void draw(SpriteBatch b, int slotX, int slotY) => Game1.Text(slotX, slotY, label);
    }

    public sealed class OptionsButton : OptionsElement
    {
        readonly Action _action;
        public OptionsButton(string label, Action action) : base(label) => _action = action;
        public override void receiveLeftClick(int x, int y) => _action();
        public override void draw(SpriteBatch b, int slotX, int slotY) => Game1.Text(slotX, slotY, "[" + label + "]");
    }

    public delegate void TextBoxEvent(TextBox sender);

    /// <summary>A line of typed text: takes characters while it is the keyboard's subscriber.</summary>
    public sealed class TextBox : IKeyboardSubscriber
    {
        string _text = "";
        public int X, Y, Width, textLimit = -1;
        public bool limitWidth = true;
        public bool Selected { get; set; }
        public event TextBoxEvent OnEnterPressed;

        /// <summary>
        /// Both textures, the font and the text colour are dropped here, and limitWidth is never
        /// read, so text is cut only by textLimit; the game's box also keeps typed text within its
        /// width.
        /// </summary>
        public TextBox(Texture2D textBoxTexture, Texture2D caretTexture, SpriteFont font, Color textColor) { }

        public string Text
        {
            get => _text;
            set => _text = textLimit > 0 && value.Length > textLimit ? value[..textLimit] : value ?? "";
        }

        public void SelectMe()
        {
            Selected = true;
            Game1.keyboardDispatcher.Subscriber = this;
        }

        /// <summary>A click on the box selects it.</summary>
        public void Update()
        {
            if (new Rectangle(X, Y, Width, 48).Contains(Game1.getMouseX(), Game1.getMouseY())) SelectMe();
        }

        public void RecieveTextInput(char inputChar) { if (Selected) Text += inputChar; }

        public void RecieveCommandInput(char command)
        {
            if (!Selected) return;
            if (command == '\b' && _text.Length > 0) Text = _text[..^1];
            if (command == '\r') OnEnterPressed?.Invoke(this);
        }

        public void Draw(SpriteBatch b, bool drawShadow = true)
        {
            b.Draw(Game1.staminaRect, new Rectangle(X, Y, Width, 48), Color.White);
            Game1.Text(X + 16, Y + 8, _text + (Selected ? "_" : ""));
        }
    }

    /// <summary>The player's backpack as a grid of slots, 12 to a row.</summary>
    public sealed class InventoryMenu : IClickableMenu
    {
        public delegate bool highlightThisItem(Item i);
        readonly highlightThisItem _highlight;

        /// <summary>
        /// playerInventory, actualInventory and capacity are ignored here, so the grid always shows
        /// Game1.player.Items; the game shows the list it is given.
        /// </summary>
        public InventoryMenu(int xPosition, int yPosition, bool playerInventory, IList<Item> actualInventory = null, highlightThisItem highlightMethod = null, int capacity = -1, int rows = 3)
            : base(xPosition, yPosition, 64 * 12, 64 * rows) => _highlight = highlightMethod ?? (_ => true);

        Rectangle Slot(int i) => new(xPositionOnScreen + i % 12 * 64, yPositionOnScreen + i / 12 * 64, 64, 64);

        public Item getItemAt(int x, int y)
        {
            for (var i = 0; i < Game1.player.Items.Count; i++) if (Slot(i).Contains(x, y)) return Game1.player.Items[i];
            return null;
        }

        public Item hover(int x, int y, Item heldItem = null) => getItemAt(x, y);

        public override void draw(SpriteBatch b)
        {
            for (var i = 0; i < Game1.player.Items.Count; i++)
            {
                var item = Game1.player.Items[i];
                var can = _highlight(item);
                b.Draw(Game1.staminaRect, Slot(i), can ? Color.Wheat : Color.Gray);
                // A greyed-out slot reads as "(no)" so the screen shows what can't be picked.
                Game1.Text(Slot(i).X, Slot(i).Y + 20, (can ? "" : "(no) ") + item.DisplayName + (item.Stack > 1 ? " x" + item.Stack : ""));
            }
        }
    }
}
