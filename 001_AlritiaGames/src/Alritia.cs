using System;
using System.Collections.Generic;

namespace Alritia.Games {
    /// <summary>A server-side failure, with the status code and machine-readable error code when there was one.</summary>
    public sealed class AlritiaException : Exception {
        /// <summary>
        /// 0 when no status was received; NeedsSignIn and NeedsMushies then depend on Code alone.
        /// </summary>
        public int Status { get; }
        public string? Code { get; }
        /// <summary>True when the account needs signing in again.</summary>
        public bool NeedsSignIn => Status == 401 || Code == "invalid_token" || Code == "missing_token";
        /// <summary>True when the player has no Mushies for what was asked.</summary>
        public bool NeedsMushies => Code == "insufficient_balance" || Status == 402;

        public AlritiaException(string message, int status = 0, string? code = null, Exception? inner = null)
            : base(message, inner) { Status = status; Code = code; }
    }

    /// <summary>Which character a turn is played with.</summary>
    public sealed class CardRef {
        internal string? HubId { get; }
        public JsonValue? World { get; }
        CardRef(string? hubId, JsonValue? world) { HubId = hubId; World = world; }

        /// <summary>A character on Alritia's hub, by id (see <see cref="AlritiaClient.GetCardsAsync"/>).</summary>
        public static CardRef Hub(string id) => new CardRef(id ?? throw new ArgumentNullException(nameof(id)), null);
        /// <summary>A character the game brings itself, in Alritia's card format.</summary>
        public static CardRef Inline(JsonValue world) => new CardRef(null, world ?? throw new ArgumentNullException(nameof(world)));
        public static CardRef Inline(string worldJson) => Inline(JsonValue.Parse(worldJson));

        /// <summary>
        /// The factories set exactly one of HubId and World. A hub id is sent as "id", and an
        /// inline card is sent as "world".
        /// </summary>
        internal JsonValue ToJson() => HubId != null ? JsonValue.NewObject().Set("id", HubId) : JsonValue.NewObject().Set("world", World!);
    }

    /// <summary>What a turn may make happen, narrowed for that turn alone.</summary>
    public sealed class Allow {
        public string Id { get; }
        readonly JsonValue _params = JsonValue.NewObject();
        Allow(string id) => Id = id;
        public static Allow Action(string id) => new Allow(id);
        /// <summary>
        /// Replaces any earlier Only or Range for the same param. Null and empty values are
        /// dropped, so a list of only those gives an empty enum, which matches no value.
        /// </summary>
        public Allow Only(string param, IEnumerable<string> values) {
            var a = JsonValue.NewArray();
            foreach (var v in values) if (!string.IsNullOrEmpty(v)) a.Add(new JsonValue(v));
            _params.Set(param, JsonValue.NewObject().Set("enum", a));
            return this;
        }
        /// <summary>
        /// Replaces any earlier setting for the same param. Passing neither bound stores an empty
        /// object, which narrows nothing when laid over the manifest.
        /// </summary>
        public Allow Range(string param, double? min = null, double? max = null) {
            var o = JsonValue.NewObject();
            if (min.HasValue) o.Set("min", min.Value);
            if (max.HasValue) o.Set("max", max.Value);
            _params.Set(param, o);
            return this;
        }
        internal JsonValue ToJson() => JsonValue.NewObject().Set("id", Id).Set("params", _params);
        public override string ToString() => ToJson().ToString();
    }

    /// <summary>An action the game asked for, and whether it was accepted against the game's manifest.</summary>
    public sealed class GameAction {
        public string? Id { get; internal set; }
        public JsonValue Params { get; internal set; } = JsonValue.NewObject();
        /// <summary>True when the action was accepted as the game described it; only then may the game apply it.</summary>
        public bool Accepted { get; internal set; }
        public string? Code { get; internal set; }
        public string? Said { get; internal set; }
        public string? Reason { get; internal set; }
        public string? Text(string param, string? fallback = null) => Params[param].AsString(fallback);
        public double Number(string param, double fallback = 0) => Params[param].AsNumber(fallback);
        public bool Flag(string param, bool fallback = false) => Params[param].AsBool(fallback);
        public override string ToString() => $"{Id}{Params} ({(Accepted ? "accepted" : "rejected: " + Reason)})";
    }

    /// <summary>One turn of a character. Values, not terminal output: a game can show exactly this.</summary>
    public sealed class Turn {
        public string? Id { get; internal set; }
        public string? Character { get; internal set; }
        public string? Conversation { get; internal set; }
        public string? Text { get; internal set; }
        /// <summary>
        /// Never null; a turn without choices has an empty list.
        /// </summary>
        public IReadOnlyList<string> Choices { get; internal set; } = Array.Empty<string>();
        public GameAction? Action { get; internal set; }
        public JsonValue Outputs { get; internal set; } = JsonValue.NewObject();
        public string? MemoryHead { get; internal set; }
        public string? Model { get; internal set; }
        /// <summary>What the model was paid, in Mushies.</summary>
        public double Cost { get; internal set; }
        /// <summary>Remaining Mushies after this turn; null when the answer carried no balance.</summary>
        public double? Balance { get; internal set; }
        /// <summary>True when this turn was answered with the player's own API key and model.</summary>
        public bool OwnKey { get; internal set; }
        /// <summary>The whole answer, as received.</summary>
        public JsonValue Raw { get; internal set; } = JsonValue.Null;

