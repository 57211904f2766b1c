namespace BrineLio.Core.Settings;

/// <summary>
/// The decisions behind hotkeys, kept free of the operating system so they
/// can be verified on any host.
/// </summary>
public static class HotkeyRules
{
    /// <summary>
    /// Symbols typed with AltGr on an AZERTY keyboard.
    ///
    /// Writing one of them makes Windows report AltGr — therefore Ctrl — as
    /// held, whether the binding asks for it or not. Only settling this on
    /// an AZERTY keyboard shows it, which is why it is named here.
    /// </summary>
    private static readonly Dictionary<string, string> AzertyAltGrCharacters
        = new(StringComparer.Ordinal)
        {
            ["E"] = "€",
            ["D2"] = "~",
            ["D3"] = "#",
            ["D4"] = "{",
            ["D5"] = "[",
            ["D6"] = "|",
            ["D7"] = "`",
            ["D8"] = "\\",
            ["D9"] = "^",
            ["D0"] = "@",
            ["OemOpenBrackets"] = "]",
            ["OemPlus"] = "}",
        };

    /// <summary>
    /// The symbol a binding types on an AZERTY keyboard — or <c>null</c>
    /// when it types nothing.
    /// </summary>
    public static string? AltGrCharacter(HotkeyBinding binding)
    {
        // Only exactly Ctrl+Alt counts. Adding Shift or Win makes this return null even for a key
        // in the table.
        if (binding.Modifiers != (HotkeyModifiers.Alt | HotkeyModifiers.Control))
        {
            return null;
        }

        return AzertyAltGrCharacters.TryGetValue(binding.Key, out var character)
            ? character
            : null;
    }

    /// <returns>
    /// The I18n key naming why the binding is unusable — or <c>null</c> if
    /// it is usable.
    /// </returns>
    public static string? Validate(HotkeyBinding binding)
    {
        if (string.IsNullOrWhiteSpace(binding.Key))
        {
            return "hotkeys.error.noKey";
        }

        // One that only shifts a letter is as easy to press as writing it.
        const HotkeyModifiers effective =
            HotkeyModifiers.Alt | HotkeyModifiers.Control | HotkeyModifiers.Windows;

        // Shift alone, or no modifier at all, is rejected. Any of Alt, Ctrl or Win is enough.
        return (binding.Modifiers & effective) == 0 ? "hotkeys.error.noModifier" : null;
    }

    /// <returns>The actions whose hotkeys type the same keystroke.</returns>
    public static IReadOnlyList<HotkeyAction> FindDuplicates(HotkeySettings hotkeys)
    {
        // Groups by record equality, so modifiers must match and keys must match ordinally, with
        // case kept. Each clashing action is listed once, sorted by enum value.
        return Enum.GetValues<HotkeyAction>()
            .Select(action => (Action: action, Binding: hotkeys.Get(action)))
            .Where(entry => entry.Binding is not null)
            .GroupBy(entry => entry.Binding)
            .Where(group => group.Count() > 1)
            .SelectMany(group => group.Select(entry => entry.Action))
            .Order()
            .ToList();
    }
}
