// STAND-IN for SMAPI's modding API (StardewModdingAPI), which can't be had here: only the types and
// members the mod uses, each doing a plain version of SMAPI's work. Host.cs runs it.
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using StardewModdingAPI.Events;
using StardewValley;

namespace StardewModdingAPI
{
    /// <summary>Keyboard buttons carry the value of the matching <see cref="Keys"/>.</summary>
    public enum SButton
    {
        None = 0, Back = 8, Tab = 9, Enter = 13, Escape = 27, Space = 32, PageUp = 33, PageDown = 34, End = 35, Home = 36,
        Left = 37, Up = 38, Right = 39, Down = 40, Delete = 46,
        D0 = 48, D1, D2, D3, D4, D5, D6, D7, D8, D9,
        A = 65, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        NumPad0 = 96, NumPad1, NumPad2, NumPad3, NumPad4, NumPad5, NumPad6, NumPad7, NumPad8, NumPad9,
        F1 = 112, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        LeftShift = 160, RightShift, LeftControl, RightControl, LeftAlt, RightAlt,
        OemSemicolon = 186, OemPlus, OemComma, OemMinus, OemPeriod, OemQuestion, OemTilde,
        OemOpenBrackets = 219, OemPipe, OemCloseBrackets, OemQuotes,
        MouseLeft = 1000, MouseRight = 1001,
    }

    public static class SButtonExtensions
    {
        public static SButton ToSButton(this Keys key) => (SButton)(int)key;
    }

    public enum LogLevel { Trace, Debug, Info, Warn, Error, Alert }

    public interface IMonitor { void Log(string message, LogLevel level = LogLevel.Trace); }

    public interface ISemanticVersion { }

    public sealed class SemanticVersion : ISemanticVersion
    {
        readonly string _text;
        public SemanticVersion(string text) => _text = text;
        public override string ToString() => _text;
    }

    public interface IManifest
    {
        string Name { get; }
        string Author { get; }
        string Description { get; }
        string UniqueID { get; }
        ISemanticVersion Version { get; }
    }

    public interface IContentPack
    {
        string DirectoryPath { get; }
        IManifest Manifest { get; }
    }

    /// <summary>A mod's entry class.</summary>
    public abstract class Mod
    {
        public IModHelper Helper { get; internal set; }
        public IMonitor Monitor { get; internal set; }
        public IManifest ModManifest { get; internal set; }
        public abstract void Entry(IModHelper helper);
    }

    public static class Context
    {
        public static bool IsWorldReady { get; internal set; }
        public static bool IsPlayerFree => IsWorldReady && Game1.activeClickableMenu == null && !Game1.dialogueUp && !Game1.eventUp;
    }

    public interface IModHelper
    {
        string DirectoryPath { get; }
        IModEvents Events { get; }
        IDataHelper Data { get; }
        ICommandHelper ConsoleCommands { get; }
        IInputHelper Input { get; }
        IModRegistry ModRegistry { get; }
        IReflectionHelper Reflection { get; }
        IContentPackHelper ContentPacks { get; }
        TConfig ReadConfig<TConfig>() where TConfig : class, new();
        void WriteConfig<TConfig>(TConfig config) where TConfig : class, new();
    }

    public interface IDataHelper
    {
        T ReadSaveData<T>(string key) where T : class;
        void WriteSaveData<T>(string key, T data) where T : class;
    }
    public interface ICommandHelper { ICommandHelper Add(string name, string documentation, Action<string, string[]> callback); }
    public interface IInputHelper { void Suppress(SButton button); }
    public interface IModRegistry { TInterface GetApi<TInterface>(string uniqueID) where TInterface : class; }
    public interface IContentPackHelper { IEnumerable<IContentPack> GetOwned(); }
    public interface IReflectionHelper
    {
        IReflectedField<TValue> GetField<TValue>(object obj, string name, bool required = true);
        IReflectedMethod GetMethod(object obj, string name, bool required = true);
    }
    public interface IReflectedField<TValue> { TValue GetValue(); }
    public interface IReflectedMethod { object Invoke(params object[] arguments); }

    public interface IModEvents
    {
        IGameLoopEvents GameLoop { get; }
        IPlayerEvents Player { get; }
        IInputEvents Input { get; }
        IDisplayEvents Display { get; }
        IContentEvents Content { get; }
    }

