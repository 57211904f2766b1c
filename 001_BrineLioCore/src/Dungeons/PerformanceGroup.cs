/*
 * Four groups of performance metrics, with Combat as the zero default.
 */
namespace BrineLio.Core.Dungeons;

public enum PerformanceGroup
{
    Combat = 0,
    Survival = 1,
    Gains = 2,
    Pace = 3
}
