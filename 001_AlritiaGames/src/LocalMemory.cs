/*
 * Runs one turn of a character through the player's own endpoint, with no account, and keeps its
 * own history of exchanges on this computer. RunAsync filters the manifest's actions using the
 * block list, the allow list, each action's conditions and the per-period and per-conversation
 * limits counted from LocalMemory. It then builds a system prompt, replays recent exchanges and
 * sends the request. The reply is parsed as JSON, and any requested action is checked against the
 * offers. Finally the exchange is added to LocalMemory and the result is wrapped by Turn.FromJson.
 * Limits are counted before the new exchange is added, so a turn never counts against itself.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Alritia.Games {
    /// <summary>Your own memory of what players said, per character, kept on this computer.</summary>
    public sealed class LocalMemory {
        /// <summary>
        /// Add drops the oldest entry each time the count passes this cap; Import does not trim.
        /// </summary>
        const int Keep = 400;
        readonly List<Entry> _entries = new List<Entry>();
        /// <summary>
        /// Guards every read and write of _entries, so turns and saves may run on different
        /// threads.
        /// </summary>
        readonly object _gate = new object();

        sealed class Entry {
            public string Character; public string Conversation; public string Period;
            public string User; public string Reply; public string Action; public bool Accepted;
            public DateTime At;
        }

        /// <summary>
        /// Uses short keys and writes null fields as "", so a round trip turns null into "". Times
        /// use the "o" round-trip format, which Import reads back with RoundtripKind.
        /// </summary>
        public string Export() {
            lock (_gate) {
                var a = JsonValue.NewArray();
                foreach (var e in _entries) a.Add(JsonValue.NewObject().Set("c", e.Character).Set("v", e.Conversation ?? "")
                    .Set("p", e.Period ?? "").Set("u", e.User ?? "").Set("r", e.Reply ?? "").Set("a", e.Action ?? "")
                    .Set("ok", e.Accepted).Set("t", e.At.ToString("o")));
                return a.ToString();
            }
        }
        /// <summary>
        /// Clears first, even when the text is empty or not JSON, so bad saved data leaves the
        /// memory empty. An unreadable timestamp becomes default(DateTime).
        /// </summary>
        public void Import(string saved) { lock (_gate) { _entries.Clear();
            if (string.IsNullOrEmpty(saved) || !JsonValue.TryParse(saved, out var a)) return;
            foreach (var e in a) _entries.Add(new Entry { Character = e["c"].AsString(null), Conversation = e["v"].AsString(null),
                Period = e["p"].AsString(null), User = e["u"].AsString(null), Reply = e["r"].AsString(null), Action = e["a"].AsString(null),
                Accepted = e["ok"].AsBool(false), At = DateTime.TryParse(e["t"].AsString(null), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var t) ? t : default(DateTime) });
        } }

        /// <summary>
        /// Stamped with UtcNow. Once the count exceeds Keep, the oldest entry is removed, so the
        /// list grows by at most one past its size before Import.
        /// </summary>
        internal void Add(string character, string conversation, string period, string user, string reply, string action, bool accepted) {
            lock (_gate) { _entries.Add(new Entry { Character = character, Conversation = conversation, Period = period,
                User = user, Reply = reply, Action = action, Accepted = accepted, At = DateTime.UtcNow });
            if (_entries.Count > Keep) _entries.RemoveAt(0); }
        }
        /// <summary>
        /// The last n exchanges with this character, oldest first. For example, with entries A1,
        /// B1, A2, A3 and n = 2, the first Reverse and Take give A3, A2, and the second Reverse
        /// gives A2, A3.
        /// </summary>
        internal List<(string, string)> Recent(string character, int n) {
            lock (_gate) return _entries.Where(e => e.Character == character).Reverse().Take(n).Reverse().Select(e => (e.User, e.Reply)).ToList();
        }
        /// <summary>
        /// Counts only accepted entries with this action id. A null period or conversation matches
        /// any value; RunAsync passes period ?? "" for per-period limits and null for the period
        /// when counting per conversation.
        /// </summary>
        internal int Count(string character, string action, string period, string conversation) {
            lock (_gate) return _entries.Count(e => e.Character == character && e.Action == action && e.Accepted
                && (period == null || e.Period == period) && (conversation == null || e.Conversation == conversation));
        }
        /// <summary>
        /// Newest first, because there is only one Reverse, and at most limit entries. Memory.Id is
        /// left unset.
        /// </summary>
        public IReadOnlyList<Memory> For(string character, int limit = 50) {
            lock (_gate) return _entries.Where(e => e.Character == character).Reverse().Take(limit)
                .Select(e => new Memory { Conversation = e.Conversation, Period = e.Period, At = e.At, PlayerSaid = e.User, CharacterSaid = e.Reply }).ToList();
        }
    }

    /// <summary>One turn without an account: the game's own key and own model, checked by code here.</summary>
    internal static class LocalTurn {
        /// <summary>
        /// Needs options.OwnKey and a non-null results list, since both are dereferenced.
        /// character.Id is the key for every LocalMemory lookup.
        /// </summary>
        public static async System.Threading.Tasks.Task<Turn> RunAsync(AlritiaClient client, Character character, string text,
            JsonValue inputs, JsonValue allow, JsonValue blocked, string period, List<JsonValue> results,
            Action<string> onLine, System.Threading.CancellationToken cancel) {
            var options = client.Options; var api = options.OwnKey; var manifest = options.Manifest ?? JsonValue.NewObject();
            // Without a conversation on the character, each call gets a fresh id, so
            // perConversation limits then only see this turn's own id.
            var conversation = character.Conversation ?? Guid.NewGuid().ToString("N");

            // What a turn is offered: the manifest, narrowed by the offer (or blocked with a reason).
            var offered = new List<JsonValue>(); var unavailable = new Dictionary<string, string>();
            // A null allow means no narrowing: every manifest action may be offered. Entries are
            // either a bare id string, which allows the id without narrowing, or an object with an
            // id and params.
            var narrow = allow == null ? null : new Dictionary<string, JsonValue>();
            if (allow != null) foreach (var a in allow) {
                if (a.Type == JsonValue.Kind.String) narrow[a.AsString(null)] = null;
                else { var id = a["id"].AsString(null); if (id != null) narrow[id] = a["params"]; }
            }
            foreach (var act in manifest["actions"]) {
                var id = act["id"].AsString(null); if (id == null) continue;
                // Checks run in order: blocked, not allowed, failed condition, per-period limit,
                // per-conversation limit. The first failure becomes the reason shown to the model.
                // For example, with perPeriod 1 and one accepted entry for this action in the same
                // period, the count of 1 >= 1 marks the action "you already did this today".
                if (blocked != null && blocked.Has(id)) { unavailable[id] = blocked[id].AsString(""); continue; }
                if (narrow != null && !narrow.ContainsKey(id)) { unavailable[id] = "not possible right now"; continue; }
                var failed = FailedCondition(act, inputs);
                if (failed != null) { unavailable[id] = failed["reason"].AsString(null) ?? "needs " + failed["input"].AsString(null); continue; }
                var limits = act["limits"];
                if (limits["perPeriod"].Type == JsonValue.Kind.Number && client.LocalMemory.Count(character.Id, id, period ?? "", null) >= limits["perPeriod"].AsInt(0)) { unavailable[id] = "you already did this today"; continue; }
                if (limits["perConversation"].Type == JsonValue.Kind.Number && client.LocalMemory.Count(character.Id, id, null, conversation) >= limits["perConversation"].AsInt(0)) { unavailable[id] = "you already did this in this conversation"; continue; }
                // narrow[id] is safe here because ContainsKey already passed whenever narrow is
                // set.
                var narrowed = narrow != null && narrow[id] != null ? narrow[id] : null;
                offered.Add(Narrow(act, narrowed));
            }

            // Sections in order: the card's name and entry contents, the manifest rules, the
            // current inputs, the results of earlier requests, the offered and refused actions,
            // and the JSON answer format.
            var sys = new System.Text.StringBuilder();
            sys.Append("You are playing a character in a video game. Stay in character at all times.\n\n");
            var card = character.Card?.World;
            if (card != null) { sys.Append("# Who you are: ").Append(card["name"].AsString("")).Append('\n');
                foreach (var e in card["entries"]) { var c = e["content"].AsString(null); if (c != null) sys.Append(c).Append('\n'); }
                sys.Append('\n'); }
            var rules = manifest["rules"].AsString(null); if (rules != null) sys.Append("# The game\n").Append(rules).Append("\n\n");
            // String inputs are written bare; any other value is written as JSON text.
            if (inputs != null && inputs.Count > 0) { sys.Append("# Right now\n"); foreach (var k in inputs.Keys) sys.Append("- ").Append(k).Append(": ").Append(inputs[k].Type == JsonValue.Kind.String ? inputs[k].AsString(null) : inputs[k].ToString()).Append('\n'); sys.Append('\n'); }
            if (results.Count > 0) { sys.Append("# What really happened after your last requests\n"); foreach (var r in results) sys.Append("- ").Append(r["action"].AsString(null)).Append(": ").Append(r["applied"].AsBool(false) ? "done" : "did not happen").Append(r["note"].AsString(null) != null ? " (" + r["note"].AsString(null) + ")" : "").Append('\n'); sys.Append('\n'); }
            sys.Append("# What you can make happen in the game this turn\n");
            if (offered.Count == 0) sys.Append("Nothing. Never pretend to hand anything over or to agree to plans the game can't keep.\n");
            foreach (var a in offered) sys.Append("- ").Append(a.ToString()).Append('\n');
            foreach (var kv in unavailable) sys.Append("- NOT ").Append(kv.Key).Append(": ").Append(kv.Value).Append(" (decline in your own words if asked)\n");
            // Defaults to 3 when the manifest has no "choices" number. The same value caps the
            // choices kept from the reply.
            var nChoices = manifest["choices"].AsInt(3);
            sys.Append("\n# Answer with JSON only\n"
                + "{\"text\": \"what you say\", \"choices\": [" + nChoices + " short replies the player might say next, in the player's voice]"
                + ", \"outputs\": {" + string.Join(", ", manifest["outputs"].Select(x => "\"" + x["id"].AsString(null) + "\": " + (x["type"].AsString("number") == "number" ? "number" : "value"))) + "}"
                + ", \"action\": null or {\"id\": \"…\", \"params\": {…}} from the list above, only when your words do it now}\n");
            foreach (var o in manifest["outputs"]) sys.Append("- ").Append(o["id"].AsString(null)).Append(": ").Append(o["description"].AsString("")).Append('\n');
            if (options.Language != null) sys.Append("\nWrite text and choices in ").Append(options.Language).Append(".\n");

            var messages = JsonValue.NewArray().Add(JsonValue.NewObject().Set("role", "system").Set("content", sys.ToString()));
            // Replays up to 16 earlier exchanges with this character. Past replies are wrapped as
            // {"text": ...} so the history matches the JSON-only answer format; earlier actions
            // and outputs are not replayed.
            foreach (var (u, r) in client.LocalMemory.Recent(character.Id, 16)) {
                messages.Add(JsonValue.NewObject().Set("role", "user").Set("content", u ?? ""));
                messages.Add(JsonValue.NewObject().Set("role", "assistant").Set("content", JsonValue.NewObject().Set("text", r ?? "").ToString()));
            }
            messages.Add(JsonValue.NewObject().Set("role", "user").Set("content", text));
            var body = JsonValue.NewObject().Set("model", api.Model).Set("messages", messages).Set("temperature", 0.9).Set("max_tokens", 900d);
            // response_format is left out whenever the endpoint URL contains api.anthropic.com.
            if (!(api.Url ?? "").Contains("api.anthropic.com")) body.Set("response_format", JsonValue.NewObject().Set("type", "json_object"));
            var raw = await api.ChatAsync(body, cancel, false).ConfigureAwait(false);
            // When no JSON object is found, the whole trimmed reply becomes the spoken text, and
            // action, outputs and choices stay empty.
            var parsed = ReadJson(raw);
            var said = parsed?["text"].AsString(null) ?? raw.Trim();
            onLine?.Invoke(said);

            // Checked against our own offers here, and remembered on this computer.
            JsonValue action = JsonValue.Null;
            var asked = parsed?["action"];
            // An action that was not offered is rejected with its unavailability reason, or "not
            // an action of this game" if the manifest lacks it. An offered one goes through
            // CheckParams. Rejected actions carry code "not_allowed" and a reason.
            if (asked != null && asked.Type == JsonValue.Kind.Object) {
                var id = asked["id"].AsString(null);
                if (id != null) {
                    var spec = offered.FirstOrDefault(x => x["id"].AsString(null) == id);
                    var prm = asked["params"].Type == JsonValue.Kind.Object ? asked["params"] : JsonValue.NewObject();
                    var reason = spec == null ? (unavailable.TryGetValue(id, out var why) ? why : "not an action of this game") : CheckParams(spec, prm);
                    action = JsonValue.NewObject().Set("id", id).Set("params", prm).Set("status", reason == null ? "accepted" : "rejected");
                    if (reason != null) action.Set("code", "not_allowed").Set("reason", reason);
                }
            }
            var outputs = JsonValue.NewObject();
            foreach (var o in manifest["outputs"]) {
                var id = o["id"].AsString(null); var v = parsed?["outputs"][id];
                // Numbers are clamped to the output's min and max; with min 0 and max 10, a 14
                // becomes 10 and a -3 becomes 0. Other values pass through unchanged, and keys not
                // declared in the manifest are dropped.
                if (v != null && !v.IsNull) { if (v.Type == JsonValue.Kind.Number) { var n = v.AsNumber(0); if (o["min"].Type == JsonValue.Kind.Number) n = Math.Max(n, o["min"].AsNumber(0)); if (o["max"].Type == JsonValue.Kind.Number) n = Math.Min(n, o["max"].AsNumber(0)); outputs.Set(id, n); } else outputs.Set(id, v); }
            }
            var choices = JsonValue.NewArray();
            // Choices are dropped when the action was rejected, and otherwise capped at nChoices
            // strings.
            if (action.IsNull || action["status"].AsString(null) == "accepted")
                foreach (var c in parsed?["choices"] ?? JsonValue.NewArray()) {
                    var s = c.AsString(null); if (s != null && choices.Count < nChoices) choices.Add(new JsonValue(s));
                }
            var turnId = Guid.NewGuid().ToString("N");
            // A rejected action id is still stored, but with Accepted false, so Count never
            // charges it against limits. The built answer has cost 0, ownKey true and no balance,
            // so Turn.Balance is null and MemoryHead falls back to the turn id.
            client.LocalMemory.Add(character.Id, conversation, period ?? "", text, said, action.IsNull ? null : action["id"].AsString(null), action["status"].AsString(null) == "accepted");
            return Turn.FromJson(JsonValue.NewObject()
                .Set("id", turnId).Set("character", character.Id).Set("conversation", conversation).Set("text", said)
                .Set("choices", choices).Set("outputs", outputs).Set("action", action)
                .Set("model", api.Model).Set("alritia", JsonValue.NewObject().Set("cost", 0d).Set("ownKey", true)));
        }

        /// <summary>Which condition of this action the inputs fail, if any (a failing condition makes the action unavailable).</summary>
        static JsonValue FailedCondition(JsonValue action, JsonValue inputs) {
            // Conditions are checked in order, and the first failing one is returned. A missing
            // input always fails. "is" compares JSON text, so the number 3 does not equal the
            // string "3". "in" matches only string values.
            foreach (var c in action["when"]) {
                var input = c["input"].AsString(null);
                var v = input != null && inputs != null && inputs.Has(input) ? inputs[input] : JsonValue.Null;
                if (v.Type == JsonValue.Kind.Null) return c;
                if (c["min"].Type == JsonValue.Kind.Number && !(v.Type == JsonValue.Kind.Number && v.AsNumber(0) >= c["min"].AsNumber(0))) return c;
                if (c["max"].Type == JsonValue.Kind.Number && !(v.Type == JsonValue.Kind.Number && v.AsNumber(0) <= c["max"].AsNumber(0))) return c;
                if (c["is"].Type != JsonValue.Kind.Null && c["is"].ToString() != v.ToString()) return c;
                if (c["in"].Type == JsonValue.Kind.Array && !(v.Type == JsonValue.Kind.String && c["in"].Any(x => x.AsString(null) == v.AsString(null)))) return c;
            }
            return null;
        }
        /// <summary>A copy of this action without its limits, with the offer's parameter settings laid over it.</summary>
        static JsonValue Narrow(JsonValue action, JsonValue narrowed) {
            // Serialising and reparsing copies the action, so the manifest itself is never
            // changed. Limits are removed because they are enforced here rather than shown to the
            // model.
            var a = JsonValue.Parse(action.ToString()); a.Remove("limits");
            if (narrowed == null) return a;
            foreach (var p in narrowed.Keys) {
                var spec = a["params"][p];
                // Offer settings overwrite the matching keys of a manifest parameter; a parameter
                // the action does not declare is ignored.
                if (spec.Type == JsonValue.Kind.Object) foreach (var k in narrowed[p].Keys) spec.Set(k, narrowed[p][k]);
            }
            return a;
        }

        /// <summary>Why an action's parameters aren't allowed (the offer narrows what the manifest allows); null if fine.</summary>
        static string CheckParams(JsonValue spec, JsonValue prm) {
            // Only parameters declared in the offered spec are checked; extra parameters from the
            // model pass unchecked, and absent or null ones are skipped.
            foreach (var p in spec["params"].Keys) {
                var lim = spec["params"][p]; var v = prm[p];
                if (v.IsNull) continue;
                // enum is checked whatever the value's type, comparing JSON text like "is"; min and
                // max apply only to numbers.
                if (lim["enum"].Type == JsonValue.Kind.Array && !lim["enum"].Any(e => e.ToString() == v.ToString())) return p + " must be one of the game's choices";
                if (v.Type == JsonValue.Kind.Number) {
                    if (lim["min"].Type == JsonValue.Kind.Number && v.AsNumber(0) < lim["min"].AsNumber(0)) return p + " is below what the game allows";
                    if (lim["max"].Type == JsonValue.Kind.Number && v.AsNumber(0) > lim["max"].AsNumber(0)) return p + " is above what the game allows";
                }
            }
            return null;
        }

        static JsonValue ReadJson(string raw) {
            // Takes the text from the first '{' to the last '}', so prose or code fences around
            // the object are tolerated. The result is null unless that span parses to a JSON
            // object.
            int a = raw.IndexOf('{'), b = raw.LastIndexOf('}');
            if (a < 0 || b <= a) return null;
            return JsonValue.TryParse(raw.Substring(a, b - a + 1), out var v) && v.Type == JsonValue.Kind.Object ? v : null;
        }
    }
}