    /// <summary>The helper the host hands one mod.</summary>
    internal sealed class ModHelper : IModHelper, IDataHelper, ICommandHelper, IInputHelper, IModRegistry, IReflectionHelper, IContentPackHelper
    {
        internal static readonly JsonSerializerOptions Json = new() { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };
        readonly Host _host;
        readonly string _id;

        internal ModHelper(Host host, string directory, string id) { _host = host; DirectoryPath = directory; _id = id; }

        public string DirectoryPath { get; }
        public IModEvents Events => _host.Events;
        public IDataHelper Data => this;
        public ICommandHelper ConsoleCommands => this;
        public IInputHelper Input => this;
        public IModRegistry ModRegistry => this;
        public IReflectionHelper Reflection => this;
        public IContentPackHelper ContentPacks => this;

        /// <summary>
        /// An existing file is read and not written back here; SMAPI writes the config after every
        /// read, which adds any fields the file lacks.
        /// </summary>
        public TConfig ReadConfig<TConfig>() where TConfig : class, new()
        {
            var path = Path.Combine(DirectoryPath, "config.json");
            // A missing config is written with its defaults, as SMAPI does.
            if (File.Exists(path)) return JsonSerializer.Deserialize<TConfig>(File.ReadAllText(path), Json) ?? new TConfig();
            var fresh = new TConfig();
            WriteConfig(fresh);
            return fresh;
        }

        public void WriteConfig<TConfig>(TConfig config) where TConfig : class, new() =>
            File.WriteAllText(Path.Combine(DirectoryPath, "config.json"), JsonSerializer.Serialize(config, Json));

        /// <summary>
        /// With no save loaded this gives null; SMAPI throws instead.
        /// </summary>
        public T ReadSaveData<T>(string key) where T : class =>
            _host.Save?.ModData.TryGetValue(_id + "/" + key, out var text) == true ? JsonSerializer.Deserialize<T>(text, Json) : null;

        public void WriteSaveData<T>(string key, T data) where T : class
        {
            if (_host.Save == null) throw new InvalidOperationException("No save is loaded.");
            // A null value is stored as JSON null here; SMAPI removes the entry.
            _host.Save.ModData[_id + "/" + key] = JsonSerializer.Serialize(data, Json);
        }

        public ICommandHelper Add(string name, string documentation, Action<string, string[]> callback)
        {
            // A repeated name replaces the earlier command here; SMAPI throws when the name is
            // already registered.
            _host.Commands[name] = (documentation, callback);
            return this;
        }

        /// <summary>
        /// Only the last button passed is kept; SMAPI can suppress several buttons in the same
        /// tick.
        /// </summary>
        public void Suppress(SButton button) => _host.Suppressed = button;

        /// <summary>
        /// Only Generic Mod Config Menu's ID yields an API; any other ID gives null, even for a mod
        /// SMAPI would have loaded.
        /// </summary>
        public TInterface GetApi<TInterface>(string uniqueID) where TInterface : class =>
            uniqueID == GenericModConfigMenu.UniqueID ? ApiProxy.For<TInterface>(_host.Gmcm) : null;

        public IEnumerable<IContentPack> GetOwned() => _host.Packs.Where(p => p.Owner == _id);

        public IReflectedField<TValue> GetField<TValue>(object obj, string name, bool required = true)
        {
            // Private fields declared on base classes are not found here, because only the
            // object's own type is searched; SMAPI's reflection walks the base types. GetMethod
            // below works the same way.
            var field = obj.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (field == null && required) throw new InvalidOperationException($"{obj.GetType().Name} has no field {name}.");
            return field == null ? null : new Field<TValue>(obj, field);
        }

        public IReflectedMethod GetMethod(object obj, string name, bool required = true)
        {
            var method = obj.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (method == null && required) throw new InvalidOperationException($"{obj.GetType().Name} has no method {name}.");
            return method == null ? null : new Method(obj, method);
        }

        sealed class Field<TValue>(object obj, FieldInfo field) : IReflectedField<TValue>
        {
            public TValue GetValue() => (TValue)field.GetValue(obj);
        }