        internal static Turn FromJson(JsonValue t) {
            // Missing text becomes "", not null. MemoryHead falls back to the turn's own id, and
            // Balance stays null unless the answer carries a number.
            var turn = new Turn {
                Raw = t,
                Id = t["id"].AsString(null),
                Character = t["character"].AsString(null),
                Conversation = t["conversation"].AsString(null),
                Text = t["text"].AsString(""),
                Outputs = t["outputs"].Type == JsonValue.Kind.Object ? t["outputs"] : JsonValue.NewObject(),
                MemoryHead = t["memory"]["head"].AsString(t["id"].AsString(null)),
                Model = t["model"].AsString(null),
                Cost = t["alritia"]["cost"].AsNumber(0),
                Balance = t["alritia"]["balance"].Type == JsonValue.Kind.Number ? t["alritia"]["balance"].AsNumber(0) : (double?)null,
                OwnKey = t["alritia"]["ownKey"].AsBool(false),
            };
            var ch = new List<string>();
            // Choices that aren't strings are skipped.
            foreach (var c in t["choices"]) { var s = c.AsString(null); if (s != null) ch.Add(s); }
            turn.Choices = ch;
            var a = t["action"];
            // Accepted only for a status of exactly "accepted"; any other status, or none, counts
            // as rejected.
            if (a.Type == JsonValue.Kind.Object)
                turn.Action = new GameAction { Id = a["id"].AsString(null), Params = a["params"].Type == JsonValue.Kind.Object ? a["params"] : JsonValue.NewObject(),
                    Accepted = a["status"].AsString(null) == "accepted", Code = a["code"].AsString(null), Said = a["said"].AsString(null), Reason = a["reason"].AsString(null) };
            return turn;
        }
    }

    /// <summary>The signed-in account, as the site sees it.</summary>
    public sealed class Account {
        public string? Name { get; internal set; }
        public string? Username { get; internal set; }
        public string? Plan { get; internal set; }
        public double Balance { get; internal set; }
        public string? DefaultModel { get; internal set; }
        public string? PlansUrl { get; internal set; }
        public string? SiteUrl { get; internal set; }
    }

    public sealed class Model {
        public string? Id { get; internal set; }
        public string? Name { get; internal set; }
        public string? Group { get; internal set; }
        public string? Tier { get; internal set; }
        public bool Available { get; internal set; }
        public bool IsDefault { get; internal set; }
    }

    /// <summary>One character on Alritia's hub.</summary>
    public sealed class CardInfo {
        public string? Id { get; internal set; }
        public string? Name { get; internal set; }
        public string? Description { get; internal set; }
        public string? ThumbnailUrl { get; internal set; }
        public string? Language { get; internal set; }
        public string? Url { get; internal set; }
        /// <summary>True when the signed-in account has picked this card for its library ("cards:read").</summary>
        public bool Picked { get; internal set; }
        /// <summary>Plays this card with its own id.</summary>
        public CardRef Ref => CardRef.Hub(Id!);
    }

    /// <summary>Something the player said to this character, and what the character answered.</summary>
    public sealed class Memory {
        public string? Id { get; internal set; }
        public string? Conversation { get; internal set; }
        public string? Period { get; internal set; }
        public DateTime At { get; internal set; }
        public string? PlayerSaid { get; internal set; }
        public string? CharacterSaid { get; internal set; }
    }

    /// <summary>How a game talks to Alritia.</summary>
    public sealed class AlritiaOptions {
        /// <summary>Your game's client id.</summary>
        public string ClientId { get; set; } = "";
        public string BaseUrl { get; set; } = "https://alritia.example";
        /// <summary>Where the sign-in token is kept; in memory by default, or use <see cref="FileTokenStore"/> to keep it between runs.</summary>
        public ITokenStore? TokenStore { get; set; } = new MemoryTokenStore();
        /// <summary>
        /// What the game says and lets through, used when the player's own API key and model do the writing.
        /// </summary>
        public JsonValue? Manifest { get; set; }
        /// <summary>The player's own OpenAI-compatible endpoint (OpenRouter, OpenAI, a local server), for the local mode.</summary>
        public OwnKeyApi? OwnKey { get; set; }
        /// <summary>Which language replies are written in, e.g. "Japanese" or "ja"; set by the game for the player's language.</summary>
        public string? Language { get; set; }
        /// <summary>Which model writes replies for this game; null leaves the choice to the manifest or the service.</summary>
        public string? Model { get; set; }
        /// <summary>The identifier the site sees, e.g. "my-game/1.0"; helps recognising the game, never required.</summary>
        public string? UserAgent { get; set; }
        /// <summary>Opens the sign-in page in a browser.</summary>
        public Action<string>? OpenBrowser { get; set; }
        /// <summary>The permissions asked for at sign-in.</summary>
        public string[] Scopes { get; set; } = { "openid", "profile", "offline_access", "ai:chat", "wallet:read", "cards:read" };
    }
}
