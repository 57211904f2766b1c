namespace BrineLio.Core.Settings;

/// <summary>
/// What the user saw of the guided tour.
/// </summary>
public sealed record TourSettings
{
    /// <summary>
    /// The introduction was dismissed.
    /// </summary>
    public bool IntroDone { get; init; }

    /// <summary>
    /// The tab names that are never offered in their page tour.
    /// </summary>
    public IReadOnlyList<string> SeenTabs { get; init; } = [];

    /// <summary>
    /// Whether the page tour for <paramref name="tab"/> should be offered now.
    /// </summary>
    /// <param name="tab">The tab's name.</param>
    /// <remarks>
    /// Offered only after the introduction has been dismissed.
    /// </remarks>
    public bool ShouldOfferTab(string tab) => IntroDone && !SeenTabs.Contains(tab);

    /// <summary>
    /// The same tours with <paramref name="tab"/> recorded as seen. The record itself is unchanged.
    /// </summary>
    public TourSettings WithSeen(string tab) => SeenTabs.Contains(tab)
        ? this
        : this with { SeenTabs = [.. SeenTabs, tab] };

    /// <summary>Equal when the introduction state and the seen tabs, in order, are the same.</summary>
    public bool Equals(TourSettings? other) =>
        other is not null && IntroDone == other.IntroDone && SeenTabs.SequenceEqual(other.SeenTabs);

    /// <inheritdoc/>
    public override int GetHashCode() => HashCode.Combine(IntroDone, SeenTabs.Count);
}
