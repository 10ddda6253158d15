// STAND-IN for the game's world (Stardew Valley can't be had here): the player, villagers, items and
// places the mod touches, each doing a plain version of what the game does.
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewValley.GameData.Characters;
using StardewValley.GameData.Objects;
using StardewValley.Menus;

namespace Netcode
{
    public sealed class NetField<T> { public T Value { get; set; } }
}

namespace StardewValley.GameData.Objects
{
    public sealed class ObjectData
    {
        public string Name, DisplayName, Description;
        public int Category;
    }
}

namespace StardewValley.GameData.Characters
{
    public enum NpcAge { Adult, Teen, Child }
    public enum NpcManner { Neutral, Polite, Rude }
    public enum NpcSocialAnxiety { Outgoing, Shy, Neutral }
    public enum NpcOptimism { Positive, Negative, Neutral }

    public sealed class CharacterData
    {
        public NpcAge Age;
        public NpcManner Manner;
        public NpcSocialAnxiety SocialAnxiety;
        public NpcOptimism Optimism;
        public Season? BirthSeason;
        public int BirthDay;
        public string HomeRegion;
        public bool CanBeRomanced;
    }
}

namespace StardewValley
{
    public class Item
    {
        public string ItemId, Name;
        public int Stack = 1;
        public virtual string DisplayName => Name;
        public virtual string getDescription() => "";
        public virtual string getCategoryName() => "";
        public virtual Item getOne() => new Item { ItemId = ItemId, Name = Name };
    }

    /// <summary>A tool: it can't be given as a gift.</summary>
    public sealed class Tool : Item { }

    public class Object : Item
    {
        internal ObjectData Data => Game1.objectData[ItemId];
        public int Category => Data.Category;
        public override string DisplayName => Data.DisplayName;
        public override string getDescription() => Data.Description;
        public override string getCategoryName() => Category switch
        {
            -2 => "Mineral", -4 => "Fish", -7 => "Cooking", -75 => "Vegetable", -79 => "Fruit", -81 => "Forage", _ => "",
        };
        public override Item getOne() => new Object { ItemId = ItemId, Name = Name };
        public bool canBeGivenAsGift() => Category < 0;
    }

    public sealed class ParsedItemData { public string DisplayName; }

    public static class ItemRegistry
    {
        static string Bare(string id) => id.StartsWith("(O)") ? id[3..] : id;

        public static ParsedItemData GetData(string id) =>
            id != null && Game1.objectData.TryGetValue(Bare(id), out var data) ? new ParsedItemData { DisplayName = data.DisplayName } : null;

        /// <summary>
        /// Knows only the ids in Game1.objectData and throws for any other, while the game gives
        /// back an error item for an unknown id instead of throwing.
        /// </summary>
        public static Item Create(string id, int amount = 1)
        {
            var bare = Bare(id);
            if (!Game1.objectData.TryGetValue(bare, out var data)) throw new ArgumentException("No item " + id);
            return new Object { ItemId = bare, Name = data.Name, Stack = amount };
        }
    }

    public sealed class Friendship
    {
        public int Points, GiftsToday, GiftsThisWeek;
        public string Status = "Friendly";
        public bool IsMarried() => Status == "Married";
        public bool IsRoommate() => false;             // no one in the small world is a roommate
        public bool IsEngaged() => Status == "Engaged";
        public bool IsDating() => Status == "Dating";
        public bool IsDivorced() => Status == "Divorced";
    }

    public sealed class Farmer
    {
        public const int BackpackSize = 12;
        public string Name = "Ann", spouse;
        public readonly Netcode.NetField<string> farmName = new() { Value = "Sunny" };
        public int Money = 500, FacingDirection = 2;
        public Vector2 Tile = new(10, 10);
        public readonly Dictionary<string, Friendship> friendshipData = new();
        public readonly List<string> mailReceived = new(), mailbox = new();
        public readonly List<Item> Items = new();
        public int giftsGiven;
        public Item ActiveItem => Items.FirstOrDefault();

        public Vector2 GetGrabTile() => Tile + Facing(FacingDirection);
        public Vector2 getStandingPosition() => Tile * 64 + new Vector2(32, 32);

        internal static Vector2 Facing(int direction) => direction switch { 0 => new(0, -1), 1 => new(1, 0), 3 => new(-1, 0), _ => new(0, 1) };

        public int getFriendshipLevelForNPC(string name) => friendshipData.TryGetValue(name, out var f) ? f.Points : 0;
        public int getFriendshipHeartLevelForNPC(string name) => getFriendshipLevelForNPC(name) / 250;

