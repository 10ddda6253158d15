using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Alritia.Games
{
    /// <summary>
    /// Someone to talk to, built on a card. It keeps the conversation going from turn to turn
    /// until <see cref="EndConversation"/>, and tells the next turn what the game did with the
    /// last one's action.
    /// </summary>
    public sealed class Character
    {
        readonly AlritiaClient _client;
        readonly List<JsonValue> _results = new List<JsonValue>();

        internal Character(AlritiaClient client, string id, CardRef card)
        {
            _client = client;
            Id = id ?? throw new ArgumentNullException(nameof(id));
            Card = card;
        }

        public string Id { get; }

        /// <summary>The card the next turn is played with.</summary>
        public CardRef Card { get; set; }

        /// <summary>The conversation the last answer named; null before the first turn and after
        /// <see cref="EndConversation"/>.</summary>
        public string Conversation { get; private set; }

        /// <summary>The next turn starts a new conversation.</summary>
        public void EndConversation() { Conversation = null; }

        /// <summary>What the game did with <paramref name="turn"/>'s action, told to the next turn once.</summary>
        public void Report(Turn turn, bool applied, string note = null)
        {
            var result = JsonValue.NewObject().Set("action", turn?.Action?.Id).Set("applied", applied);
            if (note != null) result.Set("note", note);
            lock (_results) _results.Add(result);
        }

        /// <summary>
        /// One turn: the player says <paramref name="text"/>. <paramref name="allow"/> holds
        /// <see cref="Allow"/> objects or plain action ids (null offers every action of the
        /// manifest), <paramref name="blocked"/> the actions that are out, with why.
        /// </summary>
        public async Task<Turn> SayAsync(string text, IDictionary<string, object> inputs = null, IEnumerable<object> allow = null,
            string period = null, Action<string> onText = null, CancellationToken cancel = default,
            IDictionary<string, string> blocked = null, Action<string> onLine = null)
        {
            var options = _client.Options;
            JsonValue inputsJson = null, allowJson = null, blockedJson = null;
            if (inputs != null)
            {
                inputsJson = JsonValue.NewObject();
                foreach (var pair in inputs) inputsJson.Set(pair.Key, From(pair.Value));
            }
            if (allow != null)
            {
                allowJson = JsonValue.NewArray();
                foreach (var a in allow)
                {
                    if (a is Allow rich) allowJson.Add(rich.ToJson());
                    else if (a is string id) allowJson.Add(new JsonValue(id));
                }
            }
            if (blocked != null)
            {
                blockedJson = JsonValue.NewObject();
                foreach (var pair in blocked) blockedJson.Set(pair.Key, pair.Value ?? "");
            }
            List<JsonValue> results;
            lock (_results) { results = new List<JsonValue>(_results); _results.Clear(); }

            Turn turn;
            var own = options.OwnKey;
            if (own != null && (!_client.IsSignedIn || own.IsLocal))
            {
                // Answered here with the player's own key; both listeners hear the one line.
                Action<string> heard = onText == null && onLine == null ? null : line => { onText?.Invoke(line); onLine?.Invoke(line); };
                turn = await LocalTurn.RunAsync(_client, this, text, inputsJson, allowJson, blockedJson, period, results, heard, cancel).ConfigureAwait(false);
            }
            else
            {
                var request = JsonValue.NewObject()
                    .Set("character", Id)
                    .Set("card", Card?.ToJson() ?? JsonValue.Null)
                    .Set("conversation", Conversation)
                    .Set("text", text)
                    .Set("period", period);
                if (inputsJson != null) request.Set("inputs", inputsJson);
                if (allowJson != null) request.Set("allow", allowJson);
                if (blockedJson != null) request.Set("blocked", blockedJson);
                if (results.Count > 0)
                {
                    var list = JsonValue.NewArray();
                    foreach (var r in results) list.Add(r);
                    request.Set("results", list);
                }
                if (options.Language != null) request.Set("language", options.Language);
                if (options.Model != null) request.Set("model", options.Model);
                // The key itself travels in the X-Own-Key header, never in the body.
                if (own != null) request.Set("ownKey", JsonValue.NewObject().Set("url", own.Url).Set("model", own.Model));
                turn = await _client.TurnAsync(request, onText, cancel, onLine).ConfigureAwait(false);
            }
            if (turn.Conversation != null) Conversation = turn.Conversation;
            return turn;
        }

        /// <summary>An input's value as JSON: text, numbers, flags and JSON pass through; anything else as its text.</summary>
        static JsonValue From(object value)
        {
            switch (value)
            {
                case null: return JsonValue.Null;
                case JsonValue json: return json;
                case string s: return new JsonValue(s);
                case bool b: return new JsonValue(b);
                case IConvertible n when !(value is char) && !(value is Enum) && !(value is DateTime):
                    return new JsonValue(n.ToDouble(System.Globalization.CultureInfo.InvariantCulture));
                default: return new JsonValue(value.ToString());
            }
        }
    }
}
