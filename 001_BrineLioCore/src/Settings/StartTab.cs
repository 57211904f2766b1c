/*
 * Thirteen start tabs numbered 0 to 12 in order, Dashboard being the default and Settings last.
 */
namespace BrineLio.Core.Settings;

public enum StartTab
{
    Dashboard = 0,
    Gathering = 1,
    Loot = 2,
    DamageMeter = 3,
    Kills = 4,
    Dungeons = 5,
    Market = 6,
    BlackMarket = 7,
    Craft = 8,
    Focus = 9,
    Spec = 10,
    Profits = 11,
    Settings = 12
}
