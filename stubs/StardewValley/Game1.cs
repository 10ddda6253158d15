// STAND-IN for the game's Game1 (Stardew Valley can't be had here): a MonoGame Game holding the
// small world's static state and plain versions of what the game does with it. Fonts and textures
// are blank placeholders; drawn text is kept per frame so the host can print it.
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using StardewValley.GameData.Objects;
using StardewValley.Menus;

namespace StardewValley;

/// <summary>
/// Holds the small world's game state in static fields that the host and mods read and write, and
/// offers plain versions of the game's helpers over that state. Text drawn each frame goes into
/// Drawn for the host to print, and messages meant for the player go out through Say.
/// </summary>
public sealed class Game1 : Game
{
    public static Game1 game1;
    public static GraphicsDeviceManager graphics;
    public static Farmer player;
    public static GameLocation currentLocation;
    public static readonly List<GameLocation> locations = new();
    public static IClickableMenu activeClickableMenu;
    public static bool dialogueUp, eventUp;
    public static NPC currentSpeaker;
    public static Action afterDialogues;
    public static int timeOfDay = 600, dayOfMonth = 1, year = 1, gameTimeInterval;
    public static Season season = Season.Spring;
    public static string currentSeason => season.ToString().ToLowerInvariant();
    public static WorldDate Date => new() { TotalDays = (year - 1) * 112 + (int)season * 28 + dayOfMonth - 1 };
    public static bool isRaining, isSnowing, isLightning, isDebrisWeather;
    public static float mouseCursorTransparency = 1f;
    public static GameTime currentGameTime = new();
    public static Rectangle uiViewport = new(0, 0, 1920, 1080);
    public static Texture2D staminaRect, fadeToBlackRect, mouseCursors;
    public static SpriteFont smallFont, dialogueFont;
    public static Color textColor = new(86, 22, 12);
    public static LocalizedContentManager content = new(), temporaryContent = new();
    public static readonly Dictionary<string, ObjectData> objectData = new();
    public static readonly Dictionary<string, string> NPCGiftTastes = new();
    public static readonly KeyboardDispatcher keyboardDispatcher = new();
    public static readonly Options options = new();
    public static readonly List<HUDMessage> hudMessages = new();
    internal static int mouseX, mouseY;
    /// <summary>What the player sees in text, as it happens.</summary>
    internal static Action<string> Say = Console.WriteLine;
    /// <summary>The text drawn this frame, with where it was drawn.</summary>
    internal static readonly List<(int X, int Y, string Text)> Drawn = new();

    public RenderTarget2D uiScreen;

    public Game1()
    {
        game1 = this;
        graphics = new GraphicsDeviceManager(this) { PreferredBackBufferWidth = uiViewport.Width, PreferredBackBufferHeight = uiViewport.Height };
    }

    /// <summary>Makes the graphics device and the placeholder fonts and textures.</summary>
    internal void CreateDevice()
    {
        // One frame through MonoGame sets up its window at the back buffer's size.
        RunOneFrame();
        staminaRect = Blank(1, 1);
        fadeToBlackRect = Blank(1, 1);
        mouseCursors = Blank(64, 64);
        smallFont = Font(12, 28);
        dialogueFont = Font(18, 40);
    }

    internal static Texture2D Blank(int width, int height)
    {
        var texture = new Texture2D(graphics.GraphicsDevice, width, height);
        texture.SetData(Enumerable.Repeat(Color.White, width * height).ToArray());
        return texture;
    }

    /// <summary>A font of one blank glyph that stands for every character.</summary>
    static SpriteFont Font(int width, int lineSpacing) =>
        new(Blank(1, 1), new List<Rectangle> { new(0, 0, 1, 1) }, new List<Rectangle> { new(0, 0, width, lineSpacing) },
            new List<char> { ' ' }, lineSpacing, 0, new List<Vector3> { new(0, width, 0) }, ' ');

    internal static void Text(int x, int y, string text)
    {
        if (!string.IsNullOrEmpty(text)) Drawn.Add((x, y, text));
    }

    /// <summary>
    /// Plays nothing here; the game plays the named sound cue.
    /// </summary>
    public static void playSound(string cueName, int? pitch = null) { }

    public static void addHUDMessage(HUDMessage message)
    {
        hudMessages.Add(message);
        Say("HUD: " + message.message);
    }

    public static int getMouseX() => mouseX;
    public static int getMouseY() => mouseY;

    public static void exitActiveMenu() => activeClickableMenu = null;

