/*
 * Three modifier key choices, Alt being the zero default.
 */
namespace BrineLio.Core.Settings;

public enum ExpandKey
{
    Alt = 0,
    Control = 1,
    Shift = 2
}
