using BrineLio.Core.Crafting;
using BrineLio.Core.DamageMeter;
using BrineLio.Core.Market;
using BrineLio.Core.Performance;
using BrineLio.Core.Support;

namespace BrineLio.Core.Settings;

/// <summary>
/// Immutable settings snapshot; every member has a default, so a fresh instance or one read with
/// missing fields still yields usable values.
/// </summary>
public sealed record AppSettings
{
    /// <summary>
    /// One shared instance; records are init-only, so changes go through with-expressions and never
    /// alter this default.
    /// </summary>
    public static AppSettings Default { get; } = new();

    public OverlaySettings Overlay { get; init; } = new();

    public MeterMode MeterMode { get; init; } = MeterMode.Damage;

    /// <summary>
    /// Language is a plain code string, not validated here; null follows the system's language.
    /// </summary>
    public string? Language { get; init; }

    public string Theme { get; init; } = AppTheme.Default.Code;

    public string GradeBadges { get; init; } = GradeBadgeStyle.Default.Code;

    /// <summary>
    /// Defaults to false, so the navigation starts expanded.
    /// </summary>
    public bool NavCollapsed { get; init; }

    // App version this user last opened. The What's-new dialog compares it against the current
    // version and stays silent when they match, so it only surfaces after an upgrade.
    public string? LastSeenVersion { get; init; }

    // The tab the window opens on. The old value was a raw page index and silently became a
    // different tab whenever a tab was added or moved; the named value cannot shift. An unknown
    // name falls back to Market, matching the old coercion of an out-of-range index.
    public StartTab StartTab { get; init; } = StartTab.Market;

    // Name and weapon are kept as typed, unvalidated: the trackers filter by character name, and
    // the selectors offer only names and weapons present in the records, so applying a stale saved
    // value simply finds no matches.
    public string LastCharacterName { get; init; } = string.Empty;

    public string LastCharacterWeapon { get; init; } = string.Empty;

    public DonationSettings Donation { get; init; } = new();

    public MarketSettings Market { get; init; } = new();

    public BlackMarketSettings BlackMarket { get; init; } = new();

    public CraftTabSettings Craft { get; init; } = new();

    public FocusTabSettings Focus { get; init; } = new();

    public SpecTabSettings Spec { get; init; } = new();

    /// <summary>
    /// Day is the default unit for sales figures.
    /// </summary>
    public SalesUnit SalesUnit { get; init; } = SalesUnit.Day;

    public StartupSettings Startup { get; init; } = new();

    public CombatRoleSettings CombatRoles { get; init; } = new();

    /// <summary>
    /// Personal is the reference used until the user picks another.
    /// </summary>
    public GradeReference GradeReference { get; init; } = GradeReference.Personal;

    public TourSettings Tour { get; init; } = new();

    public HotkeySettings Hotkeys { get; init; } = new();
}