        sealed class Method(object obj, MethodInfo method) : IReflectedMethod
        {
            public object Invoke(params object[] arguments) => method.Invoke(obj, arguments);
        }
    }

    /// <summary>Maps a mod's copy of another mod's API interface onto that mod's object, by method
    /// name and parameter count, as SMAPI does.</summary>
    public class ApiProxy : DispatchProxy
    {
        object _target;

        internal static T For<T>(object target) where T : class
        {
            var proxy = Create<T, ApiProxy>();
            ((ApiProxy)(object)proxy)._target = target;
            return proxy;
        }

        protected override object Invoke(MethodInfo method, object[] args)
        {
            // Methods are matched only by name and parameter count; SMAPI's proxies also compare
            // parameter and return types.
            var match = _target.GetType().GetMethods().First(m => m.Name == method.Name && m.GetParameters().Length == args.Length);
            return match.Invoke(_target, args);
        }
    }

    /// <summary>A manifest.json as read by the host.</summary>
    internal sealed class Manifest : IManifest
    {
        public string Name { get; set; }
        public string Author { get; set; }
        public string Description { get; set; }
        public string UniqueID { get; set; }
        public string EntryDll { get; set; }
        [JsonPropertyName("Version")] public string VersionText { get; set; }
        public PackFor ContentPackFor { get; set; }
        /// <summary>
        /// SemanticVersion keeps the text unchecked here; SMAPI's parses it and throws on a
        /// malformed version.
        /// </summary>
        [JsonIgnore] public ISemanticVersion Version => new SemanticVersion(VersionText);

        internal sealed class PackFor { public string UniqueID { get; set; } }
    }

    internal sealed class ContentPack : IContentPack
    {
        public string DirectoryPath { get; init; }
        public IManifest Manifest { get; init; }
        public string Owner { get; init; }
    }
}

namespace StardewModdingAPI.Events
{
    public interface IGameLoopEvents
    {
        event EventHandler<GameLaunchedEventArgs> GameLaunched;
        event EventHandler<UpdateTickedEventArgs> UpdateTicked;
        event EventHandler<SaveLoadedEventArgs> SaveLoaded;
        event EventHandler<SavingEventArgs> Saving;
        event EventHandler<DayStartedEventArgs> DayStarted;
        event EventHandler<ReturnedToTitleEventArgs> ReturnedToTitle;
    }
    public interface IPlayerEvents { event EventHandler<WarpedEventArgs> Warped; }
    public interface IInputEvents { event EventHandler<ButtonPressedEventArgs> ButtonPressed; }
    public interface IDisplayEvents
    {
        event EventHandler<MenuChangedEventArgs> MenuChanged;
        event EventHandler<RenderedEventArgs> Rendered;
    }
    public interface IContentEvents { event EventHandler<AssetRequestedEventArgs> AssetRequested; }

    public sealed class GameLaunchedEventArgs : EventArgs { }
    public sealed class SaveLoadedEventArgs : EventArgs { }
    public sealed class SavingEventArgs : EventArgs { }
    public sealed class DayStartedEventArgs : EventArgs { }
    public sealed class ReturnedToTitleEventArgs : EventArgs { }

    public sealed class UpdateTickedEventArgs(uint ticks) : EventArgs
    {
        public uint Ticks { get; } = ticks;
        public bool IsMultipleOf(uint number) => Ticks % number == 0;
    }

    public sealed class WarpedEventArgs(GameLocation oldLocation, GameLocation newLocation) : EventArgs
    {
        public GameLocation OldLocation { get; } = oldLocation;
        public GameLocation NewLocation { get; } = newLocation;
        /// <summary>
        /// Fixed at true in this stub; SMAPI reports whether the warped player is the local one.
        /// </summary>
        public bool IsLocalPlayer => true;
    }

    public sealed class ButtonPressedEventArgs(SButton button) : EventArgs
    {
        public SButton Button { get; } = button;
    }

    public sealed class MenuChangedEventArgs(StardewValley.Menus.IClickableMenu oldMenu, StardewValley.Menus.IClickableMenu newMenu) : EventArgs
    {
        public StardewValley.Menus.IClickableMenu OldMenu { get; } = oldMenu;
        public StardewValley.Menus.IClickableMenu NewMenu { get; } = newMenu;
    }