    /// <summary>Wraps the text to the width, breaking between words (or anywhere, for text without spaces).</summary>
    public static string parseText(string text, SpriteFont font, int width)
    {
        if (string.IsNullOrEmpty(text)) return "";
        var lines = new List<string>();
        foreach (var paragraph in text.Split('\n'))
        {
            var line = "";
            foreach (var word in paragraph.Split(' '))
            {
                var next = line.Length == 0 ? word : line + " " + word;
                if (line.Length > 0 && font.MeasureString(next).X > width) { lines.Add(line); line = word; }
                else line = next;
            }
            lines.Add(line);
        }
        return string.Join("\n", lines);
    }

    public static string getTimeOfDayString(int time)
    {
        var hour = time / 100 % 24;
        return $"{(hour % 12 == 0 ? 12 : hour % 12)}:{time % 100:00} {(hour < 12 ? "am" : "pm")}";
    }

    /// <summary>
    /// The includeEventActors argument is ignored here; in the game, passing true also lets the
    /// search reach the actors of the current event.
    /// </summary>
    public static NPC getCharacterFromName(string name, bool mustBeVillager = true, bool includeEventActors = false) =>
        locations.SelectMany(l => l.characters).FirstOrDefault(n => n.Name == name && (!mustBeVillager || n.IsVillager));

    public static GameLocation getLocationFromName(string name) =>
        locations.FirstOrDefault(l => string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase));

    public static void warpCharacter(NPC npc, GameLocation location, Vector2 tile)
    {
        npc.currentLocation?.characters.Remove(npc);
        location.characters.Add(npc);
        npc.currentLocation = location;
        npc.Tile = tile;
        Say($"{npc.displayName} comes to {location.DisplayName} ({tile.X}, {tile.Y}).");
    }

    /// <summary>
    /// The item goes straight into the location's debris list, and pixelOrigin and direction are
    /// ignored; the game instead makes debris that flies out from that point.
    /// </summary>
    public static void createItemDebris(Item item, Vector2 pixelOrigin, int direction, GameLocation location = null)
    {
        (location ?? currentLocation).debris.Add(item);
        Say($"{item.DisplayName} drops on the ground.");
    }

    public static void drawObjectDialogue(string text) => activeClickableMenu = new DialogueBox(text);

    /// <summary>Shows a line of a character.</summary>
    public static void DrawDialogue(Dialogue dialogue)
    {
        currentSpeaker = dialogue.speaker;
        activeClickableMenu = new DialogueBox(dialogue);
    }

    /// <summary>Shows the speaker's next pending line, when they have one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void drawDialogue(NPC speaker)
    {
        if (speaker.CurrentDialogue.Count > 0) DrawDialogue(speaker.CurrentDialogue.Peek());
    }

    /// <summary>
    /// Fills the rectangle with one flat colour and ignores speaker and drawOnlyBox; the game draws
    /// its textured dialogue frame instead.
    /// </summary>
    public static void drawDialogueBox(int x, int y, int width, int height, bool speaker, bool drawOnlyBox, string message = null)
    {
        var b = Host.Batch;
        b.Draw(staminaRect, new Rectangle(x, y, width, height), new Color(255, 210, 132));
        if (message != null) Text(x + 32, y + 32, message);
    }
}

public sealed class WorldDate { public int TotalDays { get; init; } }

public enum Season { Spring, Summer, Fall, Winter }

public sealed class Options
{
    public bool showMenuBackground;
    public InputButton[] menuButton = { new(Keys.E), new(Keys.Escape) };
    public bool doesInputListContain(InputButton[] list, Keys key) => list.Any(b => b.key == key);
}

public readonly struct InputButton(Keys key)
{
    public readonly Keys key = key;
}

public interface IKeyboardSubscriber
{
    bool Selected { get; set; }
    void RecieveTextInput(char inputChar);
    void RecieveCommandInput(char command);
}

public sealed class KeyboardDispatcher
{
    public IKeyboardSubscriber Subscriber { get; set; }
}

/// <summary>Where the game's assets are read. The stand-in's assets are made in World; mods may edit
/// them through AssetRequested before they are read.</summary>
public class LocalizedContentManager
{
    public enum LanguageCode { en, ja, ru, zh, pt, es, de, th, fr, ko, it, tr, hu }
    public static LanguageCode CurrentLanguageCode = LanguageCode.en;
    internal static readonly Dictionary<string, Func<object>> Assets = new(StringComparer.OrdinalIgnoreCase);

    public T Load<T>(string assetName)
    {
        var name = assetName.Replace('\\', '/');
        if (!Assets.TryGetValue(name, out var make)) throw new FileNotFoundException("No asset " + assetName);
        return Host.Current.Events.Load(name, (T)make());
    }
}
