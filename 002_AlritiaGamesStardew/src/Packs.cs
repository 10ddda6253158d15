using StardewModdingAPI;
using StardewValley;

namespace Alritia.Games.Stardew;

/// <summary>
/// Content packs: player-shareable characters. A pack is a folder holding a
/// alritia-pack.json — who the character is and what they may do. A pack without
/// the file, or whose file isn't valid JSON, is skipped and logged; it never takes
/// the game down.
/// </summary>
internal sealed class Packs
{
    private readonly Valley _mod;

    public sealed class Pack
    {
        public string Name, Author, Version, Folder;
        public JsonValue Data;   // alritia-pack.json
    }

    public IReadOnlyList<Pack> All { get; }

    private Packs(Valley mod, List<Pack> all) { _mod = mod; All = all; }

    public static Packs Load(Valley mod)
    {
        var packs = new List<Pack>();
        foreach (var cp in mod.Helper.ContentPacks.GetOwned())
        {
            // A missing file, unreadable folder or other I/O error only costs this pack; the catch
            // below logs it and moves to the next one.
            var file = Path.Combine(cp.DirectoryPath, "alritia-pack.json");
            try
            {
                if (!File.Exists(file))
                {
                    mod.Monitor.Log($"{cp.Manifest.Name}: no alritia-pack.json, skipped.", LogLevel.Warn);
                    continue;
                }
                // Valid JSON that isn't an object, such as a top-level array, is skipped the same
                // way as broken JSON.
                if (!JsonValue.TryParse(File.ReadAllText(file), out var data) || data.Type != JsonValue.Kind.Object)
                {
                    mod.Monitor.Log($"{cp.Manifest.Name}: alritia-pack.json isn't valid JSON, skipped.", LogLevel.Warn);
                    continue;
                }
                packs.Add(new Pack
                {
                    Name = cp.Manifest.Name, Author = cp.Manifest.Author,
                    Version = cp.Manifest.Version.ToString(), Folder = Path.GetFileName(cp.DirectoryPath), Data = data
                });
                mod.Monitor.Log($"Content pack: {cp.Manifest.Name} {cp.Manifest.Version} by {cp.Manifest.Author}", LogLevel.Info);
            }
            catch (Exception e) { mod.Monitor.Log($"{cp.Manifest.Name}: {e.Message}", LogLevel.Warn); }
        }
        return new Packs(mod, packs);
    }

    /// <summary>Every pack's sheet for one talking person — the "*" sheet first,
    /// then their own, in pack order.</summary>
    private IEnumerable<(Pack pack, JsonValue setup)> For(NPC npc)
    {
        foreach (var p in All)
        {
            var villagers = p.Data["Villagers"];
            if (villagers.Type != JsonValue.Kind.Object) continue;
            // "*" is yielded before the person's own sheet, so when Rules merges, the named sheet
            // is the later one and wins field by field.
            if (villagers.Has("*")) yield return (p, villagers["*"]);
            // Names match case-insensitively. Only the first matching key is used. "*" is excluded
            // here so the shared sheet is never yielded twice.
            var own = villagers.Keys.FirstOrDefault(k => k != "*" && string.Equals(k, npc.Name, StringComparison.OrdinalIgnoreCase));
            if (own != null) yield return (p, villagers[own]);
        }
    }

    /// <summary>A pack's own page for this person, prompt layers: what they're
    /// called, a page about the character, and anything for every talking person.
    /// Returns the card unchanged when no pack has anything to say.</summary>
    public CardRef Card(NPC npc, CardRef card)
    {
        // A card with no World has nothing to layer onto and goes back untouched.
        if (All.Count == 0 || card?.World == null) return card;

        var everyone = All
            .Select(p => (pack: p, text: p.Data["Everyone"].AsString()?.Trim()))
            .Where(x => !string.IsNullOrEmpty(x.text)).ToList();
        var talking = For(npc)
            .Where(x => x.setup["About"].AsString()?.Trim().Length > 0).ToList();
        // "Replace": the pack speaks for who this person is — its own pages stand
        // in for the card's profile and voice entries.
        var replacing = talking.Any(x => x.setup["Replace"].AsBool(false));
        // Only sheets with a non-blank About count, so a Replace flag on a sheet without About
        // drops nothing.
        if (everyone.Count == 0 && talking.Count == 0) return card;

        // Edits go to a tree parsed from the card's text, not to card.World itself.
        var root = JsonValue.Parse(card.World.ToString());
        var kept = JsonValue.NewArray();
        foreach (var e in root["entries"])
        {
            var id = e["id"].AsString();
            if (replacing && (id == "profile" || id == "voice")) continue;
            kept.Add(e);
        }
        // New pages continue after the kept ones. With five kept entries, pack-who is at 5, two
        // About pages at 6 and 7, and the first Everyone page at 8.
        var position = kept.Count;
        if (replacing)
            kept.Add(Entry("pack-who", npc.displayName,
                $"You are {npc.displayName}, a villager in Stardew Valley, as this player's content pack has you. Speak only as {npc.displayName}, in first person.", position++));
        foreach (var (p, setup) in talking)
            kept.Add(Entry($"pack-{Slug(p.Folder)}-about", $"{npc.displayName} ({p.Name})",
                setup["About"].AsString().Trim(), position++));
        // i counts only non-blank Everyone texts, so ids run pack-everyone-0, -1 with no gaps.
        for (var i = 0; i < everyone.Count; i++)
            kept.Add(Entry($"pack-everyone-{i}", $"Pelican Town ({everyone[i].pack.Name})", everyone[i].text, position++));

        root.Set("entries", kept);
        return CardRef.Inline(root);
    }