        public void changeFriendship(int amount, NPC npc)
        {
            if (!friendshipData.TryGetValue(npc.Name, out var f)) friendshipData[npc.Name] = f = new Friendship();
            f.Points = Math.Clamp(f.Points + amount, 0, f.IsMarried() ? 3500 : 2500);
            Game1.Say($"Friendship with {npc.displayName}: {(amount >= 0 ? "+" : "")}{amount} ({f.Points} points, {f.Points / 250} hearts)");
        }

        public bool couldInventoryAcceptThisItem(Item item) =>
            Items.Count < BackpackSize || Items.Any(i => i.ItemId == item.ItemId && i.GetType() == item.GetType());

        public bool addItemToInventoryBool(Item item)
        {
            if (!couldInventoryAcceptThisItem(item)) return false;
            var same = Items.FirstOrDefault(i => i.ItemId == item.ItemId && i.GetType() == item.GetType());
            if (same != null) same.Stack += item.Stack;
            else Items.Add(item);
            Game1.Say($"Backpack: + {item.DisplayName} x{item.Stack}");
            return true;
        }

        public void removeItemFromInventory(Item item)
        {
            if (Items.Remove(item)) Game1.Say($"Backpack: - {item.DisplayName}");
        }

        /// <summary>The game's gift statistics.</summary>
        public void onGiftGiven(NPC npc, Object item) => giftsGiven++;
    }

    public sealed class NPC
    {
        public string Name, displayName;
        public readonly Stack<Dialogue> CurrentDialogue = new();
        public readonly Netcode.NetField<bool> isSleeping = new();
        public bool IsVillager = true, CanSocialize = true, followSchedule = true;
        public Texture2D Portrait;
        public Vector2 Tile;
        public GameLocation currentLocation;
        public object controller;
        public int FacingDirection = 2;
        internal CharacterData Data;
        internal string textAboveHead;
        private int textAboveHeadTimer;

        public CharacterData GetData() => Data;

        public bool isBirthday() => Data?.BirthSeason == Game1.season && Data.BirthDay == Game1.dayOfMonth;

        public void Halt() => controller = null;

        public void doEmote(int whichEmote, bool playSound = true) =>
            Game1.Say($"{displayName} shows an emote: {(whichEmote == 20 ? "heart" : whichEmote == 12 ? "angry" : whichEmote.ToString())}");

        public void faceGeneralDirection(Vector2 target)
        {
            var d = target - (Tile * 64 + new Vector2(32, 32));
            FacingDirection = Math.Abs(d.X) > Math.Abs(d.Y) ? (d.X > 0 ? 1 : 3) : (d.Y > 0 ? 2 : 0);
        }

        /// <summary>
        /// The milliseconds, radius and faceAway arguments are ignored. The villager turns toward
        /// the farmer at once and stays that way, while the game turns them back after the given
        /// time.
        /// </summary>
        public void faceTowardFarmerForPeriod(int milliseconds, int radius, bool faceAway, Farmer who) => faceGeneralDirection(who.getStandingPosition());

        /// <summary>
        /// Colour, style and preTimer are ignored, so the timer starts at the call. The game waits
        /// out preTimer before it shows the text.
        /// </summary>
        public void showTextAboveHead(string text, Color? spriteTextColor = null, int style = 2, int duration = 3000, int preTimer = 0)
        {
            textAboveHead = text;
            textAboveHeadTimer = duration;
            Game1.Say($"(above {displayName}'s head) {text}");
        }

        internal void Update(int milliseconds)
        {
            if (textAboveHeadTimer > 0 && (textAboveHeadTimer -= milliseconds) <= 0) textAboveHead = null;
        }

        /// <summary>0 love, 2 like, 4 dislike, 6 hate, 8 neutral: from the gift tastes, by id, then by category.</summary>
        public int getGiftTasteForThisItem(Item item)
        {
            if (!Game1.NPCGiftTastes.TryGetValue(Name, out var raw)) return 8;
            var parts = raw.Split('/');
            var category = (item as Object)?.Category.ToString();
            foreach (var key in new[] { item.ItemId, category })
                for (var field = 1; field <= 7; field += 2)
                    if (key != null && field < parts.Length && parts[field].Split(' ').Contains(key)) return field - 1;
            return 8;
        }

