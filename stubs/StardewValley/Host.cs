// STAND-IN for the game's program and SMAPI's host (neither can be had here): it loads the mods in a
// Mods folder by their manifest.json, runs the small world at 60 ticks a second, raises SMAPI's
// events when the game would, takes the player's hands as typed commands and prints what the
// player would see. Run it under `xvfb-run -a`: the graphics device needs a display.
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.Loader;
using System.Text.Json;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using StardewModdingAPI;
using StardewModdingAPI.Events;
using StardewValley.Menus;

namespace StardewValley;

/// <summary>
/// Loads the mods found through manifest.json files and runs the world at about 60 ticks a second
/// on a single game thread, raising the mod events from that thread. Other threads queue commands
/// through Send and conditions through Until, and Tick settles them, running at most one command
/// per tick. Mod handlers run through Each, so an exception in a handler is logged and the loop
/// goes on.
/// </summary>
public sealed class HostSettings
{
    public string ModsFolder { get; set; } = "Mods";
    public string SavesFolder { get; set; } = "Saves";
    public bool Verbose { get; set; }
}

public sealed partial class Host
{
    internal static Host Current;
    internal static SpriteBatch Batch;

    internal readonly ModEvents Events = new();
    internal readonly Dictionary<string, (string Doc, Action<string, string[]> Run)> Commands = new(StringComparer.OrdinalIgnoreCase);
    internal readonly GenericModConfigMenu Gmcm = new();
    internal readonly List<ContentPack> Packs = new();
    internal SaveFile Save;
    internal SButton Suppressed;

    readonly HostSettings _settings;
    readonly Action<string> _say;
    readonly ConcurrentQueue<(string Command, TaskCompletionSource<bool> Done)> _commands = new();
    readonly List<(Func<bool> Condition, int TicksLeft, TaskCompletionSource<bool> Done)> _waits = new();
    readonly List<string> _modFolders = new();
    uint _ticks;
    int _waitTicks;
    bool _quit;
    IClickableMenu _lastMenu, _lastChild;

    Host(HostSettings settings, Action<string> say)
    {
        _settings = settings;
        _say = say;
        Current = this;
        Game1.Say = say;
    }

    public static void Main(string[] args)
    {
        var settings = new HostSettings();
        for (var i = 0; i < args.Length; i++)
            switch (args[i])
            {
                case "--mods": settings.ModsFolder = args[++i]; break;
                case "--saves": settings.SavesFolder = args[++i]; break;
                case "--verbose": settings.Verbose = true; break;
            }
        var host = new Host(settings, Console.WriteLine);
        new Thread(() =>
        {
            // The player's hands: one command a line; the end of input quits.
            while (Console.ReadLine() is { } line) host.Send(line);
            host.Send("quit");
        }) { IsBackground = true }.Start();
        host.Run();
    }

    /// <summary>Starts a host on its own thread, which owns the graphics device, and returns once the mods are loaded.</summary>
    public static Host Launch(HostSettings settings, Action<string> say)
    {
        var host = new Host(settings, say);
        var ready = host.Until(() => true);
        new Thread(host.Run) { IsBackground = true, Name = "game" }.Start();
        ready.Wait();
        return host;
    }

    /// <summary>Queues a command; the task ends once it has run on the game thread.</summary>
    public Task Send(string command)
    {
        var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _commands.Enqueue((command, done));
        return done.Task;
    }

