// STAND-IN for the player's hands and eyes: the host's typed commands (see `help`).
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using StardewModdingAPI;
using StardewValley.Menus;

namespace StardewValley;

public sealed partial class Host
{
    const string Help = @"key <Keys>         press a key (Q talks, E or Escape opens the menu, X is the game's action button)
click <x> <y>      left click; rclick <x> <y> right click; mouse <x> <y> move the mouse
type <text>        type into the text box that has the keyboard
answer <n>         pick answer n of a question
face <villager>    walk up to a villager and face them; warp <location> go somewhere
speak <villager> <text>  the game opens a line of a villager by itself (as an event or another mod would)
time <hhmm>        set the clock; sleep  save and start the next day; load  load the save; title  back to the title
mail               read the next letter in the mailbox; clipboard <text>  copy text
item <id> [count]  pick up an item (ids: status lists the backpack; 16 18 20 22 24 66 72 128 139 206 613 724)
screen             the text drawn last frame, with positions; status  the day, money, backpack and friends
lang <en|zh>       the game's language; wait <ticks>  let time pass; gmcm [list|set <name> <value>|save|reset]
<mod command>      a mod's console command; help; quit";

    void Command(string line)
    {
        var parts = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return;
        var rest = line.Trim()[parts[0].Length..].Trim();
        int Arg(int i) => int.Parse(parts[i]);
        switch (parts[0].ToLowerInvariant())
        {
            case "help": _say(Help + "\nmod commands: " + string.Join(", ", Commands.Keys)); return;
            case "quit": _quit = true; return;
            case "wait": _waitTicks = Arg(1); return;
            case "key": Key(Enum.Parse<Keys>(parts[1], true)); return;
            case "mouse": Mouse(Arg(1), Arg(2)); return;
            case "click": Click(Arg(1), Arg(2), right: false); return;
            case "rclick": Click(Arg(1), Arg(2), right: true); return;
            case "type":
                if (Game1.keyboardDispatcher.Subscriber is not { } box) { _say("Nothing is taking typed text."); return; }
                foreach (var c in rest) box.RecieveTextInput(c);
                return;
            case "answer":
                if (Game1.activeClickableMenu is DialogueBox { isQuestion: true } question && Arg(1) >= 1 && Arg(1) <= question.Responses.Count) question.Answer(Arg(1) - 1);
                else _say("No question has that answer.");
                return;
            case "face": Face(rest); return;
            case "speak":
                if (Game1.getCharacterFromName(parts[1]) is not { } speaker) { _say("No one called " + parts[1]); return; }
                speaker.CurrentDialogue.Push(new Dialogue(speaker, null, rest[parts[1].Length..].Trim()));
                Game1.drawDialogue(speaker);
                return;
            case "warp":
                if (Game1.getLocationFromName(rest) is not { } to) { _say("No place called " + rest); return; }
                Warp(to, new Vector2(10, 10));
                return;
            case "time": Game1.timeOfDay = Arg(1); _say("It is " + Game1.getTimeOfDayString(Game1.timeOfDay) + "."); return;
            case "sleep": Sleep(); return;
            case "load": StartSave(load: true); return;
            case "title":
                Game1.activeClickableMenu = null;
                Context.IsWorldReady = false;
                Each(() => Events.RaiseReturnedToTitle());
                _say("At the title screen.");
                return;
            case "mail": Mail(); return;
            case "item":
                var item = ItemRegistry.Create(parts[1], parts.Length > 2 ? Arg(2) : 1);
                if (!Game1.player.addItemToInventoryBool(item)) _say("The backpack is full.");
                return;
            case "clipboard": DesktopClipboard.SetText(rest); _say("Copied."); return;
            case "screen": Screen(); return;
            case "status": Status(); return;
            case "lang":
                LocalizedContentManager.CurrentLanguageCode = Enum.Parse<LocalizedContentManager.LanguageCode>(rest, true);
                _say("Language: " + LocalizedContentManager.CurrentLanguageCode);
                return;
            case "gmcm": Gmcm.Command(parts[1..], _say); return;
        }
        if (Commands.TryGetValue(parts[0], out var command)) command.Run(parts[0], parts[1..]);
        else _say("Unknown command: " + parts[0] + " (help lists them)");
    }

    bool Pressed(SButton button)
    {
        Suppressed = SButton.None;
        Each(() => Events.RaiseButtonPressed(button));
        return Suppressed != button;
    }