    public sealed class RenderedEventArgs(SpriteBatch batch) : EventArgs
    {
        public SpriteBatch SpriteBatch { get; } = batch;
    }

    public interface IAssetName { bool IsEquivalentTo(string assetName); }
    public interface IAssetData { IAssetDataForDictionary<TKey, TValue> AsDictionary<TKey, TValue>(); }
    public interface IAssetDataForDictionary<TKey, TValue> { IDictionary<TKey, TValue> Data { get; } }

    public sealed class AssetRequestedEventArgs : EventArgs, IAssetName, IAssetData
    {
        readonly string _name;
        readonly object _asset;
        internal AssetRequestedEventArgs(string name, object asset) { _name = name; _asset = asset; }
        internal readonly List<Action<IAssetData>> Edits = new();

        public IAssetName NameWithoutLocale => this;
        public bool IsEquivalentTo(string assetName) => Normal(assetName) == Normal(_name);
        static string Normal(string name) => name.Replace('\\', '/').Trim('/').ToLowerInvariant();
        public void Edit(Action<IAssetData> apply) => Edits.Add(apply);
        public IAssetDataForDictionary<TKey, TValue> AsDictionary<TKey, TValue>() => new Dict<TKey, TValue>((IDictionary<TKey, TValue>)_asset);

        sealed class Dict<TKey, TValue>(IDictionary<TKey, TValue> data) : IAssetDataForDictionary<TKey, TValue>
        {
            public IDictionary<TKey, TValue> Data { get; } = data;
        }
    }

    /// <summary>Every event a mod can hear, raised by the host when the game would.</summary>
    internal sealed class ModEvents : IModEvents, IGameLoopEvents, IPlayerEvents, IInputEvents, IDisplayEvents, IContentEvents
    {
        public IGameLoopEvents GameLoop => this;
        public IPlayerEvents Player => this;
        public IInputEvents Input => this;
        public IDisplayEvents Display => this;
        public IContentEvents Content => this;

        public event EventHandler<GameLaunchedEventArgs> GameLaunched;
        public event EventHandler<UpdateTickedEventArgs> UpdateTicked;
        public event EventHandler<SaveLoadedEventArgs> SaveLoaded;
        public event EventHandler<SavingEventArgs> Saving;
        public event EventHandler<DayStartedEventArgs> DayStarted;
        public event EventHandler<ReturnedToTitleEventArgs> ReturnedToTitle;
        public event EventHandler<WarpedEventArgs> Warped;
        public event EventHandler<ButtonPressedEventArgs> ButtonPressed;
        public event EventHandler<MenuChangedEventArgs> MenuChanged;
        public event EventHandler<RenderedEventArgs> Rendered;
        public event EventHandler<AssetRequestedEventArgs> AssetRequested;

        internal void RaiseGameLaunched() => GameLaunched?.Invoke(null, new());
        internal void RaiseUpdateTicked(uint ticks) => UpdateTicked?.Invoke(null, new(ticks));
        internal void RaiseSaveLoaded() => SaveLoaded?.Invoke(null, new());
        internal void RaiseSaving() => Saving?.Invoke(null, new());
        internal void RaiseDayStarted() => DayStarted?.Invoke(null, new());
        internal void RaiseReturnedToTitle() => ReturnedToTitle?.Invoke(null, new());
        internal void RaiseWarped(GameLocation from, GameLocation to) => Warped?.Invoke(null, new(from, to));
        internal void RaiseButtonPressed(SButton button) => ButtonPressed?.Invoke(null, new(button));
        internal void RaiseMenuChanged(StardewValley.Menus.IClickableMenu from, StardewValley.Menus.IClickableMenu to) => MenuChanged?.Invoke(null, new(from, to));
        internal void RaiseRendered(SpriteBatch batch) => Rendered?.Invoke(null, new(batch));

        /// <summary>Lets every mod edit an asset before the game reads it.</summary>
        internal T Load<T>(string name, T asset)
        {
            var args = new AssetRequestedEventArgs(name, asset);
            AssetRequested?.Invoke(null, args);
            foreach (var edit in args.Edits) edit(args);
            return asset;
        }
    }
}
