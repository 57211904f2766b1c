/*
 * Holds session totals and per-hour rates for display and sharing; GainsMeter.GetSnapshot fills
 * every part, while Empty stands in before any gain is recorded.
 */
using BrineLio.Core.Dungeons;

namespace BrineLio.Core.Gains;

/// <summary>Accumulated fame, silver and renown over the current play session. Thread-safe.</summary>
public sealed record GainsSnapshot(GainRate Fame, GainRate FameCredits, GainRate Silver, TimeSpan Duration)
{
    /// <summary>
    /// Zero and empty defaults mean Empty and other snapshots never expose null breakdowns.
    /// </summary>
    public GainRate Might { get; init; } = GainRate.Zero;
    public GainRate Favor { get; init; } = GainRate.Zero;
    public IReadOnlyList<GainShare<ContentKind>> FameByContent { get; init; } = Array.Empty<GainShare<ContentKind>>();
    public IReadOnlyList<GainShare<SilverSource>> SilverBySource { get; init; } = Array.Empty<GainShare<SilverSource>>();
    public IReadOnlyList<ChestTally> Chests { get; init; } = Array.Empty<ChestTally>();
    public IReadOnlyList<GainPoint> History { get; init; } = Array.Empty<GainPoint>();

    public static GainsSnapshot Empty { get; } = new(GainRate.Zero, GainRate.Zero, GainRate.Zero, TimeSpan.Zero);

    /// <summary>
    /// Chest tallies alone do not count, so a snapshot holding only chests reports false.
    /// </summary>
    public bool HasGains => Fame.Total > 0 || FameCredits.Total > 0 || Silver.Total > 0
        || Might.Total > 0 || Favor.Total > 0;

    // The amounts themselves, because a share is often about comparing numbers.
    public string ToShareText(Localization.TextCatalog texts)
    {
        // Formats one part as label, short total, then the short per-hour rate in parentheses.
        string Line(string label, GainRate rate) =>
            $"{texts.Get(label)} {DamageMeter.DamageMeterSnapshot.ShortAmount(rate.Total, texts.Numbers)} ({texts.Format("common.perHourValue", ("value", DamageMeter.DamageMeterSnapshot.ShortAmount(rate.PerHour, texts.Numbers)))})";
        // Only fame, fame credits and silver are shared, joined by " | "; might and favor are left
        // out.
        return texts.Format("share.gains",
        ("gains",
          string.Join(" | ", Line("common.fame", Fame), Line("common.fameCredits", FameCredits), Line("common.silver", Silver))));
    }
}
