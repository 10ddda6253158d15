// STAND-IN for the Generic Mod Config Menu mod, which can't be had here: it keeps the options a
// mod registers and lets the host's `gmcm` command list, set, save and reset them.
using StardewModdingAPI;

namespace StardewValley;

/// <summary>
/// Keeps each mod's registered options as getter and setter closures, keyed by manifest UniqueID,
/// for the host's gmcm command; registering the same UniqueID again drops the earlier options.
/// </summary>
public sealed class GenericModConfigMenu
{
    public const string UniqueID = "spacechase0.GenericModConfigMenu";

    sealed class Option
    {
        public Func<string> Name, Text;
        public Func<object> Get;
        public Action<string> Set;
        public int? Min, Max, Interval;
    }

    sealed class Entry { public IManifest Mod; public Action Reset, Save; public readonly List<Option> Options = new(); }

    readonly List<Entry> _mods = new();
    Entry For(IManifest mod) => _mods.First(e => e.Mod.UniqueID == mod.UniqueID);

    /// <summary>
    /// titleScreenOnly is ignored here, whereas GMCM then lets the options be edited only from the
    /// title screen.
    /// </summary>
    public void Register(IManifest mod, Action reset, Action save, bool titleScreenOnly = false)
    {
        _mods.RemoveAll(e => e.Mod.UniqueID == mod.UniqueID);
        _mods.Add(new Entry { Mod = mod, Reset = reset, Save = save });
    }

    public void AddSectionTitle(IManifest mod, Func<string> text, Func<string> tooltip = null) => For(mod).Options.Add(new Option { Text = () => "== " + text() + " ==" });
    public void AddParagraph(IManifest mod, Func<string> text) => For(mod).Options.Add(new Option { Text = text });

    /// <summary>
    /// The tooltip and fieldId arguments are ignored here and in the other Add methods; GMCM shows
    /// a tooltip when the option is hovered.
    /// </summary>
    public void AddKeybind(IManifest mod, Func<SButton> getValue, Action<SButton> setValue, Func<string> name, Func<string> tooltip = null, string fieldId = null) =>
        For(mod).Options.Add(new Option { Name = name, Get = () => getValue(), Set = v => setValue(Enum.Parse<SButton>(v, true)) });

    public void AddBoolOption(IManifest mod, Func<bool> getValue, Action<bool> setValue, Func<string> name, Func<string> tooltip = null, string fieldId = null) =>
        For(mod).Options.Add(new Option { Name = name, Get = () => getValue(), Set = v => setValue(bool.Parse(v)) });

    public void AddNumberOption(IManifest mod, Func<int> getValue, Action<int> setValue, Func<string> name, Func<string> tooltip = null, int? min = null, int? max = null, int? interval = null, Func<int, string> formatValue = null, string fieldId = null) =>
        For(mod).Options.Add(new Option
        {
            Name = name, Get = () => formatValue == null ? getValue() : $"{getValue()} ({formatValue(getValue())})",
            Min = min, Max = max, Interval = interval,
            Set = v =>
            {
                // The menu's slider keeps to the range and its steps.
                var n = int.Parse(v);
                if (interval is > 0) n = (int)Math.Round(n / (double)interval.Value) * interval.Value;
                setValue(Math.Clamp(n, min ?? int.MinValue, max ?? int.MaxValue));
            },
        });

    /// <summary>The host's <c>gmcm</c> command: list, set NAME VALUE, save, reset.</summary>
    internal void Command(string[] args, Action<string> say)
    {
        if (_mods.Count == 0) { say("No mod has registered options."); return; }
        var entry = _mods[0];
        switch (args.FirstOrDefault() ?? "list")
        {
            case "list":
                say(entry.Mod.Name + " options:");
                foreach (var o in entry.Options)
                    say(o.Name == null ? "  " + o.Text() : $"  {o.Name()}: {o.Get()}{(o.Min != null ? $" [{o.Min}..{o.Max} step {o.Interval}]" : "")}");
                return;
            case "set" when args.Length >= 3:
                var name = string.Join(" ", args[1..^1]);
                var option = entry.Options.FirstOrDefault(o => o.Name != null && o.Name().Equals(name, StringComparison.OrdinalIgnoreCase));
                if (option == null) { say("No option named " + name); return; }
                option.Set(args[^1]);
                say($"{option.Name()}: {option.Get()} (not saved yet)");
                return;
            case "save": entry.Save(); say("Saved."); return;
            case "reset": entry.Reset(); say("Reset to the defaults (not saved yet)."); return;
            default: say("gmcm list | gmcm set <option name> <value> | gmcm save | gmcm reset"); return;
        }
    }
}
