using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using Alritia.Games;

namespace Alritia.Games.Stardew;

/// <summary>Configuration for Valley.Create.</summary>
public sealed class ValleyOptions
{
  public string BaseUrl { get; set; } = "https://valley-service.example";
  public string ClientId { get; set; }
  public string Name { get; set; }
  public JsonValue Manifest { get; set; }
  /// <summary>Where the per-player identity lives. Survives mod updates.</summary>
  public string AppFolder { get; set; }
  /// <summary>On by default: send the native welcome letter.</summary>
  public bool WelcomeLetter { get; set; } = true;
  /// <summary>What changed in each release, one entry per release.</summary>
  public IReadOnlyList<ChangeNote> Changes  { get; set; }
}

/// <summary>What changed in one release. Notes is a function so the text is
/// produced when it is read rather than when the mod was built.</summary>
public sealed class ChangeNote
{
  public string Version;
  public string Date;
  public Func<string> Notes;
}

/// <summary>The single file the player ever touches - pasted once, then set and
/// forgotten.</summary>
public sealed class ValleyConfig
{
  public string ClientId { get; set; } = "";
  public string BaseUrl { get; set; } = "";
  public StardewModdingAPI.SButton TalkKey { get; set; } = StardewModdingAPI.SButton.Q;
  public StardewModdingAPI.SButton MenuKey { get; set; } = StardewModdingAPI.SButton.F9;
  // Which of the account's models runs the scene. Empty = the default.
  public string Model { get; set; } = "";
  public string Provider { get; set; } = "Alritia";
  public string ApiKey { get; set; } = "";
  public string ApiUrl { get; set; } = "";
  public string OwnModel { get; set; } = "";
  public int DailyFriendshipCap { get; set; } = 60;
  /// <summary>The little mail line in the top right corner that says
  /// Valley is waiting in the mailbox. Turn it off for a quieter game.</summary>
  public bool ShowHint { get; set; } = true;
  /// <summary>We remember the last update notice actually put
  /// in front of this player, so the next one can start from there. Empty on a first run.</summary>
  public string SeenVersion { get; set; }
  /// <summary>Enables the file driven developer control channel (bridge/cmd.txt in).</summary>
  public bool DevBridge { get; set; }
}

/// <summary>Context handed to a game effect at Apply, where Apply does its game work.
/// The engine supplies the context; the effect only mutates game state and reports
/// through Report.</summary>
public sealed class ActionContext
{
  /// <summary>
  /// The setters are internal, so only the engine's assembly fills the context.
  /// </summary>
  public StardewValley.NPC Npc { get; internal set; }
  public GameAction Action { get; internal set; }
  /// <summary>
  /// Internal, so an effect can only report through Report.
  /// </summary>
  internal Action<bool, string> Done;
  /// <summary>
  /// Done must be set before Report is called; with it unset the call throws
  /// NullReferenceException.
  /// </summary>
  public void Report (bool applied, string note = null) => Done(applied, note);
}
