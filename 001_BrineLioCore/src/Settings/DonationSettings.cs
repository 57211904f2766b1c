namespace BrineLio.Core.Settings;

/// <summary>
/// Whether the reader has donated — and, until then, how often the offer
/// was shut away.
/// </summary>
public sealed record DonationSettings
{
    /// <summary>The reader has donated — the banner stays gone for good.</summary>
    public bool Donated { get; init; }

    /// <summary>When the reader last shut the offer away.</summary>
    public DateTimeOffset? DismissedAt { get; init; }

    /// <summary>How many times the reader has shut the offer away.</summary>
    public int DismissCount { get; init; }
}
