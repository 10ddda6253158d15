using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using StardewModdingAPI.Events;
using StardewValley;
using StardewValley.Menus;

namespace Alritia.Games.Stardew;

/// <summary>The bridge's commands, one per line of bridge/cmd.txt.</summary>
internal sealed partial class TestBridge
{
    private void Run (string line) {
      var space = line.IndexOf (' ');
      var name = (space < 0 ? line : line.Substring (0, space)).ToLowerInvariant ();
      var arg = space < 0 ? "" : line.Substring (space + 1).Trim ();
      switch (name) {
        case "shot":
          // A bare file name lands in the bridge folder; the next Rendered saves it.
          _shot = Path.Combine (_dir, arg.Length > 0 ? arg : $"shot-{DateTime.Now:HHmmss}.png");
          Say ("shot pending " + _shot);
          break;
        case "flash":
          _flash = 12;                              // counts down past 2, where the wall time is logged
          Say ("flash");
          break;
        case "type":
          if (Game1.activeClickableMenu is not TextInputMenu) { Say ("type: no text box is open"); break; }
          _typing = arg; _typed = 0; _typeTick = 0;
          Say ("typing: " + arg);
          break;
        case "cursor":
          _noCursor = arg == "off";
          if (!_noCursor) Game1.mouseCursorTransparency = 1f;
          Say ("cursor " + (_noCursor ? "hidden" : "shown"));
          break;
        case "freeze":
          _frozen = arg != "off";
          Say ("clock " + (_frozen ? "frozen" : "running"));
          break;
        case "click":
          // The settings menu stands alone, or as the Game Menu's child.
          var menu = Game1.activeClickableMenu as SettingsMenu ?? Game1.activeClickableMenu?.GetChildMenu () as SettingsMenu;
          if (menu == null) { Say ("click: the settings menu isn't open"); break; }
          Say (menu.ClickLabel (arg) ? "clicked " + arg : "click: no row labelled " + arg);
          break;
        default:
          Say ("unknown command: " + line);
          break;
      }
    }

    /// <summary>Keeps key presses from the game while its window isn't in front. Only Windows can
    /// say which window is in front; elsewhere every press goes through.</summary>
    private void DropBackgroundInput (object sender, ButtonPressedEventArgs e) {
      if (!OperatingSystem.IsWindows ()) return;
      if (GetForegroundWindow () != Process.GetCurrentProcess ().MainWindowHandle) _mod.Helper.Input.Suppress (e.Button);
    }
}
