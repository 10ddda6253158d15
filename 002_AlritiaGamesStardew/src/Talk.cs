/*
 * Runs typed conversations between the player and a villager through a remote character service,
 * and keeps a background-refreshed cache of the signed-in account. Start sets the villager's
 * queued dialogue aside, Ask or an opening message leads to Send, and the reply comes back through
 * ShowLine and Answered, which Post puts on the game thread to draw the line, apply friendship and
 * actions, and offer Choices; End puts the queued dialogue back. The talk's villager, character
 * and drawn line live in shared fields, so these fields hold one conversation at a time. Meetings
 * agreed in a talk are placed and started by Arrived and CheckMeetings, and a missed one is
 * prepended to the next message to that villager. GiveGift hands the item over in the game first
 * and then sends a bracketed description of it as the player's turn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Xna.Framework;
using StardewValley;
using StardewValley.Menus;

namespace Alritia.Games.Stardew
{
    /// <summary>
    /// Account details and model list for the signed-in user, filled by Set and by a background
    /// Refresh that runs at most once per 20 seconds unless forced.
    /// </summary>
    sealed class AccountCache
    {
        readonly Valley _mod;
        /// <summary>
        /// Time of the last Set or Refresh start; it starts at DateTime.MinValue, so the first
        /// Refresh always fetches.
        /// </summary>
        DateTime _fetched;
        public string Name { get; private set; }
        public double? Balance { get; private set; }
        public string PlansUrl { get; private set; }
        public string DefaultModel { get; private set; }
        public IReadOnlyList<Model> Models { get; private set; }

        public AccountCache(Valley mod)
        {
            _mod = mod;
        }

        public void Set(Account a)
        {
            // The username wins; the plain name is used only when the username is null or empty.
            Name = string.IsNullOrEmpty(a.Username) ? a.Name : a.Username;
            Balance = a.Balance;
            PlansUrl = a.PlansUrl;
            DefaultModel = a.DefaultModel;
            // Stamping here also throttles a Refresh that comes within 20 seconds of a direct Set.
            _fetched = DateTime.UtcNow;
        }

        /// <summary>
        /// PlansUrl and the fetch time are left as they are, so a Refresh right after Clear is
        /// still throttled by the last fetch.
        /// </summary>
        public void Clear()
        {
            Name = null;
            Balance = null;
            Models = null;
            DefaultModel = null;
        }

        public void Refresh(bool force = false)
        {
            // Example: a fetch started at 12:00:00 makes an unforced call at 12:00:15 return here,
            // while one at 12:00:25 goes on; being signed out always returns.
            if (!_mod.Alritia.IsSignedIn || (!force && DateTime.UtcNow - _fetched < TimeSpan.FromSeconds(20)))
            {
                return;
            }
            // The time is stamped before the task starts, so calls made while the requests are
            // still running are throttled too.
            _fetched = DateTime.UtcNow;
            // The two requests are tried separately: a failed account fetch is only logged at
            // Trace and the model list is still fetched, and each property is set from the pool
            // thread when its request completes.
            Task.Run(async () =>
            {
                try { Set(await _mod.Alritia.GetAccountAsync()); }
                catch (Exception e) { _mod.Monitor.Log("Alritia account: " + e.Message, StardewModdingAPI.LogLevel.Trace); }
                try { Models = await _mod.Alritia.GetModelsAsync(); }
                catch (Exception e) { _mod.Monitor.Log("Alritia models: " + e.Message, StardewModdingAPI.LogLevel.Trace); }
            });
        }

        /// <summary>
        /// Null or empty id means the account's default model, and the result then reads "Default:
        /// &lt;name&gt;" in the current language.
        /// </summary>
        public string ModelName(string id)
        {
            var want = string.IsNullOrEmpty(id) ? DefaultModel : id;
            // The id's display name from Models, else the id itself, else "……" when the model list
            // and the default are both still unknown.
            var name = Models?.FirstOrDefault(m => m.Id == want)?.Name ?? want ?? "……";
            return string.IsNullOrEmpty(id) ? Talk.Text("Default: " + name, "默认 · " + name) : name;
        }
    }

    /// <summary>
    /// Conversation state and flow for the talk currently open, plus per-day friendship, meeting
    /// and talked-to bookkeeping.
    /// </summary>
    sealed class Talk
    {
        readonly Valley _mod;
        /// <summary>
        /// One Character per villager name, created on the first Start and reused afterwards with a
        /// refreshed card.
        /// </summary>
        readonly Dictionary<string, Character> _characters = new Dictionary<string, Character>();
        /// <summary>
        /// Sum of absolute friendship changes applied per villager today, checked against the daily
        /// cap in ApplyFriendship.
        /// </summary>
        readonly Dictionary<string, int> _friendshipToday = new Dictionary<string, int>();
        /// <summary>
        /// Pending meetings; AddMeeting keeps at most one per villager.
        /// </summary>
        readonly List<Meeting> _meetings = new List<Meeting>();
        /// <summary>
        /// Villagers Place took off their schedule; NewDay puts each back on it.
        /// </summary>
        readonly List<StardewValley.NPC> _waiting = new List<StardewValley.NPC>();
        readonly HashSet<string> _talkedToday = new HashSet<string>();
        StardewValley.NPC _npc;
        Character _character;
        /// <summary>
        /// The Dialogue this class drew last, so Stray can tell it apart from lines the game opens.
        /// </summary>
        Dialogue _line;
        /// <summary>
        /// Copy of the villager's queued dialogue, top first; null when nothing was set aside.
        /// </summary>
        Dialogue[] _aside;
        /// <summary>
        /// True while the current turn is the first one with this villager today.
        /// </summary>
        bool _first;

        /// <summary>
        /// State of one turn, shared by the streamed-line callback and the completion callback:
        /// Shown once a line is drawn, Read once the player closes it, Failed when the turn fails
        /// after its line, Turn once it completes.
        /// </summary>
        sealed class Exchange
        {
            public bool Shown;
            public bool Read;
            public bool Failed;
            public bool Gift;
            public Turn Turn;
        }

        /// <summary>
        /// Hour is a whole hour of the game clock, Day is the game's TotalDays, and Placed is set
        /// once the villager has been put in place.
        /// </summary>
        sealed class Meeting
        {
            public string Npc;
            public string Location;
            public string Place;
            public int Hour;
            public int Day;
            public bool Placed;
        }

        /// <summary>
        /// Missed meetings by villager name; a later miss replaces an earlier one, and Send removes
        /// the entry when it is used.
        /// </summary>
        readonly Dictionary<string, Meeting> _stoodUp = new Dictionary<string, Meeting>();

        // A line the game opens on its own in the middle of a conversation is
        // closed: its speaker's pending dialogue is dropped, and the menu that was
        // up before comes back only if it was our text input or gift menu.
        public void Stray(DialogueBox box, StardewValley.Menus.IClickableMenu before)
        {
            // Events, question boxes (Choices uses one) and this class's own line are left open.
            if (_npc == null || Game1.eventUp || box.isQuestion || box.characterDialogue == _line)
            {
                return;
            }
            _mod.Monitor.Log("Alritia: closed a line the game opened mid-conversation: " + box.getCurrentString(), StardewModdingAPI.LogLevel.Trace);
            box.characterDialogue?.speaker?.CurrentDialogue.Clear();
            // Deferred so the box is shut after the game has finished opening it; the check below
            // skips the work if another menu has replaced it by then.
            _mod.Post(() =>
            {
                if (Game1.activeClickableMenu != box)
                {
                    return;
                }
                Game1.dialogueUp = false;
                Game1.currentSpeaker = null;
                Game1.activeClickableMenu = before is TextInputMenu || before is GiftMenu ? before : null;
            });
        }

        public Talk(Valley mod)
        {
            _mod = mod;
        }

        /// <summary>
        /// Called at the start of a day: resets the daily friendship and talked-to records and
        /// releases villagers held for meetings.
        /// </summary>
        public void NewDay()
        {
            _friendshipToday.Clear();
            _talkedToday.Clear();
            foreach (var npc in _waiting)
            {
                npc.followSchedule = true;
            }
            _waiting.Clear();
        }

        /// <summary>
        /// Looks at the grab tile, the tile below it, and one tile further ahead in the facing
        /// direction; the first villager found who can socialize and is not sleeping is returned.
        /// </summary>
        public StardewValley.NPC FacingVillager()
        {
            var location = Game1.currentLocation;
            if (location == null)
            {
                return null;
            }
            var tile = Game1.player.GetGrabTile();
            // Direction 0 is up, 1 right and 3 left; 2 and any other value count as down.
            var ahead = Game1.player.FacingDirection switch
            {
                0 => new Vector2(0, -1),
                1 => new Vector2(1, 0),
                3 => new Vector2(-1, 0),
                _ => new Vector2(0, 1)
            };
            foreach (var spot in new[] { tile, tile + new Vector2(0, 1), tile + ahead })
            {
                var npc = location.isCharacterAtTile(spot);
                if (npc != null && npc.IsVillager && npc.CanSocialize && !npc.isSleeping.Value)
                {
                    return npc;
                }
            }
            return null;
        }

        /// <summary>
        /// When the mod is not ready, own-key users get settings with a hint, others get sign-in,
        /// which calls Start again with the same villager and opening.
        /// </summary>
        public void Start(StardewValley.NPC npc, string opening = null)
        {
            if (!_mod.Ready)
            {
                if (_mod.OwnKey)
                {
                    SettingsMenu.Open(_mod, false, Text("Paste your API key first.", "先在这里填上你的 API Key。"));
                    return;
                }
                Game1.activeClickableMenu = new SignInMenu(_mod, () => Start(npc, opening));
                return;
            }
            _npc = npc;
            if (!_characters.TryGetValue(npc.Name, out _character))
            {
                // The character id is the villager name in lower case.
                _characters[npc.Name] = _character = _mod.Alritia.Character(npc.Name.ToLowerInvariant(), _mod.CardFor(npc));
            }
            else
            {
                _character.Card = _mod.CardFor(npc);
            }
            // The character's earlier conversation is ended before this one begins.
            _character.EndConversation();
            // The villager's pending dialogue is set aside for the talk and put
            // back when it ends. Not while a dialogue is already up.
            _aside = Game1.dialogueUp ? null : npc.CurrentDialogue.ToArray();
            if (_aside != null)
            {
                npc.CurrentDialogue.Clear();
            }
            npc.faceTowardFarmerForPeriod(8000, 4, false, Game1.player);
            // An opening, such as a meeting greeting, is sent at once without asking the player.
            if (opening != null)
            {
                Send(opening);
                return;
            }
            Ask();
        }

        /// <summary>
        /// Shows the text box: blank or whitespace input ends the talk, other text is trimmed and
        /// sent, and the box's second action opens the gift menu.
        /// </summary>
        void Ask()
        {
            // Captured so the gift callback still has the villager after End clears _npc.
            var npc = _npc;
            var box = new TextInputMenu(
                _npc.displayName,
                text =>
                {
                    Game1.exitActiveMenu();
                    if (string.IsNullOrWhiteSpace(text))
                    {
                        End();
                        return;
                    }
                    Send(text.Trim());
                },
                () =>
                {
                    Game1.exitActiveMenu();
                    OfferGift(npc);
                });
            Game1.activeClickableMenu = box;
        }

        /// <summary>
        /// Runs one turn; npc and character are captured so the callbacks keep this turn's villager
        /// even if the fields change before they run.
        /// </summary>
        void Send(string text, bool gift = false)
        {
            var npc = _npc;
            var character = _character;
            // A missed meeting is prepended once and then forgotten, e.g. "[Yesterday, the player
            // never came to ...]\nHello".
            if (_stoodUp.TryGetValue(npc.Name, out var missed))
            {
                text = StoodUp(missed) + "\n" + text;
                _stoodUp.Remove(npc.Name);
            }
            var thinking = new ThinkingMenu(npc);
            var exchange = new Exchange { Gift = gift };
            // Esc while thinking ends the talk as Goodbye does, at once, so a talk started before
            // the cancelled turn comes back is left alone.
            thinking.Cancel.Token.Register(End);
            Game1.activeClickableMenu = thinking;
            // Reply language and provider are applied before every turn, so a language change in
            // the game takes effect on the next turn.
            _mod.Alritia.Options.Language = ReplyLanguage();
            _mod.ApplyProvider();
            // HashSet.Add is true only for the first turn with this villager since the last
            // NewDay.
            _first = _talkedToday.Add(npc.Name);
            IEnumerable<object> allow = _mod.AllowFor(npc, out var blocked);
            // The streamed line and the completion both reach the game thread through Post;
            // ContinueWith runs for success, fault and cancellation alike.
            character.SayAsync(text, Inputs(npc), allow, Period(), null, thinking.Cancel.Token, blocked, line =>
                _mod.Post(() => ShowLine(npc, thinking, exchange, line)))
                .ContinueWith(t => _mod.Post(() => Answered(npc, character, thinking, exchange, t)),
                    TaskScheduler.Default);
        }

        /// <summary>
        /// Called for a streamed line and again from Answered with the final text; the Shown flag
        /// lets only the first of them draw.
        /// </summary>
        void ShowLine(StardewValley.NPC npc, ThinkingMenu thinking, Exchange exchange, string line)
        {
            if (thinking.Cancel.IsCancellationRequested || exchange.Shown)
            {
                return;
            }
            if (Game1.activeClickableMenu == thinking)
            {
                // The thinking menu is removed only if it is still on top.
                Game1.exitActiveMenu();
            }
            exchange.Shown = true;
            _line = new Dialogue(npc, null, Escape(line));
            Game1.DrawDialogue(_line);
            // When the player closes the line: a completed turn gets its choices, a failed one
            // ends the talk, and otherwise Answered shows the choices once the turn completes.
            Game1.afterDialogues = () =>
            {
                exchange.Read = true;
                if (exchange.Turn != null)
                {
                    Choices(npc, exchange.Turn);
                }
                else if (exchange.Failed)
                {
                    End();
                }
            };
        }

        void Answered(StardewValley.NPC npc, Character character, ThinkingMenu thinking, Exchange exchange, Task<Turn> task)
        {
            // A cancelled turn was already ended by the token's End registration, so nothing else
            // is done.
            if (thinking.Cancel.IsCancellationRequested)
            {
                return;
            }
            if (task.IsFaulted || task.IsCanceled)
            {
                // Before any line was shown the failure gets an error message; after a line it is
                // only marked, and the talk ends now if the line was read, else when it is closed.
                if (!exchange.Shown)
                {
                    if (Game1.activeClickableMenu == thinking)
                    {
                        Game1.exitActiveMenu();
                    }
                    Failed(npc, task.Exception?.GetBaseException());
                    return;
                }
                _mod.Monitor.Log("Alritia: the turn failed after its line: " + task.Exception?.GetBaseException(), StardewModdingAPI.LogLevel.Debug);
                exchange.Failed = true;
                if (exchange.Read)
                {
                    End();
                }
                return;
            }
            var turn = task.Result;
            // Gift turns skip the model's friendship change; GiveGift already passed the item
            // through npc.receiveGift.
            if (!exchange.Gift)
            {
                ApplyFriendship(npc, turn);
            }
            ApplyAction(npc, character, turn);
            ShowLine(npc, thinking, exchange, turn.Text);
            // Turn is set after ShowLine, so a line drawn just now waits for afterDialogues, while
            // a line read earlier gets its choices at once below.
            exchange.Turn = turn;
            if (exchange.Read)
            {
                Choices(npc, turn);
            }
        }

        void Choices(StardewValley.NPC npc, Turn turn)
        {
            // Each model choice gets key "c" plus its index; e.g. two choices give c0, c1, then
            // type, gift and bye.
            var options = turn.Choices.Select((c, i) => new Response("c" + i, c)).ToList();
            options.Add(new Response("type", Text("(Say something else...)", "（说点别的……）")));
            options.Add(new Response("gift", Text("(Give a gift...)", "（送礼……）")));
            options.Add(new Response("bye", Text("Goodbye.", "告辞。")));
            Game1.currentLocation.createQuestionDialogue(
                npc.displayName,
                options.ToArray(),
                (_, key) =>
                {
                    if (key == "bye")
                    {
                        End();
                        return;
                    }
                    if (key == "type")
                    {
                        // Posted so the next menu opens after the question box has closed.
                        _mod.Post(() => Ask());
                        return;
                    }
                    if (key == "gift")
                    {
                        _mod.Post(() => OfferGift(npc));
                        return;
                    }
                    // Key "c1" parses to index 1, the second choice.
                    var said = turn.Choices[int.Parse(key.Substring(1))];
                    _mod.Post(() => Send(said));
                },
                npc);
        }

        /// <summary>
        /// Puts the set-aside dialogue back and clears the talk; a second call finds _aside null
        /// and changes no dialogue.
        /// </summary>
        void End()
        {
            if (_npc != null && _aside != null)
            {
                _npc.CurrentDialogue.Clear();
                // The saved array is in stack order, top first, so pushing from the end restores
                // it: [A, B, C] pushes C, B, A and leaves A on top again.
                for (var i = _aside.Length - 1; i >= 0; i--)
                {
                    _npc.CurrentDialogue.Push(_aside[i]);
                }
            }
            _aside = null;
            _character?.EndConversation();
            _npc = null;
        }

        /// <summary>
        /// Ends the talk, logs network errors at Warn and others at Debug, then shows sign-in
        /// (which restarts the talk), an own-key message, an out-of-mushies message, or a generic
        /// retry line with the error's message.
        /// </summary>
        void Failed(StardewValley.NPC npc, Exception error)
        {
            End();
            var why = error as AlritiaException;
            _mod.Monitor.Log("Alritia: " + error,
                why?.Code == "network" ? StardewModdingAPI.LogLevel.Warn : StardewModdingAPI.LogLevel.Debug);
            if (why?.NeedsSignIn == true)
            {
                Game1.activeClickableMenu = new SignInMenu(_mod, () => Start(npc));
                return;
            }
            if (why?.Code == "own_key_rejected" || why?.Code == "own_key_no_credit")
            {
                Game1.drawObjectDialogue(why.Code == "own_key_no_credit"
                    ? Text($"Your API key has no credit left. Top it up with your provider, or press {_mod.Config.MenuKey} to switch to Alritia.", $"你的 API Key 余额不够了。去服务商那里充值，或者按 {_mod.Config.MenuKey} 改用 Alritia。")
                    : Text($"Your API key was turned down. Press {_mod.Config.MenuKey} to check it.", $"API Key 被拒绝了。按 {_mod.Config.MenuKey} 打开设置检查一下。"));
                return;
            }
            var message = why?.NeedsMushies == true
                ? Text($"You're out of mushies on Alritia. Press {_mod.Config.MenuKey} for settings to top up, or do the daily quests for more.", $"Alritia 上的蘑菇币不够了。按 {_mod.Config.MenuKey} 打开设置去充值，或者做每日任务领一些。")
                : Text("(The words don't come. Try again in a moment.)", "（话到嘴边，没说出来。过一会儿再试试。）") + (why != null ? "\n" + why.Message : "");
            Game1.drawObjectDialogue(message);
        }

        /// <summary>
        /// The model's friendship_delta output, rounded and defaulting to 0, is clamped so the
        /// absolute total per villager per day stays within the configured cap.
        /// </summary>
        void ApplyFriendship(StardewValley.NPC npc, Turn turn)
        {
            var delta = (int)System.Math.Round(turn.Outputs["friendship_delta"].AsNumber(0d));
            if (delta == 0)
            {
                return;
            }
            _friendshipToday.TryGetValue(npc.Name, out var soFar);
            var room = _mod.Config.DailyFriendshipCap - System.Math.Abs(soFar);
            // Example: cap 30, 25 used so far, delta -12 gives room 5 and delta -5; the total
            // becomes 30, and later changes today fall to 0.
            delta = System.Math.Sign(delta) * System.Math.Min(System.Math.Abs(delta), System.Math.Max(0, room));
            if (delta == 0)
            {
                return;
            }
            _friendshipToday[npc.Name] = soFar + System.Math.Abs(delta);
            Game1.player.changeFriendship(delta, npc);
            // Emotes follow the clamped value, so a large change cut below 10 shows none.
            if (delta >= 10)
            {
                npc.doEmote(20, true);
            }
            else if (delta <= -10)
            {
                npc.doEmote(12, true);
            }
        }

        /// <summary>
        /// Carries out an accepted action through its registered handler; the handler reports
        /// through Done, and only the first report reaches the character.
        /// </summary>
        void ApplyAction(StardewValley.NPC npc, Character character, Turn turn)
        {
            var action = turn.Action;
            if (action == null)
            {
                return;
            }
            if (!action.Accepted)
            {
                // The action was not accepted: tell the player nothing happened.
                var gift = action.Id.StartsWith("give");
                Game1.addHUDMessage(new HUDMessage(
                    gift ? Text($"{npc.displayName} didn't actually hand anything over.", $"{npc.displayName} 并没有真的给你东西。")
                        : Text($"{npc.displayName} didn't actually do it.", $"{npc.displayName} 并没有真的做到。"), HUDMessage.error_type));
                return;
            }
            // Ids with no registered handler are reported as not done.
            if (!_mod.Actions.TryGetValue(action.Id, out var apply))
            {
                character.Report(turn, false, "this game does not do that");
                return;
            }
            var reported = false;
            var context = new ActionContext
            {
                Npc = npc,
                Action = action,
                Done = (applied, note) =>
                {
                    if (reported)
                    {
                        return;
                    }
                    reported = true;
                    character.Report(turn, applied, note);
                }
            };
            try
            {
                apply(context);
            }
            catch (Exception e)
            {
                _mod.Monitor.Log($"{_mod.Name}: {action.Id} failed: {e}", StardewModdingAPI.LogLevel.Error);
                context.Report(false, "the game couldn't do it");
            }
        }

        /// <summary>
        /// The argument is not used; the flag belongs to the current turn.
        /// </summary>
        internal bool FirstToday(StardewValley.NPC npc) => _first;

        /// <summary>
        /// Runs each registered input provider, limited to the declared names when there are any; a
        /// throwing provider is logged and left out instead of failing the turn.
        /// </summary>
        Dictionary<string, object> Inputs(StardewValley.NPC npc)
        {
            var wanted = _mod.DeclaredInputs();
            var inputs = new Dictionary<string, object>();
            foreach (var input in _mod.Inputs)
            {
                if (wanted != null && !wanted.Contains(input.Key))
                {
                    continue;
                }
                try
                {
                    inputs[input.Key] = input.Value(npc);
                }
                catch (Exception e)
                {
                    _mod.Monitor.Log($"{_mod.Name}: input {input.Key}: {e.Message}", StardewModdingAPI.LogLevel.Warn);
                }
            }
            return inputs;
        }

        /// <summary>
        /// Not ready leads back through Start to sign-in or settings; a chosen item goes to
        /// GiveGift and cancelling returns to the text box.
        /// </summary>
        void OfferGift(StardewValley.NPC npc)
        {
            if (!_mod.Ready)
            {
                Start(npc);
                return;
            }
            Game1.activeClickableMenu = new GiftMenu(npc, item => _mod.Post(() => GiveGift(npc, item)), () => _mod.Post(() => Ask()));
        }

        void GiveGift(StardewValley.NPC npc, StardewValley.Object item)
        {
            var name = item.DisplayName;
            // A refusal keeps the item and sends a note asking the villager to decline in their
            // own words.
            var refusal = Gifts.Refused(npc);
            if (refusal != null)
            {
                Game1.addHUDMessage(new HUDMessage(Text($"{npc.displayName} can't take any more gifts right now", $"{npc.displayName} 现在不能再收礼物了"), HUDMessage.error_type));
                Send($"[The player holds out {name} for you, but you {refusal}, so you don't take it. Say so kindly, in your own way.]");
                return;
            }
            // Birthday and tastes are read before the gift is given.
            var birthday = npc.isBirthday();
            var taste = Gifts.Taste(npc, item);
            var loved = Gifts.Loved(npc, item);
            var bad = Gifts.Bad(npc, item);
            // Only one item of the stack is given; the held stack loses one or is removed when it
            // was the last.
            var one = (StardewValley.Object)item.getOne();
            npc.receiveGift(one, Game1.player, true);
            // The villager's queue is emptied after receiveGift, so no game line is left queued in
            // it.
            npc.CurrentDialogue.Clear();
            if (item.Stack > 1)
            {
                item.Stack--;
            }
            else
            {
                Game1.player.removeItemFromInventory(item);
            }
            Game1.player.onGiftGiven(npc, one);
            if (loved)
            {
                npc.doEmote(20, true);
            }
            else if (bad)
            {
                npc.doEmote(12, true);
            }
            Game1.addHUDMessage(new HUDMessage(Text($"Gave {npc.displayName} {name}", $"送给{npc.displayName}：{name}"), HUDMessage.newQuest_type));
            // Adds " (Category)" only when the item has a category name.
            var category = string.IsNullOrEmpty(item.getCategoryName()) ? "" : $" ({item.getCategoryName()})";
            Send($"[The player gives you {name}{category}. To you it is {taste}.{(birthday ? " Today is your birthday, and they remembered." : "")} React to the gift itself, honestly, in your own words.]", gift: true);
        }

        /// <summary>
        /// Records a meeting for today, replacing any earlier one with the same villager.
        /// </summary>
        internal void AddMeeting(StardewValley.NPC npc, string location, string place, int hour)
        {
            _meetings.RemoveAll(m => m.Npc == npc.Name);
            _meetings.Add(new Meeting { Npc = npc.Name, Location = location, Place = place, Hour = hour, Day = Game1.Date.TotalDays });
        }

        /// <summary>
        /// Example: Hour 14 is due on its day from 1300 through 1600 on the game clock.
        /// </summary>
        static bool Due(Meeting m) => Game1.Date.TotalDays == m.Day
            && Game1.timeOfDay >= m.Hour * 100 - 100 && Game1.timeOfDay <= m.Hour * 100 + 200;

        // Puts in place every meeting due at the location the player arrives in.
        public void Arrived(GameLocation location)
        {
            foreach (var m in _meetings)
            {
                // Meetings already placed are skipped.
                if (!m.Placed && m.Location == location?.Name && Due(m))
                {
                    Place(m, location);
                }
            }
        }

        /// <summary>
        /// Holds the villager for a meeting, warping them near the player when elsewhere or more
        /// than 12 tiles away.
        /// </summary>
        void Place(Meeting m, GameLocation location)
        {
            var npc = Game1.getCharacterFromName(m.Npc, true, false);
            if (npc == null)
            {
                // Not marked placed, so a later call tries again.
                return;
            }
            m.Placed = true;
            if (npc.currentLocation != location || Vector2.Distance(npc.Tile, Game1.player.Tile) > 12)
            {
                var forward = Game1.player.FacingDirection switch
                {
                    0 => new Vector2(0, -1),
                    1 => new Vector2(1, 0),
                    3 => new Vector2(-1, 0),
                    _ => new Vector2(0, 1)
                };
                var spot = Vector2.Zero;
                // Tries 4, then 3, then 2 tiles ahead; then a random adjacent open tile, then the
                // tile just ahead.
                for (var back = 4; back >= 2 && spot == Vector2.Zero; back--)
                {
                    if (location.CanSpawnCharacterHere(Game1.player.Tile + forward * back))
                    {
                        spot = Game1.player.Tile + forward * back;
                    }
                }
                if (spot == Vector2.Zero)
                {
                    spot = Utility.getRandomAdjacentOpenTile(Game1.player.Tile, location);
                }
                if (spot == Vector2.Zero)
                {
                    spot = Game1.player.Tile + forward;
                }
                Game1.warpCharacter(npc, location, spot);
            }
            // Stop her and keep her off her schedule until the meeting is over.
            npc.Halt();
            npc.controller = null;
            npc.followSchedule = false;
            // Recorded so NewDay puts the villager back on their schedule.
            _waiting.Add(npc);
            npc.faceGeneralDirection(Game1.player.getStandingPosition());
        }

        // Called every so often while the world is up: drops meetings that were
        // missed and starts the talk once the player walks up.
        public void CheckMeetings()
        {
            if (_meetings.Count == 0 || !StardewModdingAPI.Context.IsWorldReady)
            {
                return;
            }
            var time = Game1.timeOfDay;
            var day = Game1.Date.TotalDays;
            // A copy is walked because meetings are removed inside the loop.
            foreach (var m in _meetings.ToList())
            {
                // A meeting whose time is past is missed, and remembered at the
                // next conversation with that villager.
                if (day > m.Day || time > m.Hour * 100 + 200)
                {
                    _meetings.Remove(m);
                    _stoodUp[m.Npc] = m;
                    continue;
                }
                // Waits until the meeting is due, the player is at its location and free.
                if (!Due(m) || Game1.currentLocation?.Name != m.Location || !StardewModdingAPI.Context.IsPlayerFree)
                {
                    continue;
                }
                if (!m.Placed)
                {
                    // Covers a player who was already there before the meeting came due, which
                    // Arrived does not see.
                    Place(m, Game1.currentLocation);
                }
                var npc = Game1.getCharacterFromName(m.Npc, true, false);
                if (npc == null)
                {
                    // A villager who cannot be found drops the meeting without marking it missed.
                    _meetings.Remove(m);
                    continue;
                }
                if (Vector2.Distance(npc.Tile, Game1.player.Tile) > 2.5f)
                {
                    continue;
                }
                // Removed before Start, and the method returns, so at most one meeting talk starts
                // per call.
                _meetings.Remove(m);
                npc.faceGeneralDirection(Game1.player.getStandingPosition());
                Start(npc, $"[{Game1.player.Name} came to {m.Place} at {Game1.getTimeOfDayString(time)} to meet you, as you two agreed earlier today. You were there waiting, and they just walked up to you. Greet them.]");
                return;
            }
        }

        /// <summary>
        /// Example: a 19:00 meeting missed the same day reads "Earlier this evening (it is ... now,
        /// the same day)"; a gap of 1 is "Yesterday", larger gaps "N days ago".
        /// </summary>
        static string StoodUp(Meeting m)
        {
            var gap = Game1.Date.TotalDays - m.Day;
            var when = gap == 1 ? "Yesterday" : gap == 0 ? $"Earlier {(m.Hour >= 18 ? "this evening" : "today")} (it is {Game1.getTimeOfDayString(Game1.timeOfDay)} now, the same day)" : $"{gap} days ago";
            return $"[{when}, the player never came to {m.Place} at {Game1.getTimeOfDayString(m.Hour * 100)}, where you two had agreed to meet. You waited.]";
        }

        /// <summary>
        /// Example: year 2, spring, day 14 gives "y2-spring-14".
        /// </summary>
        static string Period() => $"y{Game1.year}-{Game1.currentSeason}-{Game1.dayOfMonth}";

        /// <summary>
        /// Languages not listed fall back to English.
        /// </summary>
        static string ReplyLanguage() => LocalizedContentManager.CurrentLanguageCode switch
        {
            LocalizedContentManager.LanguageCode.zh => "Simplified Chinese",
            LocalizedContentManager.LanguageCode.ja => "Japanese",
            LocalizedContentManager.LanguageCode.ko => "Korean",
            LocalizedContentManager.LanguageCode.de => "German",
            LocalizedContentManager.LanguageCode.fr => "French",
            LocalizedContentManager.LanguageCode.es => "Spanish",
            LocalizedContentManager.LanguageCode.pt => "Brazilian Portuguese",
            LocalizedContentManager.LanguageCode.ru => "Russian",
            LocalizedContentManager.LanguageCode.it => "Italian",
            LocalizedContentManager.LanguageCode.tr => "Turkish",
            LocalizedContentManager.LanguageCode.hu => "Hungarian",
            _ => "English",
        };

        internal static string Text(string en, string zh) => Lang.Text(en, zh);

        // The game reads "#", "$", "@" and "^" in a dialogue as its own markup,
        // so they are cut. Outside Chinese, Japanese and Korean, typographic
        // dashes, ellipses and quotes are folded into plain ones.
        static string Escape(string text)
        {
            // Null becomes empty; e.g. "Hi#there" becomes "Hi there".
            var safe = (text ?? "")
                .Replace("#", " ").Replace("$", "").Replace("@", "").Replace("^", " ");
            return LocalizedContentManager.CurrentLanguageCode switch
            {
                LocalizedContentManager.LanguageCode.zh or LocalizedContentManager.LanguageCode.ja or LocalizedContentManager.LanguageCode.ko => safe,
                _ => safe.Replace("…", "...").Replace("—", " - ").Replace("–", "-")
                    .Replace("“", "\"").Replace("”", "\"").Replace("‘", "'").Replace("’", "'"),
            };
        }
    }
}
