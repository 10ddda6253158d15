/*
 * Picks between an English and a Chinese string: Chinese only when the game's language code is zh,
 * English for every other language.
 */
using StardewValley;

namespace Alritia.Games.Stardew;

/// <summary>
/// 界面里写死的那几段话用的中英之分。
/// </summary>
public static class Lang
{
    /// <summary>跟游戏语言走：游戏选中文就是中文，别的一律英文。</summary>
    public static bool Chinese => LocalizedContentManager.CurrentLanguageCode == LocalizedContentManager.LanguageCode.zh;

    public static string Text(string en, string zh) => Chinese ? zh : en;
}
