/*
 * Registers the named inputs and actions the chat layer can use for a villager. It also turns the
 * words a model or player uses into game items and locations. Each input is a lambda over the
 * villager being talked to, and it reads live game state when the value is asked for. Each action
 * does its effect in the game, shows a HUD note and calls Report with success or failure and a
 * sentence describing the outcome. Item and place lookups share Bare, so both sides of every
 * comparison are normalised the same way.
 */
using System.Collections.Generic;
using System.Linq;
using StardewValley;

namespace Alritia.Games.Stardew
{
    public static class Builtins
    {
        internal static void Register(Valley v)
        {
            // Each Input and Action call returns the registry, so the calls chain. Every lambda
            // receives the villager n, and several ignore it and read only player or world state.
            // relationship hands the heart level to Relationship. gifted_today is false when the
            // player has no friendship entry for that villager. The text inputs fall back to an
            // empty string or "nothing" instead of null.
            v.Input("player_name", n => Game1.player.Name)
             .Input("hearts", n => Game1.player.getFriendshipHeartLevelForNPC(n.Name))
             .Input("relationship", n => Relationship(n, Game1.player.getFriendshipHeartLevelForNPC(n.Name)))
             .Input("date", n => $"Year {Game1.year}, {Utility.capitalizeFirstLetter(Game1.currentSeason)} {Game1.dayOfMonth}")
             .Input("season", n => Game1.currentSeason)
             .Input("day", n => Game1.dayOfMonth)
             .Input("year", n => Game1.year)
             .Input("time", n => Game1.getTimeOfDayString(Game1.timeOfDay))
             .Input("weather", n => Weather())
             .Input("location", n => Game1.currentLocation?.DisplayName ?? "")
             .Input("holding", n => Game1.player.ActiveItem?.DisplayName ?? "nothing")
             .Input("gifted_today", n => Game1.player.friendshipData.TryGetValue(n.Name, out var f) && f.GiftsToday > 0)
             .Input("first_talk_today", n => v.Talk.FirstToday(n))
             .Input("your_birthday_today", n => n.isBirthday())
             .Input("festival_today", n => Festival())
             .Input("player_spouse", n => Game1.player.spouse ?? "")
             .Input("player_money", n => Game1.player.Money)
             .Input("farm_name", n => Game1.player.farmName.Value ?? "");

            // GiveItem is a named method; the other two actions are inline lambdas over the same
            // ActionContext.
            v.Action("give_item", GiveItem)
             .Action("give_gold", c =>
             {
                 // Math.Round uses banker's rounding here: 2.6 gives 3, but 2.5 gives 2 and 0.5
                 // gives 0, which then fails the check below.
                 int gold = (int)System.Math.Round(c.Action.Number("amount"));
                 // Zero or negative amounts report failure and leave the player's money unchanged.
                 if (gold <= 0) { c.Report(false, "no amount"); return; }
                 Game1.player.Money += gold;
                 Game1.addHUDMessage(new HUDMessage(Talk.Text($"{c.Npc.displayName} gave you {gold}g", $"{c.Npc.displayName} 给了你 {gold}g"), 1));
                 c.Report(true, $"the player received {gold}g");
             })
             .Action("invite", c =>
             {
                 // The hour defaults to 19 and is a whole clock hour. Multiplying by 100 gives the
                 // game's hhmm time, so 19 becomes 1900 for the time string.
                 int hour = (int)System.Math.Round(c.Action.Number("hour", 19));
                 string place = c.Action.Text("place", "");
                 GameLocation where = Place(place);
                 // Place returns null when no alias, game name or display name matches, and then
                 // no meeting is recorded.
                 if (where == null) { c.Report(false, "no such place in the valley"); return; }
                 string when = Game1.getTimeOfDayString(hour * 100);
                 // The meeting keeps both the resolved location's internal name and the place
                 // words exactly as given.
                 v.Talk.AddMeeting(c.Npc, where.Name, place, hour);
                 Game1.addHUDMessage(new HUDMessage(Talk.Text($"{c.Npc.displayName}: {where.DisplayName}, {when}", $"{c.Npc.displayName}：{when}，{where.DisplayName}"), 2));
                 c.Report(true, "the player noted the meeting at " + place + " at " + when);
             });
        }

        /// <summary>
        /// Resolves the item word through ItemId, creates one of it, and either adds it to the
        /// backpack or drops it at the player's feet. Both of those outcomes report success; only
        /// an unknown item reports failure.
        /// </summary>
        static void GiveItem(ActionContext c)
        {
            string name = c.Action.Text("item");
            string id = ItemId(name);
            if (id == null) { c.Report(false, "no such item in the game"); return; }

            StardewValley.Item item = StardewValley.ItemRegistry.Create(id, 1);
            // When the backpack cannot take the item, it becomes debris at the player's standing
            // position in the current location instead of being discarded.
            if (!Game1.player.couldInventoryAcceptThisItem(item))
            {
                Game1.createItemDebris(item, Game1.player.getStandingPosition(), Game1.player.FacingDirection, Game1.currentLocation);
                Game1.addHUDMessage(new HUDMessage(Talk.Text("Backpack full: " + item.DisplayName + " is on the ground", "背包满了：" + item.DisplayName + "放在了地上"), 2));
                c.Report(true, "the player's backpack was full, so " + item.DisplayName + " was put down on the ground for them");
                return;
            }
            Game1.player.addItemToInventoryBool(item);
            Game1.addHUDMessage(HUDMessage.ForItemGained(item, 1));
            c.Report(true, "the player received " + item.DisplayName);
        }

        #region Game catalogues (what the world offers, as the game names it)