        /// <summary>The game's gift: points by taste (eight times on a birthday), the day's and
        /// week's counts, and the villager's reaction line.</summary>
        public void receiveGift(Object o, Farmer giver, bool updateGiftLimitInfo = true, float friendshipChangeMultiplier = 1f, bool showResponse = true)
        {
            var taste = getGiftTasteForThisItem(o);
            var points = taste switch { 0 => 80, 2 => 45, 4 => -20, 6 => -40, _ => 20 };
            if (isBirthday()) points *= 8;
            giver.changeFriendship((int)(points * friendshipChangeMultiplier), this);
            var f = giver.friendshipData[Name];
            if (updateGiftLimitInfo) { f.GiftsToday++; f.GiftsThisWeek++; }
            if (showResponse) CurrentDialogue.Push(new Dialogue(this, null, taste <= 2 ? "Oh, thank you!" : taste <= 6 ? "...Thanks, I guess." : "Thanks."));
        }
    }

    public sealed class Dialogue
    {
        public NPC speaker;
        internal readonly string Text;
        public Dialogue(NPC speaker, string translationKey, string dialogueText) { this.speaker = speaker; Text = dialogueText; }
    }

    public sealed class Response
    {
        public string responseKey, responseText;
        public Response(string responseKey, string responseText) { this.responseKey = responseKey; this.responseText = responseText; }
    }

    public sealed class HUDMessage
    {
        public const int newQuest_type = 2, error_type = 3;
        public string message;
        public int whatType;
        internal int Age;
        public HUDMessage(string message, int whatType) { this.message = message; this.whatType = whatType; }
        public static HUDMessage ForItemGained(Item item, int count) => new($"{item.DisplayName} x{count}", 0);
    }

    public class GameLocation
    {
        public string Name, DisplayName;
        public int Width = 40, Height = 30;
        public readonly List<NPC> characters = new();
        public readonly List<Item> debris = new();

        public NPC isCharacterAtTile(Vector2 tile) => characters.FirstOrDefault(c => c.Tile == tile);

        public bool CanSpawnCharacterHere(Vector2 tile) =>
            tile.X >= 0 && tile.Y >= 0 && tile.X < Width && tile.Y < Height && isCharacterAtTile(tile) == null
            && !(this == Game1.currentLocation && Game1.player.Tile == tile);

        public delegate void afterQuestionBehavior(Farmer who, string whichAnswer);

        public void createQuestionDialogue(string question, Response[] answerChoices, afterQuestionBehavior afterDialogueBehavior, NPC speaker = null) =>
            Game1.activeClickableMenu = new DialogueBox(question, answerChoices, afterDialogueBehavior, speaker);
    }

    public static class Utility
    {
        /// <summary>
        /// Draws the text once, with no shadow, and ignores the scale, layer depth and every shadow
        /// argument. The game draws shadow copies beneath the text.
        /// </summary>
        public static void drawTextWithShadow(SpriteBatch b, string text, SpriteFont font, Vector2 position, Color color, float scale = 1f, float layerDepth = -1f, int horizontalShadowOffset = -1, int verticalShadowOffset = -1, float shadowIntensity = 1f, int numShadows = 3)
        {
            b.DrawString(font, text, position, color);
            Game1.Text((int)position.X, (int)position.Y, text);
        }

        public static string capitalizeFirstLetter(string s) => string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s[1..];

        /// <summary>
        /// Tries the four neighbours in a fixed order (up, right, down, left) and takes the first
        /// open one, where the game chooses an open neighbour at random.
        /// </summary>
        public static Vector2 getRandomAdjacentOpenTile(Vector2 tile, GameLocation location)
        {
            foreach (var d in new[] { 0, 1, 2, 3 })
                if (location.CanSpawnCharacterHere(tile + Farmer.Facing(d))) return tile + Farmer.Facing(d);
            return Vector2.Zero;
        }

        public static bool isFestivalDay(int day, Season? season = null) =>
            LocalizedContentManager.Assets.ContainsKey($"Data/Festivals/{(season ?? Game1.season).ToString().ToLowerInvariant()}{day}");
    }

    /// <summary>The system clipboard; the host's <c>clipboard</c> command fills it.</summary>
    public static class DesktopClipboard
    {
        internal static string Text = "";
        public static bool GetText(ref string output) { output = Text; return true; }
        public static bool SetText(string text) { Text = text ?? ""; return true; }
    }