    /// <summary>A key press: mods hear it first; unless one suppresses it, the game acts on it.</summary>
    void Key(Keys key)
    {
        if (!Pressed(key.ToSButton())) return;
        if (Game1.activeClickableMenu is { } menu)
        {
            if (key is Keys.Enter or Keys.Back && Game1.keyboardDispatcher.Subscriber is { } box) box.RecieveCommandInput(key == Keys.Enter ? '\r' : '\b');
            else menu.receiveKeyPress(key);
            return;
        }
        if (!Context.IsPlayerFree) return;
        if (Game1.options.doesInputListContain(Game1.options.menuButton, key)) Game1.activeClickableMenu = new GameMenu();
        else if (key == Keys.X && FacingAnyone() is { } npc)
        {
            // Only the villager's queued dialogue is shown here. In Stardew Valley, pressing the
            // action button on a villager while holding a giftable item gives that item as a gift
            // instead.
            if (npc.CurrentDialogue.Count > 0) Game1.drawDialogue(npc);
            else _say($"{npc.displayName} has nothing more to say today.");
        }
    }

    static NPC FacingAnyone() => Game1.currentLocation?.isCharacterAtTile(Game1.player.GetGrabTile());

    void Mouse(int x, int y)
    {
        (Game1.mouseX, Game1.mouseY) = (x, y);
        (Game1.activeClickableMenu?.GetChildMenu() ?? Game1.activeClickableMenu)?.performHoverAction(x, y);
    }

    void Click(int x, int y, bool right)
    {
        Mouse(x, y);
        if (!Pressed(right ? SButton.MouseRight : SButton.MouseLeft)) return;
        if (right) Game1.activeClickableMenu?.receiveRightClick(x, y);
        else Game1.activeClickableMenu?.receiveLeftClick(x, y);
    }

    void Warp(GameLocation to, Vector2 tile)
    {
        var from = Game1.currentLocation;
        Game1.currentLocation = to;
        Game1.player.Tile = tile;
        if (from != to)
        {
            _say("You arrive at " + to.DisplayName + ".");
            Each(() => Events.RaiseWarped(from, to));
        }
    }

    /// <summary>Walks up to a villager: stands on the tile below them, facing up.</summary>
    void Face(string name)
    {
        var npc = Game1.locations.SelectMany(l => l.characters).FirstOrDefault(n => n.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (npc == null) { _say("No one called " + name); return; }
        Warp(npc.currentLocation, npc.Tile + new Vector2(0, 1));
        Game1.player.FacingDirection = 0;
        _say($"You face {npc.displayName} at {npc.currentLocation.DisplayName}.");
    }

    /// <summary>Reads the next letter: its text comes from Data/mail, as mods have edited it.</summary>
    void Mail()
    {
        var player = Game1.player;
        if (player.mailbox.Count == 0) { _say("The mailbox is empty."); return; }
        var id = player.mailbox[0];
        var letters = Game1.content.Load<Dictionary<string, string>>("Data/mail");
        player.mailbox.RemoveAt(0);
        if (!player.mailReceived.Contains(id)) player.mailReceived.Add(id);
        if (!letters.TryGetValue(id, out var text)) { _say("[letter] (blank)"); return; }
        // The text is split at [#], and @ and ^ are swapped for the player's name and line breaks,
        // but other letter codes such as %item … %% are printed as they stand, unlike the game's
        // letter viewer, which acts on them.
        var title = text.Contains("[#]") ? text[(text.IndexOf("[#]") + 3)..] : "";
        var body = (title.Length > 0 ? text[..text.IndexOf("[#]")] : text).Replace("@", player.Name).Replace("^", "\n");
        _say($"[letter] {title}\n{body}");
    }

    void Screen()
    {
        var menu = Game1.activeClickableMenu;
        _say("screen: " + (menu == null ? "no menu" : menu.GetType().Name + (menu.GetChildMenu() is { } c ? " > " + c.GetType().Name : "")));
        foreach (var (x, y, text) in Game1.Drawn.OrderBy(d => d.Y).ThenBy(d => d.X))
            _say($"  ({x},{y}) {text.Replace("\n", " / ")}");
    }

    void Status()
    {
        var p = Game1.player;
        _say($"{Game1.season} {Game1.dayOfMonth}, year {Game1.year}, {Game1.getTimeOfDayString(Game1.timeOfDay)} at {Game1.currentLocation?.DisplayName} ({p.Tile.X}, {p.Tile.Y}); {p.Money}g");
        _say("backpack: " + string.Join(", ", p.Items.Select(i => i.DisplayName + (i.Stack > 1 ? " x" + i.Stack : ""))));
        foreach (var (name, f) in p.friendshipData)
            _say($"  {name}: {f.Points} points ({f.Points / 250} hearts), gifts today {f.GiftsToday}, this week {f.GiftsThisWeek}");
    }
}
