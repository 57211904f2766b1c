namespace BrineLio.Core.Settings;

/// <summary>
/// The user's chosen hotkeys.
/// Some of them can work while you play — that is why one applies globally,
/// in the game or not, while the others only work while the overlay is open.
/// </summary>
/// <remarks>
/// Carries its own defaults: an absent section in an older settings file
/// must fall back to something usable.
/// </remarks>
public sealed record HotkeySettings
{
    /// <summary>
    /// The four overlay defaults share Ctrl+Alt, so they differ only by letter; the defaults count
    /// as duplicates only if two of these letters match.
    /// </summary>
    public HotkeyBinding ToggleOverlay { get; init; }
        = new(HotkeyModifiers.Alt | HotkeyModifiers.Control, "D");

    /// <summary>
    /// Ctrl+Alt+E is in the AZERTY AltGr table ("E" types "€"), so AltGrCharacter flags this
    /// default on such keyboards.
    /// </summary>
    public HotkeyBinding ToggleOverlayLock { get; init; }
        = new(HotkeyModifiers.Alt | HotkeyModifiers.Control, "E");

    public HotkeyBinding ResetDamageMeter { get; init; }
        = new(HotkeyModifiers.Alt | HotkeyModifiers.Control, "R");

    public HotkeyBinding ToggleMeterMode { get; init; }
        = new(HotkeyModifiers.Alt | HotkeyModifiers.Control, "H");

    /// <summary>
    /// Resets the current session's gains.
    /// </summary>
    public HotkeyBinding ResetGains { get; init; } = new(HotkeyModifiers.None, "F11");

    /// <summary>
    /// F9 here and F11 above have no modifier, so Validate returns "hotkeys.error.noModifier" for
    /// both defaults.
    /// </summary>
    public HotkeyBinding CopyMeterRanking { get; init; } = new(HotkeyModifiers.None, "F9");

    /// <summary>The binding behind an action.</summary>
    public HotkeyBinding Get(HotkeyAction action) => action switch
    {
        HotkeyAction.ToggleOverlay => ToggleOverlay,
        HotkeyAction.ToggleOverlayLock => ToggleOverlayLock,
        HotkeyAction.ResetDamageMeter => ResetDamageMeter,
        HotkeyAction.ToggleMeterMode => ToggleMeterMode,
        HotkeyAction.ResetGains => ResetGains,
        HotkeyAction.CopyMeterRanking => CopyMeterRanking,
        _ => throw new ArgumentOutOfRangeException(nameof(action), action, null),
    };

    /// <returns>A copy of these hotkeys with one binding replaced.</returns>
    public HotkeySettings With(HotkeyAction action, HotkeyBinding binding) => action switch
    {
        HotkeyAction.ToggleOverlay => this with { ToggleOverlay = binding },
        HotkeyAction.ToggleOverlayLock => this with { ToggleOverlayLock = binding },
        HotkeyAction.ResetDamageMeter => this with { ResetDamageMeter = binding },
        HotkeyAction.ToggleMeterMode => this with { ToggleMeterMode = binding },
        HotkeyAction.ResetGains => this with { ResetGains = binding },
        HotkeyAction.CopyMeterRanking => this with { CopyMeterRanking = binding },
        _ => throw new ArgumentOutOfRangeException(nameof(action), action, null),
    };
}
