/*
 * Builds and runs the mod's paged, mouse-driven settings menu inside the game's menu system. Each
 * draw calls Rows, which rebuilds the current page's rows from live config and account state.
 * DrawRow lays each row out and records its clickable rectangle in _hits; receiveLeftClick and
 * ClickLabel then run the Click of a recorded row. All navigation goes through Go, which resets
 * the list page index, the flash message and the rebinding flag. Slow work (memories, model lists,
 * the connection test) runs in Task.Run and writes its result into fields that the next draw
 * shows. Changed settings reach disk through Save, often just after ApplyProvider pushes them to
 * the request client.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using StardewModdingAPI;
using StardewValley;
using StardewValley.BellsAndWhistles;
using StardewValley.Menus;

namespace Alritia.Games.Stardew;

/// <summary>The mod's settings menu: the connection, the account, chat options, help and what
/// villagers remember, each on its own short page. Long lists are split into pages rather than
/// scrolled. Click a row with the mouse.</summary>
internal sealed class SettingsMenu : IClickableMenu
{
	private readonly Valley _mod;
	private Page _page;
	/// <summary>
	/// Zero-based page within the current page's paged list. Go resets it to 0 when the page
	/// changes, and most lists clamp it to their last page before using it.
	/// </summary>
	private int _pageIndex;
	/// <summary>
	/// Index of the FAQ question or change note picked on the Faq or Changes page; Prose reads it
	/// on the Answer and Change pages.
	/// </summary>
	private int _item;
	/// <summary>
	/// Status line drawn under the rows. Clicks and background tasks set it; Go clears it, so a
	/// message set before a Go call is lost.
	/// </summary>
	private string? _flash;
	/// <summary>
	/// Villager whose memories page is open. Background loads compare against it and drop results
	/// meant for someone else.
	/// </summary>
	private NPC? _who;
	/// <summary>
	/// Null while a load is running, which MemoryText shows as the "remembering" text.
	/// </summary>
	private IReadOnlyList<Memory>? _memories;
	private string? _memoryError;
	/// <summary>
	/// True from a click on the talk-key row until the next key press, which receiveKeyPress then
	/// takes as the new key.
	/// </summary>
	private bool _rebinding;

	/// <summary>
	/// W and H are the menu size in pixels. Per is the number of memories per page; every other
	/// list pages by 8 rows.
	/// </summary>
	private const int W = 1100, H = 1040, Per = 4;

	// The models the current provider lists, asked for when its model page is opened; null while
	// the answer is still on its way.
	private IReadOnlyList<string>? _ownModels;

	/// <summary>
	/// Rebuilt on every draw, so clicks only hit rows that were drawn last frame.
	/// </summary>
	private readonly List<(Rectangle Box, Row Row)> _hits = new();

	private enum Page { Main, Account, Chat, Sources, Models, People, Memories, Help, Faq, Answer, Changes, Change, About }

	/// <summary>
	/// One drawn line of a page. Header draws a section title; Primary draws a large boxed button
	/// that needs Note; Arrow adds a right-edge arrow. Dim, Warn and Link pick the label colour,
	/// checked in that order. Hearts of -1 draws no hearts. A row with no Click is drawn but never
	/// recorded as clickable.
	/// </summary>
	private sealed class Row
	{
		public string Label = "";
		public string? Value;
		public string? Note;
		public Color? ValueColor;
		public Action? Click;

		public bool Header, Primary, Arrow, Dim, Warn, Link;
		public int Hearts = -1;
	}

	/// <summary>
	/// Centres the menu on the UI viewport, shifted 30 pixels down, and asks the account state to
	/// refresh before the first draw.
	/// </summary>
	private SettingsMenu(Valley mod, Page start = Page.Main)
		: base(
			Game1.uiViewport.Width / 2 - W / 2,
			Game1.uiViewport.Height / 2 - H / 2 + 30,
			W, H, showUpperRightCloseButton: true)
	{
		_mod = mod;
		_page = start;
		mod.Account.Refresh();
	}

	/// <summary>Open it over whatever's on screen. Over the Game Menu it becomes the Game Menu's
	/// child menu; anywhere else it takes the screen itself. changes = start on the what's-new
	/// page.</summary>
	public static void Open(Valley mod, bool changes = false, string? note = null)
	{
		Game1.playSound("bigSelect");
		// The note stays on screen as the flash message until the first navigation clears it.
		var page = new SettingsMenu(mod, changes ? Page.Changes : Page.Main) { _flash = note };
		if (Game1.activeClickableMenu is GameMenu gameMenu)
			gameMenu.SetChildMenu(page);
		else
			Game1.activeClickableMenu = page;
	}

	// ------------------------------------------------------------------
	// What's on each page.
	//
	// Built fresh every time a page is drawn, from what's true right now.

	private List<Row> Rows()
	{
		var rows = new List<Row>();
		var cfg = _mod.Config;
		var me = _mod.Account;

		switch (_page)
		{
			case Page.Main:
			{
				// The update row appears only while the saved SeenVersion differs from the
				// manifest version and change notes exist. Opening the Changes page through Go
				// records the version, which hides the row.
				if (cfg.SeenVersion != _mod.ModManifest.Version.ToString())
				{
					if (_mod.Options.Changes?.Count > 0)
						rows.Add(new Row { Label = Talk.Text($"Updated to v{_mod.ModManifest.Version} - see what's new", $"已更新到 v{_mod.ModManifest.Version} · 看看改了什么"), Arrow = true, Link = true, Click = () => Go(Page.Changes) });
				}

				// A null provider means the hosted service is in use, as the "Alritia" label
				// fallback and the sign-in branches below show.
				var provider = Providers.Of(cfg.Provider);

				// No key for a provider that needs one: offer to switch to Alritia instead.
				if (provider is not null && string.IsNullOrWhiteSpace(cfg.ApiKey) && provider.Id != "Ollama")
					rows.Add(new Row { Primary = true, Label = Talk.Text("No API key? Play free with Alritia", "没有 API Key？点这里免费玩"), Note = Talk.Text("Sign in once in the browser: free mushies every month", "改用 Alritia：浏览器里登录一下就能聊，每月有免费额度"), Click = SwitchToAlritia });

				rows.Add(new Row { Header = true, Label = Talk.Text("Connection", "接入") });
				rows.Add(new Row { Label = Talk.Text("Provider", "服务商"), Value = provider?.Label ?? "Alritia", Arrow = true, Click = () => Go(Page.Sources) });

				if (provider is not null)
				{
					// Clearing the cached list makes the Models page fall back to the catalog list
					// until LoadOwnModels sets a fresh one.
					rows.Add(new Row { Label = Talk.Text("Model", "模型"), Value = _mod.Alritia.Options.OwnKey?.Model is { Length: > 0 } own ? own : Talk.Text("pick one", "选一个"), Arrow = true, Click = () => { _ownModels = null; LoadOwnModels(); Go(Page.Models); } });

					if (provider.Id == "Custom")
						rows.Add(new Row { Label = Talk.Text("Address", "接口地址"), Value = string.IsNullOrWhiteSpace(cfg.ApiUrl) ? Talk.Text("paste one", "点这里粘贴") : cfg.ApiUrl, Click = () => Paste(v => cfg.ApiUrl = v) });

					if (provider.Id != "Ollama")
					{
						// The key is shown masked, and its value turns red while it is blank.
						rows.Add(new Row { Label = "API Key", Value = Providers.Masked(cfg.ApiKey) ?? Talk.Text("not set: click to paste", "未填写：点这里粘贴"), ValueColor = string.IsNullOrWhiteSpace(cfg.ApiKey) ? new Color(170, 30, 30) : null, Click = () => Paste(v => cfg.ApiKey = v) });

						if (!string.IsNullOrEmpty(provider.KeysPage))
							rows.Add(new Row { Label = Talk.Text("Get a key", "去获取 Key"), Value = Talk.Text("open page", "去网页"), Link = true, Click = () => Browse(provider.KeysPage!) });
					}
				}
				else if (!_mod.Alritia.IsSignedIn)
				{
					rows.Add(new Row { Primary = true, Label = Talk.Text("Sign in / sign up with Alritia", "登录 / 注册 Alritia"), Note = Talk.Text("Free mushies every month, no API key to find", "每月有免费蘑菇币 · 不用自己找 API Key"), Click = SignIn });
				}
				else
				{
					rows.Add(new Row { Label = me.Name ?? Talk.Text("Signed in", "已登录"), Value = me.Balance is { } b ? Talk.Text($"{b:0.#} mushies", $"{b:0.#} 蘑菇币") : "……", Arrow = true, Click = () => Go(Page.Account) });
					rows.Add(new Row { Label = Talk.Text("Model", "模型"), Value = me.ModelName(cfg.Model), Arrow = true, Click = () => Go(Page.Models) });
				}

				rows.Add(new Row { Label = Talk.Text("Test the connection", "测试连接"), ValueColor = new Color(40, 120, 40), Click = Test });

				rows.Add(new Row { Header = true, Label = Talk.Text("Chat", "聊天") });
				// This row is clickable only once the mod is ready and a save is loaded, because
				// the People page reads the player's friendship data.
				rows.Add(new Row { Label = Talk.Text("What they remember", "她们记得的事"), Value = _mod.Ready ? Talk.Text("by villager", "按村民看") : Talk.Text("after you connect", "接好以后可看"), Arrow = _mod.Ready, Dim = !_mod.Ready, Click = _mod.Ready && Context.IsWorldReady ? () => Go(Page.People) : null });
				rows.Add(new Row { Label = Talk.Text("Chat settings", "聊天设置"), Value = Talk.Text("talk key, friendship", "聊天键 · 好感上限"), Arrow = true, Click = () => Go(Page.Chat) });
				rows.Add(new Row { Label = Talk.Text("Help", "帮助"), Value = Talk.Text("questions, what's new", "常见问题 · 更新日志"), Arrow = true, Click = () => Go(Page.Help) });
				break;
			}

			case Page.Account:
				rows.Add(new Row { Header = true, Label = Talk.Text("Account", "账号") });
				rows.Add(new Row { Label = me.Name ?? Talk.Text("Signed in", "已登录"), Value = me.Balance is { } bal ? Talk.Text($"{bal:0.#} mushies", $"{bal:0.#} 蘑菇币") : "……" });
				rows.Add(new Row { Label = Talk.Text("Top up mushies", "充值蘑菇币"), Value = Talk.Text("open page", "去网页"), Link = true, Click = () => Browse(me.PlansUrl ?? _mod.Alritia.Origin + "/app/plans") });
				rows.Add(new Row { Label = Talk.Text("Daily quests", "每日任务"), Value = Talk.Text("open page", "去网页"), Click = () => Browse(_mod.Alritia.Origin + "/app/quests") });
				// Go runs before SignOut because Go clears _flash; in this order the "Signed out"
				// message set by SignOut stays visible.
				rows.Add(new Row { Label = Talk.Text("Sign out", "退出登录"), Warn = true, Click = () => { Go(Page.Main); SignOut(); } });
				rows.Add(Back());
				break;

			case Page.Chat:
				rows.Add(new Row { Header = true, Label = Talk.Text("Chat settings", "聊天设置") });
				rows.Add(new Row { Label = Talk.Text("Talk key", "聊天键"), Value = _rebinding ? Talk.Text("press a key...", "按一个键……") : cfg.TalkKey.ToString(), ValueColor = _rebinding ? Color.DarkRed : null, Click = () => { _rebinding = true; _flash = null; } });
				rows.Add(new Row { Label = Talk.Text("Show the key over villagers", "村民头上显示聊天键"), Value = cfg.ShowHint ? Talk.Text("On", "开") : Talk.Text("Off", "关"), Click = () => { cfg.ShowHint = !cfg.ShowHint; Save(); } });
				// A cap of 1000 or more is shown as no limit. Each click advances the cap through
				// NextCap and saves it.
				rows.Add(new Row { Label = Talk.Text("Friendship from talking, per day", "每天聊天能涨的好感"), Value = cfg.DailyFriendshipCap < 1000 ? Talk.Text($"up to {cfg.DailyFriendshipCap} pts", $"最多 {cfg.DailyFriendshipCap} 点") : Talk.Text("no limit", "不限"), Click = () => { cfg.DailyFriendshipCap = NextCap(cfg.DailyFriendshipCap); Save(); } });
				rows.Add(Back());
				break;

			case Page.Sources:
			{
				rows.Add(new Row { Header = true, Label = Talk.Text("Where villagers' words come from", "村民的话从哪来") });

				// The hosted service always comes first, followed by each provider in the catalog.
				var pairs = new List<(string Id, string Label, string Note)>
				{
					("Alritia", "Alritia", Talk.Text("free mushies, no key", "免费额度 · 不用 Key"))
				};
				pairs.AddRange(Providers.All.Select(p => (p.Id, p.Label, p.Id == "Ollama" ? Talk.Text("no key", "不用 Key") : Talk.Text("your own key", "自己的 Key"))));
				// Ceiling division by 8. For example, 10 entries give (10+7)/8 = 2 pages. The
				// hosted entry guarantees at least one page.
				int pages = (pairs.Count + 8 - 1) / 8;
				_pageIndex = Math.Min(_pageIndex, pages - 1);

				foreach (var (id, label, note) in pairs.Skip(_pageIndex * 8).Take(8))
				{
					// The hosted entry is also marked in use when the configured id is one that
					// Providers.Of does not recognise.
					var chosen = cfg.Provider == id || (id == "Alritia" && Providers.Of(cfg.Provider) is null);
					rows.Add(new Row
					{
						Label = label,
						Value = chosen ? Talk.Text("in use", "正在用") : note,
						ValueColor = chosen ? new Color(40, 120, 40) : null,
						Click = () =>
						{
							// Switching providers clears the model picked for the old one.
							if (cfg.Provider != id) { cfg.Provider = id; cfg.OwnModel = ""; }
							_mod.ApplyProvider();
							Save();
							Game1.playSound("coin");
							Go(Page.Main);
						}
					});
				}

				if (pages > 1)
					rows.Add(new Row { Label = Talk.Text($"Next page ({_pageIndex + 1}/{pages})", $"下一页（{_pageIndex + 1}/{pages}）"), Arrow = true, Click = () => _pageIndex = (_pageIndex + 1) % pages });

				rows.Add(Back());
				break;
			}

			case Page.Models:
			{
				var provider = Providers.Of(cfg.Provider);
				if (provider is not null)
				{
					rows.Add(new Row { Header = true, Label = Talk.Text($"Model ({provider.Label})", $"模型（{provider.Label}）") });

					// Uses the models fetched from the API once they arrive, and the catalog's own
					// list until then.
					var own = _ownModels ?? provider.Models;
					var picks = own.ToList();

					// Always offer the provider's default model, even where the list leaves it out.
					if (!string.IsNullOrEmpty(provider.DefaultModel) && !picks.Contains(provider.DefaultModel!))
						picks.Insert(0, provider.DefaultModel!);

					if (picks.Count == 0)
						rows.Add(new Row { Label = _ownModels is null ? Talk.Text("Asking the API...", "正在问接口有哪些模型……") : Talk.Text("The API listed no models: paste a model id", "接口没列出模型：点下面粘贴模型名"), Dim = true });

					// Math.Max keeps at least one page, so an empty list clamps _pageIndex to 0
					// rather than -1. For example, 0 picks give (0+7)/8 = 0, which becomes 1.
					int pages = Math.Max(1, (picks.Count + 8 - 1) / 8);
					_pageIndex = Math.Min(_pageIndex, pages - 1);
					var chosen = _mod.Alritia.Options.OwnKey?.Model;
					foreach (var id in picks.Skip(_pageIndex * 8).Take(8))
					{
						rows.Add(new Row { Label = id, Value = id == chosen ? Talk.Text("in use", "正在用") : "", ValueColor = new Color(40, 120, 40), Click = () => { cfg.OwnModel = id; _mod.ApplyProvider(); Save(); Go(Page.Main); } });
					}

					if (pages > 1)
						rows.Add(new Row { Label = Talk.Text($"Next page ({_pageIndex + 1}/{pages})", $"下一页（{_pageIndex + 1}/{pages}）"), Arrow = true, Click = () => _pageIndex = (_pageIndex + 1) % pages });

					// Stays on this page. Paste trims the text, applies and saves the change, and
					// reports the result in the flash message.
					rows.Add(new Row { Label = Talk.Text("Paste a model id", "粘贴模型名"), Click = () => Paste(v => { cfg.OwnModel = v; _mod.ApplyProvider(); }) });

					rows.Add(Back());
				}
				else
				{
					// Null while the account's model list is still loading.
					var catalog = me.Models;
					rows.Add(new Row { Header = true, Label = Talk.Text("Model (the same list as alritia.example)", "模型（和 alritia.example 上一样）") });
					if (catalog is null)
					{
						rows.Add(new Row { Label = Talk.Text("Loading...", "正在读取……"), Dim = true });
					}
					else
					{
						// The first entry has an empty id, meaning follow the account's default.
						// Picking it stores "" in the config and null in the client options.
						var picks = new List<(string Id, string Name, string Note, bool Can)>
						{
							("", Talk.Text("My default on alritia.example", "跟随我在 alritia.example 的默认"), me.ModelName(""), true)
						};
						picks.AddRange(catalog.Select(m => (m.Id, m.Name, TierLabel(m), m.Available)));

						int pages = (picks.Count + 8 - 1) / 8;
						_pageIndex = Math.Min(_pageIndex, pages - 1);

						foreach (var (id, name, note, can) in picks.Skip(_pageIndex * 8).Take(8))
						{
							// A null configured model counts as the default entry.
							var chosen = (cfg.Model ?? "") == id;
							rows.Add(new Row
							{
								Label = name,
								Value = !can ? Talk.Text("needs a plan", "要会员") : chosen ? Talk.Text("in use", "正在用") : note,
								Dim = !can,
								ValueColor = chosen ? new Color(40, 120, 40) : null,
								Click = can
									? () =>
									{
										cfg.Model = id;
										_mod.Alritia.Options.Model = string.IsNullOrEmpty(id) ? null : id;
										Save();
										Game1.playSound("coin");
										Go(Page.Main);
									}
									: null
							});
						}

						if (pages > 1)
							rows.Add(new Row { Label = Talk.Text($"Next page ({_pageIndex + 1}/{pages})", $"下一页（{_pageIndex + 1}/{pages}）"), Arrow = true, Click = () => _pageIndex = (_pageIndex + 1) % pages });

						rows.Add(Back());
					}
				}
				break;
			}

			case Page.People:
			{
				// Everyone the player has a friendship with in this save, closest first.
				rows.Add(new Row { Header = true, Label = Talk.Text("What they remember (this save)", "她们记得的事（这个存档）") });

				// Looks up each name in the save's friendship data, keeps only villagers, and
				// sorts them by friendship points, highest first.
				var people = Game1.player.friendshipData.Keys
					.Select(name => Game1.getCharacterFromName(name))
					.Where(npc => npc is not null && npc.IsVillager)
					.OrderByDescending(npc => Game1.player.getFriendshipLevelForNPC(npc!.Name))
					.ToList();
				int pages = Math.Max(1, (people.Count + 8 - 1) / 8);
				_pageIndex = Math.Min(_pageIndex, pages - 1);

				foreach (var npc in people.Skip(_pageIndex * 8).Take(8))
				{
					// DrawRow caps the drawn hearts at 10.
					int heart = Game1.player.getFriendshipHeartLevelForNPC(npc!.Name);
					rows.Add(new Row { Label = npc.displayName, Hearts = heart, Arrow = true, Click = () => ShowMemories(npc) });
				}

				if (pages > 1)
					rows.Add(new Row { Label = Talk.Text($"Next page ({_pageIndex + 1}/{pages})", $"下一页（{_pageIndex + 1}/{pages}）"), Arrow = true, Click = () => _pageIndex = (_pageIndex + 1) % pages });

				rows.Add(Back());
				break;
			}

			case Page.Memories:
				// Paged rather than scrolled, four memories a page; the text itself is drawn as prose.
				if (_memories is { Count: > Per })
				{
					// For example, 9 memories give (9+3)/4 = 3 pages. The label counts pages and
					// the click wraps back to the first.
					int pages = (_memories.Count + Per - 1) / Per;
					rows.Add(new Row { Label = Talk.Text($"Earlier ({_pageIndex + 1}/{pages})", $"更早的（{_pageIndex + 1}/{pages}）"), Arrow = true, Click = () => _pageIndex = (_pageIndex + 1) % pages });
				}
				rows.Add(Back(Page.People));
				break;

			case Page.Help:
				rows.Add(new Row { Header = true, Label = Talk.Text("Help", "帮助") });
				rows.Add(new Row { Label = Talk.Text("Common questions", "常见问题"), Arrow = true, Click = () => Go(Page.Faq) });
				if (_mod.Options.Changes?.Count > 0)
					rows.Add(new Row { Label = Talk.Text("What's new", "更新日志"), Value = "v" + _mod.ModManifest.Version, Arrow = true, Click = () => Go(Page.Changes) });
				rows.Add(new Row { Label = Talk.Text("What is Alritia?", "Alritia 是什么"), Arrow = true, Click = () => Go(Page.About) });
				rows.Add(Back());
				break;

			case Page.Faq:
				rows.Add(new Row { Header = true, Label = Talk.Text("Common questions", "常见问题") });
				for (int i = 0; i < HelpText.Questions.Length; i++)
				{
					// Copies the loop index so each click handler captures its own question.
					int k = i;
					rows.Add(new Row { Label = HelpText.Questions[i].Q(), Arrow = true, Click = () => { _item = k; Go(Page.Answer); } });
				}
				rows.Add(Back(Page.Help));
				break;

			case Page.Changes:
			{
				rows.Add(new Row { Header = true, Label = Talk.Text("What's new", "更新日志") });
				// Missing change notes are treated as an empty list.
				var notes = _mod.Options.Changes ?? Array.Empty<ChangeNote>();
				for (int i = 0; i < notes.Count; i++)
				{
					int k = i;
					rows.Add(new Row { Label = "v" + notes[i].Version, Value = notes[i].Date, Arrow = true, Click = () => { _item = k; Go(Page.Change); } });
				}
				rows.Add(Back(Page.Help));
				break;
			}

			case Page.Answer:
			case Page.Change:
			case Page.About:
				// A reader page only needs its way back.
				rows.Add(Back(_page == Page.Answer ? Page.Faq : _page == Page.Change ? Page.Changes : Page.Help));
				break;
		}

		return rows;
	}

	/// <summary>The heading and text a reader page shows above its rows; (null, null) on pages
	/// that have none.</summary>
	private (string? Heading, string? Body) Prose()
	{
		switch (_page)
		{
			// _item was set by the Faq row that led here.
			case Page.Answer: return (HelpText.Questions[_item].Q(), HelpText.Questions[_item].A());
			// This page is reached only from a row built from the Changes list, so that list is
			// not null here.
			case Page.Change: return ("v" + _mod.Options.Changes![_item].Version + " · " + _mod.Options.Changes[_item].Date, _mod.Options.Changes[_item].Notes());
			case Page.About: return (Talk.Text("What is Alritia?", "Alritia 是什么"), HelpText.About());
			case Page.Memories: return (Talk.Text($"What {_who?.displayName} remembers", $"{_who?.displayName}记得的事"), MemoryText());
		}
		return (null, null);
	}

	/// <summary>Open the memories page for one villager and load what they remember: from the
	/// local store when the player uses their own key, otherwise from the Alritia service.</summary>
	private void ShowMemories(NPC npc)
	{
		// All three fields are reset before Go, so the new page shows the loading text instead of
		// the previous villager's memories.
		_who = npc;
		_memories = null;
		_memoryError = null;
		Go(Page.Memories);
		// The memories load off the game thread. Until the load sets _memories or _memoryError,
		// the page shows "Remembering...". Both paths take the lowercased name and at most 40
		// entries. A load that ends after another villager's page opened is dropped.
		Task.Run(async () =>
		{
			try { var memories = _mod.OwnKeyHere ? _mod.Alritia.LocalMemory.For(npc.Name.ToLowerInvariant(), 40) : await _mod.Alritia.GetMemoriesAsync(npc.Name.ToLowerInvariant(), 40); if (_who == npc) _memories = memories; }
			catch (Exception ex) { if (_who == npc) _memoryError = ex.Message; }
		});
	}

	/// <summary>
	/// Checks run in a set order: a load error comes first, then the loading text, then the
	/// empty-save hint, and only then the memories themselves.
	/// </summary>
	private string MemoryText()
	{
		if (_memoryError is not null)
			return _memoryError;
		if (_memories is null)
			return Talk.Text("Remembering...", "正在回想……");
		if (_memories.Count == 0)
			return Talk.Text($"You two haven't talked yet in this save. Press {_mod.Config.TalkKey} next to them.", $"这个存档里你们还没聊过。走到 TA 面前按 {_mod.Config.TalkKey}。");

		var sb = new System.Text.StringBuilder();
		// Pages here step by Per, as Rows counts them for the "Earlier (n/m)" label. For example,
		// with 9 memories, page index 1 shows memories 5 to 8 of 3 pages.
		foreach (var m in _memories.Skip(_pageIndex * Per).Take(Per))
		{
			// Each memory shows its date line, then the player's words if any (cut to 60
			// characters), then the villager's reply (cut to 90), with a blank line after.
			sb.Append(Day(m.Period)).Append('\n');
			var said = Said(m.PlayerSaid);
			if (said.Length > 0) sb.Append(Talk.Text("You: ", "你：")).Append(Trim(said, 60)).Append('\n');
			sb.Append(_who!.displayName).Append(Talk.Text(": ", "：")).Append(Trim(m.CharacterSaid, 90)).Append("\n\n");
		}
		// TrimEnd removes the blank line left after the last memory.
		return sb.ToString().TrimEnd();
	}

	/// <summary>What the player said, for display. Event notes stored in brackets become a short
	/// description; otherwise only the text after the bracket is kept.</summary>
	private static string Said(string text)
	{
		// A null text is treated as empty.
		text = (text ?? "").Trim();
		if (!text.StartsWith("[")) return text;
		if (text.Contains("gives you")) return Talk.Text("(gave a gift)", "（送了礼物）");
		if (text.Contains("holds out")) return Talk.Text("(tried to give a gift)", "（想送礼物）");
		if (text.Contains("came to")) return Talk.Text("(came to meet as agreed)", "（按约好的来见面）");
		if (text.Contains("never came")) return Talk.Text("(missed the plan to meet)", "（爽约了）");
		// Any other bracketed note keeps only what follows its last ']'. For example, "[note]
		// hello" becomes "hello", and "[note]" becomes "".
		int at = text.LastIndexOf(']');
		return at < 0 || at + 1 >= text.Length ? "" : text[(at + 1)..].Trim();
	}

	/// <summary>
	/// For example, with n = 60 a 75-character string keeps its first 60 characters plus an
	/// ellipsis.
	/// </summary>
	private static string Trim(string s, int n) => s.Length > n ? s[..n] + "……" : s;

	private static string Day(string period)
	{
		// Periods look like year-season-day, e.g. y1-spring-3.
		var parts = (period ?? "").Split('-');
		// Anything that isn't three dash-separated parts with a numeric year is returned
		// unchanged. For example, "y2-winter-28" becomes "Year 2, Winter 28", while an unknown
		// season name passes through as written.
		if (parts.Length != 3 || !int.TryParse(parts[0].TrimStart('y'), out var year)) return period ?? "";
		var season = parts[1] switch
		{
			"spring" => Talk.Text("Spring", "春"),
			"summer" => Talk.Text("Summer", "夏"),
			"fall" => Talk.Text("Fall", "秋"),
			"winter" => Talk.Text("Winter", "冬"),
			_ => parts[1]
		};
		return Talk.Text($"Year {year}, {season} {parts[2]}", $"第 {year} 年 · {season} {parts[2]} 日");
	}

	/// <summary>What a model costs, as a tier in words rather than a price.</summary>
	private static string TierLabel(Model m) => m.Tier switch
	{
		"free" => Talk.Text("free", "免费"),
		"budget" => Talk.Text("budget", "实惠"),
		"premium" => Talk.Text("premium", "高级"),
		"standard" or "regular" => Talk.Text("standard", "标准"),
		_ => m.Tier ?? ""
	};

	/// <summary>Ask the provider which models it has, where it can list them; otherwise use the
	/// list the catalog ships with.</summary>
	private void LoadOwnModels()
	{
		Providers.Provider? provider = Providers.Of(_mod.Config.Provider);
		OwnKeyApi? key = _mod.Alritia.Options.OwnKey;
		// With no provider, no own-key client, or a provider that cannot list its models, the
		// catalog list is set right away and no request is made.
		if (provider is null || key is null || !provider.Lists)
		{
			_ownModels = provider?.Models ?? Array.Empty<string>();
			return;
		}

		Task.Run(async () =>
		{
			// Runs off the game thread; the Models page picks up the result on its next draw.
			var listed = await key.ListModelsAsync();
			// An empty answer falls back to the catalog's list.
			_ownModels = listed.Count > 0 ? listed : provider.Models;
		});
	}

	// ------------------------------------------------------------------
	// Things the rows do.

	/// <summary>What's in the clipboard, into one setting, applied right away.</summary>
	private void Paste(Action<string> set)
	{
		string text = "";
		// A failed read or a blank clipboard leaves the setting unchanged and only sets the
		// message.
		if (!DesktopClipboard.GetText(ref text) || string.IsNullOrWhiteSpace(text))
		{
			_flash = Talk.Text("The clipboard is empty: copy it first, then click here.", "剪贴板是空的：先复制，再点这里。");
			return;
		}
		set(text.Trim());
		// The next request goes through the changed settings.
		_mod.ApplyProvider();
		Save();
		_flash = Talk.Text("Pasted.", "已粘贴。");
	}

	/// <summary>Switch back to Alritia, signing in first if needed.</summary>
	private void SwitchToAlritia()
	{
		// Applied and saved before sign-in, so the switch holds even if sign-in is abandoned.
		_mod.Config.Provider = "Alritia";
		_mod.ApplyProvider();
		Save();
		if (!_mod.Alritia.IsSignedIn)
			SignIn();
	}

	// The next step of the daily friendship cap: 40, 60, 100, no limit, then round to 20.
	private static int NextCap(int cap) => cap switch { < 40 => 40, < 60 => 60, < 100 => 100, < 1000 => 1000, _ => 20 };

	/// <summary>
	/// The Back row goes to the main page unless another page is given.
	/// </summary>
	private Row Back(Page to = Page.Main) => new() { Label = Talk.Text("(Back)", "（返回）"), Dim = true, Click = () => Go(to) };

	private void Go(Page page)
	{
		Game1.playSound("smallSelect");
		// Navigating to the page already shown keeps its list page index.
		if (page != _page) _pageIndex = 0;
		_page = page;
		_flash = null;
		// Any page change cancels a pending talk-key rebind.
		_rebinding = false;

		// Opening the what's-new page marks this version as seen.
		if (page == Page.Changes && _mod.Config.SeenVersion != _mod.ModManifest.Version.ToString())
		{
			_mod.Config.SeenVersion = _mod.ModManifest.Version.ToString();
			// Writes the config directly, without Save's sound.
			_mod.Helper.WriteConfig(_mod.Config);
		}
	}

	private void Save()
	{
		// Writes the whole config, not only the setting that changed.
		_mod.Helper.WriteConfig(_mod.Config);
		Game1.playSound("drumkit6");
	}

	private void SignIn()
	{
		// The sign-in menu replaces the active menu. When it finishes, it forces an account
		// refresh and makes this menu active again.
		Game1.activeClickableMenu = new SignInMenu(_mod, () => { _mod.Account.Refresh(true); Game1.activeClickableMenu = this; });
	}

	private void SignOut()
	{
		// The sign-out call is not awaited; the local account state is cleared immediately.
		_mod.Alritia.SignOutAsync();
		_mod.Account.Clear();
		Game1.playSound("trashcan");
		_flash = Talk.Text("Signed out.", "已退出登录。");
	}

	private void Test()
	{
		// This message stays until the background task replaces it with a result or an error.
		_flash = Talk.Text("Testing...", "正在测试……");

		// Started before Task.Run, so the reported time includes the account request.
		var watch = Stopwatch.StartNew();
		Task.Run(async () =>
		{
			try
			{
				// With an own-key client, the test reports the value returned by TestAsync as the
				// reply time in milliseconds.
				OwnKeyApi? api = _mod.Alritia.Options.OwnKey;
				if (api is not null)
				{
					var own = await api.TestAsync();
					_flash = Talk.Text($"All good: {api.Model} answered in {own} ms", $"连接正常：{api.Model}，{own} 毫秒");
					return;
				}

				if (!_mod.Alritia.IsSignedIn)
				{
					_flash = Talk.Text("Reachable, but you're not signed in yet.", "连得上，但还没登录。");
					return;
				}

				Account account = await _mod.Alritia.GetAccountAsync();
				// A successful test also updates the stored account, including its balance.
				_mod.Account.Set(account);
				_flash = Talk.Text($"All good: {watch.ElapsedMilliseconds} ms, {account.Balance:0.#} mushies", $"连接正常 · {watch.ElapsedMilliseconds} 毫秒 · {account.Balance:0.#} 蘑菇币");
			}
			catch (AlritiaException ex) { _flash = ex.NeedsSignIn ? Talk.Text("Please sign in again.", "要重新登录。") : ex.Message; }
			catch (Exception ex) { _flash = ex.Message; }
		});
	}

	private static void Browse(string url)
	{
		try
		{
			// UseShellExecute hands the address to the operating system's default handler, which
			// is normally the browser.
			Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
		}
		catch
		{
			// No browser to hand it to: show the address instead.
			Game1.addHUDMessage(new HUDMessage(url, HUDMessage.error_type));
		}
	}

	// ------------------------------------------------------------------
	// Input.

	public override void receiveKeyPress(Keys key)
	{
		// While rebinding, the next key becomes the talk key; Escape cancels.
		if (_rebinding)
		{
			if (key != Keys.Escape)
			{
				// Converts the XNA key into the SMAPI button type that the config stores.
				_mod.Config.TalkKey = key.ToSButton();
				Save();
				_flash = Talk.Text($"Talk key: {key}", $"聊天键：{key}");
			}
			// Rebinding ends here even on Escape, which leaves the key unchanged.
			_rebinding = false;
			return;
		}

		// Escape steps back one page before it closes the menu.
		if (key == Keys.Escape && _page != Page.Main)
		{
			// Answer goes back to Faq, Change to Changes, Faq and Changes to Help, Memories to
			// People, and every other page to Main.
			Go(_page == Page.Answer ? Page.Faq : _page == Page.Change ? Page.Changes : (_page == Page.Faq || _page == Page.Changes) ? Page.Help : _page == Page.Memories ? Page.People : Page.Main);
			return;
		}
		base.receiveKeyPress(key);
	}

	public override void receiveLeftClick(int x, int y, bool playSound = true)
	{
		// The base call handles the close button before the rows are checked.
		base.receiveLeftClick(x, y, playSound);
		// The first recorded row containing the point wins. The rows are checked in draw order.
		foreach (var (box, row) in _hits)
			if (box.Contains(x, y) && row.Click is not null)
			{
				// Primary rows play no click sound here.
				if (!row.Primary) Game1.playSound("smallSelect");
				row.Click();
				return;
			}
	}

	/// <summary>Click the first clickable row whose label contains the text, preferring an exact
	/// match - the same handler a mouse click on it would run.</summary>
	internal bool ClickLabel(string part)
	{
		// Only rows drawn last frame can match. An exact label sorts first, and the stable OrderBy
		// keeps draw order among the rest.
		var row = _hits.Select(h => h.Row)
			.Where(r => r.Click is not null && (r.Label ?? "").Contains(part))
			.OrderBy(r => r.Label == part ? 0 : 1)
			.FirstOrDefault();
		if (row is null) return false;
		row.Click!();
		return true;
	}

	public override void receiveRightClick(int x, int y, bool playSound = true)
	{
		// Right-click goes back to the main page.
		if (_page != Page.Main) Go(Page.Main);
	}

	// ------------------------------------------------------------------

	public override void draw(SpriteBatch b)
	{
		// Dims the screen behind the menu when the game's own menu background is turned off.
		if (!Game1.options.showMenuBackground)
			b.Draw(Game1.fadeToBlackRect, Game1.graphics.GraphicsDevice.Viewport.Bounds, Color.Black * 0.45f);

		IClickableMenu.drawTextureBox(b, xPositionOnScreen, yPositionOnScreen, width, height, Color.White);

		SpriteText.drawStringWithScrollCenteredAt(b, _mod.Name, xPositionOnScreen + (width / 2), yPositionOnScreen - 72, "");

		// Cleared before any row is drawn, since DrawRow adds each clickable row's rectangle as it
		// goes.
		_hits.Clear();
		int left = xPositionOnScreen + 64, right = xPositionOnScreen + width - 64;
		int y = yPositionOnScreen + 56;
		int mx = Game1.getMouseX(), my = Game1.getMouseY();

		(string? heading, string? body) = Prose();
		if (heading is not null)
		{
			Utility.drawTextWithShadow(b, Game1.parseText(heading, Game1.dialogueFont, right - left), Game1.dialogueFont, new Vector2(left, y), Game1.textColor);
			y += (int)Game1.dialogueFont.MeasureString(Game1.parseText(heading, Game1.dialogueFont, right - left)).Y + 20;

			string text = Game1.parseText(body ?? "", Game1.smallFont, right - left);
			Utility.drawTextWithShadow(b, text, Game1.smallFont, new Vector2(left, y), Game1.textColor);
			y += (int)Game1.smallFont.MeasureString(text).Y + 30;

			if (_page == Page.About)
			{
				// The site link is drawn here rather than in Rows, but DrawRow still records it as
				// clickable.
				var site = new Row { Label = Talk.Text("Open alritia.example", "打开 alritia.example"), Link = true, Click = () => Browse(_mod.Alritia.Origin) };
				y = DrawRow(b, site, left, right, y, mx, my);
			}
		}

		// Rows are rebuilt every frame, so background results and changed settings show up without
		// any refresh call.
		foreach (var row in Rows())
			y = DrawRow(b, row, left, right, y, mx, my);

		if (_flash is not null)
		{
			var wrapped = Game1.parseText(_flash, Game1.smallFont, right - left);
			// Clamped so the message never drops lower than 120 pixels above the bottom edge,
			// which keeps it above the credit line.
			Utility.drawTextWithShadow(b, wrapped, Game1.smallFont, new Vector2(left, Math.Min(y + 10, yPositionOnScreen + height - 120)), new Color(40, 100, 40));
		}

		string credit = Talk.Text("Powered by the Alritia engine - alritia.example", "由 Alritia 引擎驱动 · alritia.example");
		var creditSize = Game1.smallFont.MeasureString(credit);
		Utility.drawTextWithShadow(b, credit, Game1.smallFont, new Vector2(xPositionOnScreen + (width / 2) - (creditSize.X / 2), yPositionOnScreen + height - 76), Game1.textColor * 0.55f);

		// The base draw adds the close button. The mouse is drawn last so the cursor sits on top.
		base.draw(b);
		drawMouse(b);
	}

	private int DrawRow(SpriteBatch b, Row row, int left, int right, int y, int mx, int my)
	{
		if (row.Header)
		{
			// A header takes 6 + 52 + 12 = 70 pixels, including the 3-pixel rule under its title,
			// and is never clickable.
			y += 6;
			SpriteText.drawString(b, row.Label, left - 8, y, 999999, -1, 999999, 1f, 0.88f);
			y += 52;
			b.Draw(Game1.staminaRect, new Rectangle(left - 8, y, right - left + 16, 3), new Color(150, 80, 20) * 0.5f);
			return y + 12;
		}

		if (row.Primary)
		{
			// A primary button is a 120-pixel box plus a 16-pixel gap, for 136 pixels in total.
			// Its label is centred and its Note sits below it.
			var box = new Rectangle(left, y, right - left, 120);
			bool hot = box.Contains(mx, my);
			IClickableMenu.drawTextureBox(b, Game1.mouseCursors, new Rectangle(432, 439, 9, 9), box.X, box.Y, box.Width, box.Height, hot ? Color.Wheat : Color.White, 4f, false);
			var head = Game1.dialogueFont.MeasureString(row.Label);
			Utility.drawTextWithShadow(b, row.Label, Game1.dialogueFont, new Vector2(box.Center.X - (head.X / 2), box.Y + 14), Game1.textColor);
			var sub = Game1.smallFont.MeasureString(row.Note!);
			Utility.drawTextWithShadow(b, row.Note!, Game1.smallFont, new Vector2(box.Center.X - (sub.X / 2), box.Y + 72), new Color(150, 80, 20));
			_hits.Add((box, row));
			return y + 136;
		}

		// The hover and click area reaches 16 pixels past each side and 8 pixels above the text.
		// Each normal row advances 62 pixels.
		var area = new Rectangle(left - 16, y - 8, right - left + 32, 62);
		if (row.Click is not null && area.Contains(mx, my))
			b.Draw(Game1.staminaRect, area, Color.Wheat * 0.55f);

		Color color = row.Dim ? Game1.textColor * 0.45f : row.Warn ? new Color(170, 30, 30) : row.Link ? new Color(150, 80, 20) : Game1.textColor;
		Utility.drawTextWithShadow(b, row.Label, Game1.dialogueFont, new Vector2(left, y - 4), color);

		// The arrow sits at the right edge, so a value beside it ends short of it.
		int valueRight = row.Arrow ? right - 44 : right;
		if (!string.IsNullOrEmpty(row.Value))
		{
			var width = Game1.smallFont.MeasureString(row.Value);
			Utility.drawTextWithShadow(b, row.Value, Game1.smallFont, new Vector2(valueRight - width.X, y + 6), row.ValueColor ?? (row.Dim ? Game1.textColor * 0.45f : Game1.textColor * 0.8f));
		}

		if (row.Hearts >= 0)
		{
			// Draws ten heart slots of 32 pixels each, ending at valueRight. The first `heart`
			// slots use the filled sprite; for example, 3 hearts fill the three leftmost.
			int heart = Math.Min(row.Hearts, 10);
			for (int i = 0; i < 10; i++)
				b.Draw(Game1.mouseCursors, new Vector2(valueRight - ((10 - i) * 32), y + 10), new Rectangle(i < heart ? 211 : 218, 428, 7, 6), Color.White, 0f, Vector2.Zero, 4f, SpriteEffects.None, 1f);
		}

		if (row.Arrow)
			b.Draw(Game1.mouseCursors, new Vector2(right - 36, y + 8), new Rectangle(365, 495, 12, 11), Color.White, 0f, Vector2.Zero, 3f, SpriteEffects.None, 1f);

		if (row.Click is not null)
			_hits.Add((area, row));
		return y + 62;
	}
}
