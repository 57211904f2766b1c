/*
 * Two places a crafted order can sell; SpecLeveling.Options stores in SoldAt whichever of the two
 * pays more.
 */
namespace BrineLio.Core.Crafting;

public enum CraftSaleSite
{
    City = 0,
    BlackMarket = 1
}
