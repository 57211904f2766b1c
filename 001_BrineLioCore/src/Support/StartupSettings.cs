namespace BrineLio.Core.Support;

/// <summary>
/// The desktop-behaviour preferences: tray lifecycle and game-window automation.
/// Defaults stay off, so an old settings file that lacks the properties keeps that posture.
/// </summary>
public sealed record StartupSettings
{
    /// <summary>Launch minimized to the tray; the main window opens later from the tray.</summary>
    public bool StartInTray { get; init; }

    /// <summary>Closing the main window hides it to the tray instead of exiting.</summary>
    public bool MinimizeToTray { get; init; }

    /// <summary>When Albion's process appears, raise the overlays.</summary>
    public bool ShowWithGame { get; init; }

    /// <summary>When Albion's process exits, hide the overlays.</summary>
    public bool HideWithGame { get; init; }

    /// <summary>Capturing follows the game. A launch captures only while Albion's process is running, and entering or leaving the game resumes or pauses capturing.</summary>
    public bool CaptureWithGame { get; init; }
}
