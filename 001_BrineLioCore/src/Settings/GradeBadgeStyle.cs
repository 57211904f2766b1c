namespace BrineLio.Core.Settings;

/// <summary>
/// How a grade badge is drawn — two treatments, by stable code (what a save
/// carries). Only the renderer reads it; the grading itself never changes.
///
/// A treatment, not a size: what reads a player's final grade is the shape of
/// the badge — the medallion or the parchment — not its scale.
/// </summary>
public sealed record GradeBadgeStyle(string Code)
{
    /// <summary>The gold seal.</summary>
    public static GradeBadgeStyle Medallion { get; } = new("medallion");

    /// <summary>A fantasy grimoire's page bearing an ink seal.</summary>
    public static GradeBadgeStyle Parchment { get; } = new("parchment");

    /// <summary>The treatments a user can pick, in the order they are offered.</summary>
    public static IReadOnlyList<GradeBadgeStyle> All { get; } = [Medallion, Parchment];

    /// <summary>The treatment for a fresh install.</summary>
    public static GradeBadgeStyle Default => Parchment;

    /// <summary>
    /// The treatment a code names — or <c>null</c> when it names none.
    /// </summary>
    public static GradeBadgeStyle? Find(string code) =>
        All.FirstOrDefault(s => string.Equals(s.Code, code, StringComparison.OrdinalIgnoreCase));
}
