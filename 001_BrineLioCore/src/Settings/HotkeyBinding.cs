namespace BrineLio.Core.Settings;

/// <summary>Keys that turn others into a hotkey.</summary>
[Flags]
public enum HotkeyModifiers
{
    /// <summary>
    /// Single bits so that modifiers combine with | and are tested with HasFlag; None is the only
    /// value meaning "no modifier".
    /// </summary>
    None = 0,
    Alt = 1 << 0,
    Control = 1 << 1,
    Shift = 1 << 2,
    Windows = 1 << 3,
}

/// <summary>
/// A hotkey as typed on a keyboard — the key is kept by name and not by number.
/// </summary>
/// <param name="Key">
/// A <c>Key</c> value name, as the platform writes it: <c>D</c>,
/// <c>OemSemicolon</c>… Digits carry their <c>D</c> prefix.
/// </param>
public sealed record HotkeyBinding(HotkeyModifiers Modifiers, string Key)
{
    /// <summary><c>Ctrl+Alt+D</c> — the notation the settings page uses.</summary>
    public override string ToString()
    {
        // Room for the four modifiers plus the key. The output order is always Ctrl, Alt, Maj, Win
        // whatever order was typed, so equal bindings print the same.
        var parts = new List<string>(5);
        if (Modifiers.HasFlag(HotkeyModifiers.Control))
        {
            parts.Add("Ctrl");
        }

        if (Modifiers.HasFlag(HotkeyModifiers.Alt))
        {
            parts.Add("Alt");
        }

        if (Modifiers.HasFlag(HotkeyModifiers.Shift))
        {
            // Shift is shown as "Maj"; TryParse reads both "Maj" and "Shift", so the round trip
            // holds.
            parts.Add("Maj");
        }

        if (Modifiers.HasFlag(HotkeyModifiers.Windows))
        {
            parts.Add("Win");
        }

        // Digits lose their prefix for display: "D5" shows as "5", and TryParse adds it back.
        parts.Add(DisplayKey(Key));
        return string.Join('+', parts);
    }

    /// <summary>
    /// Reads a hotkey back from <see cref="ToString"/>'s notation — the form
    /// a user types or reads aloud.
    /// Fails if a token before the key is not a modifier, or if the key is itself a modifier.
    /// </summary>
    public static bool TryParse(string text, out HotkeyBinding? binding)
    {
        binding = null;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // A bare "+" cannot be bound: "Ctrl++" splits into "Ctrl", "", "", and the empty last
        // token fails below.
        var tokens = text.Split('+', StringSplitOptions.TrimEntries);
        var modifiers = HotkeyModifiers.None;

        // Every token but the last must be a modifier. A repeated one, as in "Ctrl+Ctrl+D", just
        // ORs in again.
        for (var i = 0; i < tokens.Length - 1; i++)
        {
            var modifier = ParseModifier(tokens[i]);
            if (modifier == HotkeyModifiers.None)
            {
                return false;
            }

            modifiers |= modifier;
        }

        var key = tokens[^1];
        // Rejects text that names only modifiers, such as "Ctrl+Alt", and a trailing empty token.
        if (key.Length == 0 || ParseModifier(key) != HotkeyModifiers.None)
        {
            return false;
        }

        // "Ctrl+5" becomes key "D5", matching the platform name.
        if (key.Length == 1 && char.IsAsciiDigit(key[0]))
        {
            key = "D" + key;
        }
        else if (key.Length == 1 && char.IsAsciiLetter(key[0]))
        {
            // Only single letters are upper-cased. Longer names are kept as typed, so "f9" gives a
            // binding that is not equal to one holding "F9".
            key = key.ToUpperInvariant();
        }

        binding = new HotkeyBinding(modifiers, key);
        return true;
    }

    private static HotkeyModifiers ParseModifier(string text) => text.ToUpperInvariant() switch
    {
        "CTRL" or "CONTROL" => HotkeyModifiers.Control,
        "ALT" => HotkeyModifiers.Alt,
        "MAJ" or "SHIFT" => HotkeyModifiers.Shift,
        "WINDOWS" or "WIN" => HotkeyModifiers.Windows,
        _ => HotkeyModifiers.None,
    };

    private static string DisplayKey(string key) =>
        key is ['D', >= '0' and <= '9'] ? key[1..] : key;
}
