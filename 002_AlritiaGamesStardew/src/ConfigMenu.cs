/*
 * Adds the mod's options to Generic Mod Config Menu when that menu's API is available, binding
 * each option directly to the shared config object.
 */
using StardewModdingAPI;

namespace Alritia.Games.Stardew
{
    internal static class ConfigMenu
    {
        public static void Register(Valley mod)
        {
            // GetApi gives null when the menu mod is not installed, and then nothing is
            // registered.
            var gmcm = mod.Helper.ModRegistry.GetApi<IGenericModConfigMenuApi>("spacechase0.GenericModConfigMenu");
            if (gmcm == null) return; // the mod's own menu still works without it

            IManifest manifest = mod.ModManifest;
            ValleyConfig config = mod.Config;
            // The reset lambda restores the defaults: Q, F9, hint shown and a cap of 60. Saving
            // writes the config through the helper. titleScreenOnly false allows edits during
            // play.
            gmcm.Register(manifest, () => { config.TalkKey = SButton.Q; config.MenuKey = SButton.F9; config.ShowHint = true; config.DailyFriendshipCap = 60; }, () => mod.Helper.WriteConfig(config), titleScreenOnly: false);

            // The text is produced each time it is displayed, so it names the current settings
            // key.
            gmcm.AddParagraph(manifest, () => Talk.Text(
                $"Sign in, pick a model, see what villagers remember and read the help in the mod's own settings: press {config.MenuKey} in game, or the button at the top of the Options tab.",
                $"登录、选模型、看村民记得的事和帮助，在模组自己的设置里：游戏里按 {config.MenuKey}，或者点「选项」页最上面的按钮。"));
            gmcm.AddSectionTitle(manifest, () => Talk.Text("Keys", "按键"));
            gmcm.AddKeybind(manifest, () => config.TalkKey, v => config.TalkKey = v, () => Talk.Text("Talk key", "聊天键"), () => Talk.Text("Press it facing a villager.", "面对村民时按。"));
            gmcm.AddKeybind(manifest, () => config.MenuKey, v => config.MenuKey = v, () => Talk.Text("Settings key", "设置键"));
            gmcm.AddSectionTitle(manifest, () => Talk.Text("Chat", "聊天"));
            gmcm.AddBoolOption(manifest, () => config.ShowHint, v => config.ShowHint = v, () => Talk.Text("Show the talk key over villagers", "村民头上显示聊天键"));
            // The slider runs from 0 to 1000 in steps of 20, and the formatter shows the top value
            // as no limit.
            gmcm.AddNumberOption(manifest, () => config.DailyFriendshipCap, v => config.DailyFriendshipCap = v,
                () => Talk.Text("Friendship from talking, per day", "每天聊天能涨的好感"),
                () => Talk.Text("Vanilla talking gives 20 a day. 1000 means no limit.", "原版每天打招呼是 20 点。1000 表示不限。"),
                0, 1000, 20, v => v >= 1000 ? Talk.Text("no limit", "不限") : v.ToString());
        }
    }
}
