/*
 * Six hotkey actions numbered 0 to 5, starting from ToggleOverlay.
 */
namespace BrineLio.Core.Settings;

public enum HotkeyAction
{
    ToggleOverlay = 0,
    ToggleOverlayLock = 1,
    ResetDamageMeter = 2,
    ToggleMeterMode = 3,
    ResetGains = 4,
    CopyMeterRanking = 5
}
