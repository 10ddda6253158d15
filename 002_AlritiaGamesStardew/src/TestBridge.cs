using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using HarmonyLib;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewModdingAPI;
using StardewModdingAPI.Events;
using StardewValley;
using StardewValley.Menus;

namespace Alritia.Games.Stardew;

/// <summary>Live-developer bridge that lets Claude control a RUNNING Stardew instance
/// instead of guessing and rebooting. Claude writes one command per line to
/// bridge/cmd.txt; about four times a second the mod picks up new commands. Every
/// command reports back to bridge/out.txt and to the SMAPI log.</summary>
internal sealed partial class TestBridge
{
    private readonly Valley _mod;
    private readonly string _dir, _cmd, _out;
    private string _shot;                   // once set, the next render is written to this file
    /// <summary>Frames left of the full-screen white sync flash. The wall time is logged as the flash counts down, so the frame can be matched against a recording.</summary>
    private int _flash;
    private string _typing;
    private int _typed;
    private int _typeTick;

    public TestBridge (Valley mod) {
      _mod = mod;
      _dir = Path.Combine (mod.Helper.DirectoryPath, "bridge");
      _cmd = Path.Combine (_dir, "cmd.txt");
      _out = Path.Combine (_dir, "out.txt");
    }

    public void Start () {
      _mod.Helper.Events.Input.ButtonPressed += DropBackgroundInput;
      // This is assigned before patching, so the static prefix has a logger from its first call.
      _modS = _mod;
      // log every drawDialogue call that takes a speaker, with the stack it came from
      var harmony = new Harmony (_mod.ModManifest.UniqueID + ".DevBridge");
      // Every drawDialogue overload whose first parameter is an NPC is patched. Harmony fills the
      // prefix argument by name, so it must stay "speaker". A void prefix always lets the original
      // run.
      typeof (Game1).GetMethods ().Where (m => m.Name == "drawDialogue" && m.GetParameters ().Length >= 1 && m.GetParameters ()[0].ParameterType == typeof (NPC)).ToList ().ForEach (h => harmony.Patch (h, prefix: new HarmonyMethod (typeof (TestBridge), nameof (DrawDialoguePrefix))));
      Directory.CreateDirectory (_dir);
      File.WriteAllText (_out, "");              // start each session with a clean reply log
      _mod.Helper.Events.GameLoop.UpdateTicked += Tick;
      _mod.Helper.Events.Display.Rendered += Rendered;
      _mod.Helper.Events.Display.MenuChanged += (_, e) => { if (e.NewMenu is DialogueBox db) Say ($"dialogue opened: [{db.getCurrentString ()}] speaker={db.characterDialogue?.speaker?.Name} old={e.OldMenu?.GetType().Name} q={db.isQuestion} :: " + string.Join (" < ", new StackTrace ().GetFrames ().Skip (1).Take (14).Select (f => f.GetMethod ()?.DeclaringType?.Name + "." + f.GetMethod ()?.Name) )); };
      Say ("bridge ready");
    }

    private void Say (string line) {
      File.AppendAllText (_out, $"{DateTime.Now:HH:mm:ss} {line}\n");
      _mod.Monitor.Log ($"[bridge] {line}", LogLevel.Info);
    }

    /// <summary>Harmony prefix on Game1.drawDialogue: logs the speaker and the calling stack. It changes nothing about the game.</summary>
    private static void DrawDialoguePrefix (StardewValley.NPC speaker)
    {
      // The stack is flattened to one line and cut to 1500 characters.
      var s = System.Environment.StackTrace.Replace (System.Environment.NewLine, " | ");
      _modS?.Monitor.Log ($"[bridge] drawDialogue {speaker?.Name} :: " + s.Substring (0, System.Math.Min (1500, s.Length)), StardewModdingAPI.LogLevel.Info);
    }

    private void Tick (object sender, UpdateTickedEventArgs e) {
      // TextInputMenu is modal - its Update eats ALL input. So the bridge types
      // natively: pace keystrokes over several frames so the textbox visibly fills, then
      // invoke Send exactly as its ok button would.
      if (_noCursor) Game1.mouseCursorTransparency = 0f;   // hide the mouse cursor
      if (_frozen) Game1.gameTimeInterval = 0;   // pause the game clock entirely: no minutes pass during the pass

      if (_typing != null) TypeStep ();
      // Typing above runs every tick; only the file check waits for every 15th tick.
      if (!e.IsMultipleOf (15) || !File.Exists (_cmd)) return;   // check ~4x/sec
      string[] lines;
      try {
        lines = File.ReadAllLines (_cmd);
        File.Delete (_cmd);                      // consume them before acting, so output->next cmd can't loop
      }
      catch { return; }                          // Claude may be mid-write; pick them up next round
      // Blank lines are skipped, and each command fails on its own without stopping the rest.
      foreach (var raw in lines.Where (l => l.Trim ().Length > 0))
        try { Run (raw.Trim ()); }
        catch (Exception ex) { Say ("error " + raw + ": " + ex.Message); }
    }

