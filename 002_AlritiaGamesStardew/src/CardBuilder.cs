/*
 * Builds an inline character card for a villager from the game's own data. The profile entry is
 * always present. The voice entry (sampled dialogue) and the gift-tastes entry are added only when
 * their text comes out non-empty. Each entry is a JSON object made by Entry, at positions 0 to 2.
 * Profile, SampleLines and GiftTastes catch load failures or skip missing data themselves, so a
 * missing asset only shortens the card.
 */
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using StardewValley;
using StardewValley.GameData.Characters;

namespace Alritia.Games.Stardew
{
    /// <summary>Writes the character card Alritia reads from the game's own files.</summary>
    internal static class CardBuilder
    {
        public static CardRef Build(NPC npc)
        {
            JsonValue entries = JsonValue.NewArray();
            entries.Add(Entry("profile", npc.displayName, Profile(npc), 0));
            // At most 14 lines are sampled for the voice entry.
            string voice = SampleLines(npc.Name, 14);
            if (voice.Length > 0) entries.Add(Entry("voice", "How " + npc.displayName + " talks",
                "Some of " + npc.displayName + "'s own lines in the game (the voice to keep; don't repeat them word for word):\n" + voice, 1));
            string tastes = GiftTastes(npc.Name);
            if (tastes.Length > 0) entries.Add(Entry("tastes", "Gift tastes", tastes, 2));

            // The card id is the internal name lowercased with a stardew- prefix, while the shown
            // name is the display name.
            JsonValue card = JsonValue.NewObject()
                .Set("id", "stardew-" + npc.Name.ToLowerInvariant())
                .Set("name", npc.displayName)
                .Set("entries", entries);
            return CardRef.Inline(card);
        }

        static string Profile(NPC npc)
        {
            CharacterData data = null;
            // If GetData throws, data stays null and the profile keeps only the opening sentence
            // plus any relationship line.
            try { data = npc.GetData(); }
            catch { /* no data, the basics from the villager still read */ }

            var text = new StringBuilder();
            text.Append($"You are {npc.displayName}, a villager in Stardew Valley. Speak only as {npc.displayName}, in first person.");
            if (data != null)
            {
                // Each enum value is written through ToString, lowercased.
                text.Append($"\nAge group: {data.Age.ToString().ToLowerInvariant()}. Manner: {data.Manner.ToString().ToLowerInvariant()}. " +
                    $"Social anxiety: {data.SocialAnxiety.ToString().ToLowerInvariant()}. Optimism: {data.Optimism.ToString().ToLowerInvariant()}.");
                if (data.BirthSeason != null && data.BirthDay > 0) text.Append($"\nBirthday: {data.BirthSeason} {data.BirthDay}.");
                if (!string.IsNullOrEmpty(data.HomeRegion)) text.Append($"\nHome region: {data.HomeRegion}.");
                if (data.CanBeRomanced) text.Append("\nYou are one of the people the farmer could date and marry, if the friendship grows.");
            }
            // Married is checked before engaged and dating, so at most one relationship line is
            // added.
            if (Game1.player.friendshipData.TryGetValue(npc.Name, out Friendship friendship))
            {
                if (friendship.IsMarried()) text.Append($"\nYou are married to {Game1.player.Name}.");
                else if (friendship.IsEngaged()) text.Append($"\nYou are engaged to {Game1.player.Name}.");
                else if (friendship.IsDating()) text.Append($"\nYou are dating {Game1.player.Name}.");
            }
            return text.ToString();
        }

