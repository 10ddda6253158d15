/*
 * Turns the game's gift taste codes and gift limits into words and yes-or-no answers, so what the
 * villager says agrees with what the game would do.
 */
using StardewValley;

namespace Alritia.Games.Stardew
{
    internal static class Gifts
    {
        /// <summary>
        /// These mirror the codes getGiftTasteForThisItem returns. Any other code, including
        /// neutral, falls through to the last phrase in Taste.
        /// </summary>
        const int Love = 0, Like = 2, Dislike = 4, Hate = 6, StardropTea = 7;

        /// <summary>How a thing lands with them, in plain words, so the model agrees with the game.</summary>
        public static string Taste(NPC npc, StardewValley.Object item)
        {
            int taste = npc.getGiftTasteForThisItem(item);
            return taste == Love ? "one of your favourite things"
                : taste == Like ? "something you like"
                : taste == Dislike ? "something you dislike"
                : taste == Hate ? "something you can't stand"
                : taste == StardropTea ? "a rare and wonderful thing you love"
                : "something you feel nothing much about";
        }

        public static bool Loved(NPC npc, StardewValley.Object item)
        {
            int t = npc.getGiftTasteForThisItem(item);
            return t == Love || t == StardropTea;
        }

        public static bool Bad(NPC npc, StardewValley.Object item)
        {
            int t = npc.getGiftTasteForThisItem(item);
            return t == Dislike || t == Hate;
        }

        /// <summary>Why the game itself would refuse another gift from you today or this week, or null.</summary>
        public static string Refused(StardewValley.NPC npc)
        {
            StardewValley.Farmer player = StardewValley.Game1.player;
            // Without a friendship entry there is no limit to report, so null is returned.
            if (!player.friendshipData.TryGetValue(npc.Name, out StardewValley.Friendship friendship)) return null;
            if (friendship.GiftsToday > 0) return "already got a gift from the player today";
            // Spouses, roommates and birthdays skip the weekly limit but not the daily one. Two
            // gifts this week on a birthday still gives null, while a gift already given today
            // always refuses.
            bool exempt = friendship.IsMarried() || friendship.IsRoommate() || npc.isBirthday();
            if (!exempt && friendship.GiftsThisWeek >= 2) return "already got two gifts from the player this week";
            return null;
        }
    }
}
