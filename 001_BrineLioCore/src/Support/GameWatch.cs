namespace BrineLio.Core.Support;

/// <summary>
/// The game-window automation actions. They combine as flags.
/// </summary>
[Flags]
public enum GameAction
{
    None = 0,
    Show = 1,
    Hide = 2,
    CaptureResume = 4,
    CapturePause = 8
}

/// <summary>
/// The game-detection vocabulary and the opt-in game-window rules. Overlay visibility follows the game,
/// and capturing can follow it too.
/// </summary>
public static class GameWatch
{
    public static IReadOnlyList<string> ProcessNames { get; } = new[] { "Albion-Online" };

    /// <summary>True for any known game client process.</summary>
    public static bool IsGame(string? processName)
    {
        // Matching ignores case, so "albion-online" also counts, and a null name is never the
        // game.
        return processName != null && ProcessNames.Contains(processName, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Whether overlays may appear right now. They always may, unless hiding outside the game is enabled.
    /// In that case they may appear only while the game owns the foreground, or while the user has unlocked overlays for the moment.
    /// </summary>
    public static bool OverlaysAllowed(ForegroundOwner owner, bool hideOutsideGame, bool unlocked = false)
    {
        // The unlock wins only once hiding is enabled; with hiding off the owner is never
        // consulted.
        return !hideOutsideGame || unlocked || owner == ForegroundOwner.Game;
    }

    /// <summary>
    /// The game-window automation for a running-state change. Entering the game shows the
    /// overlays and may resume capturing; exiting hides and may pause. Any other change is a no-op.
    /// </summary>
    public static GameAction OnGameChanged(bool wasRunning, bool isRunning, StartupSettings settings)
    {
        // The pair is matched before the settings are read, so a repeated state with both true or
        // both false yields None whatever the settings.
        return (wasRunning, isRunning) switch
        {
            (false, true) => (settings.ShowWithGame ? GameAction.Show : GameAction.None)
                | (settings.CaptureWithGame ? GameAction.CaptureResume : GameAction.None),
            (true, false) => (settings.HideWithGame ? GameAction.Hide : GameAction.None)
                | (settings.CaptureWithGame ? GameAction.CapturePause : GameAction.None),
            _ => GameAction.None
        };
    }

    /// <summary>
    /// Whether the app launch may capture. When capture follows the game, the game must be
    /// running at that moment.
    /// </summary>
    public static bool CaptureAtLaunch(bool gameRunning, StartupSettings settings) =>
        !settings.CaptureWithGame || gameRunning;
}
