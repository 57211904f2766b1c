/*
 * Six resource kinds numbered 0 to 5, Wood being the default.
 */
namespace BrineLio.Core.Items;

public enum ResourceKind
{
    Wood = 0,
    Fiber = 1,
    Ore = 2,
    Hide = 3,
    Rock = 4,
    Fish = 5
}
