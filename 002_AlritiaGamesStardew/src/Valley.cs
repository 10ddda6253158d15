using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using StardewModdingAPI;
using StardewModdingAPI.Events;
using StardewValley;
using StardewValley.Menus;

namespace Alritia.Games.Stardew;

// Hooks a mod into Alritia: talking to townspeople with a key, a settings entry in the game's
// options, a welcome letter, and the conversation memory kept with each save.
public sealed class Valley
{
    internal Mod Mod { get; }
    internal IModHelper Helper => Mod.Helper;
    internal IMonitor Monitor => Mod.Monitor;
    internal IManifest ModManifest => Mod.ModManifest;
    public ValleyOptions Options { get; }
    public ValleyConfig Config { get; }
    public AlritiaClient Alritia { get; }
    internal Talk Talk { get; }
    internal AccountCache Account { get; }
    public string Name { get; }

    /// <summary>
    /// Work posted from other threads waits here and runs on the game's update tick, so game state
    /// is only touched on the main thread.
    /// </summary>
    private readonly ConcurrentQueue<Action> _main = new();

    // Inputs and actions a mod registers by id.
    internal readonly Dictionary<string, Func<NPC, object?>> Inputs = new();
    internal readonly Dictionary<string, Action<ActionContext>> Actions = new();
    // Your own rules: which of the NPC's actions may be used here, and why certain
    // actions are out right now.
    public Func<NPC, IEnumerable<object>?>? Allow { get; set; }
    public Func<NPC, Dictionary<string, string>?>? Blocked { get; set; }
    internal Packs ContentPacks { get; private set; }
    internal string WelcomeMail => ModManifest.UniqueID + ".Welcome";

    internal void Post(Action action) => _main.Enqueue(action);

    // Everything a mod teaches Alritia to work with goes through here.
    public Valley Input(string id, Func<NPC, object?> read) { Inputs[id] = read; return this; }
    public Valley Action(string id, Action<ActionContext> apply) { Actions[id] = apply; return this; }

    // What your mod knows about a townsperson; content packs may add to it.
    public Func<NPC, CardRef?> Card { get; set; } = CardBuilder.Build;

    internal CardRef? CardFor(NPC npc) => ContentPacks.Card(npc, Card(npc));

    internal IEnumerable<object>? AllowFor(NPC npc, out Dictionary<string, string>? blocked)
    {
        var allowed = ContentPacks.Allow(npc, Allow?.Invoke(npc), out var packBlocked);
        var mod = Blocked?.Invoke(npc);
        // Where the mod and a content pack both give a reason for the same action, the mod's
        // reason is kept. For example, mod {a:x} and pack {a:y, b:z} give {a:x, b:z}. Copying
        // first leaves the mod's own dictionary unchanged.
        if (mod is null) blocked = packBlocked;
        else
        {
            blocked = new(mod);
            if (packBlocked is not null)
                foreach (var pair in packBlocked) blocked.TryAdd(pair.Key, pair.Value);
        }
        return allowed;
    }

    public static Valley Start(Mod mod, ValleyOptions options) => new(mod, options);

