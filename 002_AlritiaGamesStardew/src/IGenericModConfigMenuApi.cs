/*
 * Declares, as a C# interface, the config-menu calls this mod makes. Each option method takes the
 * mod's manifest plus getter and setter delegates, so the menu reads and writes settings through
 * the caller's callbacks.
 */
using System;
using StardewModdingAPI;

namespace Alritia.Games.Stardew;

// Generic Mod Config Menu's API, copied in; only the calls Alritia uses.
public interface IGenericModConfigMenuApi
{
    /// <summary>
    /// Unless titleScreenOnly is set to true, the registration is not limited to the title screen.
    /// </summary>
    void Register(IManifest mod, Action reset, Action save, bool titleScreenOnly = false);
    void AddSectionTitle(IManifest mod, Func<string> text, Func<string>? tooltip = null);
    void AddParagraph(IManifest mod, Func<string> text);
    /// <summary>
    /// The key binding is held as a single SButton.
    /// </summary>
    void AddKeybind(IManifest mod, Func<SButton> getValue, Action<SButton> setValue, Func<string> name, Func<string>? tooltip = null, string? fieldId = null);
    void AddBoolOption(IManifest mod, Func<bool> getValue, Action<bool> setValue, Func<string> name, Func<string>? tooltip = null, string? fieldId = null);
    /// <summary>
    /// Leaving min, max or interval null omits that bound or step, and formatValue turns the
    /// current int into its displayed text.
    /// </summary>
    void AddNumberOption(IManifest mod, Func<int> getValue, Action<int> setValue, Func<string> name, Func<string>? tooltip = null, int? min = null, int? max = null, int? interval = null, Func<int, string>? formatValue = null, string? fieldId = null);
}