    /// <summary>The small world the host plays in.</summary>
    internal static class World
    {
        internal static void Create()
        {
            Game1.locations.Clear();
            foreach (var (name, shown) in new[] { ("Farm", "Farm"), ("Town", "Pelican Town"), ("Saloon", "Stardrop Saloon"), ("Beach", "The Beach"),
                         ("Mountain", "The Mountain"), ("Forest", "Cindersap Forest"), ("SeedShop", "Pierre's General Store"), ("ArchaeologyHouse", "Museum") })
                Game1.locations.Add(new GameLocation { Name = name, DisplayName = shown });
            var town = Game1.getLocationFromName("Town");
            Villager(town, "Abigail", new(20, 12), Season.Fall, 13, true, "I love the rain. It makes the whole valley smell like the mines.#$e#Want to play some video games sometime?",
                "You're just the person I wanted to see!/66 72 128/Ooh, nice./16 18/Hmm./20/What is this?/24/Eh./");
            Villager(town, "Emily", new(24, 15), Season.Spring, 27, true, "The colors of the valley are so alive today.#$e#I've been sewing all morning, my fingers hurt.",
                "Oh! This is wonderful!/72 66 18/How thoughtful./22 613/Oh dear./128/I can't accept this./139/Thanks./");
            Villager(town, "Lewis", new(30, 10), Season.Spring, 7, false, "Good to see you out and about. The town needs young folk like you.#$e#Have you seen my lucky purple shorts? Never mind.",
                "Ah, splendid!/24 724/Thank you./20 16/Hmm./66/Please, take this back./72/Thanks./");
            Game1.objectData.Clear();
            foreach (var (id, name, category, description) in new[] {
                         ("16", "Wild Horseradish", -81, "A spicy root found in the spring."), ("18", "Daffodil", -81, "A traditional spring flower."),
                         ("20", "Leek", -81, "A tasty relative of the onion."), ("22", "Dandelion", -81, "Not the prettiest flower."),
                         ("24", "Parsnip", -75, "A spring tuber closely related to the carrot."), ("66", "Amethyst", -2, "A purple variant of quartz."),
                         ("72", "Diamond", -2, "A rare and valuable gem."), ("128", "Pufferfish", -4, "Inflates when threatened."),
                         ("139", "Salmon", -4, "Swims upstream to lay its eggs."), ("613", "Apple", -79, "A crisp fruit."),
                         ("724", "Maple Syrup", -27, "A sweet syrup."), ("206", "Pizza", -7, "It's popular for all the right reasons.") })
                Game1.objectData[id] = new ObjectData { Name = name, DisplayName = name, Category = category, Description = description };
            LocalizedContentManager.Assets["Data/mail"] = () => new Dictionary<string, string> { ["Robin"] = "Hi @,^Come by the shop sometime.^   -Robin" };
            LocalizedContentManager.Assets["LooseSprites/textBox"] = () => Game1.staminaRect;
            LocalizedContentManager.Assets["Data/Festivals/spring13"] = () => new Dictionary<string, string> { ["name"] = "Egg Festival" };
            LocalizedContentManager.Assets["Data/Festivals/spring24"] = () => new Dictionary<string, string> { ["name"] = "Flower Dance" };
        }

        static void Villager(GameLocation where, string name, Vector2 tile, Season birthSeason, int birthDay, bool romance, string lines, string tastes)
        {
            var npc = new NPC { Name = name, displayName = name, Tile = tile, currentLocation = where,
                Data = new CharacterData { BirthSeason = birthSeason, BirthDay = birthDay, CanBeRomanced = romance, HomeRegion = "Town" } };
            where.characters.Add(npc);
            // The day's own line, shown when the player talks to them the game's way (X).
            npc.CurrentDialogue.Push(new Dialogue(npc, null, lines.Split("#$e#")[0]));
            var dialogue = new Dictionary<string, string> { ["Mon"] = lines, ["Introduction"] = "Oh, you're the new farmer. I'm " + name + "." };
            LocalizedContentManager.Assets["Characters/Dialogue/" + name] = () => new Dictionary<string, string>(dialogue);
            Game1.NPCGiftTastes[name] = tastes;
        }

        /// <summary>A new save's player, on the farm at 6 am on spring 1.</summary>
        internal static void NewPlayer()
        {
            Create();
            Game1.player = new Farmer();
            foreach (var (id, count) in new[] { ("24", 5), ("18", 1), ("139", 2), ("72", 1) })
                Game1.player.Items.Add(ItemRegistry.Create(id, count));
            Game1.player.Items.Add(new Tool { ItemId = "Axe", Name = "Axe" });
            foreach (var npc in Game1.locations.SelectMany(l => l.characters)) Game1.player.friendshipData[npc.Name] = new Friendship();
            Game1.currentLocation = Game1.getLocationFromName("Farm");
            Game1.timeOfDay = 600; Game1.dayOfMonth = 1; Game1.year = 1; Game1.season = Season.Spring;
        }
    }
}