    private Valley(Mod mod, ValleyOptions options)
    {
        Mod = mod;
        Options = options ?? throw new ArgumentNullException(nameof(options));
        Name = string.IsNullOrWhiteSpace(options.Name) ? mod.ModManifest.Name : options.Name;
        var helper = mod.Helper;

        Config = helper.ReadConfig<ValleyConfig>();
        // Written once, on the first run that finds no recorded version.
        if (Config.SeenVersion is null)
        {
            Config.SeenVersion = ModManifest.Version.ToString();
            helper.WriteConfig(Config);
        }
        // A client id in the config file overrides the one in the options.
        var clientId = string.IsNullOrWhiteSpace(Config.ClientId) ? options.ClientId : Config.ClientId.Trim();
        if (string.IsNullOrWhiteSpace(clientId))
            throw new InvalidOperationException(
                "Set ValleyOptions.ClientId to your game's client id from alritia.io (Developer → your game → Code).");
        Alritia = new AlritiaClient(new AlritiaOptions
        {
            ClientId = clientId,
            BaseUrl = string.IsNullOrWhiteSpace(Config.BaseUrl) ? options.BaseUrl : Config.BaseUrl.Trim(),
            TokenStore = FileTokenStore.ForApp(string.IsNullOrWhiteSpace(options.AppFolder)
                ? ModManifest.UniqueID : options.AppFolder),
            Model = string.IsNullOrWhiteSpace(Config.Model) ? null : Config.Model.Trim(),
            UserAgent = ModManifest.UniqueID + "/" + ModManifest.Version,
        });
        // A manifest handed over in the options wins over the file beside the mod.
        Manifest = options.Manifest ?? ReadManifestFile();
        // Runs even when the setter above skipped it, so the provider is always set at start.
        ApplyProvider();
        Talk = new Talk(this);
        Account = new AccountCache(this);
        Builtins.Register(this);
        // ContentPacks stays null until this line, so CardFor and AllowFor can't be reached before
        // it.
        ContentPacks = Packs.Load(this);

        helper.Events.GameLoop.UpdateTicked += (_, e) =>
        {
            while (_main.TryDequeue(out var act)) Run(act);
            // At 60 ticks a second, meetings are checked about once a second and the hint four
            // times a second.
            if (e.IsMultipleOf(60)) Run(Talk.CheckMeetings);
            if (e.IsMultipleOf(15)) Run(Hint);
        };

        helper.Events.GameLoop.SaveLoaded += (_, _) =>
        {
            // Memory is read from and written to the same "memory" key in the save.
            var saved = helper.Data.ReadSaveData<SavedMemory>("memory");
            Alritia.Memory.Load(saved?.Head);
            Alritia.LocalMemory.Import(saved?.Local);
            Talk.NewDay();
            if (Alritia.IsSignedIn) RefreshManifest();
        };

        helper.Events.GameLoop.Saving += (_, _) =>
            helper.Data.WriteSaveData("memory", new SavedMemory
            {
                Head = Alritia.Memory.Head,
                Local = Alritia.LocalMemory.Export(),
            });

        // The welcome letter goes into the mailbox until it has been read.
        helper.Events.GameLoop.DayStarted += (_, _) =>
        {
            Talk.NewDay();

            var farmer = Game1.player;
            // Both lists are checked, so a letter already read is never sent again and an unread
            // one is never added twice.
            if (Options.WelcomeLetter
                && !farmer.mailReceived.Contains(WelcomeMail)
                && !farmer.mailbox.Contains(WelcomeMail))
                farmer.mailbox.Add(WelcomeMail);
        };

        helper.Events.Player.Warped += (_, e) =>
        {
            if (e.IsLocalPlayer) Run(() => Talk.Arrived(e.NewLocation));
        };

        helper.Events.GameLoop.ReturnedToTitle += (_, _) =>
        {
            // Cleared at the title so nothing from the last save is held until another save loads.
            Alritia.Memory.Load(null);
            Alritia.LocalMemory.Import(null);
        };

        helper.Events.Input.ButtonPressed += OnButton;
        helper.Events.GameLoop.GameLaunched += (_, _) => Run(() => ConfigMenu.Register(this));
        helper.Events.Display.MenuChanged += (_, e) =>
        {
            // The settings entry goes at the top of the game's options.
            if (e.NewMenu is GameMenu gameMenu) Run(() => AddToOptions(gameMenu));
            if (e.NewMenu is DialogueBox box) Run(() => Talk.Stray(box, e.OldMenu));
        };

        helper.Events.Content.AssetRequested += (_, e) =>
        {
            // The mailbox entry only shows if Data/mail holds text under the same id, so both
            // steps depend on WelcomeLetter.
            if (Options.WelcomeLetter && e.NameWithoutLocale.IsEquivalentTo("Data/mail"))
                e.Edit(asset => asset.AsDictionary<string, string>().Data[WelcomeMail] = Letter());
        };

        // For example, "Some.Mod" gives the commands some_mod_signout and some_mod_settings.
        var command = ModManifest.UniqueID.ToLowerInvariant().Replace('.', '_');
        helper.ConsoleCommands.Add(command + "_signout", "Sign out of Alritia.", (_, _) => Alritia.SignOutAsync());
        helper.ConsoleCommands.Add(command + "_settings", "Open " + Name + "'s settings.",
            (_, _) => Post(() => SettingsMenu.Open(this)));

        if (Config.DevBridge) new TestBridge(this).Start();
    }

    // The manifest a mod gives Alritia, from the options or from alritia-manifest.json beside the mod.
    public JsonValue? Manifest
    {
        get => _manifest;
        internal set
        {
            _manifest = value;
            // With the player's own key the manifest travels with the requests, so it is applied again.
            if (Alritia.Options.OwnKey is not null) ApplyProvider();
        }
    }
    private JsonValue? _manifest;

    private JsonValue? ReadManifestFile()
    {
        var path = Path.Combine(Helper.DirectoryPath, "alritia-manifest.json");
        try
        {
            // A file that fails to parse gives null without a log entry. Only read errors are
            // logged.
            return File.Exists(path) && JsonValue.TryParse(File.ReadAllText(path), out var value) ? value : null;
        }
        catch (Exception error)
        {
            Monitor.Log("alritia-manifest.json: " + error.Message, LogLevel.Warn);
            return null;
        }
    }

    // The input ids the manifest declares, or null when it declares none.
    internal ISet<string>? DeclaredInputs()
    {
        // Entries without a string id are dropped, and duplicate ids collapse into one.
        if (Manifest is not { } manifest || manifest["inputs"].Type != JsonValue.Kind.Array) return null;
        return new HashSet<string>(manifest["inputs"]
            .Select(field => field["id"].AsString())
            .Where(id => id != null)!);
    }