    /// <summary>A profile page that is always sent.</summary>
    private static JsonValue Entry(string id, string name, string content, int position) =>
        JsonValue.NewObject()
            .Set("id", id).Set("name", name).Set("content", content)
            .Set("role", "character").Set("position", position)
            .Set("alwaysSend", true).Set("keywords", JsonValue.NewArray())
            .Set("conditions", JsonValue.NewArray()).Set("conditionLogic", "all")
            .Set("enabled", true).Set("section", "system-presets");

    /// <summary>
    /// Every character that isn't a letter or digit becomes '-', so "My Pack!" gives "my-pack-". A
    /// null folder gives "pack".
    /// </summary>
    private static string Slug(string s)
    { return new string((s ?? "pack").ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray()); }

    /// <summary>Rules by action ID, merged across packs — each field from whichever
    /// pack sets it. "*" is the floor for everyone; the named person's sheet is
    /// layered on top, so this person can be stricter or more open than the rest.</summary>
    private Dictionary<string, Rule> Rules(NPC npc)
    {
        var rules = new Dictionary<string, Rule>();
        foreach (var (_, setup) in For(npc))
        {
            var actions = setup["Actions"];
            if (actions.Type != JsonValue.Kind.Object) continue;
            foreach (var id in actions.Keys)
            {
                var spec = actions[id];
                if (!rules.TryGetValue(id, out var rule)) rules[id] = rule = new Rule();
                // Reason is read from the same sheet as Off. A later Off without Reason leaves
                // OffReason null, and Allow then falls back to its default text.
                if (spec.Has("Off")) { rule.Off = spec["Off"].AsBool(); rule.OffReason = spec["Reason"].AsString(); }
                // A When array replaces earlier conditions wholesale. Only and Range are merged
                // key by key instead.
                if (spec["When"].Type == JsonValue.Kind.Array)
                { rule.When.Clear(); foreach (var w in spec["When"]) rule.When.Add(w); }
                foreach (var c in spec["Only"].Keys) rule.Only[c] = spec["Only"][c];
                foreach (var k in spec["Range"].Keys) rule.Range[k] = spec["Range"][k];
            }
        }
        return rules;
    }

    /// <summary>Null when every When condition holds right now; otherwise the reason
    /// of the first that doesn't (a condition that can't be read never closes).</summary>
    private string Failing(NPC npc, Rule r)
    {
        foreach (var w in r.When)
        {
            var input = w["Input"].AsString();
            // An unknown input, or a reader that throws, is skipped, so that condition counts as
            // holding.
            if (input == null || !_mod.Inputs.TryGetValue(input, out var read)) continue;
            object v;
            try { v = read(npc); } catch { continue; }
            var okay = true;
            // Min and Max apply only when the value reads as an invariant-culture number.
            // Otherwise they are ignored.
            if (v is IConvertible && double.TryParse(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture),
                    System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var number))
            {
                if (w.Has("Min") && number < w["Min"].AsNumber()) okay = false;
                if (w.Has("Max") && number > w["Max"].AsNumber()) okay = false;
            }
            // The comparison ignores case. A non-string Is is compared by its text form.
            if (w.Has("Is") && !string.Equals(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture),
                    w["Is"].Type == JsonValue.Kind.String ? w["Is"].AsString() : w["Is"].ToString(), StringComparison.OrdinalIgnoreCase))
                okay = false;
            if (!okay) return w["Reason"].AsString() ?? "not now";
        }
        return null;
    }

    /// <summary>What may go out for this person: the given list, or the mod's
    /// manifest actions when none is given, filtered by the packs' rules. Every
    /// refused action lands in blocked with its reason.</summary>
    public IEnumerable<object> Allow(NPC npc, IEnumerable<object> mine, out Dictionary<string, string> blocked)
    {
        blocked = null;
        var rules = All.Count == 0 ? null : Rules(npc);
        // With no packs or no rules, the list comes back as given, and blocked stays null.
        if (rules == null || rules.Count == 0) return mine;

        var allowed = mine?.Select(a => a is Allow b ? b.Id : a as string).Where(s => s != null).ToList()
                      ?? _mod.Manifest?["actions"].Select(a => a["id"].AsString()).Where(s => s != null).ToList();
        // With neither a list nor manifest actions there is nothing to filter.
        if (allowed == null) return mine;

        var final = new List<object>();
        foreach (var id in allowed)
        {
            var have = mine?.FirstOrDefault(a => (a as Allow)?.Id == id || a as string == id);
            // An action no rule mentions keeps its original object, or its bare id.
            if (!rules.TryGetValue(id, out var rule)) { final.Add(have ?? id); continue; }

            // Off is checked before When, so a switched-off action never reads its inputs.
            var why = rule.Off ? (rule.OffReason ?? "you don't do that") : Failing(npc, rule);
            if (why != null) { (blocked ??= new Dictionary<string, string>())[id] = why; continue; }
            if (rule.Only.Count == 0 && rule.Range.Count == 0) { final.Add(have ?? id); continue; }

            // A fresh action is built from the pack's Only and Range; the matching object from the
            // given list isn't carried over.
            var a2 = Alritia.Games.Allow.Action(id);
            foreach (var (name, s) in rule.Only.Select(kv => (kv.Key, kv.Value)))
                a2.Only(name, s.Select(x => x.AsString()).Where(x => x != null));
            foreach (var (name, s) in rule.Range.Select(kv => (kv.Key, kv.Value)))
                a2.Range(name, s.Has("Min") ? s["Min"].AsNumber() : null, s.Has("Max") ? s["Max"].AsNumber() : null);
            final.Add(a2);
        }
        return final;
    }

    private sealed class Rule
    {
        public bool Off;
        public string OffReason;
        public readonly List<JsonValue> When = new();
        public readonly Dictionary<string, JsonValue> Only = new();
        public readonly Dictionary<string, JsonValue> Range = new();
    }
}
