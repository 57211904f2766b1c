/*
 * Three uses of focus; Craft is zero, so it is the default value.
 */
namespace BrineLio.Core.Crafting;

public enum FocusUse
{
    Craft = 0,
    Plant = 1,
    Animal = 2
}