    // Fetches the account's manifest and takes it on the main thread.
    internal async void RefreshManifest()
    {
        try
        {
            var manifest = await Alritia.RequestAsync(HttpMethod.Get, "/manifest");
            // A response without an inputs array leaves the current manifest in place.
            if (manifest is not null && manifest["inputs"].Type == JsonValue.Kind.Array)
                Post(() => Manifest = manifest);
        }
        catch (Exception error)
        {
            Monitor.Log("Alritia: couldn't refresh the manifest: " + error.Message, LogLevel.Trace);
        }
    }

    private void Run(Action action)
    {
        try { action(); }
        catch (Exception error) { Monitor.Log(Name + ": " + error, LogLevel.Error); }
    }

    private void OnButton(object? sender, ButtonPressedEventArgs e)
    {
        // Checked before the talk key, so if both share a button, the menu wins.
        if (e.Button == Config.MenuKey && Context.IsWorldReady
            && (Context.IsPlayerFree || Game1.activeClickableMenu is GameMenu))
        {
            Helper.Input.Suppress(e.Button);
            SettingsMenu.Open(this);
            return;
        }

        // Without a faced villager the press passes through to the game untouched.
        if (e.Button != Config.TalkKey || !Context.IsPlayerFree) return;
        var npc = Talk.FacingVillager();
        if (npc is null) return;

        // Only once someone is faced: the key is the game's Action button too.
        Helper.Input.Suppress(e.Button);
        Talk.Start(npc);
    }

    // A heading and a button at the top of the game's own options page.
    private void AddToOptions(GameMenu menu)
    {
        var page = menu.pages.OfType<OptionsPage>().FirstOrDefault();
        // MenuChanged fires every time the menu opens, and the label check stops the entry being
        // added again. Header must stay unique among the option labels.
        if (page is null || page.options.Any(option => option.label == Header)) return;

        page.options.Insert(0, new OptionsElement(Header));
        page.options.Insert(1, new OptionsButton(Talk.Text("Open settings", "打开设置"), () => SettingsMenu.Open(this)));
    }

    internal string Header => Name + ":";

    private string Letter()
    {
        var key = Config.TalkKey.ToString();
        // In the game's mail format, @ is the player's name, ^ breaks a line, and the text after
        // [#] is the title.
        return Talk.Text(
            "Dear @,^^Folks around town have been in a chatty mood lately, and a few of them have asked after you.^^Walk up to anyone and press " + key + " to talk with them in your own words. They'll remember what you say, and keep their word, too.^^To change the key or sign in, open the menu's Options tab; it's right at the top.^^   -Mayor Lewis[#]A letter from Lewis",
            "@：^^最近镇上的人都很爱聊天，有几个还问起了你。^^走到谁面前按 " + key + "，就能用你自己的话跟他们聊。他们会记得你说过的话，答应你的事也会做到。^^想改按键或者登录，打开菜单里的「选项」，最上面就是。^^   -镇长刘易斯[#]刘易斯的来信");
    }

    // Facing someone new shows the talk key over their head, unless they're already saying something.
    private void Hint()
    {
        var npc = Config.ShowHint && Context.IsPlayerFree && !Game1.eventUp ? Talk.FacingVillager() : null;
        // Only a change of faced villager shows the hint, not every check. _faced updates even
        // when the hint is skipped, so that villager gets no retry until the player faces someone
        // else.
        if (ReferenceEquals(npc, _faced)) return;
        _faced = npc;
        if (npc is null || Helper.Reflection.GetField<int>(npc, "textAboveHeadTimer").GetValue() > 0) return;
        npc.showTextAboveHead(Talk.Text($"{Config.TalkKey}: talk", $"按 {Config.TalkKey} 聊天"), duration: 2500);
    }
    private NPC? _faced;

    // Whether the player's own provider key answers instead of the account.
    internal bool OwnKey => Alritia.Options.OwnKey is not null;
    /// <summary>
    /// The own key answers locally when signed out, or when it is a local provider even while
    /// signed in.
    /// </summary>
    internal bool OwnKeyHere => OwnKey && (!Alritia.IsSignedIn || Alritia.Options.OwnKey!.IsLocal);
    internal bool Ready => !OwnKey && Alritia.IsSignedIn
        || OwnKey && (!string.IsNullOrWhiteSpace(Config.ApiKey) || Config.Provider == "Ollama");

    internal void ApplyProvider()
    {
        // OwnKey must be set first, since OwnKeyHere on the next line reads it.
        Alritia.Options.OwnKey = Providers.ApiFor(Config);
        // The manifest travels only to a provider the player themself keys; an account's
        // server keeps its own.
        Alritia.Options.Manifest = OwnKeyHere ? Manifest : null;
    }

    internal sealed class SavedMemory
    {
        public string? Head { get; set; }
        public string? Local { get; set; }
    }
}