    private bool _noCursor;      // continuous: keep the mouse cursor hidden every tick.
    private bool _frozen;        // continuous: hold the game clock still every tick (gameTimeInterval = 0) for the whole pass.
    /// <summary>Types one more character of _typing every 7 ticks, holds the full note a few steps, then sends it.</summary>
    private void TypeStep () {
      var menu = Game1.activeClickableMenu as TextInputMenu;
      // If the menu has closed, the pending note is dropped rather than typed into nothing.
      if (menu == null) { _typing = null; return; }
      var box = _mod.Helper.Reflection.GetField<TextBox> (menu, "_box").GetValue ();
      if (++_typeTick < 7) return;                 // about one keystroke a tenth of a second
      _typeTick = 0;
      if (_typed < _typing.Length) {
        box.Text = _typing.Substring (0, ++_typed);
        Game1.playSound ("cowboy_monsterhit", 1600);   // a typewriter tick per character
      } else if (_typed++ < _typing.Length + 6) {
        return;                                    // hold the full note on screen a beat before sending
      } else {
        // _typing is cleared before Send runs, so a Send that throws is not retried on every tick.
        var text = _typing; _typing = null;
        _mod.Helper.Reflection.GetMethod (menu, "Send").Invoke ();   // same path as pressing the ok button
        Say ("said: " + text);
      }
    }

    /// <summary>Runs after the game's last draw. Paints the sync flash, and when a shot is pending saves the backbuffer, with the UI screen composited over it, as a PNG.</summary>
    private void Rendered (object sender, RenderedEventArgs e) {
      // A flash: white over the whole screen for as many frames as _flash counts.
      if (_flash > 0) {
        // The rectangle is four times the UI viewport; whatever lands past the screen edge is
        // clipped.
        e.SpriteBatch.Draw (Game1.staminaRect, new Rectangle (0, 0, Game1.uiViewport.Width * 4, Game1.uiViewport.Height * 4), Color.White);
        // The wall time is logged once, on the frame where the counter reaches 2.
        if (--_flash == 2) Say ($"sync wall={DateTime.Now:HH:mm:ss.fff}");
      }
      if (_shot == null) return;
      // The pending path is cleared before the save, so a failing save is not repeated every
      // frame.
      var path = _shot; _shot = null;
      var gd = Game1.graphics.GraphicsDevice;
      var w = gd.PresentationParameters.BackBufferWidth;
      var h = gd.PresentationParameters.BackBufferHeight;
      var px = new Color[w * h];
      gd.GetBackBufferData (px);
      // the UI screen, read raw and blended over the backbuffer by its (premultiplied) alpha
      var ui = Game1.game1.uiScreen;
      if (ui != null && !ui.IsDisposed) {
        var ov = new Color[ui.Width * ui.Height];
        ui.GetData (ov);
        for (var yy = 0; yy < h; yy++)
          for (var xx = 0; xx < w; xx++) {
            // The UI screen can differ in size from the backbuffer, so each backbuffer pixel takes
            // the nearest UI pixel. With a 1920x1080 backbuffer and a 960x540 UI screen, pixel
            // (300,100) reads UI pixel (150,50).
            var o = ov[(yy * ui.Height / h) * ui.Width + xx * ui.Width / w];
            if (o.A == 0) continue;
            var under = px[yy * w + xx];
            // Premultiplied blend: result = overlay + under * (1 - alpha). At alpha 128 keep is
            // about 0.5, so under.R 200 adds about 100 to o.R. Alpha is forced to 255 so the PNG
            // is opaque.
            var keep = 1f - o.A / 255f;
            px[yy * w + xx] = new Color ((int)(o.R + under.R * keep), (int)(o.G + under.G * keep), (int)(o.B + under.B * keep), 255);
          }
      }
      using var tex = new Texture2D (gd, w, h);
      tex.SetData (px);
      using var stream = File.Create (path);
      tex.SaveAsPng (stream, w, h);
      Say ("shot " + path);
    }

    [DllImport ("user32.dll", EntryPoint = "GetForegroundWindow")]
    private static extern System.IntPtr GetForegroundWindow ();
    private static Valley _modS;  // for the (static) drawDialogue harmony prefix
}
