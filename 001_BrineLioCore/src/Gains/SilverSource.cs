/*
 * Two sources of silver, PickedUp being the zero default.
 */
namespace BrineLio.Core.Gains;

public enum SilverSource
{
    PickedUp = 0,
    SilverBag = 1
}
