/*
 * Pairs a gain total with its per-hour rate, and Zero sets both to zero.
 */
namespace BrineLio.Core.Gains;

public sealed record GainRate(double Total, double PerHour)
{
    public static GainRate Zero { get; } = new(0d, 0d);
}
