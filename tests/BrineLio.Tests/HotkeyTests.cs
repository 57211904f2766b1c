/*
 * Tests for hotkey bindings. They cover printing in a fixed modifier order and parsing back, the
 * validation rules, duplicate detection across actions, replacing a single binding, and which
 * bindings type an AZERTY AltGr character.
 */
using BrineLio.Core.Settings;

namespace BrineLio.Tests;

public class HotkeyTests
{
    const HotkeyModifiers CtrlAlt = HotkeyModifiers.Control | HotkeyModifiers.Alt;

    /// <summary>
    /// Turns a failed `TryParse` into null so that assertions can compare directly.
    /// </summary>
    static HotkeyBinding? Parse(string text) => HotkeyBinding.TryParse(text, out var binding) ? binding : null;

    [Fact]
    public void A_binding_prints_in_fixed_order_and_reads_back()
    {
        var binding = new HotkeyBinding(HotkeyModifiers.Windows | HotkeyModifiers.Shift | CtrlAlt, "D5");
        // Modifiers always print as Ctrl, Alt, Maj, Win whatever order the flags were set in, and
        // the key `D5` prints as `5`.
        Assert.Equal("Ctrl+Alt+Maj+Win+5", binding.ToString());
        Assert.Equal(binding, Parse(binding.ToString()));

        // Parsing ignores spaces, letter case and modifier order, and accepts the name `control`.
        Assert.Equal(new HotkeyBinding(HotkeyModifiers.Control | HotkeyModifiers.Shift, "A"), Parse(" shift + control + a "));
        Assert.Equal(new HotkeyBinding(HotkeyModifiers.None, "F9"), Parse("F9"));
        // A binding with no key, an empty key or an unknown modifier does not parse.
        Assert.All(["", "Ctrl+Alt", "Ctrl++", "Foo+D", "Ctrl+"], text => Assert.Null(Parse(text)));
    }

    [Fact]
    public void A_binding_needs_a_key_and_a_modifier_beyond_shift()
    {
        Assert.Equal("hotkeys.error.noKey", HotkeyRules.Validate(new(CtrlAlt, " ")));
        // Shift alone is not enough, and the default `ResetGains` binding fails the same rule.
        Assert.Equal("hotkeys.error.noModifier", HotkeyRules.Validate(new(HotkeyModifiers.Shift, "A")));
        Assert.Equal("hotkeys.error.noModifier", HotkeyRules.Validate(new HotkeySettings().ResetGains));
        // Shift passes when it is joined by Win; Alt or Control pass alone.
        Assert.All([HotkeyModifiers.Alt, HotkeyModifiers.Control, HotkeyModifiers.Windows | HotkeyModifiers.Shift],
            modifiers => Assert.Null(HotkeyRules.Validate(new(modifiers, "A"))));
    }

    [Fact]
    public void Clashing_actions_are_found_and_with_replaces_only_its_own_binding()
    {
        var defaults = new HotkeySettings();
        Assert.Empty(HotkeyRules.FindDuplicates(defaults));
        var clash = defaults.With(HotkeyAction.CopyMeterRanking, new(CtrlAlt, "D"));
        // Setting `CopyMeterRanking` to Ctrl+Alt+D collides with `ToggleOverlay`, and both
        // clashing actions are reported.
        Assert.Equal([HotkeyAction.ToggleOverlay, HotkeyAction.CopyMeterRanking], HotkeyRules.FindDuplicates(clash));
        // Key names are compared with their case, so a lowercase `d` does not clash.
        Assert.Empty(HotkeyRules.FindDuplicates(defaults.With(HotkeyAction.CopyMeterRanking, new(CtrlAlt, "d"))));

        var binding = new HotkeyBinding(HotkeyModifiers.Windows, "Q");
        foreach (var action in Enum.GetValues<HotkeyAction>())
        {
            var changed = defaults.With(action, binding);
            // For each action, `With` changes that action's binding and leaves every other one at
            // its default.
            Assert.All(Enum.GetValues<HotkeyAction>(), other => Assert.Equal(other == action ? binding : defaults.Get(other), changed.Get(other)));
        }
    }

    [Fact]
    public void Only_exact_ctrl_alt_types_an_azerty_symbol()
    {
        Assert.Equal("€", HotkeyRules.AltGrCharacter(new HotkeySettings().ToggleOverlayLock));
        Assert.Equal("@", HotkeyRules.AltGrCharacter(Parse("Ctrl+Alt+0")!));
        // Adding Shift, dropping Alt, or using a key with no AltGr symbol all give null.
        Assert.Null(HotkeyRules.AltGrCharacter(new(CtrlAlt | HotkeyModifiers.Shift, "E")));
        Assert.Null(HotkeyRules.AltGrCharacter(new(HotkeyModifiers.Control, "E")));
        Assert.Null(HotkeyRules.AltGrCharacter(new(CtrlAlt, "F")));
    }
}
