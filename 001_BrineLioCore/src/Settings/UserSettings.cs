/*
 * Holds the overlay and market settings as immutable records. OverlaySettings.Normalize returns a
 * copy in which non-finite positions become null and widths, row counts, opacity and scale are
 * clamped to fixed ranges. MarketSettings maps the selected server to a data API host. It also
 * replaces record equality so that favorites are compared by content and in order.
 */
namespace BrineLio.Core.Settings;

/// <summary>
/// Geräte-lokale Anzeige-Einstellungen für die Overlays. Eine Position, die
/// nicht gesetzt oder nicht endlich ist, gilt als nicht gemerkt (null).
/// </summary>
public sealed record OverlaySettings
{
    public bool IsVisible { get; init; }
    public double? Left { get; init; }
    public double? Top { get; init; }
    public double Width { get; init; } = 280;
    public int MaxRows { get; init; } = 5;
    public bool OnlyLocalPlayer { get; init; }
    public bool ShowDamage { get; init; } = true;
    public bool ShowDps { get; init; } = true;
    public bool ShowShare { get; init; }
    public bool ShowDuration { get; init; } = true;
    public double BackgroundOpacity { get; init; } = 0.82;
    public bool ShowGains { get; init; }
    public double? GainsLeft { get; init; }
    public double? GainsTop { get; init; }
    public double GainsWidth { get; init; } = 240;
    public bool ShowGathering { get; init; }
    public double? GatheringLeft { get; init; }
    public double? GatheringTop { get; init; }
    public double GatheringWidth { get; init; } = 240;
    public GatheringOverlayMode GatheringMode { get; init; } = GatheringOverlayMode.TopResources;
    public ExpandKey ExpandKey { get; init; }
    public bool HideOutsideGame { get; init; } = true;
    public int GatheringTopCount { get; init; } = 5;

    /// <summary>Overlay scale (1.0 = default).</summary>
    public double Scale { get; init; } = 1.0;
    /// <summary>
    /// Caps both MaxRows and GatheringTopCount in Normalize, which also raises each of them to at
    /// least 1.
    /// </summary>
    public const int MaxRowsLimit = 20;

    /// <summary>
    /// The same width bounds apply to the main, gains and gathering overlays.
    /// </summary>
    public const double MinWidth = 180;
    public const double MaxWidth = 900;
    public const double MinScale = 0.8;
    public const double MaxScale = 1.6;

    /// <summary>
    /// Each width falls back to its own default before clamping. For example, a NaN Width becomes
    /// 280 and stays 280, while a Width of 1000 becomes 900. A Scale of 2 becomes 1.6, and a
    /// MaxRows of 0 becomes 1. Positions are never clamped; only non-finite ones are dropped.
    /// </summary>
    public OverlaySettings Normalize() => this with
    {
        Left = Finite(Left),
        Top = Finite(Top),
        Width = Math.Clamp(FiniteOr(Width, 280), MinWidth, MaxWidth),
        GainsLeft = Finite(GainsLeft),
        GainsTop = Finite(GainsTop),
        GainsWidth = Math.Clamp(FiniteOr(GainsWidth, 240), MinWidth, MaxWidth),
        GatheringLeft = Finite(GatheringLeft),
        GatheringTop = Finite(GatheringTop),
        GatheringWidth = Math.Clamp(FiniteOr(GatheringWidth, 240), MinWidth, MaxWidth),
        GatheringTopCount = Math.Clamp(GatheringTopCount, 1, MaxRowsLimit),
        MaxRows = Math.Clamp(MaxRows, 1, MaxRowsLimit),
        // NaN/Infinity can arrive over IPC/JSON; Math.Clamp doesn't reject it,
        // so fall back to the default.
        BackgroundOpacity = Math.Clamp(FiniteOr(BackgroundOpacity, 0.82), 0, 1),
        Scale = Math.Clamp(FiniteOr(Scale, 1), MinScale, MaxScale),
    };

    /// <summary>Returns the coordinate if finite; otherwise null (not an error).</summary>
    private static double? Finite(double? value) =>
        value is { } v && double.IsFinite(v) ? v : null;

    /// <summary>Value, or fallback when not finite.</summary>
    private static double FiniteOr(double value, double fallback) =>
        double.IsFinite(value) ? value : fallback;
}

public sealed record MarketSettings
{
    public const int MaxFavorites = 50;

    public MarketServer Server { get; init; }

    public string City { get; init; } = "Martlock";

    /// <summary>
    /// Static, so it is not part of equality; the default City, Martlock, is one of these entries.
    /// </summary>
    public static IReadOnlyList<string> Cities { get; } =
    [
        "Bridgewatch", "Brecilien", "Caerleon", "Fort Sterling", "Lymhurst", "Martlock", "Thetford"
    ];

    public bool HasPremium { get; init; } = true;

    /// <summary>Favoriten (Name+Qualität).</summary>
    public IReadOnlyList<MarketFavorite> Favorites { get; init; } = [];

    public bool ShareWithAlbionData { get; init; } = true;

    /// <summary>The API host for <see cref="Server"/>.</summary>
    public string ApiHost => Server switch
    {
        MarketServer.Americas => "west.albion-online-data.com",
        MarketServer.Asia => "east.albion-online-data.com",
        _ => "europe.albion-online-data.com",
    };

    /// <summary>
    /// The generated record equality would compare the Favorites list by reference. SequenceEqual
    /// compares the items in order using MarketFavorite's value equality, so the same favorites in
    /// a different order are unequal.
    /// </summary>
    public bool Equals(MarketSettings? other) =>
        other is not null
        && Server == other.Server
        && City == other.City
        && HasPremium == other.HasPremium
        && ShareWithAlbionData == other.ShareWithAlbionData
        && Favorites.SequenceEqual(other.Favorites);

    /// <summary>
    /// Only the favorites count is hashed. Lists that Equals treats as equal always have the same
    /// count, so the hash stays consistent with Equals.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(Server, City, HasPremium, Favorites.Count);
}

/// <summary>
/// Two favorites are equal when both name and quality match.
/// </summary>
public sealed record MarketFavorite(string UniqueName, int Quality);
