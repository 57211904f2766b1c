namespace BrineLio.Core.Settings;

/// <summary>
/// Flags that combine into one modifier set, so each value is a distinct bit.
/// </summary>
[Flags]
public enum HotkeyModifiers
{
    None = 0,
    Alt = 1,
    Control = 2,
    Shift = 4,
    Windows = 8
}