        /// <summary>
        /// Returns empty on a non-festival day. Otherwise it loads the festival data asset keyed by
        /// season plus day, for example spring13, and takes its name entry. A load failure or a
        /// missing name falls back to the generic phrase.
        /// </summary>
        static string Festival()
        {
            if (!Utility.isFestivalDay(Game1.dayOfMonth, Game1.season)) return "";
            try
            {
                var data = Game1.temporaryContent.Load<System.Collections.Generic.Dictionary<string, string>>(
                    $"Data\\Festivals\\{Game1.currentSeason}{Game1.dayOfMonth}");
                return data.TryGetValue("name", out string name) ? name : "a festival";
            }
            catch
            {
                return "a festival";
            }
        }

        /// <summary>A heart count with the game's own word, because a bare number reads as the 1-10 scale.</summary>
        static string Relationship(NPC npc, int hearts)
        {
            // Status from friendship data is checked first, in the order married, engaged, dating,
            // divorced. Only without one of these does the heart level pick the word: 8 or more
            // gives close friend, 5 gives friend, 1 gives acquaintance, 0 gives stranger.
            if (Game1.player.friendshipData.TryGetValue(npc.Name, out var data))
            {
                if (data.IsMarried()) return "married";
                if (data.IsEngaged()) return "engaged";
                if (data.IsDating()) return "dating";
                if (data.IsDivorced()) return "divorced";
            }
            return hearts >= 8 ? "close friend" : hearts >= 4 ? "friend" : hearts >= 1 ? "acquaintance" : "stranger";
        }

        /// <summary>How it is outside, in one word, same as the screen shows.</summary>
        static string Weather()
        {
            // The checks run from lightning down, so a storm that also reports rain reads as
            // stormy. With no weather flag set, the answer is sunny.
            if (Game1.isLightning) return "stormy";
            if (Game1.isRaining) return "rainy";
            if (Game1.isSnowing) return "snowing";
            if (Game1.isDebrisWeather) return "windy";
            return "sunny";
        }
        #endregion

        /// <summary>Things by what the player calls them, or by their item id.</summary>
        public static string ItemId(string name)
        {
            // Blank or null input returns null before the table is touched.
            if (string.IsNullOrWhiteSpace(name)) return null;
            // A string starting with a parenthesis is treated as a qualified id, such as an (O)
            // object key, and returned unchanged if the item registry knows it.
            if (name.StartsWith("(") && StardewValley.ItemRegistry.GetData(name) != null) return name;
            // The name table is built on first use and kept for the rest of the process. It covers
            // only object data, always with (O) ids.
            if (_items == null)
            {
                var items = new Dictionary<string, string>();
                foreach (var pair in Game1.objectData)
                {
                    string qualified = "(O)" + pair.Key;
                    string internalName = Bare(pair.Value.Name);
                    // Internal names go in before display names, and the first id for a key wins.
                    // A later object with the same bared name never replaces an earlier one.
                    if (internalName.Length > 0 && !items.ContainsKey(internalName)) items[internalName] = qualified;
                    string shown = Bare(StardewValley.ItemRegistry.GetData(qualified)?.DisplayName);
                    if (shown.Length > 0 && !items.ContainsKey(shown)) items[shown] = qualified;
                }
                _items = items;
            }
            // Lookup bares the input the same way, so "The Parsnip" and "parsnip" both look up the
            // key parsnip.
            return _items.TryGetValue(Bare(name), out string id) ? id : null;
        }
        static Dictionary<string, string> _items;

        /// <summary>
        /// Trims, lowercases and removes at most one leading article: "  Some Apples " becomes
        /// "apples". Null reads as empty.
        /// </summary>
        static string Bare(string name)
        {
            string s = (name ?? "").Trim().ToLowerInvariant();
            foreach (string g in new[] { "a ", "an ", "the ", "some " }) if (s.StartsWith(g)) { s = s.Substring(g.Length); break; }
            return s;
        }

        /// <summary>A place by what the player calls it, or by its game id.</summary>
        public static GameLocation Place(string name)
        {
            // Tries three things in turn: the alias table, then the trimmed words as an exact game
            // location name, then a scan of all locations comparing bared display and internal
            // names. For example, "The Saloon" bares to saloon and maps to Saloon.
            string s = Bare(name);
            // Empty or null input returns null here, which also guarantees name is non-null for
            // the Trim below.
            if (s.Length == 0) return null;
            if (Places.TryGetValue(s, out string id)) return Game1.getLocationFromName(id);
            GameLocation found = Game1.getLocationFromName(name.Trim());
            if (found != null) return found;
            return Game1.locations.FirstOrDefault(l => Bare(l.DisplayName) == s || Bare(l.Name) == s);
        }

        /// <summary>Places by the words the game itself uses.</summary>
        static readonly Dictionary<string, string> Places = new Dictionary<string, string>
        {
            ["stardrop saloon"] = "Saloon", ["saloon"] = "Saloon", ["beach"] = "Beach", ["library"] = "ArchaeologyHouse", ["museum"] = "ArchaeologyHouse",
            ["town square"] = "Town", ["town"] = "Town", ["mountain lake"] = "Mountain", ["mountain"] = "Mountain", ["community center"] = "CommunityCenter", ["forest"] = "Forest",
            ["cindersap forest"] = "Forest", ["general store"] = "SeedShop", ["pierre's general store"] = "SeedShop", ["clinic"] = "Hospital", ["blacksmith"] = "Blacksmith",
            ["carpenter's shop"] = "ScienceHouse", ["railroad"] = "Railroad", ["bus stop"] = "BusStop", ["farm"] = "Farm",
        };
    }
}