        /// <summary>A few of the villager's own lines, so the model reaches for the way they talk.</summary>
        static string SampleLines(string name, int count)
        {
            Dictionary<string, string> dialogue;
            // A villager without a dialogue asset gets no voice entry.
            try { dialogue = Game1.content.Load<Dictionary<string, string>>("Characters\\Dialogue\\" + name); }
            catch { return ""; }
            var lines = new List<string>();
            // Each dialogue value is split at the #$b# and #$e# breaks into separate lines.
            foreach (string value in dialogue.Values)
                foreach (string line in value.Split(new[] { "#$b#", "#$e#" }, System.StringSplitOptions.RemoveEmptyEntries))
                {
                    // Lines carrying $q, $r, $query or $p codes are dropped whole. The rest have
                    // markup removed by Codes and every # turned into a space.
                    if (line.Contains("$q") || line.Contains("$r") || line.Contains("$query") || line.Contains("$p")) continue;
                    string spoken = Codes.Replace(line, "").Replace("#", " ").Trim();
                    // Only lines of 12 to 160 characters after cleanup are kept.
                    if (spoken.Length >= 12 && spoken.Length <= 160) lines.Add(spoken);
                }
            if (lines.Count == 0) return "";
            // An even stride spreads the picks over the whole list. With 50 lines and count 14,
            // step is 3 and indices 0, 3, … 39 give fourteen lines. With 10 lines, step is 1 and
            // all ten are taken.
            int step = System.Math.Max(1, lines.Count / count);
            var picked = new List<string>();
            for (int i = 0; i < lines.Count && picked.Count < count; i += step) picked.Add("- " + lines[i]);
            return string.Join("\n", picked);
        }
        /// <summary>
        /// Removes the game's dialogue markup tokens so that mostly spoken words remain.
        /// </summary>
        static readonly Regex Codes = new Regex(@"\$[a-zA-Z]\b|\$\d+|#\$[a-z]#|\$[a-z]\s\S+|%[a-z]+|\{\{.*?\}\}|\[.*?\]|@|\^[^\^]*$", RegexOptions.Compiled);

        /// <summary>The game's own gift tastes, written out so the model can keep to them.</summary>
        static string GiftTastes(string name)
        {
            // The raw taste string is split on slashes, and slots 1, 3 and 7 are read as the
            // loved, liked and hated item lists. A missing slot yields nothing.
            if (!Game1.NPCGiftTastes.TryGetValue(name, out string raw)) return "";
            string[] parts = raw.Split('/');
            string Names(int index)
            {
                if (index >= parts.Length) return "";
                var found = new List<string>();
                // Each id is looked up first as an (O) object id, then as given. Unknown ids and
                // repeated names are skipped, and at most the first 10 names are kept.
                foreach (string id in parts[index].Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries))
                {
                    if (id.StartsWith("-")) continue; // a category, not a thing to point at
                    string n = StardewValley.ItemRegistry.GetData("(O)" + id)?.DisplayName
                        ?? StardewValley.ItemRegistry.GetData(id)?.DisplayName;
                    if (!string.IsNullOrEmpty(n) && !found.Contains(n)) found.Add(n);
                }
                return string.Join(", ", found.Count > 10 ? found.GetRange(0, 10).ToArray() : found.ToArray());
            }
            string loves = Names(1), likes = Names(3), hates = Names(7);
            var text = new StringBuilder();
            if (loves.Length > 0) text.Append("You love: ").Append(loves).Append(".\n");
            if (likes.Length > 0) text.Append("You like: ").Append(likes).Append(".\n");
            if (hates.Length > 0) text.Append("You hate: ").Append(hates).Append('.');
            return text.ToString().Trim();
        }

        /// <summary>
        /// Every entry is marked always sent and enabled, with the character role and empty keyword
        /// and condition lists.
        /// </summary>
        static JsonValue Entry(string id, string name, string content, int position) => JsonValue.NewObject()
            .Set("id", id).Set("name", name).Set("content", content).Set("role", "character").Set("position", position)
            .Set("alwaysSend", true)
            .Set("keywords", JsonValue.NewArray()).Set("conditions", JsonValue.NewArray())
            .Set("conditionLogic", "all").Set("enabled", true).Set("section", "system-presets");
    }
}