    /// <summary>Ends true once the condition holds on the game thread, false after that many ticks.</summary>
    public Task<bool> Until(Func<bool> condition, int maxTicks = 600)
    {
        var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_waits) _waits.Add((condition, maxTicks, done));
        return done.Task;
    }

    void Run()
    {
        using var game = new Game1();
        game.CreateDevice();
        Batch = new SpriteBatch(Game1.graphics.GraphicsDevice);
        LoadMods();
        Each(() => Events.RaiseGameLaunched());
        StartSave(load: true);
        _say("Ready. Type `help` for the commands.");
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (!_quit)
        {
            Tick();
            var wait = (int)(_ticks * 1000 / 60 - clock.ElapsedMilliseconds);
            if (wait > 0) Thread.Sleep(wait);
        }
        foreach (var w in _waits) w.Done.TrySetResult(false);
    }

    void Tick()
    {
        if (_waitTicks > 0) _waitTicks--;
        else if (_commands.TryDequeue(out var next))
        {
            try { Command(next.Command); }
            catch (Exception e) { _say("error: " + e.Message); }
            next.Done.TrySetResult(true);
        }

        _ticks++;
        Game1.currentGameTime = new GameTime(TimeSpan.FromMilliseconds(_ticks * 1000.0 / 60), TimeSpan.FromMilliseconds(1000.0 / 60));
        if (Context.IsWorldReady && Game1.activeClickableMenu == null && !Game1.dialogueUp && (Game1.gameTimeInterval += 16) >= 7000)
        {
            Game1.gameTimeInterval = 0;
            Game1.timeOfDay += Game1.timeOfDay % 100 == 50 ? 50 : 10;
        }
        foreach (var npc in Game1.locations.SelectMany(l => l.characters)) npc.Update(16);
        Game1.hudMessages.RemoveAll(m => ++m.Age > 210);
        Each(() => Events.RaiseUpdateTicked(_ticks));

        var menu = Game1.activeClickableMenu;
        if (menu != _lastMenu)
        {
            var old = _lastMenu;
            _lastMenu = menu;
            if (menu != null) _say("(menu: " + menu.GetType().Name + ")");
            Each(() => Events.RaiseMenuChanged(old, menu));
        }
        var child = Game1.activeClickableMenu?.GetChildMenu();
        if (child != _lastChild && (_lastChild = child) != null) _say("(menu: " + child.GetType().Name + " over " + Game1.activeClickableMenu.GetType().Name + ")");

        Draw();

        lock (_waits)
            for (var i = _waits.Count - 1; i >= 0; i--)
            {
                var (condition, left, done) = _waits[i];
                bool met;
                try { met = condition(); } catch { met = false; }
                if (met || left <= 0) { done.TrySetResult(met); _waits.RemoveAt(i); }
                else _waits[i] = (condition, left - 1, done);
            }
    }

    void Draw()
    {
        var device = Game1.graphics.GraphicsDevice;
        device.Clear(new Color(90, 140, 70));
        Game1.Drawn.Clear();
        Batch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend);
        if (Context.IsWorldReady)
        {
            Game1.Text(Game1.uiViewport.Width - 300, 16, $"{Game1.season} {Game1.dayOfMonth}, {Game1.getTimeOfDayString(Game1.timeOfDay)}, {Game1.player.Money}g");
            Game1.Text(16, 16, Game1.currentLocation?.DisplayName);
            foreach (var npc in Game1.currentLocation?.characters ?? new())
                if (npc.textAboveHead != null) Game1.Text((int)npc.Tile.X * 32, (int)npc.Tile.Y * 16, npc.displayName + ": " + npc.textAboveHead);
        }
        Game1.activeClickableMenu?.draw(Batch);
        for (var i = 0; i < Game1.hudMessages.Count; i++) Game1.Text(16, Game1.uiViewport.Height - 60 - i * 40, Game1.hudMessages[i].message);
        Batch.End();
        Batch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend);
        Each(() => Events.RaiseRendered(Batch));
        Batch.End();
        device.Present();
    }

    /// <summary>Runs a mod's handlers; an error is logged, as SMAPI does, and the game goes on.</summary>
    void Each(Action raise)
    {
        try { raise(); }
        catch (Exception e) { _say("[SMAPI] a mod failed: " + (e is TargetInvocationException t ? t.InnerException : e)); }
    }

    // ==================== mods ====================

    void LoadMods()
    {
        if (!Directory.Exists(_settings.ModsFolder)) { _say("[SMAPI] No Mods folder at " + Path.GetFullPath(_settings.ModsFolder)); return; }
        AssemblyLoadContext.Default.Resolving += (context, name) =>
            _modFolders.Select(f => Path.Combine(f, name.Name + ".dll")).Where(File.Exists).Select(context.LoadFromAssemblyPath).FirstOrDefault();
        var manifests = Directory.GetDirectories(_settings.ModsFolder).Select(d => (Folder: Path.GetFullPath(d), File: Path.Combine(d, "manifest.json")))
            .Where(m => File.Exists(m.File)).Select(m => (m.Folder, Manifest: JsonSerializer.Deserialize<StardewModdingAPI.Manifest>(File.ReadAllText(m.File))))
            .ToList();
        foreach (var (folder, manifest) in manifests.Where(m => m.Manifest.ContentPackFor != null))
            Packs.Add(new ContentPack { DirectoryPath = folder, Manifest = manifest, Owner = manifest.ContentPackFor.UniqueID });
        foreach (var (folder, manifest) in manifests.Where(m => m.Manifest.ContentPackFor == null))
        {
            try
            {
                _modFolders.Add(folder);
                var path = Path.Combine(folder, manifest.EntryDll);
                // A mod already loaded by name (as in the tests, which reference it) is used as it is.
                var assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == Path.GetFileNameWithoutExtension(path))
                    ?? AssemblyLoadContext.Default.LoadFromAssemblyPath(path);
                var type = assembly.GetTypes().Single(t => t.IsSubclassOf(typeof(Mod)) && !t.IsAbstract);
                var mod = (Mod)Activator.CreateInstance(type)!;
                mod.ModManifest = manifest;
                mod.Monitor = new Monitor(manifest.Name, _settings.Verbose, _say);
                mod.Helper = new ModHelper(this, folder, manifest.UniqueID);
                mod.Entry(mod.Helper);
                _say($"[SMAPI] Loaded {manifest.Name} {manifest.VersionText} by {manifest.Author}");
            }
            catch (Exception e) { _say($"[SMAPI] {manifest.Name} failed to load: {(e is TargetInvocationException t ? t.InnerException : e)}"); }
        }
    }

    sealed class Monitor(string name, bool verbose, Action<string> say) : IMonitor
    {
        public void Log(string message, LogLevel level = LogLevel.Trace)
        {
            if (level > LogLevel.Trace || verbose) say($"[{name}] {level.ToString().ToUpperInvariant()} {message}");
        }
    }

    // ==================== saves ====================

    internal sealed class SaveFile
    {
        public int Day = 1, Year = 1, Money;
        public Season Season;
        public List<string> Mailbox = new(), MailReceived = new();
        public List<(string Id, int Stack)> Items = new();
        public Dictionary<string, Friendship> Friends = new();
        public Dictionary<string, string> ModData = new();
    }

    string SavePath => Path.Combine(_settings.SavesFolder, "save.json");
    static readonly JsonSerializerOptions SaveJson = new() { IncludeFields = true, WriteIndented = true };

    /// <summary>Loads the save (or begins a new one when there is none) and starts its day.</summary>
    void StartSave(bool load)
    {
        Game1.activeClickableMenu = null;
        Game1.dialogueUp = false;
        World.NewPlayer();
        Save = load && File.Exists(SavePath) ? JsonSerializer.Deserialize<SaveFile>(File.ReadAllText(SavePath), SaveJson) : new SaveFile { Money = Game1.player.Money };
        if (File.Exists(SavePath) && load)
        {
            var p = Game1.player;
            Game1.dayOfMonth = Save.Day; Game1.year = Save.Year; Game1.season = Save.Season; p.Money = Save.Money;
            p.mailbox.AddRange(Save.Mailbox); p.mailReceived.AddRange(Save.MailReceived);
            p.Items.Clear();
            foreach (var (id, stack) in Save.Items) p.Items.Add(Game1.objectData.ContainsKey(id) ? ItemRegistry.Create(id, stack) : new Tool { ItemId = id, Name = id });
            foreach (var (name, f) in Save.Friends) p.friendshipData[name] = f;
        }
        Context.IsWorldReady = true;
        Each(() => Events.RaiseSaveLoaded());
        Each(() => Events.RaiseDayStarted());
        _say($"Day started: {Game1.season} {Game1.dayOfMonth}, year {Game1.year}, at the {Game1.currentLocation.DisplayName}.");
    }

    void WriteSave()
    {
        var p = Game1.player;
        Save.Day = Game1.dayOfMonth; Save.Year = Game1.year; Save.Season = Game1.season; Save.Money = p.Money;
        Save.Mailbox = p.mailbox.ToList(); Save.MailReceived = p.mailReceived.ToList();
        Save.Items = p.Items.Select(i => (i.ItemId, i.Stack)).ToList();
        Save.Friends = new(p.friendshipData);
        Directory.CreateDirectory(_settings.SavesFolder);
        File.WriteAllText(SavePath, JsonSerializer.Serialize(Save, SaveJson));
    }

    /// <summary>Sleeping: the next day begins, the save is written, and the day starts.</summary>
    void Sleep()
    {
        Game1.activeClickableMenu = null;
        if (++Game1.dayOfMonth > 28) { Game1.dayOfMonth = 1; if (++Game1.season > Season.Winter) { Game1.season = Season.Spring; Game1.year++; } }
        foreach (var f in Game1.player.friendshipData.Values) { f.GiftsToday = 0; if (Game1.dayOfMonth % 7 == 1) f.GiftsThisWeek = 0; }
        // No DayEnding or Saved event is raised here, whereas SMAPI raises DayEnding before Saving
        // and Saved once the write is done.
        Each(() => Events.RaiseSaving());
        WriteSave();
        _say("Saved.");
        World.Create();
        Game1.currentLocation = Game1.getLocationFromName("Farm");
        Game1.player.Tile = new Vector2(10, 10);
        Game1.timeOfDay = 600;
        Each(() => Events.RaiseDayStarted());
        _say($"Day started: {Game1.season} {Game1.dayOfMonth}, year {Game1.year}.");
    }
}
